using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Rectangle = System.Drawing.Rectangle;

namespace EasyScreenRecorder.Video
{
    /// <summary>A dimmed window over all screens on which the user drags the region (device pixels).</summary>
    public class RegionPickerWindow : PickerOverlay<Rectangle?>
    {
        private const double DefaultHintTop = 96;

        private readonly System.Windows.Shapes.Rectangle _band;
        private Point? _start;

        /// <summary>
        /// The background is a dark tint at alpha 0x40, so the screens stay visible under the
        /// overlay while the band is dragged.
        /// </summary>
        private RegionPickerWindow(Action<Rectangle?> OnPicked, double HintTop)
            : base(OnPicked, Tr.Get("PickRegionHint"), HintTop, Color.FromArgb(0x40, 0, 0, 0))
        {
            _band = new System.Windows.Shapes.Rectangle
            {
                Stroke = Accent,
                StrokeThickness = 2,
                Fill = new SolidColorBrush(Color.FromArgb(0x30, 0xFF, 0xFF, 0xFF)),
                Visibility = Visibility.Collapsed,
            };
            Surface.Children.Add(_band);

            MouseLeftButtonDown += (S, E) =>
            {
                _start = E.GetPosition(Surface);
                // Capturing the mouse keeps the move and button-up events coming to this window
                // until the drag ends, wherever the pointer goes.
                CaptureMouse();
                Show(E);
            };
            MouseMove += (S, E) => Show(E);
            MouseLeftButtonUp += (S, E) =>
            {
                if (_start == null)
                    return;
                // Both corners are converted to screen coordinates, so the region is in device
                // pixels whatever the DPI scaling of the surface.
                var a = PointToScreen(_start.Value);
                var b = PointToScreen(E.GetPosition(Surface));
                // Clearing the start first makes Show and any later button-up do nothing until the
                // next button-down.
                _start = null;
                ReleaseMouseCapture();
                // Min and Max order the corners, so a drag up or to the left still gives a
                // positive width and height.
                var region = Rectangle.FromLTRB((int)Math.Round(Math.Min(a.X, b.X)), (int)Math.Round(Math.Min(a.Y, b.Y)),
                    (int)Math.Round(Math.Max(a.X, b.X)), (int)Math.Round(Math.Max(a.Y, b.Y)));
                // A click without a drag marks nothing: the user may drag again.
                if (region.Width < 2 || region.Height < 2)
                    _band.Visibility = Visibility.Collapsed;
                else
                    Finish(region);
            };
        }

        private void Show(MouseEventArgs E)
        {
            if (_start == null)
                return;
            // Rect built from two points orders them itself, so the band is drawn correctly in any
            // drag direction.
            var rect = new Rect(_start.Value, E.GetPosition(Surface));
            System.Windows.Controls.Canvas.SetLeft(_band, rect.X);
            System.Windows.Controls.Canvas.SetTop(_band, rect.Y);
            _band.Width = rect.Width;
            _band.Height = rect.Height;
            _band.Visibility = Visibility.Visible;
        }

        /// <summary>The region the user drags, or null when cancelled.</summary>
        public static Rectangle? PickRegion()
        {
            Rectangle? result = null;
            // ShowDialog blocks until the picker closes; result stays null unless the callback
            // hands over a region.
            new RegionPickerWindow(M => result = M, DefaultHintTop).ShowDialog();
            return result;
        }

        /// <summary>Shows the picker and returns at once; OnPicked gets the region, or null when cancelled.</summary>
        public static Window BeginPick(Action<Rectangle?> OnPicked, double HintTop)
        {
            var window = new RegionPickerWindow(OnPicked, HintTop);
            window.Show();
            window.Activate();
            return window;
        }
    }
}
