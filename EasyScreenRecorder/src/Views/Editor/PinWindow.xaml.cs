/*
 * Pins an image, loaded from a file or passed in memory, into its own window that the user can
 * zoom, fade, drag, copy, save or send to the editor. Both Pin entry points move to the
 * application's dispatcher thread before building the window. The constructor sizes the image as
 * its pixel size divided by _dpi, then centers the window on the working area of the monitor under
 * the cursor, shifted by a shared cascade counter. When the source is initialized or the DPI
 * changes, _dpi is refreshed and ApplyZoom resizes the image; PlaceOnScreen also re-centers the
 * window after source initialization.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

namespace EasyScreenRecorder.Views.Editor
{
	public partial class PinWindow : Window
	{
		private const double MinZoom = 0.1;
		private const double MaxZoom = 5;
		private const double MinOpacity = 0.2;

		/// <summary>
		/// Shared by every pin window and never reset, so each new window is offset from the
		/// previous one.
		/// </summary>
		private static int _cascade;

		private readonly BitmapSource _image;
		private readonly string _filePath;
		private double _dpi;
		private readonly System.Drawing.Rectangle _area;
		private readonly int _offset;

		private double _zoom = 1;

		/// <summary>
		/// 指定した画像ファイルを最前面に貼り付けます
		/// </summary>
		public static void Pin(string FilePath)
		{
			Application app = Application.Current;
			if (app != null && !app.Dispatcher.CheckAccess())
			{
				app.Dispatcher.Invoke(new Action(() => Pin(FilePath)));
				return;
			}
			BitmapSource image;
			try
			{
				image = EditorImageIO.Load(FilePath);
			}
			catch (Exception e)
			{
				ErrorWindow.ShowError(e, Tr.Get("EditorOpenFailed"));
				return;
			}
			new PinWindow(image, FilePath).Show();
		}

		/// <summary>
		/// メモリ上の画像を最前面に貼り付けます
		/// </summary>
		public static void Pin(BitmapSource Image)
		{
			if (Image == null) return;
			Application app = Application.Current;

			if (app != null && !app.Dispatcher.CheckAccess())
			{
				// A frozen bitmap can be read from the dispatcher thread even though it was
				// created on this one.
				if (!Image.IsFrozen && Image.CanFreeze) Image.Freeze();
				app.Dispatcher.Invoke(new Action(() => Pin(Image)));
				return;
			}
			new PinWindow(Image, null).Show();
		}

		private PinWindow(BitmapSource Image, string FilePath)
		{
			InitializeComponent();

			_image = Image;
			_filePath = FilePath;
			// Clamped to at least 1 because ApplyZoom and PlaceOnScreen divide by it.
			_dpi = Math.Max(1, Dpi.X);
			Img.Source = Image;
			ApplyZoom();

			var cursor = System.Windows.Forms.Cursor.Position;
			_area = System.Windows.Forms.Screen.FromPoint(cursor).WorkingArea;
			// Cycles through eight steps of 24: the fifth window gets (4 % 8) * 24 = 96, and the
			// ninth wraps back to 0.
			_offset = (_cascade++ % 8) * 24;
			PlaceOnScreen();

			SourceInitialized += OnSourceInitialized;
			DpiChanged += (S, E) =>
			{
				_dpi = Math.Max(1, E.NewDpi.DpiScaleX);
				ApplyZoom();
			};
			KeyDown += OnKeyDown;
			Loaded += (S, E) => ShowChip(Tr.Get("PinHint"), 2200);
		}

		/// <summary>
		/// 作業領域の中央にウィンドウを置きます
		/// </summary>
		private void PlaceOnScreen()
		{
			System.Drawing.Rectangle a = _area;
			// The working area is given in pixels, so each edge is divided by _dpi to match the
			// image size. The image gets a fixed allowance of 26 on each axis.
			double wl = a.Left / _dpi, wt = a.Top / _dpi, ww = a.Width / _dpi, wh = a.Height / _dpi;
			double width = Img.Width + 26;
			double height = Img.Height + 26;

			// Math.Max keeps the window at the left or top edge when it is larger than the area.
			// For example, ww 800 and width 600 give wl + 100 + _offset.
			Left = wl + Math.Max(0, (ww - width) / 2) + _offset;
            Top = wt + Math.Max(0, (wh - height) / 2) + _offset;
		}

		private void OnSourceInitialized(object Sender, EventArgs E)
		{
			WpfExtensions.MoveToMonitor(this, _area);
			// The DPI is read again after the move, and the layout is redone only if it changed.
			float dpi = Math.Max(1, Dpi.For(this).Item1);
			if (Math.Abs(dpi - _dpi) < 0.001) return;
			_dpi = dpi;
			ApplyZoom();
			PlaceOnScreen();
		}

		private void ApplyZoom()
		{
			// For example, 1920 pixels at _dpi 1.5 and zoom 1 gives a width of 1280.
			Img.Width = _image.PixelWidth / _dpi * _zoom;
			Img.Height = _image.PixelHeight / _dpi * _zoom;
			// Nearest-neighbour scaling is used at exactly 100% or at 2x and above; Fant is used
			// in between.
			RenderOptions.SetBitmapScalingMode(
				Img, Math.Abs(_zoom - 1) < 0.001 || _zoom >= 2 ? BitmapScalingMode.NearestNeighbor : BitmapScalingMode.Fant);
		}

		private void SetZoom(double Zoom, Point? Anchor = null)
		{
			Zoom = Math.Max(MinZoom, Math.Min(MaxZoom, Zoom));
			// The old size is captured before ApplyZoom so the anchor can be rescaled below.
			double w = Img.Width, h = Img.Height;
			_zoom = Zoom;
			ApplyZoom();
			if (Anchor != null && w > 0 && h > 0)
			{
				Point p = (Point)Anchor;
				// Keeps the point under the cursor fixed. With p.X 100, old width 200 and new
				// width 400, Left moves by 100 − 200 = −100.
				Left += p.X - p.X / w * Img.Width;
				Top += p.Y - p.Y / h * Img.Height;
			}

			ShowChip(string.Format("{0}%", Math.Round(_zoom * 100)));
		}

		private void Frame_MouseWheel(object Sender, MouseWheelEventArgs E)
		{
			E.Handled = true;
			bool up = E.Delta > 0;
			if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
			{
				// Rounding to one decimal stops repeated ±0.1 steps from drifting. The result is
				// then clamped between 0.2 and 1.
				double o = Math.Round((Opacity + (up ? 0.1 : -0.1)) * 10) / 10;
				Opacity = Math.Max(MinOpacity, Math.Min(1, o));
                ShowChip(Tr.Format("PinOpacity", Math.Round(Opacity * 100)), 900);
				return;
			}
			double z = up ? _zoom * 1.1 : _zoom / 1.1;
			// Snaps to 100% when a step would cross it, so 0.95 × 1.1 = 1.045 becomes exactly 1.
			if ((_zoom < 1 && z > 1) || (_zoom > 1 && z < 1)) z = 1;
			SetZoom(z, E.GetPosition(Img));
		}

		private void Frame_MouseLeftButtonDown(object Sender, MouseButtonEventArgs E)
		{
			if (E.ClickCount == 2) Close();
            else
            {
                // Any InvalidOperationException from DragMove is swallowed, so a click that cannot
                // start a drag does nothing.
                try { DragMove(); }
                catch (InvalidOperationException) { }
            }
		}

		private void OnKeyDown(object Sender, KeyEventArgs E)
		{
			bool ctrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
			switch (E.Key)
			{
				case Key.Escape:
					Close();
					break;
				case Key.C when ctrl:
					Copy();
					break;
				case Key.S when ctrl:
					SaveAs();
					break;
				case Key.D1 when ctrl:
				case Key.NumPad1 when ctrl:
					SetZoom(1);
					break;
				default:
					// Other keys return without setting Handled, so they keep routing.
					return;
			}
			E.Handled = true;
		}

		/// <summary>
		/// サイズ / 倍率 / 透過率のヒントを一時的に表示します
		/// </summary>
		private void ShowChip(string Text, int Milliseconds = 900)
		{
			TxtChip.Text = Text;
			// Holds the chip fully visible for Milliseconds, then fades it out over 300 ms.
			// Calling this again replaces the running animation.
			DoubleAnimationUsingKeyFrames a = new DoubleAnimationUsingKeyFrames();
			a.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.Zero)));
			a.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(Milliseconds))));
			a.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(Milliseconds + 300))));
			Chip.BeginAnimation(OpacityProperty, a);
		}

		private void Copy()
		{
			try
			{
				EditorImageIO.CopyToClipboard(_image);
				ShowChip(Tr.Get("EditorCopied"));
			}
			catch (Exception e)
			{
				ErrorWindow.ShowError(e, Tr.Get("CopyFailed"));
			}
		}

		private void SaveAs()
		{
			string path = EditorImageIO.AskSavePath(this, _filePath);
			// A null path means the dialog was cancelled.
			if (path == null) return;
			try
			{
				EditorImageIO.Save(_image, path);
				EditorImageIO.AddToRecent(path);
				ShowChip(Tr.Get("EditorSaved"));
			}
			catch (Exception e)
			{
				ErrorWindow.ShowError(e, Tr.Get("EditorSaveFailed"));
			}
		}

		private void Copy_Click(object Sender, RoutedEventArgs E) => Copy();
		private void SaveAs_Click(object Sender, RoutedEventArgs E) => SaveAs();

		private void Edit_Click(object Sender, RoutedEventArgs E)
		{
			try
			{
                // Reopens from the file when one exists; otherwise the in-memory image is opened.
                if (_filePath != null) ImageEditorWindow.Open(_filePath);
                else ImageEditorWindow.Open(_image);
			}
			catch (Exception e)
			{
				ErrorWindow.ShowError(e, Tr.Get("EditorOpenFailed"));
			}
		}

		private void ActualSize_Click(object Sender, RoutedEventArgs E) => SetZoom(1);
		private void Close_Click(object Sender, RoutedEventArgs E) => Close();

		private void HoverLayer_SizeChanged(object Sender, SizeChangedEventArgs E)
		{
			// Hides the buttons when the hover layer is smaller than 80 by 40.
			HoverButtons.Visibility = E.NewSize.Width >= 80 && E.NewSize.Height >= 40
				? Visibility.Visible
				: Visibility.Collapsed;
		}

		/// <summary>
		/// ボタン直下へメニューを出します
		/// </summary>
		private void More_Click(object Sender, RoutedEventArgs E)
		{
			ContextMenu m = Frame.ContextMenu;
			if (m == null) return;
			m.PlacementTarget = (UIElement)Sender;
			m.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
			// Attached on each open and removed in Menu_Closed, so handlers don't pile up.
			m.Closed += Menu_Closed;
			m.IsOpen = true;
		}

		private void Menu_Closed(object Sender, RoutedEventArgs E)
		{
			ContextMenu m = (ContextMenu)Sender;
			m.Closed -= Menu_Closed;
			// Detach again so right-click on the image still uses the local menu.
			m.ClearValue(ContextMenu.PlacementTargetProperty);
			m.ClearValue(ContextMenu.PlacementProperty);
		}
	}
}
