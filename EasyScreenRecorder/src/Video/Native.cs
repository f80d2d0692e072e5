using System;
using System.Runtime.InteropServices;
using System.Text;

namespace EasyScreenRecorder.Video
{
    /// <summary>The Win32 calls of the window list and the GDI capture. Coordinates are device pixels.</summary>
    internal static class Native
    {
        /// <summary>
        /// SrcCopy copies the source pixels. CaptureBlt also takes layered windows into the copy.
        /// </summary>
        public const int SrcCopy = 0x00CC0020;
        public const int CaptureBlt = 0x40000000;
        /// <summary>
        /// This is the CURSOR_SHOWING bit of CURSORINFO.Flags. When it is clear, the pointer is
        /// hidden.
        /// </summary>
        public const int CursorShowing = 1;
        /// <summary>
        /// DI_NORMAL draws the pointer with both its mask and its image.
        /// </summary>
        public const int DiNormal = 3;
        /// <summary>
        /// These are DWM attribute ids, passed as Attribute to DwmGetWindowAttribute.
        /// </summary>
        public const int DwmwaExtendedFrameBounds = 9;
        public const int DwmwaCloaked = 14;

        /// <summary>
        /// These layouts must match the Win32 structs field for field. Sequential keeps the order.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct RECT
        {
            public int Left, Top, Right, Bottom;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct POINT
        {
            public int X, Y;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct CURSORINFO
        {
            /// <summary>
            /// This must be set to the struct's size before GetCursorInfo, or the call fails.
            /// </summary>
            public int Size;
            public int Flags;
            public IntPtr Cursor;
            public POINT ScreenPos;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct ICONINFO
        {
            /// <summary>
            /// bool marshals as the 4-byte Win32 BOOL, which keeps the following fields at their
            /// offsets.
            /// </summary>
            public bool IsIcon;
            public int HotspotX;
            public int HotspotY;
            public IntPtr Mask;
            public IntPtr Color;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct BITMAPINFOHEADER
        {
            public int Size;
            public int Width;
            /// <summary>
            /// A negative height makes the DIB top-down.
            /// </summary>
            public int Height;
            public short Planes;
            public short BitCount;
            public int Compression;
            public int SizeImage;
            public int XPelsPerMeter;
            public int YPelsPerMeter;
            public int ClrUsed;
            public int ClrImportant;
        }

        /// <summary>
        /// Returning false stops EnumWindows. The delegate must stay alive for the whole call.
        /// </summary>
        public delegate bool EnumWindowsProc(IntPtr Hwnd, IntPtr Param);

        [DllImport("user32.dll")]
        public static extern bool EnumWindows(EnumWindowsProc Callback, IntPtr Param);

        [DllImport("user32.dll")]
        public static extern bool IsWindow(IntPtr Hwnd);

        [DllImport("user32.dll")]
        public static extern bool IsWindowVisible(IntPtr Hwnd);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern int GetWindowTextLength(IntPtr Hwnd);

        /// <summary>
        /// MaxCount includes the terminating null.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern int GetWindowText(IntPtr Hwnd, StringBuilder Text, int MaxCount);

        [DllImport("user32.dll")]
        public static extern bool GetWindowRect(IntPtr Hwnd, out RECT Rect);

        /// <summary>
        /// This returns an HRESULT, where 0 is success. Size is the byte size of Value.
        /// </summary>
        [DllImport("dwmapi.dll")]
        public static extern int DwmGetWindowAttribute(IntPtr Hwnd, int Attribute, out RECT Value, int Size);

        [DllImport("dwmapi.dll")]
        public static extern int DwmGetWindowAttribute(IntPtr Hwnd, int Attribute, out int Value, int Size);

        [DllImport("user32.dll")]
        public static extern bool GetCursorPos(out POINT Point);

        [DllImport("user32.dll")]
        public static extern bool GetCursorInfo(ref CURSORINFO Info);

        [DllImport("user32.dll")]
        public static extern bool GetIconInfo(IntPtr Icon, out ICONINFO Info);

        [DllImport("user32.dll")]
        public static extern bool DrawIconEx(IntPtr Hdc, int X, int Y, IntPtr Icon, int Width, int Height, int Step, IntPtr Brush, int Flags);

        [DllImport("user32.dll")]
        public static extern IntPtr GetDC(IntPtr Hwnd);

        [DllImport("user32.dll")]
        public static extern int ReleaseDC(IntPtr Hwnd, IntPtr Hdc);

        [DllImport("gdi32.dll")]
        public static extern IntPtr CreateCompatibleDC(IntPtr Hdc);

        [DllImport("gdi32.dll")]
        public static extern bool DeleteDC(IntPtr Hdc);

        [DllImport("gdi32.dll")]
        public static extern IntPtr CreateDIBSection(IntPtr Hdc, ref BITMAPINFOHEADER Info, int Usage, out IntPtr Bits, IntPtr Section, int Offset);

        [DllImport("gdi32.dll")]
        public static extern IntPtr SelectObject(IntPtr Hdc, IntPtr Object);

        [DllImport("gdi32.dll")]
        public static extern bool DeleteObject(IntPtr Object);

        [DllImport("gdi32.dll")]
        public static extern bool BitBlt(IntPtr Hdc, int X, int Y, int Width, int Height, IntPtr Source, int SourceX, int SourceY, int Rop);

        [DllImport("gdi32.dll")]
        public static extern bool GdiFlush();
    }
}
