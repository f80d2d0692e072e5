using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using EasyScreenRecorder.Views.Overlays;
using Forms = System.Windows.Forms;

namespace EasyScreenRecorder.Video
{
    /// <summary>
    /// Base of the pickers that cover all screens: a hint on the screen under the mouse, Esc or
    /// the right mouse button cancels, and the result (default when cancelled or closed) is
    /// handed on once.
    /// </summary>
    public abstract class PickerOverlay<T> : Window
    {
        private readonly Action<T> _onPicked;
        private readonly TextBlock _hint;
        private readonly double _hintTop;
        private bool _done;
        private bool _closed;

        protected PickerOverlay(Action<T> OnPicked, string Hint, double HintTop, Color Shade)
        {
            _onPicked = OnPicked;
            _hintTop = HintTop;
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            // A shade of at least alpha 1 makes the whole window take the mouse.
            Background = new SolidColorBrush(Shade);
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            Topmost = true;
            Cursor = Cursors.Cross;
            _hint = new TextBlock
            {
                Text = Hint,
                FontSize = 14,
                Foreground = Brushes.White,
                Background = new SolidColorBrush(Color.FromArgb(0xC0, 0, 0, 0)),
                Padding = new Thickness(12, 6, 12, 6),
                IsHitTestVisible = false,
            };
            Surface.Children.Add(_hint);
            Content = Surface;
            this.CoverVirtualScreen();

            SourceInitialized += (S, E) =>
            {
                // Placed in device pixels: with monitors of different scales the DIP size of the
                // virtual screen would not fit.
                this.LockDpi();
                var screen = Forms.SystemInformation.VirtualScreen;
                OverlayNative.PlaceTopmost(this, screen.X, screen.Y, screen.Width, screen.Height);
            };
            Loaded += (S, E) => PlaceHint();
            KeyDown += (S, E) =>
            {
                if (E.Key == Key.Escape)
                    Cancel();
            };
            MouseRightButtonUp += (S, E) => Cancel();
            Closed += (S, E) =>
            {
                _closed = true;
                Finish(default);
            };
        }

        protected Canvas Surface { get; } = new Canvas();

        protected Brush Accent => TryFindResource("Brush.Accent") as Brush ?? Brushes.DodgerBlue;

        public void Cancel() => Finish(default);

        /// <summary>Closes the picker, then hands on the result.</summary>
        protected void Finish(T Result)
        {
            if (_done)
                return;
            _done = true;
            if (!_closed)
                Close();
            _onPicked(Result);
        }

        /// <summary>A screen rectangle (device pixels) in this window's units.</summary>
        protected Rect FromScreen(System.Drawing.Rectangle Rectangle) =>
            new Rect(PointFromScreen(new Point(Rectangle.Left, Rectangle.Top)), PointFromScreen(new Point(Rectangle.Right, Rectangle.Bottom)));

        private void PlaceHint()
        {
            var screen = FromScreen(Forms.Screen.FromPoint(Forms.Cursor.Position).Bounds);
            _hint.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            Canvas.SetLeft(_hint, screen.Left + (screen.Width - _hint.DesiredSize.Width) / 2);
            Canvas.SetTop(_hint, screen.Top + _hintTop);
        }
    }
}
