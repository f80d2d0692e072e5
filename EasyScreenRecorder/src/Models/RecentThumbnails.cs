using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace EasyScreenRecorder.Models
{
    /// <summary>
    /// Thumbnails of the Recent list's files, kept in memory per file and its last write time, so
    /// a file saved again at the same path gets a new one.
    /// </summary>
    public static class RecentThumbnails
    {
        private const int Size = 160;
        private static readonly Dictionary<string, ImageSource> Cache = new Dictionary<string, ImageSource>(StringComparer.OrdinalIgnoreCase);

        /// <summary>A frozen thumbnail of an image or film file; null for audio, missing files and files that can't be read.</summary>
        public static ImageSource Get(string FileName, RecentFileType FileType)
        {
            if (FileType == RecentFileType.Audio || string.IsNullOrEmpty(FileName) || !File.Exists(FileName))
                return null;
            var key = FileName + "|" + File.GetLastWriteTimeUtc(FileName).Ticks;
            lock (Cache)
                if (Cache.TryGetValue(key, out var cached))
                    return cached;
            var thumbnail = FileType == RecentFileType.Image ? LoadImage(FileName) : ShellMediaInfo.GetThumbnail(FileName, Size);
            lock (Cache)
                Cache[key] = thumbnail;
            return thumbnail;
        }

        private static ImageSource LoadImage(string FileName)
        {
            try
            {
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                // OnLoad releases the file at once, so it can be moved or deleted while shown.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                bitmap.DecodePixelWidth = Size;
                bitmap.UriSource = new Uri(FileName);
                bitmap.EndInit();
                bitmap.Freeze();
                return bitmap;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>Drops every cached thumbnail; they are made again when next asked for.</summary>
        public static void ClearMemoryCache()
        {
            lock (Cache)
                Cache.Clear();
        }
    }
}
