using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace EasyScreenRecorder.Video
{
    /// <summary>
    /// GDI (BitBlt) capture of a screen area. Area is read at every frame, so a moving window or
    /// the area around the mouse is followed; the frame keeps the size of the first area.
    /// </summary>
    public class GdiImageProvider : IImageProvider
    {
        private const int Blackness = 0x00000042;

        private readonly Func<Rectangle> _area;
        private readonly bool _includeCursor;
        private readonly bool _pointerOnly;
        private readonly IntPtr _screenDc;
        private readonly IntPtr _memoryDc;
        private readonly IntPtr _dib;
        private readonly IntPtr _oldBitmap;
        private readonly IntPtr _bits;
        private bool _disposed;

        /// <param name="PointerOnly">Frames show only the mouse pointer, on black.</param>
        public GdiImageProvider(Func<Rectangle> Area, bool IncludeCursor, bool PointerOnly = false)
        {
            var area = Area();
            if (area.Width <= 0 || area.Height <= 0)
                throw new ArgumentException("The area to record is empty.", nameof(Area));

            _area = Area;
            _includeCursor = IncludeCursor || PointerOnly;
            _pointerOnly = PointerOnly;
            Width = area.Width;
            Height = area.Height;

            _screenDc = Native.GetDC(IntPtr.Zero);
            _memoryDc = Native.CreateCompatibleDC(_screenDc);
            // A negative height makes the bitmap top-down, as the frames are.
            var header = new Native.BITMAPINFOHEADER
            {
                Size = Marshal.SizeOf<Native.BITMAPINFOHEADER>(),
                Width = Width,
                Height = -Height,
                Planes = 1,
                BitCount = 32,
            };
            _dib = Native.CreateDIBSection(_memoryDc, ref header, 0, out _bits, IntPtr.Zero, 0);
            if (_dib == IntPtr.Zero)
            {
                Dispose();
                throw new ExternalException("Could not create the capture bitmap.");
            }
            _oldBitmap = Native.SelectObject(_memoryDc, _dib);
        }

        public int Width { get; }

        public int Height { get; }

        public Point? ScreenOrigin { get; private set; }

        /// <summary>Another way to take the screen's pixels at Origin into Bits (Width x Height, BGRA); false leaves it to BitBlt.</summary>
        protected virtual bool CopyScreen(Point Origin, IntPtr Bits) => false;

        public void Capture(byte[] Buffer)
        {
            var area = _area();
            if (_pointerOnly)
                Native.BitBlt(_memoryDc, 0, 0, Width, Height, IntPtr.Zero, 0, 0, Blackness);
            else if (!CopyScreen(area.Location, _bits))
                Native.BitBlt(_memoryDc, 0, 0, Width, Height, _screenDc, area.X, area.Y, Native.SrcCopy | Native.CaptureBlt);
            ScreenOrigin = area.Location;
            if (_includeCursor)
                DrawCursor(_memoryDc, area.Location);
            Native.GdiFlush();

            var length = Width * Height * 4;
            Marshal.Copy(_bits, Buffer, 0, length);
            // GDI leaves the alpha byte at 0: the frames are opaque.
            var pixels = MemoryMarshal.Cast<byte, uint>(Buffer.AsSpan(0, length));
            for (var i = 0; i < pixels.Length; i++)
                pixels[i] |= 0xFF000000;
        }

        /// <summary>Draws the mouse pointer, when it is shown, into a device context whose top-left is Origin on screen.</summary>
        private static void DrawCursor(IntPtr Hdc, Point Origin)
        {
            var info = new Native.CURSORINFO { Size = Marshal.SizeOf<Native.CURSORINFO>() };
            if (!Native.GetCursorInfo(ref info) || (info.Flags & Native.CursorShowing) == 0 || !Native.GetIconInfo(info.Cursor, out var icon))
                return;
            Native.DeleteObject(icon.Mask);
            if (icon.Color != IntPtr.Zero)
                Native.DeleteObject(icon.Color);
            Native.DrawIconEx(Hdc, info.ScreenPos.X - icon.HotspotX - Origin.X, info.ScreenPos.Y - icon.HotspotY - Origin.Y,
                info.Cursor, 0, 0, 0, IntPtr.Zero, Native.DiNormal);
        }

        public virtual void Dispose()
        {
            if (_disposed)
                return;
            _disposed = true;
            if (_oldBitmap != IntPtr.Zero)
                Native.SelectObject(_memoryDc, _oldBitmap);
            if (_dib != IntPtr.Zero)
                Native.DeleteObject(_dib);
            Native.DeleteDC(_memoryDc);
            Native.ReleaseDC(IntPtr.Zero, _screenDc);
        }
    }
}
