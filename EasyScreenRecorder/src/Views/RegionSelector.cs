using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using EasyScreenRecorder.ViewModels;
using EasyScreenRecorder.Views.Overlays;
using Forms = System.Windows.Forms;

namespace EasyScreenRecorder.Views
{
    /// <summary>
    /// The frame around the region to record. It lies just outside the region and is kept out of
    /// captures; inside it, clicks go through to the windows below. Dragging an edge or a corner
    /// resizes the region, dragging the tab above it moves it. Hidden, never closed.
    /// </summary>
    public class RegionSelector : Window
    {
        /// <summary>
        /// These sizes are in device-independent units. Place scales the frame and tab to device
        /// pixels.
        /// </summary>
        private const double FrameWidth = 4;
        private const double TabHeight = 14;
        private const double CornerSize = 16;

        private readonly RegionSelectorViewModel _region;
        private readonly Border _frame;
        private readonly Border _tab;
        private HitType _dragging;
        private System.Drawing.Point _dragStart;
        private System.Drawing.Rectangle _regionStart;

        public RegionSelector(RegionSelectorViewModel Region)
        {
            _region = Region;
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            // With transparency and no background, the unpainted parts of the window take no mouse
            // input.
            Background = null;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            // The window is not activated when shown, so showing the frame leaves focus in the
            // window being used.
            ShowActivated = false;
            Topmost = true;

            _tab = new Border
            {
                Width = 48,
                Height = TabHeight,
                CornerRadius = new CornerRadius(4, 4, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Center,
                Cursor = Cursors.SizeAll,
            };
            _tab.SetResourceReference(Border.BackgroundProperty, "Brush.Accent");
            // No background: only the frame's stroke takes the mouse.
            _frame = new Border { BorderThickness = new Thickness(FrameWidth) };
            _frame.SetResourceReference(Border.BorderBrushProperty, "Brush.Accent");
            var grid = new Grid();
            // The tab row is exactly TabHeight tall, so Place can add the scaled tab height above
            // the frame.
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(TabHeight) });
            grid.RowDefinitions.Add(new RowDefinition());
            Grid.SetRow(_frame, 1);
            grid.Children.Add(_tab);
            grid.Children.Add(_frame);
            Content = grid;

            SourceInitialized += (S, E) =>
            {
                OverlayNative.ExcludeFromCapture(this);
                OverlayNative.MakeNonActivating(this);
                this.LockDpi();
                // Place needs the window handle, which exists only from SourceInitialized on.
                // Earlier calls return without placing.
                Place();
            };
            _region.PropertyChanged += (S, E) =>
            {
                if (E.PropertyName == nameof(RegionSelectorViewModel.SelectedRegion))
                    Place();
            };
            // The tab always moves the whole region, while the frame resizes by the part under the
            // pointer.
            _tab.MouseLeftButtonDown += (S, E) => BeginDrag(HitType.Body, E);
            _frame.MouseLeftButtonDown += (S, E) => BeginDrag(HitAt(E.GetPosition(_frame)), E);
            _frame.MouseMove += (S, E) =>
            {
                // The cursor is left alone during a drag so its shape does not change mid-resize.
                if (_dragging == HitType.None)
                    _frame.Cursor = CursorFor(HitAt(E.GetPosition(_frame)));
            };
            MouseMove += (S, E) =>
            {
                if (_dragging == HitType.None)
                    return;
                // The screen cursor position is in device pixels, the same units as the region.
                // The offset is measured from the press, and the window itself moves during the
                // drag, so window-relative points would not work here.
                var cursor = Forms.Cursor.Position;
                _region.SelectedRegion = RegionSelectorViewModel.Drag(_regionStart, _dragging, cursor.X - _dragStart.X, cursor.Y - _dragStart.Y);
            };
            MouseLeftButtonUp += (S, E) => EndDrag();
            LostMouseCapture += (S, E) => _dragging = HitType.None;
        }

        public IntPtr Handle => OverlayNative.Handle(this);

        private void BeginDrag(HitType Hit, MouseButtonEventArgs E)
        {
            _dragging = Hit;
            // This snapshots the pointer and the region. Every move then applies its full offset
            // to this starting region.
            _dragStart = Forms.Cursor.Position;
            _regionStart = _region.SelectedRegion;
            CaptureMouse();
            E.Handled = true;
        }

        private void EndDrag()
        {
            _dragging = HitType.None;
            ReleaseMouseCapture();
        }

        /// <summary>Which part of the frame a point on it is: near a corner, the corner, else its edge.</summary>
        private HitType HitAt(Point P)
        {
            // A point within CornerSize of two adjacent sides counts as that corner.
            bool left = P.X < CornerSize, right = P.X > _frame.ActualWidth - CornerSize;
            bool top = P.Y < CornerSize, bottom = P.Y > _frame.ActualHeight - CornerSize;
            if (top && left) return HitType.UpperLeft;
            if (top && right) return HitType.UpperRight;
            if (bottom && left) return HitType.LowerLeft;
            if (bottom && right) return HitType.LowerRight;
            // Away from the corners, the nearest edge.
            var edges = new[] { (P.X, HitType.Left), (_frame.ActualWidth - P.X, HitType.Right), (P.Y, HitType.Top), (_frame.ActualHeight - P.Y, HitType.Bottom) };
            Array.Sort(edges, (A, B) => A.Item1.CompareTo(B.Item1));
            return edges[0].Item2;
        }

        private static Cursor CursorFor(HitType Hit) => Hit switch
        {
            HitType.Left or HitType.Right => Cursors.SizeWE,
            HitType.Top or HitType.Bottom => Cursors.SizeNS,
            HitType.UpperLeft or HitType.LowerRight => Cursors.SizeNWSE,
            HitType.UpperRight or HitType.LowerLeft => Cursors.SizeNESW,
            _ => Cursors.SizeAll,
        };

        /// <summary>Puts the frame around the region, in device pixels.</summary>
        private void Place()
        {
            if (Handle == IntPtr.Zero)
                return;
            var region = _region.SelectedRegion;
            var (scaleX, scaleY) = Dpi.For(this);
            // Example: at 150 % scale the frame is 6 px and the tab 21 px. The window then starts
            // 6 px left of the region and 27 px above it, and is 12 px wider and 33 px taller.
            int frameX = (int)Math.Round(FrameWidth * scaleX), frameY = (int)Math.Round(FrameWidth * scaleY);
            var tab = (int)Math.Round(TabHeight * scaleY);
            OverlayNative.PlaceTopmost(this, region.X - frameX, region.Y - frameY - tab, region.Width + 2 * frameX, region.Height + 2 * frameY + tab);
        }
    }
}
