using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using EasyScreenRecorder.Models;

namespace EasyScreenRecorder.Video
{
    public static class ScreenShot
    {
        /// <summary>A GDI capture of Region (device pixels), with the mouse pointer when IncludeCursor.</summary>
        public static IBitmapImage Capture(Rectangle Region, bool IncludeCursor = false)
        {
            using var provider = new GdiImageProvider(() => Region, IncludeCursor);
            return Capture(provider);
        }

        /// <summary>One frame of Provider as an opaque bitmap.</summary>
        public static IBitmapImage Capture(IImageProvider Provider)
        {
            var buffer = new byte[Provider.Width * Provider.Height * 4];
            Provider.Capture(buffer);

            var bitmap = new Bitmap(Provider.Width, Provider.Height, PixelFormat.Format32bppRgb);
            var data = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.WriteOnly, PixelFormat.Format32bppRgb);
            // 32-bit rows have no padding, so the frame is copied in one piece.
            Marshal.Copy(buffer, 0, data.Scan0, buffer.Length);
            bitmap.UnlockBits(data);
            return new GdiBitmapImage(bitmap);
        }
    }
}
