using System.Drawing;

namespace EasyScreenRecorder.Models
{
    public class ImagingSystem : IImagingSystem
    {
        /// <summary>A copy of the image in the file, so the file is not kept open.</summary>
        public IBitmapImage LoadBitmap(string FileName)
        {
            using var image = Image.FromFile(FileName);
            return new GdiBitmapImage(new Bitmap(image));
        }
    }
}
