/*
 * Turns a file path into a one-line caption showing the last write time and the size. Blank input
 * or any I/O error gives empty text. A missing file gives the Tr.Get "FileMissing" text.
 */
using System;
using System.Globalization;
using System.IO;

namespace EasyScreenRecorder
{
    /// <summary>最近打开：把路径转成「修改时间 · 大小」副文案；文件不存在时给出提示。</summary>
    public class FileInfoConverter : OneWayConverter
    {
        /// <summary>
        /// Each unit step divides by 1024. For example, 1536 bytes gives "1.5 KB" and 5368709120
        /// bytes gives "5 GB". KB and MB keep at most one decimal; GB keeps two.
        /// </summary>
        public static string FormatSize(long Bytes)
        {
            if (Bytes < 1024) return string.Format("{0} B", Bytes);
            if (Bytes < 1024 * 1024) return string.Format("{0:0.#} KB", Bytes / 1024.0);
            if (Bytes < 1024L * 1024 * 1024) return string.Format("{0:0.#} MB", Bytes / 1024.0 / 1024);
            return string.Format("{0:0.##} GB", Bytes / 1024.0 / 1024 / 1024);
        }

        public override object Convert(object Value, Type TargetType, object Parameter, CultureInfo Culture)
        {
            string Path = Value as string;
            if (Path == null || string.IsNullOrWhiteSpace(Path)) return "";
            try
            {
                FileInfo Info = new FileInfo(Path);
                if (!Info.Exists) return Tr.Get("FileMissing");
                DateTime Modified = Info.LastWriteTime;
                // Times from today show the Tr.Get "Today" text plus the time. Earlier dates this
                // year leave out the year. Older dates show the full year.
                string When = Modified.Date == DateTime.Today
                    ? string.Format("{0} {1:HH:mm}", Tr.Get("Today"), Modified)
                    : Modified.ToString(Modified.Year == DateTime.Today.Year ? "MM-dd HH:mm" : "yyyy-MM-dd HH:mm");
                return When + "  ·  " + FormatSize(Info.Length);
            }
            catch (Exception)
            {
                return "";
            }
        }
    }
}
