using System.IO;

namespace EasyScreenRecorder.FFmpeg
{
    public static class FFmpegService
    {
        private static string _folder;

        /// <summary>
        /// The folder holding ffmpeg.exe and the player's FFmpeg DLLs; by default the ffmpeg folder
        /// beside the program. An absolute path; null restores the default.
        /// </summary>
        public static string FFmpegFolder
        {
            get => _folder ?? Path.Combine(ServiceProvider.AppDir, "ffmpeg");
            set => _folder = value == null ? null : Path.GetFullPath(value);
        }

        public static string FFmpegExePath => Path.Combine(FFmpegFolder, "ffmpeg.exe");

        public static bool FFmpegExists => File.Exists(FFmpegExePath);
    }
}
