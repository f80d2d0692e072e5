/*
 * Edits a bitmap by keeping a list of annotation objects drawn over it on two layers, and bakes
 * them into pixels only when copying, saving or pinning. Mouse input runs through PointerDown,
 * PointerMove and PointerUp/FinishDrag, which act on the current tool to draw a new shape, move
 * the selected one or drag a crop selection. Every change first calls BeginChange, which pushes a
 * snapshot of the items and crop onto the undo stack, clears redo and gives the state a fresh
 * version number; the window is dirty while that number differs from the saved one. The zoom is
 * kept relative to the monitor dpi, and a static dictionary keyed by full path keeps at most one
 * window per file, filled on construction or SaveAs and emptied on close.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Dsafa.WpfColorPicker;
using Tao;
using Tao.CustomControl;
using Tao.Views;

namespace EasyScreenRecorder.Views.Editor
{
    /// <summary>
    /// A simple image editor that draws annotations over a screenshot and renders them into the bitmap.
    /// </summary>
    public partial class ImageEditorWindow : AppWindow
    {
        // the possible values are between 10 % and 800 %
        private const double MinZoom = 0.1;
        /// <summary>
        /// SetZoom clamps the displayed zoom to this range, not _scale. A displayed zoom of 1 puts
        /// one image pixel on one physical screen pixel, because _scale is that zoom divided by the
        /// monitor's scale factor.
        /// </summary>
        private const double MaxZoom = 8.0;
        /// <summary>One window per file.</summary>
        private static readonly Dictionary<string, ImageEditorWindow> OpenWindows =
            new Dictionary<string, ImageEditorWindow>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Opens <paramref name="FilePath"/> in the editor, reusing the already open window if there is one.
        /// A new window is activated.
        /// </summary>
        public static void Open(string FilePath)
        {
            // Calls from another thread are sent to the application's dispatcher thread, so the
            // window is created and the static dictionary is read and written there only.
            Application app = Application.Current;
            if(app != null && !app.Dispatcher.CheckAccess())
            {
                app.Dispatcher.Invoke(() => Open(FilePath));
                return;
            }

            // The full path makes relative and absolute spellings of one file land on the same
            // key, and the dictionary compares keys ignoring case.
            string full = Path.GetFullPath(FilePath);
            if(OpenWindows.TryGetValue(full, out ImageEditorWindow existing))
            {
                // A second Open of the same file brings the existing window forward instead of
                // loading the file again.
                existing.ShowAndFocus();
                return;
            }

            // The constructor registers the new window in OpenWindows under this full path, which
            // is what lets the check above find it next time.
            ImageEditorWindow window = new ImageEditorWindow(EditorImageIO.Load(full), full);
            window.Show();
            window.Activate();
        }

        /// <summary>Opens the image in a new editor that is bound to no file, saving asks for a path.</summary>
        public static void Open(BitmapSource Image)
        {
            // Same thread hop as the file overload. The bitmap is frozen before crossing threads
            // when it can be, because an unfrozen bitmap can only be used on the thread that made
            // it.
            Application app = Application.Current;
            if(app != null && !app.Dispatcher.CheckAccess())
            {
                // frozen so that the UI thread can use it
                if(!Image.IsFrozen && Image.CanFreeze)
                    Image.Freeze();
                app.Dispatcher.Invoke(() => Open(Image));
                return;
            }

            // The image is brought to Bgra32 and put into a new frozen WriteableBitmap, so the
            // editor works on its own bitmap in one known format. With a null path the window is
            // not registered in OpenWindows and Save falls through to SaveAs.
            BitmapSource source = Image;
            if(source.Format != PixelFormats.Bgra32)
                source = new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
            WriteableBitmap copy = new WriteableBitmap(source);
            copy.Freeze();

            ImageEditorWindow window = new ImageEditorWindow(copy, null);
            window.Show();
            window.Activate();
        }

        //
        // Models
        //

        private class Snapshot
        {
            /// <summary>
            /// Items holds the clones Capture makes. Version stores the version number of that
            /// state, so undoing back to the saved state also clears the dirty mark.
            /// </summary>
            public List<Annotation> Items;
            public Rect Crop;
            public int Version;
        }

        //
        // Fields
        //

        private static readonly Color[] PresetColors = new Color[]
        {
            Color.FromRgb(0xFA, 0x51, 0x51),
            Color.FromRgb(0xFA, 0x9D, 0x3B),
            Color.FromRgb(0xFF, 0xC3, 0x00),
            Color.FromRgb(0x07, 0xC1, 0x60),
            Color.FromRgb(0x10, 0xAE, 0xFF),
            Color.FromRgb(0x8D, 0x6C, 0xE9),
            Color.FromRgb(0x19, 0x19, 0x19),
            Color.FromRgb(0xFF, 0xFF, 0xFF)
        };

        /// <summary>
        /// The loaded bitmap. Cropping never changes it; only _crop changes, and Render cuts that
        /// area out at export.
        /// </summary>
        private readonly BitmapSource _image;
        /// <summary>
        /// Passed as the Source of every mosaic annotation made in CreateShape.
        /// </summary>
        private readonly PixelSource _pixels;
        /// <summary>
        /// Turns a width level into a stroke, font size, marker radius or mosaic block size; built
        /// once from the dpi.
        /// </summary>
        private readonly EditorSizes _sizes;
        /// <summary>
        /// Read once in the constructor and kept at least 1; it sizes the window around the image
        /// and builds _sizes.
        /// </summary>
        private readonly double _dpi;

        /// <summary>
        /// Every entry is a full copy of the item list plus the crop. Any new change empties the
        /// redo stack.
        /// </summary>
        private readonly Stack<Snapshot> _undo = new Stack<Snapshot>();
        private readonly Stack<Snapshot> _redo = new Stack<Snapshot>();

        /// <summary>
        /// Drawing order: later items are painted on top, which is why HitTest walks the list
        /// backwards.
        /// </summary>
        private List<Annotation> _items = new List<Annotation>();
        
        // the crop is part of every snapshot, so it can be undone like any other change
        private Rect _crop;
        /// <summary>
        /// _version names the current state and _savedVersion the state last written to disk.
        /// _versionSeed only grows, so every change gets a number never used before. Example: saved
        /// at 2, a change gives 3, Undo returns to 2 and the window is clean again; a new change
        /// then gives 4, not 3, so it can never look like an earlier saved state.
        /// </summary>
        private int _version = 0;
        private int _savedVersion = 0;
        private int _versionSeed = 0;
        /// <summary>The file this editor is bound to, null for a never saved screenshot.</summary>
        private string _filePath;

        // Tools
        private EditorTool _tool = EditorTool.Rectangle;
        /// <summary>
        /// The tool to go back to after a crop is applied; only set when switching into Crop from
        /// another tool.
        /// </summary>
        private EditorTool _toolBeforeCrop = EditorTool.Rectangle;
        /// <summary>
        /// The color for new shapes; it starts as the first preset, matching the swatch
        /// BuildPalette checks.
        /// </summary>
        private Color _color = PresetColors[0];
        /// <summary>
        /// Width level taken from the Tag of the width radio buttons; _sizes turns it into real
        /// sizes.
        /// </summary>
        private int _level = 1;

        // The selection
        private Annotation _selected;
        /// <summary>
        /// The pending crop selection in image coordinates, null when there is none. ApplyCrop
        /// turns it into _crop.
        /// </summary>
        private Rect? _cropRect;
        /// <summary>The selection a press landed in, kept when that press selects nothing new.</summary>
        private Rect? _cropPressed;

        // Dragging
        private bool _dragging;
        /// <summary>
        /// _moving is set while a press drags the selected shape; _moveStarted records whether that
        /// drag has already made its history entry.
        /// </summary>
        private bool _moving;
        private bool _moveStarted;
        /// <summary>
        /// _dragStart is where a new shape or crop selection began; _lastPoint is the previous
        /// point of a move, so each mouse move applies only the step since then.
        /// </summary>
        private Point _dragStart;
        private Point _lastPoint;
        /// <summary>
        /// The shape being drawn; it lives only in the overlay until FinishDrag adds it to _items.
        /// </summary>
        private Annotation _drawing;

        // The zoom is decided relative to the screen the editor is on
        // _scale is relative to the screen, that then it's multiplied by _viewDpi to avoid that the editor changes its size when moved to another monitor with different dpi
        private double _scale = 1.0;
        /// <summary>
        /// A scale factor such as 1.5 for a 150 % monitor, not dots per inch; it is set again on
        /// Loaded and on every DpiChanged.
        /// </summary>
        private double _viewDpi;
        /// <summary>
        /// While true the zoom follows the window size through ZoomFit; manual zoom steps and 100 %
        /// clear it.
        /// </summary>
        private bool _autoFit = true;

        // Text editing
        private TextBox _textBox;
        /// <summary>
        /// _textPos is where a new text goes; _editingText is the existing text being edited, null
        /// when the box makes a new one.
        /// </summary>
        private Point _textPos;
        private TextAnnotation _editingText;

        /// <summary>
        /// Set by Done after saving so OnClosing does not ask about unsaved changes again.
        /// </summary>
        private bool _closeConfirmed = false;

        /// <summary>
        /// ShowTextBox moves the box left by this amount plus its border width, so the typed text
        /// starts at the annotation's position.
        /// </summary>
        private const double TextBoxInset = 2;

        //
        // Properties
        //

        private bool IsDirty => _version != _savedVersion;

        //
        // Construction and opening
        //

        private ImageEditorWindow(BitmapSource Image, string FilePath)
        {
            // The named controls used below exist only after this call.
            InitializeComponent();

            _image = Image;
            _filePath = FilePath;
            // PixelSource is built from the same bitmap, so mosaics read the original pixels, not
            // the annotated ones.
            _pixels = new PixelSource(Image);

            _dpi = Math.Max(1, Dpi.X);
            _viewDpi = _dpi;
            _sizes = new EditorSizes(_dpi);
            // The first crop is the whole image, in pixels.
            _crop = new Rect(0, 0, Image.PixelWidth, Image.PixelHeight);

            // The three layers are sized to the pixel count, so one layer unit is one image pixel
            // and every annotation coordinate is a pixel coordinate.
            BaseImage.Source = Image;
            foreach(FrameworkElement E in new FrameworkElement[] { BaseImage, ShapeLayer, OverlayLayer })
            {
                E.Width = Image.PixelWidth;
                E.Height = Image.PixelHeight;
            }
            // ShapeLayer paints the committed items and OverlayLayer paints the shape being drawn,
            // the selection frame and the crop mask, so selection and drag feedback can repaint
            // without repainting every item.
            ShapeLayer.Draw = DrawShapes;
            OverlayLayer.Draw = DrawOverlay;

            // The palette is built before the first tool is chosen so a color swatch is already
            // checked.
            BuildPalette();
            Width1.IsChecked = true;
            SelectTool(EditorTool.Rectangle);

            // Only the window size is set here; the real zoom fit waits for Loaded, when the
            // scroller has a size.
            FitWindowToImage();
            UpdateCropLayout();
            UpdateState();

            // one window per file
            if(_filePath != null) OpenWindows[_filePath] = this;

            // Preview key events reach the window before the focused control, so shortcuts work
            // wherever the focus is.
            PreviewKeyDown += OnPreviewKeyDown;
            Closing += OnClosing;
            Closed += OnClosed;

            // Once placed on a monitor, the window reads that monitor's scale factor and fits the
            // image into the view.
            Loaded += (S, E) =>
            {
                _viewDpi = Math.Max(1, Dpi.For(this).Item1);
                ZoomFit();
                Focus();
            };
            // When the window moves to a monitor with another dpi the zoom has to be recalculated, otherwise annotations become bigger or smaller
            DpiChanged += (S, E) =>
            {
                // The displayed zoom is read before _viewDpi changes, so a manual zoom keeps its
                // percentage. Example: at 100 % on a 1.5 monitor _scale is 0.667; moved to a 1.0
                // monitor, SetZoom(1) makes _scale 1.0 and the image still shows one pixel per
                // screen pixel.
                double display = DisplayZoom;
                _viewDpi = Math.Max(1, E.NewDpi.DpiScaleX);
                if(_autoFit)
                    ZoomFit();
                else
                    SetZoom(display);
            };
        }

        /// <summary>Sizes the window around the image, up to 90 % of the work area.</summary>
        private void FitWindowToImage()
        {
            // The image pixels are turned into window units by dividing by _dpi, then margins for
            // the border and the bars are added. Example: a 1920 pixel wide image at 1.5 wants
            // 1280 + 80 = 1360 units, cut to 90 % of the work area and never below MinWidth.
            Rect area = SystemParameters.WorkArea;
            double wantedWidth = _image.PixelWidth / _dpi + 80;
            double wantedHeight = _image.PixelHeight / _dpi + 52 + 52 + 34 + 70;
            Width = Math.Max(MinWidth, Math.Min(wantedWidth, area.Width * 0.9));
            Height = Math.Max(MinHeight, Math.Min(wantedHeight, area.Height * 0.9));
        }

        /// <summary>The current state for the history.</summary>
        private Snapshot Capture() => new Snapshot
        {
            Items = _items.Select(M => M.Clone()).ToList(),
            Crop = _crop,
            Version = _version
        };

        /// <summary>Call before every change to have something to go back to.</summary>
        private void BeginChange()
        {
            // The snapshot is taken before the caller changes anything, so undo returns to the
            // state before the change. A fresh number from the seed then marks the new state and
            // makes the window dirty.
            _undo.Push(Capture());
            _redo.Clear();
            _version = ++_versionSeed;
            UpdateState();
        }

        /// <summary>
        /// Puts a stored state back. Its list becomes the live list, so later edits work on the
        /// snapshot's objects.
        /// </summary>
        private void Restore(Snapshot S)
        {
            // A different crop needs a new surface size and a new fit; restoring only items skips
            // that.
            bool resized = S.Crop != _crop;
            _items = S.Items;
            _crop = S.Crop;
            _version = S.Version;
            // The old selection points at an object not in the restored list, so it is dropped.
            _selected = null;
            if(resized)
            {
                UpdateCropLayout();
                ZoomFit();
            }
            Redraw();
            UpdateState();
        }

        //
        // Undo and save state
        //

        private void Undo()
        {
            // Drags, open text and crop selections are finished first. An open text box with
            // changes is committed as its own history step, so Ctrl+Z right after typing takes
            // that text back.
            CancelDrag();
            CommitText();
            CancelCropSelection();
            if(_undo.Count == 0)
                return;
            // The current state goes onto the redo stack before the older one is restored, so Redo
            // can return to it.
            _redo.Push(Capture());
            Restore(_undo.Pop());
        }

        /// <summary>
        /// Like Undo the other way round. A CommitText that makes a change calls BeginChange, which
        /// empties the redo stack, so nothing is redone in that case.
        /// </summary>
        private void Redo()
        {
            CancelDrag();
            CommitText();
            CancelCropSelection();
            if(_redo.Count == 0)
                return;
            _undo.Push(Capture());
            Restore(_redo.Pop());
        }

        /// <summary>
        /// Refreshes the buttons, the unsaved dot and the titles; called after every change, save
        /// and selection.
        /// </summary>
        private void UpdateState()
        {
            // undo and redo buttons
            BtnUndo.IsEnabled = _undo.Count > 0;
            BtnRedo.IsEnabled = _redo.Count > 0;
            BtnDelete.IsEnabled = _selected != null;

            DirtyDot.Visibility = IsDirty ? Visibility.Visible : Visibility.Collapsed;
            // An unbound editor shows a localized placeholder name; a bound one shows the file
            // name, with the full path as tooltip.
            string name = _filePath == null ? Tr.Get("EditorUntitled") : Path.GetFileName(_filePath);
            TxtTitle.Text = name;
            TxtTitle.ToolTip = _filePath;
            Title = name + " - " + Tr.Get("EditorWindowTitle");
        }

        //
        // Drawing
        //

        private void Redraw()
        {
            // Both layers repaint: the items may have changed and so may the overlay's frame or
            // preview.
            ShapeLayer.InvalidateVisual();
            OverlayLayer.InvalidateVisual();
        }

        /// <summary>
        /// Only the overlay repaints, because the selection frame is drawn there and the items stay
        /// the same.
        /// </summary>
        private void SetSelected(Annotation A)
        {
            _selected = A;
            OverlayLayer.InvalidateVisual();
            UpdateState();
        }

        //
        // Colors and tool controls
        //

        private void BuildPalette()
        {
            // One radio button per preset color, all in one group, so checking one unchecks the
            // others.
            foreach(Color C in PresetColors)
            {
                RadioButton R = new RadioButton
                {
                    Style = (Style)FindResource("EditorSwatchStyle"),
                    GroupName = "EditorColor",
                    Background = new SolidColorBrush(C),
                    ToolTip = $"#{C.R:X2}{C.G:X2}{C.B:X2}"
                };
                // The hex tooltip doubles as the accessible name, since the swatch has no text.
                AutomationProperties.SetName(R, (string)R.ToolTip);
                R.Click += Swatch_Click;
                ColorPanel.Children.Add(R);
            }
            ((RadioButton)ColorPanel.Children[0]).IsChecked = true;
        }

        /// <summary>
        /// Checks the radio button whose Tag matches the tool name; its Checked event then runs
        /// Tool_Checked, which does the real switch. When no button matches, or the button is
        /// already checked, nothing else happens.
        /// </summary>
        private void SelectTool(EditorTool Tool)
        {
            foreach(RadioButton R in ToolPanel.Children.OfType<RadioButton>())
            {
                if((R.Tag as string) == Tool.ToString())
                {
                    R.IsChecked = true;
                    return;
                }
            }
        }

        private void Tool_Checked(object Sender, RoutedEventArgs E)
        {
            // The tool comes from the button's Tag, which must be an EditorTool name; other tags
            // are ignored.
            if(!(Sender is RadioButton R) || !Enum.TryParse(R.Tag as string, out EditorTool tool))
                return;

            // switching to another tool finishes whatever was in progress
            CommitText();
            CancelDrag();
            CancelCropSelection();

            // Remembered only when entering Crop, so picking Crop twice keeps the earlier tool to
            // return to.
            if(tool == EditorTool.Crop && _tool != EditorTool.Crop)
                _toolBeforeCrop = _tool;

            // The selection survives only in the Select tool; the drawing tools start with nothing
            // selected.
            if(tool != EditorTool.Select)
                SetSelected(null);

            _tool = tool;
            // Arrow for selecting, I-beam for text, cross for every drawing tool and crop.
            Surface.Cursor = tool == EditorTool.Select ? Cursors.Arrow
                           : tool == EditorTool.Text ? Cursors.IBeam : Cursors.Cross;

            // Every shape tool shares one hint text; an unknown tool gets an empty hint.
            switch(tool)
            {
                case EditorTool.Select:    TxtHint.Text = Tr.Get("EditorHintSelect");   break;
                case EditorTool.Rectangle:
                case EditorTool.Ellipse:
                case EditorTool.Arrow:
                case EditorTool.Line:      TxtHint.Text = Tr.Get("EditorHintShape");    break;
                case EditorTool.Text:      TxtHint.Text = Tr.Get("EditorHintText");     break;
                case EditorTool.Marker:    TxtHint.Text = Tr.Get("EditorHintMarker");   break;
                case EditorTool.Crop:      TxtHint.Text = Tr.Get("EditorHintCrop");     break;
                default:                   TxtHint.Text = "";                           break;
            }
            // The crop mask is only drawn in the Crop tool, so leaving or entering it changes the
            // overlay.
            OverlayLayer.InvalidateVisual();
        }

        private void Swatch_Click(object Sender, RoutedEventArgs E)
        {
            // The color comes from the swatch's own background brush.
            if(Sender is RadioButton R && R.Background is SolidColorBrush B)
                SetColor(B.Color);
        }

        /// <summary>
        /// Sets the color for new shapes and applies it to an open text box or, failing that, to
        /// the selected shape.
        /// </summary>
        private void SetColor(Color C)
        {
            _color = C;

            // while a text is being created the new color applies to it
            if(_textBox != null)
            {
                // CommitText reads the color back from this brush. The focus goes back to the box,
                // so the next keys are typed, not taken as shortcuts.
                _textBox.Foreground = new SolidColorBrush(C);
                // The return keeps the color from also reaching a selected shape while text is
                // being typed.
                _ = _textBox.Focus();
                return;
            }

            // No history entry is made when the shape already has the color or ignores color.
            if(_selected != null && _selected.SupportsColor && _selected.Color != C)
            {
                // The snapshot must come before the color change, or undo would restore the new
                // color.
                BeginChange();
                _selected.Color = C;
                Redraw();
            }
        }

        private void CustomColor_Click(object Sender, RoutedEventArgs E)
        {
            // The picker starts from the current color; a cancelled dialog leaves everything as it
            // was.
            ColorPickerDialog Dialog = new ColorPickerDialog(_color) { Owner = this };
            if(!Dialog.ShowDialog().GetValueOrDefault())
                return;

            // alpha is forced to 255
            Color picked = Dialog.Color;
            // The alpha is forced to 255, so a picked color is always opaque, like the presets.
            picked.A = 255;
            CustomSwatch.Background = new SolidColorBrush(picked);
            CustomSwatch.ToolTip = $"#{picked.R:X2}{picked.G:X2}{picked.B:X2}";
            // The custom swatch appears only after the first pick and is checked to show the
            // active color.
            CustomSwatch.Visibility = Visibility.Visible;
            CustomSwatch.IsChecked = true;
            SetColor(picked);
        }

        private void Width_Click(object Sender, RoutedEventArgs E)
        {
            // The width level comes from the button's Tag; a tag that is not a number is ignored.
            if(!(Sender is RadioButton R) || !int.TryParse(R.Tag as string, out int level))
                return;

            _level = level;

            // Changes the font size
            if(_textBox != null)
            {
                // CommitText reads the size back from the box, which gets the focus back as in SetColor.
                _textBox.FontSize = _sizes.FontSize(level);
                // Returns after touching the text box, like SetColor, so the selected shape keeps
                // its width.
                _ = _textBox.Focus();
                return;
            }
            if(_selected != null)
            {
                // ApplyLevel decides which sizes a shape takes from the level; the snapshot comes
                // before it.
                BeginChange();
                _selected.ApplyLevel(level, _sizes);
                Redraw();
            }
        }

        private void Undo_Click(object Sender, RoutedEventArgs E) => Undo();
        private void Redo_Click(object Sender, RoutedEventArgs E) => Redo();
        private void Delete_Click(object Sender, RoutedEventArgs E) => DeleteSelected();

        /// <summary>
        /// One history entry per deletion; nothing happens without a selection.
        /// </summary>
        private void DeleteSelected()
        {
            if(_selected == null)
                return;
            BeginChange();
            _items.Remove(_selected);
            SetSelected(null);
            Redraw();
        }

        /// <summary>4 screen pixels in the image coordinates, so the hit area does not depend on the zoom.</summary>
        private double Tolerance => 4 / _scale;

        /// <summary>
        /// ShapeLayer sits inside the zoomed and shifted canvas, so the position comes back in
        /// image pixels whatever the zoom, scroll or crop offset.
        /// </summary>
        private Point DocPoint(MouseEventArgs E)
            => E.GetPosition(ShapeLayer);

        /// <summary>
        /// Walks from the topmost item down, so of two overlapping shapes the one drawn last wins.
        /// Hidden items, such as a text under edit, are skipped. The tolerance is 4 divided by
        /// _scale: at _scale 2 it is 2 image pixels, at 0.5 it is 8.
        /// </summary>
        private Annotation HitTest(Point P)
        {
            for(int i = _items.Count - 1; i >= 0; i--)
            {
                Annotation A = _items[i];
                if(!A.Hidden && A.HitTest(P, Tolerance))
                    return A;
            }
            return null;
        }

        /// <summary>Whether <paramref name="P"/> is on the selected shape, with the same tolerance as <see cref="HitTest"/>.</summary>
        private bool HitSelected(Point P)
        {
            // The Contains check keeps a selected object that is no longer in the list from being
            // hit.
            return _selected != null && _items.Contains(_selected) && _selected.HitTest(P, Tolerance);
        }

        /// <summary>
        /// Clamps to the current crop, not the full image. Example: crop (100, 50, 400 × 300) turns
        /// (20, 600) into (100, 350).
        /// </summary>
        private Point ClampToImage(Point P)
        {
            return new Point(
                Math.Max(_crop.Left, Math.Min(_crop.Right, P.X)),
                Math.Max(_crop.Top, Math.Min(_crop.Bottom, P.Y)));
        }

        private void Surface_MouseLeftButtonDown(object Sender, MouseButtonEventArgs E)
        {
            // Handling the press keeps it from reaching other controls; focus moves to the window
            // so the shortcuts and the next text box work.
            E.Handled = true;
            _ = Focus();   // for the text tool and the shortcuts
            PointerDown(DocPoint(E), E.ClickCount);
        }

        /// <summary>
        /// Handles a press at <paramref name="p"/> in image coordinates.
        /// </summary>
        private void PointerDown(Point p, int ClickCount)
        {
            // A press while a text box is open only commits the text; it does not start a drag or
            // a new text.
            if(_textBox != null)
            {
                // the click outside the box finishes the text and is otherwise ignored
                CommitText();
                return;
            }

            switch(_tool)
            {
                case EditorTool.Select:
                    // A double click on a text edits it
                    if(ClickCount == 2 && HitTest(p) is TextAnnotation textAnnotation)
                    {
                        // A double click on a text edits it; on any other shape it falls through
                        // to a normal select.
                        BeginEditText(textAnnotation);
                        return;
                    }

                    // A press on empty space clears the selection and ends here without a drag.
                    Annotation hit = HitTest(p);
                    SetSelected(hit);      // This "highlight" / "outline border" the selected shape
                    if(hit == null)        // There is no shape selected
                        return;

                    // A press on a shape selects it and starts a move; the history entry waits for
                    // the first real movement.
                    StartMove(p);
                    break;

                case EditorTool.Text:
                    // The click over a text edits it, otherwise it starts a new text
                    if(HitTest(p) is TextAnnotation existing)
                    {
                        BeginEditText(existing);
                        return;
                    }
                    // The text tool never drags, so it returns before the capture below.
                    BeginNewText(p);
                    return;

                case EditorTool.Marker:
                    // A press on the selected shape moves it instead of adding a new marker.
                    if(HitSelected(p))
                    {
                        StartMove(p);
                        break;
                    }
                    // The next number is one bigger than the largest one in the document,
                    // so numbering goes on when some markers were deleted in between.
                    BeginChange();
                    // The number is one more than the highest marker in the list. Example: markers
                    // 1, 2 and 5 give 6; with none, DefaultIfEmpty(0) gives 1.
                    MarkerAnnotation marker = new MarkerAnnotation
                    {
                        Center = p,
                        Number = _items.OfType<MarkerAnnotation>().Select(M => M.Number).DefaultIfEmpty(0).Max() + 1,
                        Radius = _sizes.MarkerRadius(_level),
                        Color = _color
                    };
                    _items.Add(marker);
                    SetSelected(marker);
                    Redraw();
                    // A single click leaves it selected to edit. Dragging right away moves it
                    // without another history entry.
                    StartMove(p);
                    // The marker's own snapshot already covers a drag right after the click, so
                    // PointerMove must not make a second entry.
                    _moveStarted = true;
                    break;

                case EditorTool.Crop:
                    // Any other press starts a new selection. A press inside the current one
                    // keeps it unless it drags a new one, so the second click of a double-click
                    // still finds it.
                    if(ClickCount == 2 && _cropRect is Rect rect && rect.Contains(p))
                    {
                        // A double click inside the selection applies the crop at once.
                        ApplyCrop();
                        return;
                    }
                    // The start is clamped so the selection can never begin outside the current
                    // crop.
                    _dragStart = ClampToImage(p);
                    // A press inside the old selection remembers it, so FinishDrag can bring it
                    // back if the press turns into a click.
                    _cropPressed = _cropRect is Rect pressed && pressed.Contains(p) ? pressed : null;
                    _cropRect = null;
                    UpdateCropChip();
                    break;

                default:
                    // With a drawing tool, a press on the selected shape moves it rather than
                    // drawing over it.
                    if(HitSelected(p))
                    {
                        StartMove(p);
                        break;
                    }
                    SetSelected(null);
                    // Only mosaic starts are clamped; its end is clamped too in UpdateShape, so a
                    // mosaic never reaches outside the crop.
                    _dragStart = _tool == EditorTool.Mosaic ? ClampToImage(p) : p;
                    // The new shape starts as a single point and grows in UpdateShape; it stays
                    // out of _items until FinishDrag.
                    _drawing = CreateShape(_dragStart);
                    OverlayLayer.InvalidateVisual();
                    break;
            }

            // Every press that got this far starts a drag. The capture sends the moves and the
            // release to the surface even when the pointer leaves it.
            _dragging = true;
            _ = Surface.CaptureMouse();
        }

        /// <summary>
        /// A move begins without a history entry; PointerMove makes it on the first real movement,
        /// so a plain click to select adds no undo step.
        /// </summary>
        private void StartMove(Point P)
        {
            _moving = true;
            _moveStarted = false;
            _lastPoint = P;
        }

        private void Surface_MouseMove(object Sender, MouseEventArgs E)
        {
            // Shift is read on every move, so pressing or releasing it mid-drag switches the
            // constraint at once.
            PointerMove(DocPoint(E), Keyboard.Modifiers.HasFlag(ModifierKeys.Shift));
        }

        private void PointerMove(Point p, bool Shift)
        {
            // Without a drag a move only updates the cursor.
            if(!_dragging)
            {
                UpdateHoverCursor(p);
                return;
            }

            if(_moving)
            {
                // Moves smaller than 0.01 pixel are ignored, so a press without movement leaves no
                // history entry.
                Vector delta = p - _lastPoint;
                if(delta.LengthSquared < 0.0001 || _selected == null)
                    return;

                if(!_moveStarted)
                {
                    // One history entry per drag, made just before the first step, so one undo
                    // puts the shape back where the drag began.
                    BeginChange();
                    _moveStarted = true;
                }
                // The shape moves by the step since the last point, not since the start.
                _selected.Move(delta);
                _lastPoint = p;
                Redraw();
                return;
            }

            if(_tool == EditorTool.Crop)
            {
                // Rect from two points orders the corners itself, so the selection works in any
                // drag direction.
                _cropRect = new Rect(_dragStart, ClampToImage(p));
                OverlayLayer.InvalidateVisual();
                UpdateCropChip();
                return;
            }

            if(_drawing != null)
            {
                // Only the overlay repaints while drawing, because the new shape lives there until
                // release.
                UpdateShape(_drawing, p, Shift);
                OverlayLayer.InvalidateVisual();
            }
        }

        private void Surface_MouseLeftButtonUp(object Sender, MouseButtonEventArgs E) => PointerUp();

        private void PointerUp()
        {
            // A release without a drag, such as the one after a double-click crop, does nothing.
            if(!_dragging)
                return;
            // FinishDrag runs before the capture is released. Releasing raises LostMouseCapture,
            // which then finds _dragging already false and does not finish the drag twice.
            FinishDrag();
            Surface.ReleaseMouseCapture();
        }

        private void Surface_LostMouseCapture(object Sender, MouseEventArgs E)
        {
            // The capture can be lost without a button release, the drag is finished anyway
            if(_dragging)
                FinishDrag();
        }

        /// <summary>
        /// Ends a drag: a move is already applied, a crop selection is kept or dropped, a drawn
        /// shape is added.
        /// </summary>
        private void FinishDrag()
        {
            _dragging = false;
            if(_moving)
            {
                // the move is already applied
                _moving = false;
                return;
            }

            // Example: a click inside the old selection sets _cropPressed to it and _cropRect to
            // null; without movement _cropRect stays null and the old selection comes back. A 3
            // pixel drag started outside it is dropped and leaves no selection.
            if(_tool == EditorTool.Crop)
            {
                // Selections under 4 px on either side are dropped, so a plain click outside the
                // selection clears it and one inside keeps it.
                if(_cropRect is Rect rect && (rect.Width < 4 || rect.Height < 4))
                    _cropRect = null;
                _cropRect ??= _cropPressed;
                _cropPressed = null;
                OverlayLayer.InvalidateVisual();
                UpdateCropChip();
                return;
            }

            Annotation shape = _drawing;
            _drawing = null;
            // Shapes too small to see are dropped without a history entry.
            if(shape != null && IsMeaningful(shape))
            {
                // The snapshot taken just before the add is what makes undo remove exactly this
                // shape.
                BeginChange();
                _items.Add(shape);
                SetSelected(shape);
            }
            // The overlay loses its preview and the shape layer gains the item.
            Redraw();
        }

        /// <summary>
        /// Drops a preview shape or stops a move; a move that already began stays applied and keeps
        /// its history entry, so Undo reverts it.
        /// </summary>
        private void CancelDrag()
        {
            if(!_dragging)
                return;
            _dragging = false;
            _moving = false;
            _drawing = null;
            Surface.ReleaseMouseCapture();
            Redraw();
        }

        /// <summary>
        /// Shows the move cursor only over a shape that a press would move: any shape in Select,
        /// the selected one in the drawing tools.
        /// </summary>
        private void UpdateHoverCursor(Point P)
        {
            switch(_tool)
            {
                case EditorTool.Select:
                    Surface.Cursor = HitTest(P) != null ? Cursors.SizeAll : Cursors.Arrow;
                    break;
                case EditorTool.Text:
                    Surface.Cursor = Cursors.IBeam;
                    break;
                case EditorTool.Crop:
                    Surface.Cursor = Cursors.Cross;
                    break;
                default:
                    Surface.Cursor = HitSelected(P) ? Cursors.SizeAll : Cursors.Cross;
                    break;
            }
        }

        //
        // Shapes
        //

        private Annotation CreateShape(Point P)
        {
            // Each shape starts at the press point with the current color and level; tools without
            // a shape return null.
            switch(_tool)
            {
                case EditorTool.Rectangle:
                case EditorTool.Ellipse:
                    return new BoxAnnotation
                    {
                        IsEllipse = _tool == EditorTool.Ellipse,
                        Rect = new Rect(P, P),
                        Thickness = _sizes.Stroke(_level),
                        Color = _color
                    };

                case EditorTool.Arrow:
                case EditorTool.Line:
                    return new LineAnnotation
                    {
                        IsArrow = _tool == EditorTool.Arrow,
                        Start = P,
                        End = P,
                        Thickness = _sizes.Stroke(_level),
                        Color = _color
                    };

                case EditorTool.Pen:
                case EditorTool.Highlighter:
                    PenAnnotation pen = new PenAnnotation
                    {
                        IsHighlighter = _tool == EditorTool.Highlighter,
                        Color = _color
                    };
                    // The pen takes its sizes from the level through ApplyLevel rather than a
                    // fixed stroke.
                    pen.ApplyLevel(_level, _sizes);
                    pen.Points.Add(P);
                    return pen;

                case EditorTool.Mosaic:
                    return new MosaicAnnotation
                    {
                        Source = _pixels,
                        Rect = new Rect(P, P),
                        BlockSize = _sizes.MosaicBlock(_level)
                    };
            }
            // PointerDown sends Select, Text, Marker and Crop elsewhere, so they never reach here.
            return null;
        }

        /// <summary>With Shift, keeps the rectangle a square and the line pointing horizontal, vertical or 45 degrees.</summary>
        private void UpdateShape(Annotation Shape, Point P, bool Shift)
        {
            // Shift constrains boxes and lines; pens and mosaics ignore it.
            switch(Shape)
            {
                case BoxAnnotation Box:
                    if(Shift)
                    {
                        // The longer side sets both, and the signs keep the drag direction.
                        // Example: start (10, 10) and pointer (40, 25) give diff (30, 15), side
                        // 30, so the corner becomes (40, 40).
                        Vector diff = P - _dragStart;
                        double side = Math.Max(Math.Abs(diff.X), Math.Abs(diff.Y));
                        P = _dragStart + new Vector(Math.Sign(diff.X) * side, Math.Sign(diff.Y) * side);
                    }
                    Box.Rect = new Rect(_dragStart, P);
                    break;

                case LineAnnotation Line:
                    if(Shift)
                    {
                        // The angle is rounded to a multiple of 45 degrees and the length is kept.
                        // Example: diff (10, 9) has an angle of about 0.733 rad, 0.93 steps,
                        // rounded to 1, so the end becomes start + (9.51, 9.51), still about 13.45
                        // long.
                        Vector diff = P - _dragStart;
                        double step = Math.PI / 4;
                        double snapped = Math.Round(Math.Atan2(diff.Y, diff.X) / step) * step;
                        P = _dragStart + new Vector(Math.Cos(snapped), Math.Sin(snapped)) * diff.Length;
                    }
                    Line.End = P;
                    break;

                case PenAnnotation Pen:
                    // Every movement adds a point, unless it is too close to the last one
                    if((P - Pen.Points[Pen.Points.Count - 1]).Length >= 0.75)
                        Pen.Points.Add(P);
                    // Points closer than 0.75 pixel to the last one are skipped, which keeps slow
                    // strokes from piling up points.
                    break;

                case MosaicAnnotation Mosaic:
                    // The end is clamped like the start, so the mosaic stays inside the crop.
                    Mosaic.Rect = new Rect(_dragStart, ClampToImage(P));
                    break;
            }
        }

        /// <summary>
        /// A single click with a shape tool should not leave an empty annotation behind.
        /// </summary>
        private static bool IsMeaningful(Annotation A)
        {
            switch(A)
            {
                case BoxAnnotation B:    return B.Rect.Width >= 2 && B.Rect.Height >= 2;
                case LineAnnotation L:   return (L.End - L.Start).Length >= 3;
                case MosaicAnnotation M: return M.Rect.Width >= 2 && M.Rect.Height >= 2;
                default:                 return true;
            }
        }

        //
        // Rendering
        //

        private double PixelsPerDip => VisualTreeHelper.GetDpi(this).PixelsPerDip;

        /// <summary>
        /// Paints the committed items with the window's pixels per dip; the export in Render passes
        /// 1.
        /// </summary>
        private void DrawShapes(DrawingContext Dc)
        {
            double dpi = PixelsPerDip;
            foreach(Annotation A in _items)
                if(!A.Hidden)
                    A.Render(Dc, dpi);
        }

        private void DrawOverlay(DrawingContext Dc)
        {
            // One screen unit in image pixels, so frame widths stay the same on screen at any
            // zoom. At _scale 2 it is 0.5, and the 4 unit inflation is still 4 units on screen.
            double pixel = 1 / _scale;

            // The shape being drawn is painted here, above the committed items.
            _drawing?.Render(Dc, PixelsPerDip);

            // The frame is skipped for a hidden text under edit and for an object no longer in the
            // list.
            if(_selected != null && !_selected.Hidden && _items.Contains(_selected))
            {
                Rect bounds = _selected.Bounds;
                if(!bounds.IsEmpty)
                {
                    // A wide white line under a thin dashed accent line keeps the frame visible on
                    // light and dark images.
                    bounds.Inflate(4 * pixel, 4 * pixel);
                    Pen White = new Pen(Brushes.White, 2.5 * pixel);
                    Pen Accent = new Pen(FindResource("Brush.Accent") as Brush, 1.5 * pixel) { DashStyle = new DashStyle(new double[] { 3, 2 }, 0) };
                    Dc.DrawRectangle(null, White, bounds);
                    Dc.DrawRectangle(null, Accent, bounds);
                }
            }

            // Crop selection: the area outside darkens under the cropping region
            if(_tool == EditorTool.Crop && _cropRect is Rect crop)
            {
                // The mask is the current crop minus the selection, filled black at alpha 128, so
                // everything outside the selection is darkened.
                CombinedGeometry mask = new CombinedGeometry(
                    GeometryCombineMode.Exclude,
                    new RectangleGeometry(_crop),
                    new RectangleGeometry(crop));
                Dc.DrawGeometry(new SolidColorBrush(Color.FromArgb(128, 0, 0, 0)), null, mask);
                // The same white-under-accent outline as the selection frame, around the crop
                // selection.
                Dc.DrawRectangle(null, new Pen(Brushes.White, 3 * pixel), crop);
                Dc.DrawRectangle(null, new Pen(FindResource("Brush.Accent") as Brush, 1.5 * pixel), crop);
            }
        }

        /// <summary>The image with every annotation built into the pixels.</summary>
        private BitmapSource Render()
        {
            // An open text box is committed first so its text ends up in the exported image.
            CommitText();

            // ApplyCrop rounds the crop edges, so these sizes are whole pixels before the cast.
            int width = (int)Math.Round(_crop.Width);
            int height = (int)Math.Round(_crop.Height);

            DrawingVisual Visual = new DrawingVisual();
            // Nearest neighbor keeps the pixels sharp, since the image is drawn at its exact pixel
            // size.
            RenderOptions.SetBitmapScalingMode(Visual, BitmapScalingMode.NearestNeighbor);
            using(DrawingContext Dc = Visual.RenderOpen())
            {
                // Shifted by the crop offset, so only the cropped area is exported
                Dc.PushTransform(new TranslateTransform(-_crop.X, -_crop.Y));
                // The image is drawn one unit per pixel at 96 dpi, the same coordinates the
                // annotations use on the layers.
                Dc.DrawImage(_image, new Rect(0, 0, _image.PixelWidth, _image.PixelHeight));
                foreach(Annotation A in _items)
                    if(!A.Hidden)
                        A.Render(Dc, 1);
                Dc.Pop();
            }

            // Renders to premultiplied 32 bit BGRA
            RenderTargetBitmap target = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
            // At 96 dpi one render unit is one output pixel, so the bitmap is exactly width ×
            // height pixels.
            target.Render(Visual);
            // Four bytes per pixel with no row padding. Example: 800 pixels wide gives 3200 bytes
            // per row.
            int stride = width * 4;
            byte[] pixels = new byte[stride * height];
            target.CopyPixels(pixels, stride, 0);

            // The pixels are wrapped again with the source image's dpi, passed through ValidDpi,
            // so the saved file keeps its metadata.
            BitmapSource result = BitmapSource.Create(width, height,
                EditorImageIO.ValidDpi(_image.DpiX), EditorImageIO.ValidDpi(_image.DpiY),
                PixelFormats.Pbgra32, null, pixels, stride);
            // Frozen, so the result can be handed to the clipboard, a file or a pin window.
            result.Freeze();
            return result;
        }

        //
        // Text
        //

        private void BeginNewText(Point P)
        {
            // A new text starts with the current color and the font size of the current level.
            SetSelected(null);
            ShowTextBox(P, "", _color, _sizes.FontSize(_level), null);
        }

        private void BeginEditText(TextAnnotation Text)
        {
            // The text is hidden while the box shows it, so it is not drawn twice; CommitText
            // shows it again.
            SetSelected(null);
            // Hidden while the text box shows it
            Text.Hidden = true;
            ShapeLayer.InvalidateVisual();
            ShowTextBox(Text.Position, Text.Text, Text.Color, Text.FontSize, Text);
        }

        /// <summary>
        /// Shows a text box at <paramref name="Position"/> with the font size of the text, offset by its border and inset.
        /// </summary>
        private void ShowTextBox(Point Position, string Text, Color Color, double Size, TextAnnotation Editing)
        {
            // These tell CommitText whether to update an existing text or add a new one.
            _editingText = Editing;
            _textPos = Position;
            // One screen unit in image pixels; the box border stays one unit wide at any zoom, and
            // SetZoom updates it.
            double pixel = 1 / _scale;

            // The box takes the text's font, size and color, so it looks like the committed text
            // while typing.
            _textBox = new TextBox
            {
                Style = (Style)FindResource("EditorTextBoxStyle"),
                Text = Text,
                FontFamily = TextAnnotation.Font,
                FontSize = Size,
                Foreground = new SolidColorBrush(Color),
                BorderBrush = FindResource("Brush.Accent") as Brush,
                BorderThickness = new Thickness(pixel),
                MinWidth = Size,
                Padding = new Thickness(0)
            };
            // Moved up and left by the border and left by the inset, so the text inside starts at
            // the annotation position.
            Canvas.SetLeft(_textBox, Position.X - pixel - TextBoxInset);
            Canvas.SetTop(_textBox, Position.Y - pixel);
            // The box sits on the zoomed and shifted canvas, so it scales and moves with the
            // image.
            _ = Doc.Children.Add(_textBox);

            // Focused once it is laid out, unless another box replaced it meanwhile
            TextBox box = _textBox;
            // Focus waits for Input priority, after the box is laid out; the caret goes to the end
            // of existing text.
            _ = Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
            {
                // A box closed or replaced before this runs is not focused.
                if(box != _textBox) return;
                _ = box.Focus();
                box.CaretIndex = box.Text.Length;
            }));
        }

        /// <summary>Commits whatever is in the open text box as an annotation. An empty box removes an existing text.</summary>
        private void CommitText()
        {
            // Turns the box into history and items; nothing happens when no box is open.
            if(_textBox == null)
                return;

            // The field is cleared before the box leaves the tree, so a call made while this one
            // runs finds no box and returns.
            TextBox box = _textBox;
            _textBox = null;
            Doc.Children.Remove(box);

            // Trailing line breaks are dropped and whitespace-only text counts as empty. Example:
            // "Hi\r\n" becomes "Hi".
            string text = (box.Text ?? "").TrimEnd('\r', '\n');
            bool empty = string.IsNullOrWhiteSpace(text);
            // Color and size come from the box, because SetColor and Width_Click change them there
            // while typing.
            Color color = (box.Foreground as SolidColorBrush)?.Color ?? _color;
            double size = box.FontSize;

            TextAnnotation editing = _editingText;
            _editingText = null;

            if(editing != null)
            {
                // The hidden text shows again in every case, even when nothing changed.
                editing.Hidden = false;
                // Only a real change makes a history entry; sizes within 0.01 count as equal.
                if(editing.Text != text || editing.Color != color || Math.Abs(editing.FontSize - size) > 0.01)
                {
                    BeginChange();
                    if(empty)
                    {
                        // Emptying an existing text deletes it, as one undoable step.
                        _ = _items.Remove(editing);
                    }
                    else
                    {
                        editing.Text = text;
                        editing.Color = color;
                        editing.FontSize = size;
                        SetSelected(editing);
                    }
                }
            }
            else if(!empty)
            {
                // An empty new text is discarded without any history entry.
                BeginChange();
                TextAnnotation created = new TextAnnotation
                {
                    Position = _textPos,
                    Text = text,
                    Color = color,
                    FontSize = size
                };
                _items.Add(created);
                SetSelected(created);
            }
            // Focus returns to the window so the single key tool shortcuts work again.
            Redraw();
            _ = Focus();
        }

        //
        // Cropping
        //

        /// <summary>Sizes the surface to the crop and shifts the content by its offset.</summary>
        private void UpdateCropLayout()
        {
            // The surface takes the crop size and the canvas moves by the crop offset. Example: a
            // crop at (100, 50) moves the content by (-100, -50), so image pixel (100, 50) sits at
            // the surface's corner while annotations keep their coordinates.
            Surface.Width = _crop.Width;
            Surface.Height = _crop.Height;
            // The cropping does not change the anotations, it shifts the canvas by the crop offset
            Doc.RenderTransform = new TranslateTransform(-_crop.X, -_crop.Y);
            TxtSize.Text = Tr.Format("EditorImageSize", (int)_crop.Width, (int)_crop.Height);
        }

        /// <summary>
        /// Intersects the selection with the current crop, rounds to whole pixels and makes that
        /// the crop.
        /// </summary>
        private void ApplyCrop()
        {
            if(!(_cropRect is Rect selection))
                return;

            // Example: selection (10.4, 20.6) to (200.7, 150.2) inside a crop of (0, 0, 400, 300)
            // gives left 10, top 21, right 201, bottom 150, a 191 × 129 crop.
            double left = Math.Round(Math.Max(_crop.Left, selection.Left));
            double top = Math.Round(Math.Max(_crop.Top, selection.Top));
            double right = Math.Round(Math.Min(_crop.Right, selection.Right));
            double bottom = Math.Round(Math.Min(_crop.Bottom, selection.Bottom));
            // Crops under 2 pixels on a side are ignored and the selection stays.
            if(right - left < 2 || bottom - top < 2)
                return;

            // Done through the history so that Ctrl+Z brings the image back with its annotations
            BeginChange();
            // BeginChange has just stored the old crop, so undo brings the full image and its
            // annotations back.
            _crop = new Rect(left, top, right - left, bottom - top);
            _cropRect = null;
            UpdateCropLayout();
            UpdateCropChip();
            // Returns to the tool used before cropping, with Select as the fallback.
            SelectTool(_toolBeforeCrop == EditorTool.Crop ? EditorTool.Select : _toolBeforeCrop);
            _autoFit = true;
            // The fit waits for Loaded priority, after the scroller has measured the new surface
            // size.
            _ = Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(ZoomFit));
        }

        /// <summary>
        /// Removes the crop selection without cropping; does nothing when there is none.
        /// </summary>
        private void CancelCropSelection()
        {
            if(!_cropRect.HasValue)
                return;
            _cropRect = null;
            OverlayLayer.InvalidateVisual();
            UpdateCropChip();
        }

        private void CropApply_Click(object Sender, RoutedEventArgs E) => ApplyCrop();
        private void CropCancel_Click(object Sender, RoutedEventArgs E) => CancelCropSelection();

        /// <summary>
        /// Shows the size chip next to the crop selection, or hides it outside the Crop tool or
        /// without a selection.
        /// </summary>
        private void UpdateCropChip()
        {
            if(_tool != EditorTool.Crop || !(_cropRect is Rect rect))
            {
                CropChip.Visibility = Visibility.Collapsed;
                return;
            }
            TxtCropSize.Text = $"{Math.Round(rect.Width)} × {Math.Round(rect.Height)}";
            CropChip.Visibility = Visibility.Visible;
            // Measured before layout so its size is known when it is placed below.
            CropChip.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));

            Size size = CropChip.DesiredSize;
            // The chip hangs below the selection, aligned to its right edge, or above it when there is no room
            Point corner = ShapeLayer.TranslatePoint(new Point(rect.Right, rect.Bottom), ChipCanvas);
            // Example: corner (500, 400), a 120 × 30 chip and a 600 × 420 canvas give x 380 and y
            // 408; 408 + 30 passes 416, so y becomes 362. Both values are then kept 4 units inside
            // the canvas.
            double x = corner.X - size.Width;
            double y = corner.Y + 8;
            if(y + size.Height > ChipCanvas.ActualHeight - 4)
                y = corner.Y - size.Height - 8;
            x = Math.Max(4, Math.Min(ChipCanvas.ActualWidth - size.Width - 4, x));
            y = Math.Max(4, Math.Min(ChipCanvas.ActualHeight - size.Height - 4, y));
            Canvas.SetLeft(CropChip, x);
            Canvas.SetTop(CropChip, y);
        }

        //
        // Zoom
        //

        /// <summary>The zoom shown in the UI.</summary>
        private double DisplayZoom => _scale * _viewDpi;

        /// <summary>
        /// _scale is relative to the display dpi of the monitor the editor is shown on,
        /// so the editor is not bigger or smaller when moved to another monitor with different dpi.
        /// </summary>
        private void SetZoom(double Display, Point? Anchor = null)
        {
            // The displayed zoom is clamped, then divided by the scale factor to get _scale.
            Display = Math.Max(MinZoom, Math.Min(MaxZoom, Display));

            Point anchored = default;
            // The point under the cursor is turned into image coordinates before the scale
            // changes.
            if(Anchor is Point anchor)
                anchored = Scroller.TranslatePoint(anchor, Surface);   // image document coordinates under the cursor, the cursor stays over the same spot

            _scale = Display / _viewDpi;
            SurfaceScale.ScaleX = SurfaceScale.ScaleY = _scale;
            // From 200 % up the pixels are shown sharp; below that the image is smoothed.
            RenderOptions.SetBitmapScalingMode(BaseImage, Display >= 2 ? BitmapScalingMode.NearestNeighbor : BitmapScalingMode.HighQuality);
            if(_textBox != null)
                _textBox.BorderThickness = new Thickness(1 / _scale);

            // After layout the same image point has moved; scrolling by the difference puts it
            // back under the cursor.
            if(Anchor is Point a)
            {
                Scroller.UpdateLayout();
                Point after = Surface.TranslatePoint(anchored, Scroller);
                Scroller.ScrollToHorizontalOffset(Scroller.HorizontalOffset + after.X - a.X);
                Scroller.ScrollToVerticalOffset(Scroller.VerticalOffset + after.Y - a.Y);
            }
            TxtZoom.Text = $"{Math.Round(Display * 100)}%";
            // The overlay's line widths depend on _scale, so it must repaint after every zoom.
            OverlayLayer.InvalidateVisual();   // handles and the cropping selection are drawn in document coordinates and scaling makes them shrink
            UpdateCropChip();
        }

        /// <summary>Fits the image into the view, it is never scaled above the actual size.</summary>
        private void ZoomFit()
        {
            // A 50 unit margin is kept; before the scroller has a size the fit is skipped, and
            // Loaded or SizeChanged tries again.
            double availableWidth = Scroller.ActualWidth - 50;
            double availableHeight = Scroller.ActualHeight - 50;
            if(availableWidth <= 0 || availableHeight <= 0)
                return;
            // The fit is in units per image pixel; multiplied by the scale factor it is the
            // displayed zoom, capped at 100 %. Example: a 1000 × 700 view, a 3000 × 1500 crop and
            // a 1.5 monitor give min(0.317, 0.433) × 1.5, about 48 %.
            double fit = Math.Min(availableWidth / _crop.Width, availableHeight / _crop.Height);
            SetZoom(Math.Min(1.0, fit * _viewDpi));
            // Set after SetZoom, so the zoom keeps following window size changes.
            _autoFit = true;
        }

        /// <summary>Steps by 15 % and stops at 100 % when passing it, from below or from above.</summary>
        private void ZoomStep(bool In, Point? Anchor = null)
        {
            // Example: from 90 %, × 1.15 gives 103.5 %, which passes 100 % and becomes 100 %; from
            // 110 %, ÷ 1.15 gives 95.7 %, also 100 %. From exactly 100 % the next step goes on
            // normally.
            double zoom = DisplayZoom;
            double next = In ? zoom * 1.15 : zoom / 1.15;
            if(zoom < 1 && next > 1 || zoom > 1 && next < 1)
                next = 1;
            _autoFit = false;
            SetZoom(next, Anchor);
        }

        private void Scroller_PreviewMouseWheel(object Sender, MouseWheelEventArgs E)
        {
            // Without Ctrl the wheel scrolls as usual.
            if(!Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
                return;
            E.Handled = true;
            // The cursor position is the anchor, so the spot under it stays put while zooming.
            ZoomStep(E.Delta > 0, E.GetPosition(Scroller));
        }

        private void Scroller_SizeChanged(object Sender, SizeChangedEventArgs E)
        {
            // Only an auto fitted view follows the window size; a manual zoom keeps its value.
            if(_autoFit)
                ZoomFit();
        }

        private void Scroller_ScrollChanged(object Sender, ScrollChangedEventArgs E)
        {
            UpdateCropChip();   // the chip follows the selection when scrolling
        }

        private void ZoomIn_Click(object Sender, RoutedEventArgs E) => ZoomStep(true);
        private void ZoomOut_Click(object Sender, RoutedEventArgs E) => ZoomStep(false);
        private void ZoomFit_Click(object Sender, RoutedEventArgs E) => ZoomFit();
        private void ZoomActual_Click(object Sender, RoutedEventArgs E)
        {
            // 100 % is a manual zoom, so resizing no longer refits.
            _autoFit = false;
            SetZoom(1);
        }

        //
        // Keyboard
        //

        private void OnPreviewKeyDown(object Sender, KeyEventArgs E)
        {
            // With Alt held WPF reports the key as Key.System
            Key key = E.Key == Key.System ? E.SystemKey : E.Key;
            // Only handled keys are marked, so the rest reach the focused control.
            if(HandleKey(key, Keyboard.Modifiers.HasFlag(ModifierKeys.Control), Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)))
                E.Handled = true;
        }

        /// <summary>Returns false for keys it does not handle, those go on to the focused control.</summary>
        private bool HandleKey(Key key, bool ctrl, bool shift)
        {
            // While typing, only Escape and Ctrl+Enter are taken, both committing the text; every
            // other key goes to the box, so letters are typed instead of switching tools.
            if(_textBox != null && _textBox.IsKeyboardFocusWithin)
            {
                if(key == Key.Escape || (key == Key.Return && ctrl))
                {
                    CommitText();
                    return true;
                }
                return false;
            }

            // Ctrl shortcuts come first, so Ctrl+C copies while plain C picks the crop tool.
            if(ctrl)
            {
                switch(key)
                {
                    case Key.Z:      if(shift) Redo(); else Undo(); break;
                    case Key.Y:      Redo(); break;
                    case Key.C:      Copy(); break;
                    case Key.S:      if(shift) SaveAs(); else Save(); break;
                    case Key.D0:
                    case Key.NumPad0: ZoomFit(); break;
                    case Key.D1:
                    case Key.NumPad1: _autoFit = false; SetZoom(1); break;
                    case Key.OemPlus:
                    case Key.Add:    ZoomStep(true); break;
                    case Key.OemMinus:
                    case Key.Subtract: ZoomStep(false); break;
                    default: return false;
                }
                return true;
            }

            // Keys without Ctrl act on the editor. Shift only matters for the arrows.
            switch(key)
            {
                case Key.Delete:
                case Key.Back: DeleteSelected(); break;
                // Escape undoes the innermost thing first: the drag, then the crop selection, then
                // the selection.
                case Key.Escape:
                    if(_dragging)
                        CancelDrag();
                    else if(_cropRect.HasValue)
                        CancelCropSelection();
                    else
                        SetSelected(null);
                    break;
                // Enter applies a pending crop selection and otherwise does nothing.
                case Key.Return:
                    if(_cropRect.HasValue)
                        ApplyCrop();
                    break;
                case Key.Left:
                case Key.Right:
                case Key.Up:
                case Key.Down:
                    // Shift moves 10 pixels at a time, otherwise 1.
                    Nudge(key, shift ? 10 : 1);
                    break;
                // Tool shortcuts
                case Key.V: SelectTool(EditorTool.Select); break;
                case Key.R: SelectTool(EditorTool.Rectangle); break;
                case Key.E: SelectTool(EditorTool.Ellipse); break;
                case Key.A: SelectTool(EditorTool.Arrow); break;
                case Key.L: SelectTool(EditorTool.Line); break;
                case Key.P: SelectTool(EditorTool.Pen); break;
                case Key.H: SelectTool(EditorTool.Highlighter); break;
                case Key.T: SelectTool(EditorTool.Text); break;
                case Key.M: SelectTool(EditorTool.Mosaic); break;
                case Key.N: SelectTool(EditorTool.Marker); break;
                case Key.C: SelectTool(EditorTool.Crop); break;
                default: return false;
            }
            return true;
        }

        /// <summary>
        /// Each key press is its own history entry; nothing moves during a drag or without a
        /// selection.
        /// </summary>
        private void Nudge(Key Key, double Step)
        {
            if(_selected == null || _dragging)
                return;
            Vector delta = Key == Key.Left ? new Vector(-Step, 0) : Key == Key.Right ? new Vector(Step, 0)
                         : Key == Key.Up ? new Vector(0, -Step) : new Vector(0, Step);
            BeginChange();
            _selected.Move(delta);
            Redraw();
        }

        //
        // Copy, save, pin
        //

        private void Copy()
        {
            try
            {
                // The image is rendered at the time of copying, with an open text committed first.
                EditorImageIO.CopyToClipboard(Render());
                ShowToast(Tr.Get("EditorCopied"));
            }
            catch(Exception E)
            {
                // A failed copy shows an error and leaves the editor as it is.
                ErrorWindow.ShowError(E, Tr.Get("CopyFailed"), false);
            }
        }

        /// <summary>Saves the image to the editor's file, true on success.</summary>
        private bool Save()
        {
            // An editor without a file asks for a path instead.
            if(_filePath == null)
                return SaveAs();
            try
            {
                // The rendered image is written to the bound file; the current version then counts
                // as saved, which clears the dirty mark.
                EditorImageIO.Save(Render(), _filePath);
                EditorImageIO.AddToRecent(_filePath);
                _savedVersion = _version;
                UpdateState();
                ShowToast(Tr.Get("EditorSaved"));
                return true;
            }
            catch(Exception E)
            {
                // Returning false keeps Done and closing from going on after a failed save.
                ErrorWindow.ShowError(E, Tr.Get("EditorSaveFailed"), false);
                return false;
            }
        }

        private bool SaveAs()
        {
            // Rendering first commits an open text box before the dialog opens.
            BitmapSource image = Render();
            string path = EditorImageIO.AskSavePath(this, _filePath);
            // A cancelled dialog returns false, as a failed save does.
            if(path == null)
                return false;
            try
            {
                EditorImageIO.Save(image, path);
            }
            catch(Exception E)
            {
                ErrorWindow.ShowError(E, Tr.Get("EditorSaveFailed"), false);
                return false;
            }

            // only a path other than the current file is added to the recent list
            if(!string.Equals(Path.GetFullPath(path), _filePath, StringComparison.OrdinalIgnoreCase))
                EditorImageIO.AddToRecent(path);

            // From now on the editor is bound to the new file
            if(_filePath != null && OpenWindows.TryGetValue(_filePath, out ImageEditorWindow seen) && seen == this)
                _ = OpenWindows.Remove(_filePath);
            // The editor now belongs to the new path; the entry for the old path was removed only
            // if it pointed at this window, and any entry for the new path is replaced.
            _filePath = Path.GetFullPath(path);
            OpenWindows[_filePath] = this;
            _savedVersion = _version;
            UpdateState();
            ShowToast(Tr.Get("EditorSaved"));
            return true;
        }

        private void Copy_Click(object Sender, RoutedEventArgs E) => Copy();
        private void Save_Click(object Sender, RoutedEventArgs E) => Save();
        private void SaveAs_Click(object Sender, RoutedEventArgs E) => SaveAs();
        /// <summary>
        /// Pins a rendered copy; the editor stays open.
        /// </summary>
        private void Pin_Click(object Sender, RoutedEventArgs E) => PinWindow.Pin(Render());

        /// <summary>
        /// Saves first when there are changes and stays open if saving fails or is cancelled; the
        /// flag then lets Close pass OnClosing without asking again.
        /// </summary>
        private void Done_Click(object Sender, RoutedEventArgs E)
        {
            CommitText();
            if(IsDirty && !Save())
                return;
            _closeConfirmed = true;
            Close();
        }

        //
        // Window closed/save logic
        //

        private void OnClosing(object Sender, CancelEventArgs E)
        {
            // An open text box is committed before the dirty check, so typed text counts as a
            // change.
            CommitText();
            if(_closeConfirmed || !IsDirty)
                return;
            MessageWindow Dialog = new MessageWindow(Tr.Get("EditorUnsavedMessage"), Tr.Get("EditorUnsavedTitle"),
                Tr.Get("EditorSave"), Tr.Get("EditorDontSave"), MessageWindow.MessageIcon.Info) { Owner = this };
            _ = Dialog.ShowDialog();
            // Save keeps the window open if saving fails or is cancelled; Don't Save closes; any
            // other result, such as closing the dialog, cancels the close.
            switch(Dialog.WindowResultButton)
            {
                case MessageWindow.ResultButton.Button1:
                    if(!Save())
                        E.Cancel = true;
                    break;
                case MessageWindow.ResultButton.Button2:
                    break;
                default:
                    E.Cancel = true;
                    break;
            }
        }

        private void OnClosed(object Sender, EventArgs E)
        {
            // The entry is removed only if it still points at this window, so another editor using
            // the path keeps its entry.
            if(_filePath != null && OpenWindows.TryGetValue(_filePath, out ImageEditorWindow seen) && seen == this)
                _ = OpenWindows.Remove(_filePath);
        }

        //
        // Toast
        //

        private void ShowToast(string Text)
        {
            TxtToast.Text = Text;
            // Fades in over 150 ms, holds until 1400 ms and fades out by 1700 ms. Starting a new
            // animation replaces a running one, so quick saves restart the toast.
            DoubleAnimationUsingKeyFrames Anim = new DoubleAnimationUsingKeyFrames();
            Anim.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(150))));
            Anim.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(1400))));
            Anim.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(1700))));
            Toast.BeginAnimation(OpacityProperty, Anim);
        }
    }
}
