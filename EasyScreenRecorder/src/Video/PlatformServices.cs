using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;

namespace EasyScreenRecorder.Video
{
    public class PlatformServices : IPlatformServices
    {
        /// <summary>
        /// This is Point.Empty when the position cannot be read.
        /// </summary>
        public Point CursorPosition => Native.GetCursorPos(out var point) ? new Point(point.X, point.Y) : Point.Empty;

        /// <summary>
        /// ToList takes a snapshot, so callers do not enumerate screens again.
        /// </summary>
        public IEnumerable<IScreen> EnumerateScreens() =>
            System.Windows.Forms.Screen.AllScreens.Select(M => new ScreenInfo(M.Bounds, M.DeviceName)).ToList();

        /// <summary>The visible top-level windows with a title, topmost first.</summary>
        public IEnumerable<IWindow> EnumerateWindows()
        {
            var windows = new List<IWindow>();
            Native.EnumWindows((Hwnd, Param) =>
            {
                // Cloaked windows (suspended store apps, other desktops) count as visible but aren't on screen.
                if (Native.IsWindowVisible(Hwnd) && Native.GetWindowTextLength(Hwnd) > 0
                    && !(Native.DwmGetWindowAttribute(Hwnd, Native.DwmwaCloaked, out int cloaked, sizeof(int)) == 0 && cloaked != 0))
                    windows.Add(new WindowInfo(Hwnd));
                // Returning true keeps EnumWindows going through all windows.
                return true;
            }, IntPtr.Zero);
            return windows;
        }
    }

    public class ScreenInfo : IScreen
    {
        public ScreenInfo(Rectangle Rectangle, string DeviceName)
        {
            this.Rectangle = Rectangle;
            this.DeviceName = DeviceName;
        }

        public Rectangle Rectangle { get; }

        public string DeviceName { get; }
    }

    public class WindowInfo : IWindow
    {
        public WindowInfo(IntPtr Handle)
        {
            this.Handle = Handle;
        }

        public IntPtr Handle { get; }

        public bool IsAlive => Native.IsWindow(Handle);

        /// <summary>The visible frame (without the invisible resize borders), or the window rectangle without DWM.</summary>
        public Rectangle Rectangle
        {
            get
            {
                // 16 is the byte size of RECT (four ints). The code falls back to GetWindowRect
                // when DWM fails, and returns Empty when both fail.
                if (Native.DwmGetWindowAttribute(Handle, Native.DwmwaExtendedFrameBounds, out Native.RECT rect, 16) != 0
                    && !Native.GetWindowRect(Handle, out rect))
                    return Rectangle.Empty;
                return Rectangle.FromLTRB(rect.Left, rect.Top, rect.Right, rect.Bottom);
            }
        }

        public string Title
        {
            get
            {
                // +1 leaves room for the terminating null. A title that grows between the two
                // calls is cut short.
                var text = new StringBuilder(Native.GetWindowTextLength(Handle) + 1);
                Native.GetWindowText(Handle, text, text.Capacity);
                return text.ToString();
            }
        }

        /// <summary>
        /// Equality and hash go by handle only, so the same window from two enumerations compares
        /// equal.
        /// </summary>
        public override bool Equals(object Other) => Other is IWindow window && window.Handle == Handle;

        public override int GetHashCode() => Handle.GetHashCode();
    }
}
