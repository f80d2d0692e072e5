// Stands in for the image processors of ImageProcessor (namespace ImageProcessor.Processing; package not served
// here), with only what the image editor uses, on System.Drawing. The colour processors and Pixelate change the
// frame in place and return it; Resize returns a new bitmap and disposes the frame it was given.
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace ImageProcessor.Processing
{
    public enum ResizeMode
    {
        /// <summary>Stretches to the target size without keeping the aspect ratio.</summary>
        Stretch
    }

    public class ResizeOptions
    {
        public Size Size { get; set; }
        public ResizeMode ResizeMode { get; set; }
    }

    public class PixelateOptions
    {
        public PixelateOptions(int Size, Rectangle Area)
        {
            this.Size = Size;
            this.Area = Area;
        }

        public int Size { get; }
        public Rectangle Area { get; }
    }

    /// <summary>Adds <c>Percentage</c> (-100..100) percent of full intensity to each colour channel.</summary>
    public class Brightness
    {
        private readonly int _percentage;

        public Brightness(int Percentage) => _percentage = Percentage;

        public Image ProcessImageFrame(object Factory, Image Frame) => ColorFilter.Apply(Frame, ColorFilter.Saturate(1), _percentage / 100f);
    }

    /// <summary>Scales each colour channel's distance from mid-grey by 1 + <c>Percentage</c> / 100.</summary>
    public class Contrast
    {
        private readonly int _percentage;

        public Contrast(int Percentage) => _percentage = Percentage;

        public Image ProcessImageFrame(object Factory, Image Frame)
        {
            float Factor = 1 + _percentage / 100f;
            float[] Rgb = { Factor, 0, 0, 0, Factor, 0, 0, 0, Factor };
            return ColorFilter.Apply(Frame, Rgb, 0.5f * (1 - Factor));
        }
    }

    /// <summary>Scales saturation by 1 + <c>Percentage</c> / 100; -100 gives grey.</summary>
    public class Saturation
    {
        private readonly int _percentage;

        public Saturation(int Percentage) => _percentage = Percentage;

        public Image ProcessImageFrame(object Factory, Image Frame) => ColorFilter.Apply(Frame, ColorFilter.Saturate(1 + _percentage / 100f), 0);
    }

    /// <summary>Turns the hue by <c>Degrees</c> around the grey axis.</summary>
    public class Hue
    {
        private readonly int _degrees;

        public Hue(int Degrees) => _degrees = Degrees;

        public Image ProcessImageFrame(object Factory, Image Frame)
        {
            double Angle = _degrees * Math.PI / 180;
            float C = (float)Math.Cos(Angle), S = (float)Math.Sin(Angle);
            // Rows are the source channels R, G, B; columns the resulting R, G, B.
            float[] Rgb =
            {
                0.213f + C * 0.787f - S * 0.213f, 0.213f - C * 0.213f + S * 0.143f, 0.213f - C * 0.213f - S * 0.787f,
                0.715f - C * 0.715f - S * 0.715f, 0.715f + C * 0.285f + S * 0.140f, 0.715f - C * 0.715f + S * 0.715f,
                0.072f - C * 0.072f + S * 0.928f, 0.072f - C * 0.072f - S * 0.283f, 0.072f + C * 0.928f + S * 0.072f
            };
            return ColorFilter.Apply(Frame, Rgb, 0);
        }
    }

    /// <summary>Takes the colour away; <c>Amount</c> is a percentage, 100 gives grey.</summary>
    public class Grayscale
    {
        private readonly float _amount;

        public Grayscale(float Amount) => _amount = Math.Clamp(Amount / 100f, 0, 1);

        public Image ProcessImageFrame(object Factory, Image Frame) => ColorFilter.Apply(Frame, ColorFilter.Saturate(1 - _amount), 0);
    }

    /// <summary>Fills each block of the area with the block's average colour.</summary>
    public class Pixelate
    {
        private readonly PixelateOptions _options;

        public Pixelate(PixelateOptions Options) => _options = Options;

        public Image ProcessImageFrame(object Factory, Image Frame)
        {
            Bitmap Bitmap = (Bitmap)Frame;
            Rectangle Area = Rectangle.Intersect(_options.Area, new Rectangle(Point.Empty, Bitmap.Size));
            int Size = Math.Max(1, _options.Size);
            if (Area.IsEmpty || Size == 1)
                return Frame;

            BitmapData Data = Bitmap.LockBits(Area, ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
            try
            {
                int Width = Area.Width;
                int[] Pixels = new int[Width * Area.Height];
                // A 32-bit row is always Width * 4 bytes long, so the rows lie back to back.
                Marshal.Copy(Data.Scan0, Pixels, 0, Pixels.Length);
                for (int Y = 0; Y < Area.Height; Y += Size)
                {
                    for (int X = 0; X < Width; X += Size)
                    {
                        int Right = Math.Min(X + Size, Width), Bottom = Math.Min(Y + Size, Area.Height);
                        long A = 0, R = 0, G = 0, B = 0;
                        for (int Row = Y; Row < Bottom; Row++)
                            for (int Col = X; Col < Right; Col++)
                            {
                                int P = Pixels[Row * Width + Col];
                                A += (P >> 24) & 255; R += (P >> 16) & 255; G += (P >> 8) & 255; B += P & 255;
                            }
                        int Count = (Right - X) * (Bottom - Y);
                        int Average = (int)(A / Count) << 24 | (int)(R / Count) << 16 | (int)(G / Count) << 8 | (int)(B / Count);
                        for (int Row = Y; Row < Bottom; Row++)
                            Array.Fill(Pixels, Average, Row * Width + X, Right - X);
                    }
                }
                Marshal.Copy(Pixels, 0, Data.Scan0, Pixels.Length);
            }
            finally
            {
                Bitmap.UnlockBits(Data);
            }
            return Frame;
        }
    }

    public class Resize
    {
        private readonly ResizeOptions _options;

        public Resize(ResizeOptions Options) => _options = Options;

        public Image ProcessImageFrame(object Factory, Image Frame)
        {
            Size Target = _options.Size;
            Bitmap Resized = new(Target.Width, Target.Height, PixelFormat.Format32bppArgb);
            Resized.SetResolution(Frame.HorizontalResolution, Frame.VerticalResolution);
            using (Graphics Graphics = Graphics.FromImage(Resized))
            using (ImageAttributes Attributes = new())
            {
                // TileFlipXY keeps the bicubic filter from pulling in dark edges.
                Attributes.SetWrapMode(WrapMode.TileFlipXY);
                Graphics.CompositingMode = CompositingMode.SourceCopy;
                Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                Graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
                Graphics.DrawImage(Frame, new Rectangle(Point.Empty, Target), 0, 0, Frame.Width, Frame.Height, GraphicsUnit.Pixel, Attributes);
            }
            Frame.Dispose();
            return Resized;
        }
    }

    internal static class ColorFilter
    {
        /// <summary>
        /// Redraws <paramref name="Frame"/> through a colour matrix: <paramref name="Rgb"/> holds 3x3 weights
        /// (rows: source R, G, B; columns: resulting R, G, B), <paramref name="Offset"/> is added to each channel
        /// (1 = full intensity). Alpha is kept.
        /// </summary>
        public static Image Apply(Image Frame, float[] Rgb, float Offset)
        {
            ColorMatrix Matrix = new(new[]
            {
                new[] { Rgb[0], Rgb[1], Rgb[2], 0, 0 },
                new[] { Rgb[3], Rgb[4], Rgb[5], 0, 0 },
                new[] { Rgb[6], Rgb[7], Rgb[8], 0, 0 },
                new[] { 0f, 0, 0, 1, 0 },
                new[] { Offset, Offset, Offset, 0, 1 }
            });
            using Bitmap Copy = new(Frame);
            using Graphics Graphics = Graphics.FromImage(Frame);
            using ImageAttributes Attributes = new();
            Attributes.SetColorMatrix(Matrix);
            Graphics.CompositingMode = CompositingMode.SourceCopy;
            Graphics.DrawImage(Copy, new Rectangle(0, 0, Frame.Width, Frame.Height), 0, 0, Frame.Width, Frame.Height, GraphicsUnit.Pixel, Attributes);
            return Frame;
        }

        /// <summary>Weights that scale saturation by <paramref name="Factor"/> around the luminance (0 = grey, 1 = unchanged).</summary>
        public static float[] Saturate(float Factor)
        {
            float R = 0.3086f * (1 - Factor), G = 0.6094f * (1 - Factor), B = 0.0820f * (1 - Factor);
            return new[] { R + Factor, R, R, G, G + Factor, G, B, B, B + Factor };
        }
    }
}
