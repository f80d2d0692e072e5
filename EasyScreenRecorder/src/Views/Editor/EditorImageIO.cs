using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using EasyScreenRecorder.Models;
using Microsoft.Win32;

namespace EasyScreenRecorder.Views.Editor
{
    /// <summary>Baca / tulis bitmap (termasuk transparansi), clipboard dan dialog simpan.</summary>
    internal static class EditorImageIO
    {
        /// <summary>Muat gambar sebagai <see cref="WriteableBitmap"/> ber-<c>Bgra32</c>.</summary>
        public static BitmapSource Load(string FilePath)
        {
            // Reading the whole file into memory first releases the file handle immediately, so
            // the same path can be overwritten later by Save.
            byte[] bytes = File.ReadAllBytes(FilePath);
            using (MemoryStream ms = new MemoryStream(bytes))
            {
                // OnLoad decodes every pixel before the stream is disposed; with a lazy cache
                // option the frame would read from a closed stream.
                BitmapDecoder dec = BitmapDecoder.Create(
                    ms,
                    BitmapCreateOptions.PreservePixelFormat | BitmapCreateOptions.IgnoreColorProfile,
                    BitmapCacheOption.OnLoad);
                BitmapSource frame = dec.Frames[0];
                // Any other source format, indexed or without alpha, is widened to Bgra32 so
                // callers always see four bytes per pixel with straight alpha.
                if (frame.Format != PixelFormats.Bgra32) frame = new FormatConvertedBitmap(frame, PixelFormats.Bgra32, null, 0);
                WriteableBitmap wb = new WriteableBitmap(frame);
                // Frozen bitmaps can be shared across threads and cannot be changed by accident by
                // the caller.
                wb.Freeze();
                return wb;
            }
        }

        private static BitmapEncoder CreateEncoder(string Extension, out bool NeedsOpaque)
        {
            NeedsOpaque = false;
            // A null extension falls to the default branch, so a path without an extension is
            // written as PNG.
            switch (Extension?.ToLowerInvariant())
            {
                case ".jpg":   case ".jpe": case ".jpeg":
                    NeedsOpaque = true;
                    // QualityLevel ranges 1 to 100; 95 keeps screenshot text sharp with moderate
                    // file size.
                    return new JpegBitmapEncoder { QualityLevel = 95 };
                case ".bmp":
                    NeedsOpaque = true;
                    return new BmpBitmapEncoder();
                case ".gif":   return new GifBitmapEncoder();      // indeks 1-bit: alpha jadi ON/OFF
                case ".tif":   case ".tiff": return new TiffBitmapEncoder();
                case ".jxr":   case ".wdp": return new WmpBitmapEncoder();
                default:       return new PngBitmapEncoder();
            }
        }

        /// <summary>Simpan ke file sambil mempertahankan transparansi bila format mendukung.</summary>
        public static void Save(BitmapSource Image, string FilePath)
        {
            bool needsOpaque;
            BitmapEncoder enc = CreateEncoder(Path.GetExtension(FilePath), out needsOpaque);
            // BMP/JPEG tdk punya alpha → komposit ke putih. Yg lain simpan apa adanya.
            BitmapSource toSave = needsOpaque ? Flatten(Image, Colors.White) : Image;
            enc.Frames.Add(BitmapFrame.Create(toSave));
            using (MemoryStream ms = new MemoryStream())
            {
                // Encoding fully into memory before writing means an encoder failure leaves an
                // existing file untouched instead of truncated.
                enc.Save(ms);
                File.WriteAllBytes(FilePath, ms.ToArray());
            }
        }

        /// <summary>Komposit ke warna latar (hilangkan alpha) → siap simpan ke format tanpa alpha.
        /// Lalu set DPI = DPI asli gambar agar hasil simpan KONSISTEN (DPI hilang jika cuma bisa
        /// menebak dari resolusi sehingga jadi 96).</summary>
        private static BitmapSource Flatten(BitmapSource Image, Color Background)
        {
            int w = Image.PixelWidth, h = Image.PixelHeight;
            DrawingVisual v = new DrawingVisual();
            RenderOptions.SetBitmapScalingMode(v, BitmapScalingMode.NearestNeighbor); // 1:1 → tajam
            using (DrawingContext dc = v.RenderOpen())
            {
                dc.DrawRectangle(new SolidColorBrush(Background), null, new Rect(0, 0, w, h));
                dc.DrawImage(Image, new Rect(0, 0, w, h));
            }
            // Rendering at 96 DPI makes one device-independent unit equal one pixel, so the w×h
            // rectangles fill the target exactly; the source DPI is restored afterwards in
            // BitmapSource.Create.
            RenderTargetBitmap rtb = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
            rtb.Render(v);
            // Pbgra32 tetap punya byte alpha (255) yg ikut tertulis ke JPEG/BMP sbg garis hantu
            // → konversi ke Bgr24 (3 byte/px, bebas alpha) lalu buat ulang dgn DPI asli.
            FormatConvertedBitmap flat = new FormatConvertedBitmap(rtb, PixelFormats.Bgr24, null, 0);
            // Bgr24 rows are 3 bytes per pixel with no padding here, e.g. a 100 px wide image
            // gives stride 300 and a 300×h buffer.
            int stride = w * 3;
            byte[] px = new byte[stride * h];
            flat.CopyPixels(px, stride, 0);
            // DPI of NaN or below 1 falls back to 96, so a source without usable DPI still yields
            // a valid bitmap instead of an exception.
            BitmapSource opaque = BitmapSource.Create(w, h, ValidDpi(Image.DpiX), ValidDpi(Image.DpiY),
                PixelFormats.Bgr24, null, px, stride);
            opaque.Freeze();
            return opaque;
        }

        /// <summary>DPI valid (tdk NaN / ≤ 0) → default 96.</summary>
        public static double ValidDpi(double Dpi)
            => (double.IsNaN(Dpi) || Dpi < 1) ? 96.0 : Dpi;

        /// <summary>Salin ke clipboard: DIB (bisa dibuka Paint) + PNG (bisa dibuka Photoshop,
        /// FastStone, browser, chat — yg semuanya mengharapkan alpha normal tanpa pra-kali).</summary>
        public static void CopyToClipboard(BitmapSource Image)
        {
            DataObject data = new DataObject();
            data.SetImage(Image);
            PngBitmapEncoder pngEnc = new PngBitmapEncoder();
            pngEnc.Frames.Add(BitmapFrame.Create(Image));
            MemoryStream ms = new MemoryStream();
            pngEnc.Save(ms);
            // Passing false stores the stream as is instead of converting it, so readers of the
            // "PNG" format get the raw PNG bytes.
            data.SetData("PNG", ms, false);          // MemoryStream → kenalan "PNG" clipboard
            // Aplikasi tujuan (Paint, Photoshop, dll.) mungkin sedang menahan clipboard;
            // retry dgn jeda pendek agar copy tidak gagal diam-diam.
            int attempt = 0;
            while (true)
            {
                // Passing true keeps the data on the clipboard after this application exits.
                try { Clipboard.SetDataObject(data, true); break; }
                catch (COMException) when (attempt < 5) { Thread.Sleep(60); attempt++; }
            }
        }

        /// <summary>Dialog "Simpan sebagai" → path atau null bila dibatalkan.</summary>
        public static string AskSavePath(Window Owner, string SuggestedPath)
        {
            string folder = null, name = null;
            if (!string.IsNullOrWhiteSpace(SuggestedPath))
            {
                folder = Path.GetDirectoryName(SuggestedPath);
                name   = Path.GetFileNameWithoutExtension(SuggestedPath);
            }
            Settings settings = ServiceProvider.Get<Settings>();
            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
            {
                // If the configured output path cannot be resolved, the user's Pictures folder is
                // used instead.
                try { folder = settings.GetOutputPath(); }
                catch { folder = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures); }
            }
            if (string.IsNullOrWhiteSpace(name)) name = DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss");
            string defaultExt = Path.GetExtension(SuggestedPath ?? "")?.ToLowerInvariant();
            if (string.IsNullOrEmpty(defaultExt))
                defaultExt = settings.ScreenShots.ImageFormat == ImageFormats.JPEG ? ".jpg"
                           : settings.ScreenShots.ImageFormat == ImageFormats.BMP  ? ".bmp"
                           : settings.ScreenShots.ImageFormat == ImageFormats.GIF  ? ".gif" : ".png";
            // Indexes are 1-based and must follow the order in Filter; any unlisted extension such
            // as .tif selects PNG.
            int filterIndex = defaultExt switch { ".jpg" => 2, ".jpeg" => 2, ".bmp" => 3, ".gif" => 4, _ => 1 };
            SaveFileDialog dlg = new SaveFileDialog
            {
                Title            = Tr.Get("EditorSaveAs"),
                Filter           = "PNG (*.png)|*.png|JPEG (*.jpg)|*.jpg;*.jpeg|BMP (*.bmp)|*.bmp|GIF (*.gif)|*.gif",
                FilterIndex      = filterIndex,
                InitialDirectory = folder,
                FileName         = name,
                DefaultExt       = defaultExt,
                AddExtension     = true,
                OverwritePrompt  = true
            };
            return dlg.ShowDialog(Owner) == true ? dlg.FileName : null;
        }

        /// <summary>Daftarkan file ke buffer "Terbaru" (<see cref="IRecentList"/>) yg broadcast ke
        /// semua subscriber → jendela utama langsung menampilkannya di daftar Terbaru.</summary>
        public static void AddToRecent(string FilePath)
        {
            try
            {
                // Failures while registering the recent item are swallowed so a file that was
                // saved is never reported as a failed save.
                IRecentList recent = ServiceProvider.Get<IRecentList>();
                recent.Add(new FileRecentItem(FilePath, RecentFileType.Image));
            }
            catch { }
        }
    }
}
