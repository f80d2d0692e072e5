using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace EasyScreenRecorder
{
    public static class WpfExtensions
    {
        private const int WmDpiChanged = 0x02E0;
        private const uint SwpNoSize = 0x0001;
        private const uint SwpNoZOrder = 0x0004;
        private const uint SwpNoActivate = 0x0010;

        [DllImport("user32.dll")]
        private static extern bool SetWindowPos(IntPtr Hwnd, IntPtr InsertAfter, int X, int Y, int Cx, int Cy, uint Flags);

        /// <summary>Shows the window, restores it when minimized and brings it to the front.</summary>
        public static void ShowAndFocus(this Window Window)
        {
            Window.Show();
            if (Window.WindowState == WindowState.Minimized)
                Window.WindowState = WindowState.Normal;
            Window.Activate();
            Window.Focus();
        }

        /// <summary>
        /// Moves the window's top-left corner to the corner of Area (device pixels), so that the
        /// window takes that monitor's scale before its final position is worked out.
        /// </summary>
        public static void MoveToMonitor(this Window Window, System.Drawing.Rectangle Area)
        {
            IntPtr handle = new WindowInteropHelper(Window).EnsureHandle();
            SetWindowPos(handle, IntPtr.Zero, Area.X, Area.Y, 0, 0, SwpNoSize | SwpNoZOrder | SwpNoActivate);
        }

        /// <summary>
        /// Moves the window onto the primary monitor and returns that monitor's working area
        /// (or its full bounds when WorkingArea is false) in the window's units.
        /// </summary>
        public static Rect MoveToPrimaryScreen(this Window Window, bool WorkingArea)
        {
            System.Windows.Forms.Screen primary = System.Windows.Forms.Screen.PrimaryScreen;
            System.Drawing.Rectangle area = WorkingArea ? primary.WorkingArea : primary.Bounds;
            Window.MoveToMonitor(area);
            var (x, y) = Dpi.For(Window);
            return new Rect(area.X / x, area.Y / y, area.Width / x, area.Height / y);
        }

        /// <summary>Places the window over all monitors.</summary>
        public static void CoverVirtualScreen(this Window Window)
        {
            Window.WindowStartupLocation = WindowStartupLocation.Manual;
            Window.Left = SystemParameters.VirtualScreenLeft;
            Window.Top = SystemParameters.VirtualScreenTop;
            Window.Width = SystemParameters.VirtualScreenWidth;
            Window.Height = SystemParameters.VirtualScreenHeight;
        }

        /// <summary>
        /// Keeps the window at the scale it was created with: WM_DPICHANGED is swallowed, so WPF
        /// neither rescales nor resizes it when it moves to another monitor. Needs the handle.
        /// </summary>
        public static void LockDpi(this Window Window)
        {
            HwndSource.FromHwnd(new WindowInteropHelper(Window).Handle)?.AddHook(
                (IntPtr Hwnd, int Msg, IntPtr WParam, IntPtr LParam, ref bool Handled) =>
                {
                    if (Msg == WmDpiChanged)
                        Handled = true;
                    return IntPtr.Zero;
                });
        }

        public static void WriteToClipboard(this string Text) => Clipboard.SetText(Text ?? "");

        /// <summary>Turns a rectangle in units of the system scale into device pixels.</summary>
        public static System.Drawing.Rectangle ApplyDpi(this System.Drawing.RectangleF Rect) =>
            System.Drawing.Rectangle.Round(new System.Drawing.RectangleF(Rect.X * Dpi.X, Rect.Y * Dpi.Y, Rect.Width * Dpi.X, Rect.Height * Dpi.Y));
    }
}
