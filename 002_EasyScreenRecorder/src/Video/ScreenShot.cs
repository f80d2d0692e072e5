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
            var buffer = new byte[provider.Width * provider.Height * 4];
            provider.Capture(buffer);

            var bitmap = new Bitmap(provider.Width, provider.Height, PixelFormat.Format32bppArgb);
            var data = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            Marshal.Copy(buffer, 0, data.Scan0, buffer.Length);
            bitmap.UnlockBits(data);
            return new GdiBitmapImage(bitmap);
        }
    }
}
