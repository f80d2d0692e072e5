using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using EasyScreenRecorder.ViewModels;
using Tao.CustomControl;

namespace EasyScreenRecorder.Video
{
    /// <summary>The screens as small pictures, placed as they are arranged; a click picks one.</summary>
    public class ScreenPickerWindow : AppWindow
    {
        /// <summary>The width of the picture of all screens, in DIPs.</summary>
        private const double PictureWidth = 640;

        private IScreen _picked;

        private ScreenPickerWindow(IScreen[] Screens)
        {
            Title = Tr.Get("PickScreenTitle");
            SizeToContent = SizeToContent.WidthAndHeight;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // Topmost keeps the picker above the windows whose screens it shows.
            Topmost = true;
            KeyDown += (S, E) =>
            {
                if (E.Key == Key.Escape)
                    Close();
            };

            // One scale is used for both axes, so the picture keeps the aspect of the virtual
            // screen. For example, a 3840 DIP wide virtual screen gives 640 / 3840 = 1/6.
            var scale = PictureWidth / SystemParameters.VirtualScreenWidth;
            var canvas = new Canvas
            {
                Width = PictureWidth,
                Height = SystemParameters.VirtualScreenHeight * scale,
                Margin = new Thickness(16),
            };
            for (var i = 0; i < Screens.Length; i++)
            {
                // Each tile's size and position come from the view model with the same scale, so
                // the tiles sit as the screens are arranged.
                var screen = new ScreenPickerViewModel(Screens[i], scale);
                var tile = new Border
                {
                    Width = screen.Width,
                    Height = screen.Height,
                    Background = screen.Image,
                    BorderThickness = new Thickness(2),
                    Cursor = Cursors.Hand,
                    ToolTip = screen.Screen.DeviceName,
                    Child = new TextBlock
                    {
                        Text = (i + 1).ToString(),
                        FontSize = 28,
                        Foreground = Brushes.White,
                        Background = new SolidColorBrush(Color.FromArgb(0x80, 0, 0, 0)),
                        Padding = new Thickness(10, 2, 10, 2),
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                    },
                };
                // A resource reference, not a fixed brush, so the border follows theme changes;
                // hovering swaps it to the accent brush.
                tile.SetResourceReference(Border.BorderBrushProperty, "Brush.Border");
                tile.MouseEnter += (S, E) => tile.SetResourceReference(Border.BorderBrushProperty, "Brush.Accent");
                tile.MouseLeave += (S, E) => tile.SetResourceReference(Border.BorderBrushProperty, "Brush.Border");
                tile.MouseLeftButtonUp += (S, E) =>
                {
                    // The pick is stored before Close, so PickScreen reads it once ShowDialog
                    // returns; Escape or closing the window leaves it null.
                    _picked = screen.Screen;
                    Close();
                };
                Canvas.SetLeft(tile, screen.Left);
                Canvas.SetTop(tile, screen.Top);
                canvas.Children.Add(tile);
            }
            Content = canvas;
        }

        /// <summary>The screen the user clicks, or null when cancelled; with one screen, that one without asking.</summary>
        public static IScreen PickScreen()
        {
            var screens = ServiceProvider.Get<IPlatformServices>().EnumerateScreens().ToArray();
            // With no screens this returns null, and with one it returns that screen; neither case
            // shows a window.
            if (screens.Length <= 1)
                return screens.FirstOrDefault();
            var window = new ScreenPickerWindow(screens);
            window.ShowDialog();
            return window._picked;
        }
    }
}
