/*
 * Puts the program's icon in the taskbar notification area and turns its clicks into calls
 * elsewhere. A left click runs the main view model's tray command. The menu handlers show the main
 * window, exit, toggle the screen pen overlay or open the capture toolbar. The icon image is drawn
 * in code when the control is built.
 */
using System.Windows;
using System.Windows.Controls;
using Hardcodet.Wpf.TaskbarNotification;
using EasyScreenRecorder.ViewModels;
using EasyScreenRecorder.Views.Overlays;

namespace EasyScreenRecorder.Views {
    public partial class TrayIcon : TaskbarIcon {

        public TrayIcon() {
            InitializeComponent();
            Icon = MakeIcon();
        }

        /// <summary>The program ships no icon file: a plain placeholder drawn here lets the icon show.</summary>
        private static System.Drawing.Icon MakeIcon()
        {
            using var Bitmap = new System.Drawing.Bitmap(32, 32);
            using (var Graphics = System.Drawing.Graphics.FromImage(Bitmap))
            {
                Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                // Draws a 24-pixel red disc with a 4-pixel margin on each side, centred in the
                // 32×32 bitmap.
                Graphics.FillEllipse(System.Drawing.Brushes.Red, 4, 4, 24, 24);
            }
            return System.Drawing.Icon.FromHandle(Bitmap.GetHicon());
        }

        private void OnTrayLeftMouseUp(object Sender, RoutedEventArgs E) => ServiceProvider.Get<MainViewModel>().TrayLeftClickCommand.ExecuteIfCan();

        private void ShowMainWindow_Click(object Sender, RoutedEventArgs E) => AppShell.ShowMainWindow();

        private void MenuExit_Click(object Sender, RoutedEventArgs E) => AppShell.Exit();

        private void ScreenPen_Click(object Sender, RoutedEventArgs E) => AnnotationOverlay.Toggle();

        private void CaptureToolbar_Click(object Sender, RoutedEventArgs E) => CaptureToolbar.Open();
    }
}
