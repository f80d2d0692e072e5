using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Forms = System.Windows.Forms;

namespace EasyScreenRecorder.Video
{
    /// <summary>A clear window over all screens: the window under the mouse is framed, a click picks it.</summary>
    public class VideoSourcePickerWindow : PickerOverlay<IWindow>
    {
        private const double DefaultHintTop = 96;

        private readonly List<IWindow> _windows;
        private readonly Border _frame;
        private IWindow _current;

        private VideoSourcePickerWindow(Predicate<IWindow> Filter, Action<IWindow> OnPicked)
            : base(OnPicked, Tr.Get("PickWindowHint"), DefaultHintTop, Color.FromArgb(1, 0, 0, 0))
        {
            // Topmost first, as EnumerateWindows gives them; this picker has no title and is not among them.
            _windows = ServiceProvider.Get<IPlatformServices>().EnumerateWindows().Where(M => Filter == null || Filter(M)).ToList();
            _frame = new Border
            {
                BorderBrush = Accent,
                BorderThickness = new Thickness(3),
                Background = new SolidColorBrush(Color.FromArgb(0x30, 0xFF, 0xFF, 0xFF)),
                Visibility = Visibility.Collapsed,
                IsHitTestVisible = false,
            };
            Surface.Children.Add(_frame);

            MouseMove += (S, E) => Track();
            MouseLeftButtonUp += (S, E) =>
            {
                Track();
                if (_current != null)
                    Finish(_current);
            };
        }

        private void Track()
        {
            var cursor = Forms.Cursor.Position;
            _current = _windows.FirstOrDefault(M => M.IsAlive && M.Rectangle.Contains(cursor));
            if (_current == null)
            {
                _frame.Visibility = Visibility.Collapsed;
                return;
            }
            var rect = FromScreen(_current.Rectangle);
            Canvas.SetLeft(_frame, rect.X);
            Canvas.SetTop(_frame, rect.Y);
            _frame.Width = rect.Width;
            _frame.Height = rect.Height;
            _frame.Visibility = Visibility.Visible;
        }

        /// <summary>The window the user clicks (among those Filter lets through), or null when cancelled.</summary>
        public static IWindow PickWindow(Predicate<IWindow> Filter)
        {
            IWindow result = null;
            new VideoSourcePickerWindow(Filter, M => result = M).ShowDialog();
            return result;
        }

        /// <summary>Shows the picker and returns at once; OnPicked gets the window, or null when cancelled.</summary>
        public static Window BeginPickWindow(Predicate<IWindow> Filter, Action<IWindow> OnPicked)
        {
            var window = new VideoSourcePickerWindow(Filter, OnPicked);
            window.Show();
            window.Activate();
            return window;
        }
    }
}
