// Stands in for the image formats of ImageProcessor (namespace ImageProcessor.Formats; package not served here),
// with only what the image editor uses: encoders on System.Drawing's codecs at 24 or 32 bits per pixel.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace ImageProcessor.Formats
{
    public enum BitDepth
    {
        Bit24,
        Bit32
    }

    public class JpegFormat
    {
        public void Save(Stream Stream, Image Image, BitDepth BitDepth, int Quality) => FormatUtilities.Save(Stream, Image, BitDepth, ImageFormat.Jpeg, Quality);
    }

    public class PngFormat
    {
        public void Save(Stream Stream, Image Image, BitDepth BitDepth, int Quality) => FormatUtilities.Save(Stream, Image, BitDepth, ImageFormat.Png, null);
    }

    public class TiffFormat
    {
        public void Save(Stream Stream, Image Image, BitDepth BitDepth, int Quality) => FormatUtilities.Save(Stream, Image, BitDepth, ImageFormat.Tiff, null);
    }

    public class BitmapFormat
    {
        public void Save(Stream Stream, Image Image, BitDepth BitDepth, int Quality) => FormatUtilities.Save(Stream, Image, BitDepth, ImageFormat.Bmp, null);
    }

    public static class FormatUtilities
    {
        /// <summary>A new bitmap of <paramref name="Format"/> with the pixels and resolution of <paramref name="Source"/>.</summary>
        public static Bitmap DeepCloneImageFrame(Image Source, PixelFormat Format)
        {
            Bitmap Copy = new(Source.Width, Source.Height, Format);
            Copy.SetResolution(Source.HorizontalResolution, Source.VerticalResolution);
            using Graphics Graphics = Graphics.FromImage(Copy);
            // SourceCopy takes the pixels over as they are, alpha included, instead of blending them.
            Graphics.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
            Graphics.DrawImage(Source, new Rectangle(0, 0, Source.Width, Source.Height), 0, 0, Source.Width, Source.Height, GraphicsUnit.Pixel);
            return Copy;
        }

        /// <summary>Encodes <paramref name="Image"/> at the given depth; <paramref name="Quality"/> (0-100) only for codecs that take one.</summary>
        internal static void Save(Stream Stream, Image Image, BitDepth BitDepth, ImageFormat Format, int? Quality)
        {
            PixelFormat Wanted = BitDepth == BitDepth.Bit24 ? PixelFormat.Format24bppRgb : PixelFormat.Format32bppArgb;
            ImageCodecInfo Codec = Array.Find(ImageCodecInfo.GetImageEncoders(), C => C.FormatID == Format.Guid);
            using EncoderParameters Parameters = Quality.HasValue ? new EncoderParameters(1) : null;
            if (Parameters != null)
                Parameters.Param[0] = new EncoderParameter(Encoder.Quality, (long)Quality.Value);

            Bitmap Copy = Image.PixelFormat == Wanted ? null : DeepCloneImageFrame(Image, Wanted);
            try
            {
                (Copy ?? Image).Save(Stream, Codec, Parameters);
            }
            finally
            {
                Copy?.Dispose();
            }
        }
    }
}
