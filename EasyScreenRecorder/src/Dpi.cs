using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace EasyScreenRecorder
{
    // Effective DPI scale per axis (1.0 = 96 dpi), so callers do not each redo
    // the Visual -> PresentationSource -> CompositionTarget.TransformToDevice
    // chain.
    //   X / Y        - the system scale from GetDeviceCaps, or from a temporary
    //                  HwndSource when that reports nothing.
    //   For(Visual)  - the scale of the composition target a visual is shown
    //                  in; falls back to X / Y.
    //   ForPoint /   - the scale of the monitor nearest a screen point / a
    //   ForRect        screen rectangle, when the process is per-monitor aware.
    public class Dpi
    {
        /// <summary>
        /// Dividing these by 96 gives the scale, e.g. 144 dpi / 96 = 1.5.
        /// </summary>
        private const int LogPixelsX = 88;   // GetDeviceCaps: horizontal dots per inch
        private const int LogPixelsY = 90;   // GetDeviceCaps: vertical dots per inch
        /// <summary>
        /// Never yields a null monitor for a point or rectangle off every screen.
        /// </summary>
        private const int MonitorDefaultToNearest = 2;
        /// <summary>
        /// Effective DPI includes the user's scaling setting, matching what WPF renders with.
        /// </summary>
        private const int MdtEffectiveDpi = 0;
        /// <summary>
        /// Only full per-monitor awareness enables the per-monitor queries below.
        /// </summary>
        private const int ProcessPerMonitorDpiAware = 2;

        [DllImport("user32.dll")]
        private static extern IntPtr GetDC(IntPtr Hwnd);
        [DllImport("user32.dll")]
        private static extern int ReleaseDC(IntPtr Hwnd, IntPtr Hdc);
        [DllImport("gdi32.dll")]
        private static extern int GetDeviceCaps(IntPtr Hdc, int Index);

        [DllImport("user32.dll")]
        private static extern IntPtr MonitorFromPoint(POINT Point, int Flags);
        [DllImport("user32.dll")]
        private static extern IntPtr MonitorFromRect(ref RECT Rect, int Flags);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr GetModuleHandle(string ModuleName);
        [DllImport("kernel32.dll", CharSet = CharSet.Ansi, BestFitMapping = false)]
        private static extern IntPtr GetProcAddress(IntPtr Module, string ProcName);
        [DllImport("shcore.dll")]
        private static extern int GetDpiForMonitor(IntPtr Monitor, int DpiType, out uint DpiX, out uint DpiY);
        [DllImport("shcore.dll")]
        private static extern int GetProcessDpiAwareness(IntPtr Process, out int Awareness);

        static Dpi()
        {
            // (0, 0) when the screen device context reports no DPI.
            var configured = GetSystemDpi();
            float x = configured.X, y = configured.Y;

            // Fall back to the device transform of a temporary HwndSource.
            if (x <= 0 || y <= 0)
            {
                // The temporary window exists only to read its device transform and is disposed
                // straight away.
                var source = new HwndSource(new HwndSourceParameters());
                try
                {
                    if (source.CompositionTarget != null)
                    {
                        Matrix matrix = source.CompositionTarget.TransformToDevice;
                        x = (float)matrix.M11;
                        y = (float)matrix.M22;
                    }
                }
                finally
                {
                    source?.Dispose();
                }
            }

            X = x;
            Y = y;
            // Computed once; a change of awareness after start-up is not picked up.
            PerMonitor = DetectPerMonitor();
        }

        public static float X { get; }
        public static float Y { get; }

        // True when the process is per-monitor DPI aware on a system that
        // offers GetDpiForWindow, and WPF scaling for DPI changes is not
        // switched off.
        public static bool PerMonitor { get; }

        // GetDpiForWindow is Windows 10 1607 / Server 2016 and newer; detecting
        // it instead of the OS version makes the same binary adapt at run time.
        private static bool DetectPerMonitor()
        {
            try
            {
                IntPtr User32 = GetModuleHandle("user32.dll");
                if (User32 == IntPtr.Zero || GetProcAddress(User32, "GetDpiForWindow") == IntPtr.Zero)
                    return false;
                int Awareness;
                // IntPtr.Zero queries the current process; a failed call counts as not aware.
                if (GetProcessDpiAwareness(IntPtr.Zero, out Awareness) != 0 || Awareness != ProcessPerMonitorDpiAware)
                    return false;
                // WPF opted out of scaling on DPI changes: use non-aware
                // coordinates.
                if (AppContext.TryGetSwitch("Switch.System.Windows.DoNotScaleForDpiChanges", out bool DoNotScaleForDpiChanges) && DoNotScaleForDpiChanges)
                    return false;
                return true;
            }
            catch (DllNotFoundException) { return false; }
            catch (EntryPointNotFoundException) { return false; }
        }

        // The Visual's own monitor scale, or the system scale outside a
        // composition target.
        public static (float, float) For(Visual Visual)
        {
            if (Visual != null)
            {
                // A window without a handle has no source yet, so it falls back to the system
                // scale instead of creating one.
                PresentationSource Source = Visual is Window Window
                    ? (new WindowInteropHelper(Window).Handle == IntPtr.Zero ? null : HwndSource.FromHwnd(new WindowInteropHelper(Window).Handle))
                    : PresentationSource.FromVisual(Visual);
                Matrix? Matrix = Source?.CompositionTarget?.TransformToDevice;
                // A zero or negative transform is ignored, so callers never divide by zero.
                if (Matrix != null && Matrix.Value.M11 > 0 && Matrix.Value.M22 > 0)
                    return ((float)Matrix.Value.M11, (float)Matrix.Value.M22);
            }
            return (X, Y);
        }

        public static (float, float) ForPoint(System.Drawing.Point Point)
        {
            if (!PerMonitor)
                return (X, Y);
            // The Win32 POINT is passed by value; MonitorFromPoint takes it that way.
            return ForMonitor(MonitorFromPoint(new POINT { X = Point.X, Y = Point.Y }, MonitorDefaultToNearest));
        }

        public static (float, float) ForRect(System.Drawing.Rectangle Rectangle)
        {
            if (!PerMonitor)
                return (X, Y);
            var Rect = new RECT { Left = Rectangle.Left, Top = Rectangle.Top, Right = Rectangle.Right, Bottom = Rectangle.Bottom };
            return ForMonitor(MonitorFromRect(ref Rect, MonitorDefaultToNearest));
        }

        private static (float, float) ForMonitor(IntPtr Monitor)
        {
            if (Monitor == IntPtr.Zero)
                return (X, Y);
            // Both missing-library errors fall back to the system scale, as on systems without
            // shcore.
            try
            {
                uint DpiX, DpiY;
                // GetDpiForMonitor is Windows 8.1+; in 8.0 shcore.dll exists
                // without the entry point.
                if (GetDpiForMonitor(Monitor, MdtEffectiveDpi, out DpiX, out DpiY) == 0 && DpiX > 0 && DpiY > 0)
                    return ((float)(DpiX / 96d), (float)(DpiY / 96d));
            }
            catch (DllNotFoundException) { }
            catch (EntryPointNotFoundException) { }
            return (X, Y);
        }

        // (0, 0) when the screen device context reports no DPI.
        private static (float X, float Y) GetSystemDpi()
        {
            IntPtr Dc = GetDC(IntPtr.Zero);
            if (Dc == IntPtr.Zero)
                return (0, 0);
            try
            {
                int X = GetDeviceCaps(Dc, LogPixelsX),
                    Y = GetDeviceCaps(Dc, LogPixelsY);
                // Both axes are zeroed if either is unreported, so the static constructor falls
                // back as a pair.
                return (X > 0 && Y > 0 ? (float)(X / 96d) : 0, X > 0 && Y > 0 ? (float)(Y / 96d) : 0);
            }
            finally
            {
                // Every DC obtained by GetDC must be released, even when GetDeviceCaps throws.
                ReleaseDC(IntPtr.Zero, Dc);
            }
        }

        private struct POINT { public int X, Y; }
        private struct RECT { public int Left, Top, Right, Bottom; }
    }
}
