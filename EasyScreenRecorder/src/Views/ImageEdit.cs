using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using ImageProcessor;
using ImageProcessor.Formats;
using ImageProcessor.Processing;
using ImageProcessor.Quantizers;

namespace EasyScreenRecorder.Views
{
    /// <summary>One non-destructive editing operation of the image editor.</summary>
    internal sealed class ImageOp
    {
        /// <summary>
        /// Width doubles as the block size for Pixelate; Height and Mode are used only by Resize.
        /// </summary>
        private ImageOp(ImageOpKind Kind, int Width = 0, int Height = 0, ResizeMode Mode = ResizeMode.Stretch)
        {
            this.Kind = Kind;
            this.Width = Width;
            this.Height = Height;
            this.Mode = Mode;
        }

        public ImageOpKind Kind { get; }
        public int Width { get; }
        public int Height { get; }
        public ResizeMode Mode { get; }

        /// <summary>An operation without parameters: rotations, reflections, grayscale.</summary>
        public static ImageOp Simple(ImageOpKind Kind) => new(Kind);

        /// <summary>Pixelates along <paramref name="BlockSize"/> pixels of the original image.</summary>
        public static ImageOp Pixelate(int BlockSize) => new(ImageOpKind.Pixelate, BlockSize);

        /// <summary>Resamples to an absolute target size; only this operation changes the output size.</summary>
        public static ImageOp Resize(int Width, int Height, ResizeMode Mode) => new(ImageOpKind.Resize, Width, Height, Mode);
    }

    /// <summary>
    /// The complete, immutable description of an in-place edit of one image.
    /// </summary>
    /// <remarks>
    /// Immutable by construction — every edit yields a new state. The operation sequence is
    /// replayed by <see cref="ImageEdits.Render"/>; the color adjusters are applied last.
    /// </remarks>
    internal sealed class ImageEditState
    {
        private ImageEditState(IReadOnlyList<ImageOp> Ops, int Brightness, int Contrast, int Saturation, int Hue)
        {
            this.Ops = Ops;
            this.Brightness = Brightness;
            this.Contrast = Contrast;
            this.Saturation = Saturation;
            this.Hue = Hue;
        }

        public static readonly ImageEditState Empty = new(Array.Empty<ImageOp>(), 0, 0, 0, 0);

        public IReadOnlyList<ImageOp> Ops { get; }

        public int Brightness { get; }
        public int Contrast { get; }
        public int Saturation { get; }
        public int Hue { get; }

        public bool HasColorAdjust => Brightness != 0 || Contrast != 0 || Saturation != 0 || Hue != 0;
        public bool IsEmpty => Ops.Count == 0 && !HasColorAdjust;

        /// <summary>The state with <paramref name="Op"/> appended to the replayed operation sequence.</summary>
        public ImageEditState WithOp(ImageOp Op) => new(new List<ImageOp>(Ops) { Op }, Brightness, Contrast, Saturation, Hue);

        /// <summary>The state with the color adjusters changed; the operation sequence is untouched.</summary>
        public ImageEditState WithAdjust(int Brightness, int Contrast, int Saturation, int Hue) => new(Ops, Brightness, Contrast, Saturation, Hue);
    }

    /// <summary>
    /// Applies <see cref="ImageEditState"/>s to bitmaps and encodes the result back to an
    /// image file.
    /// </summary>
    /// <remarks>
    /// The operations are applied in the order they were added; the color adjusters
    /// (brightness, contrast, saturation, hue) always come last.
    /// </remarks>
    internal static class ImageEdits
    {
        /// <summary>Largest side length of an edited image.</summary>
        public const int MaxSide = 16384;

        /// <summary>The pixel size the render passes deliver for <see cref="State"/> at full resolution, without materializing the pixels.</summary>
        public static Size ComputeSize(Size Original, ImageEditState State)
        {
            int Width = Original.Width;
            int Height = Original.Height;
            foreach (ImageOp Op in State.Ops)
            {
                switch (Op.Kind)
                {
                    case ImageOpKind.RotateLeft:
                    case ImageOpKind.RotateRight:
                        (Width, Height) = (Height, Width);
                        break;
                    case ImageOpKind.Resize:
                        (Width, Height) = (Op.Width, Op.Height);
                        break;
                }
            }

            return new Size(Width, Height);
        }

        /// <summary>
        /// Runs the pipeline on a copy of <paramref name="Source"/> (the source is never
        /// modified). Operation parameters stored in source pixels are scaled by
        /// <paramref name="Scale"/>; resizes are clamped to <paramref name="LimitSide"/>.
        /// </summary>
        public static Bitmap Render(Bitmap Source, ImageEditState State, double Scale, int LimitSide, CancellationToken Token)
        {
            // Works on a 32-bit ARGB copy; the caller owns the returned bitmap and the source is
            // never touched.
            Bitmap Image = FormatUtilities.DeepCloneImageFrame(Source, PixelFormat.Format32bppArgb);
            try
            {
                foreach (ImageOp Op in State.Ops)
                {
                    // Checked between operations; a cancel leaves through the catch, which
                    // disposes the working copy.
                    Token.ThrowIfCancellationRequested();
                    switch (Op.Kind)
                    {
                        case ImageOpKind.RotateLeft:
                            Image.RotateFlip(RotateFlipType.Rotate270FlipNone);
                            break;
                        case ImageOpKind.RotateRight:
                            Image.RotateFlip(RotateFlipType.Rotate90FlipNone);
                            break;
                        case ImageOpKind.FlipHorizontal:
                            Image.RotateFlip(RotateFlipType.RotateNoneFlipX);
                            break;
                        case ImageOpKind.FlipVertical:
                            // Rotating 180 and flipping X equals a vertical flip.
                            Image.RotateFlip(RotateFlipType.Rotate180FlipX);
                            break;
                        case ImageOpKind.Grayscale:
                            new Grayscale(100f).ProcessImageFrame(null, Image);
                            break;
                        case ImageOpKind.Pixelate:
                            // The block size is in original-image pixels, so a preview rendered at
                            // Scale 0.25 uses a quarter of it, at least 1.
                            new Pixelate(new PixelateOptions(Math.Max(1, (int)Math.Round(Op.Width * Scale)), new Rectangle(Point.Empty, Image.Size))).ProcessImageFrame(null, Image);
                            break;
                        case ImageOpKind.Resize:
                            // Targets are stored in original-size terms: a 1920x1080 resize
                            // rendered at Scale 0.5 targets 960x540.
                            Size Target = new(Math.Max(1, (int)Math.Round(Op.Width * Scale)), Math.Max(1, (int)Math.Round(Op.Height * Scale)));
                            //Keep the target within the side limit.
                            int TargetSide = Math.Max(Target.Width, Target.Height);
                            if (TargetSide > LimitSide)
                            {
                                double Factor = (double)LimitSide / TargetSide;
                                Target = new Size(Math.Max(1, (int)Math.Round(Target.Width * Factor)), Math.Max(1, (int)Math.Round(Target.Height * Factor)));
                                // Scale shrinks too, so later pixelations stay proportional to the
                                // now smaller image; e.g. 20000x10000 with limit 16384 gives
                                // factor 0.8192 and a 16384x8192 target.
                                Scale *= Factor;
                            }

                            // The resizer returns a new bitmap; the previous working bitmap is
                            // replaced without being disposed here.
                            Image = (Bitmap)new Resize(new ResizeOptions { Size = Target, ResizeMode = Op.Mode }).ProcessImageFrame(null, Image);

                            //The resized result may still exceed the limit: shrink it once more.
                            int ActualSide = Math.Max(Image.Width, Image.Height);
                            if (ActualSide > LimitSide)
                            {
                                double Factor = (double)LimitSide / ActualSide;
                                Image = Shrink(Image, Factor, true);
                                Scale *= Factor;
                            }
                            break;
                    }
                }

                // The color adjusters always run after every operation, whatever order they were
                // set in.
                Token.ThrowIfCancellationRequested();
                if (State.Brightness != 0)
                    new Brightness(State.Brightness).ProcessImageFrame(null, Image);
                if (State.Contrast != 0)
                    new Contrast(State.Contrast).ProcessImageFrame(null, Image);
                if (State.Saturation != 0)
                    new Saturation(State.Saturation).ProcessImageFrame(null, Image);
                if (State.Hue != 0)
                    new Hue(State.Hue).ProcessImageFrame(null, Image);

                return Image;
            }
            catch
            {
                Image.Dispose();
                throw;
            }
        }

        /// <summary>Resamples an image to <paramref name="Factor"/> of its size with high-quality bicubic filtering, optionally disposing the source.</summary>
        public static Bitmap Shrink(Bitmap Source, double Factor, bool DisposeSource)
        {
            // Both sides are at least 1 px, however small the factor.
            int NewWidth = Math.Max(1, (int)Math.Round(Source.Width * Factor));
            int NewHeight = Math.Max(1, (int)Math.Round(Source.Height * Factor));

            Bitmap Shrunk = new(NewWidth, NewHeight, PixelFormat.Format32bppArgb);
            try
            {
                using Graphics Graphics = Graphics.FromImage(Shrunk);
                using ImageAttributes Attributes = new();
                Attributes.SetWrapMode(WrapMode.TileFlipXY);
                // SourceCopy keeps alpha as is instead of blending onto the transparent new
                // bitmap, and TileFlipXY avoids dark fringes at the edges from bicubic sampling.
                Graphics.CompositingMode = CompositingMode.SourceCopy;
                Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                Graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
                Graphics.DrawImage(Source, new Rectangle(0, 0, NewWidth, NewHeight), 0, 0, Source.Width, Source.Height, GraphicsUnit.Pixel, Attributes);
            }
            catch
            {
                Shrunk.Dispose();
                throw;
            }

            // The source is disposed only after drawing succeeded; on failure the caller still
            // owns it.
            if (DisposeSource)
                Source.Dispose();

            return Shrunk;
        }

        /// <summary>True if <paramref name="Extension"/> is a format the edited image can be encoded to.</summary>
        public static bool CanEncode(string Extension) => Extension?.ToLowerInvariant() switch
        {
            ".png" or ".jpg" or ".bmp" or ".gif" or ".tif" or ".jpeg" or ".tiff" => true,
            _ => false
        };

        /// <summary>Encodes the image into the format selected by <paramref name="Extension"/>; unknown extensions give png.</summary>
        public static byte[] Encode(Bitmap Image, string Extension)
        {
            string Ext = Extension?.ToLowerInvariant();
            using MemoryStream FileStream = new();
            // Null or any extension outside the listed ones falls through to png.
            switch (Ext)
            {
                case ".jpg":
                case ".jpeg":
                {
                    //Jpeg has no alpha channel: flatten onto white.
                    using Bitmap Flattened = Flatten(Image);
                    // 92 is the jpeg quality on a 0-100 scale.
                    new JpegFormat().Save(FileStream, Flattened, BitDepth.Bit24, 92);
                    break;
                }
                case ".bmp":
                {
                    using Bitmap Flattened = Flatten(Image);
                    // Bmp is also saved flattened to 24-bit, so transparency becomes white.
                    new BitmapFormat().Save(FileStream, Flattened, BitDepth.Bit24, 100);
                    break;
                }
                case ".gif":
                {
                    //Reduce to a palette before saving as gif.
                    using Bitmap Quantized = new OctreeQuantizer().Quantize(Image);
                    Quantized.Save(FileStream, ImageFormat.Gif);
                    break;
                }
                case ".tif":
                case ".tiff":
                    //Lossless 32-bit argb.
                    new TiffFormat().Save(FileStream, Image, BitDepth.Bit32, 100);
                    break;
                default:
                    new PngFormat().Save(FileStream, Image, BitDepth.Bit32, 100);
                    break;
            }

            return FileStream.ToArray();
        }

        /// <summary>Draws the image onto an opaque white background for formats without an alpha channel.</summary>
        private static Bitmap Flatten(Bitmap Image)
        {
            // Keeps the source DPI so the saved file reports the same resolution.
            Bitmap Flattened = new(Image.Width, Image.Height, PixelFormat.Format24bppRgb);
            try
            {
                Flattened.SetResolution(Image.HorizontalResolution, Image.VerticalResolution);
                using Graphics Graphics = Graphics.FromImage(Flattened);
                Graphics.Clear(Color.White);
                Graphics.DrawImage(Image, new Rectangle(0, 0, Image.Width, Image.Height), 0, 0, Image.Width, Image.Height, GraphicsUnit.Pixel);
            }
            catch
            {
                Flattened.Dispose();
                throw;
            }

            return Flattened;
        }
    }
}
