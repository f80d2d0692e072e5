/*
 * Loads an image file as a frozen BitmapImage decoded 400 pixels wide for previews. A missing file
 * or any load error gives null.
 */
using System;
using System.Windows.Media.Imaging;

namespace EasyScreenRecorder
{
    /// <summary>
    /// 将图片文件路径转换为 BitmapImage，供 XAML 绑定用作 Image.Source。
    /// 文件不存在或加载失败时返回 null。
    /// </summary>
    public class PathToImageConverter : OneWayConverter
    {
        // 预览只需一张够大的缩略图：默认按原片尺寸解码，即使只显示在很小的方框里。
        // 锁定预览解码宽度，绘制由 WPF 缩放。
        private const int PreviewDecodeWidth = 400;

        public override object Convert(object Value, Type TargetType, object Parameter, System.Globalization.CultureInfo Culture)
        {
            string Path = Value as string;
            if (Path == null || !System.IO.File.Exists(Path)) return null;
            try
            {
                var Bmp = new BitmapImage();
                Bmp.BeginInit();
                // OnLoad reads the whole file during EndInit, so the file isn't held open
                // afterward. IgnoreImageCache makes it read from disk again, so a file rewritten
                // at the same path shows the new content.
                Bmp.CacheOption = BitmapCacheOption.OnLoad;
                Bmp.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                // Only the width is set, so the aspect ratio is kept: a 1920×1080 image decodes at
                // 400×225.
                Bmp.DecodePixelWidth = PreviewDecodeWidth;
                Bmp.UriSource = new Uri(Path);
                Bmp.EndInit();
                Bmp.Freeze();
                return Bmp;
            }
            catch { return null; }
        }
    }
}
