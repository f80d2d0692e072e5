using System;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;

using EasyScreenRecorder.Audio;
using EasyScreenRecorder.Video;

namespace EasyScreenRecorder.Models
{
    /// <summary>Takes screenshots of windows and sources and saves them to the output folder.</summary>
    public class ScreenShotModel
    {
        private readonly Settings _settings;
        private readonly IRecentList _recentList;
        private readonly IAudioPlayer _audioPlayer;
        private readonly ISystemTray _systemTray;
        private readonly IMainWindow _mainWindow;

        public ScreenShotModel(Settings Settings, IRecentList RecentList, IAudioPlayer AudioPlayer, ISystemTray SystemTray, IMainWindow MainWindow)
        {
            _settings = Settings;
            _recentList = RecentList;
            _audioPlayer = AudioPlayer;
            _systemTray = SystemTray;
            _mainWindow = MainWindow;
        }

        public IBitmapImage ScreenShotWindow(IWindow Window) =>
            ScreenShot.Capture(Window.Rectangle, _settings.IncludeCursor);

        /// <summary>One frame of the source, or null when it has no video. The main window is hidden meanwhile when UI.HideOnFullScreenShot asks for it.</summary>
        public async Task<IBitmapImage> GetScreenShot(IVideoSourceProvider Source)
        {
            _systemTray.HideNotification();

            var hide = _mainWindow.IsVisible && _settings.UI.HideOnFullScreenShot;
            if (hide)
            {
                _mainWindow.IsVisible = false;
                await Task.Delay(300);
            }

            try
            {
                using var provider = Source.Source?.GetImageProvider(_settings.IncludeCursor);
                return provider == null ? null : ScreenShot.Capture(provider);
            }
            finally
            {
                if (hide)
                    _mainWindow.IsVisible = true;
            }
        }

        /// <summary>Saves the screenshot (and disposes it), adds the file to the recent list and shows the balloon.</summary>
        public async Task SaveScreenShot(IBitmapImage Bitmap)
        {
            if (Bitmap == null)
                return;

            _audioPlayer.Play(SoundKind.TakeShot);

            string fileName;
            using (Bitmap)
            {
                fileName = await Task.Run(() =>
                {
                    using var stream = CreateFile(DateTime.Now);
                    try
                    {
                        // The extension CreateFile chose decides the encoder.
                        Bitmap.Bitmap.Save(stream, Path.GetExtension(stream.Name) switch
                        {
                            ".jpg" => ImageFormat.Jpeg,
                            ".bmp" => ImageFormat.Bmp,
                            ".gif" => ImageFormat.Gif,
                            _ => ImageFormat.Png
                        });
                    }
                    catch
                    {
                        stream.Dispose();
                        File.Delete(stream.Name);
                        throw;
                    }
                    return stream.Name;
                });
            }

            _recentList.Add(new FileRecentItem(fileName, RecentFileType.Image));
            _systemTray.ShowNotification(new FileSaveNotification(fileName, RecentFileType.Image) { Finished = true });
        }

        /// <summary>
        /// A new file in the output folder for a screenshot taken at Time, named by the time in the
        /// chosen format, e.g. 2024-05-01-13-45-07.png; when the name is taken, " (2)", " (3)" ... is
        /// added, so shots in the same second don't overwrite each other.
        /// </summary>
        public FileStream CreateFile(DateTime Time)
        {
            var name = Path.Combine(_settings.GetOutputPath(), Time.ToString("yyyy-MM-dd-HH-mm-ss", CultureInfo.InvariantCulture));
            var extension = _settings.ScreenShots.ImageFormat switch
            {
                ImageFormats.JPEG => ".jpg",
                ImageFormats.BMP => ".bmp",
                ImageFormats.GIF => ".gif",
                _ => ".png"
            };
            for (var number = 1; ; ++number)
            {
                var path = number == 1 ? name + extension : $"{name} ({number}){extension}";
                try
                {
                    return new FileStream(path, FileMode.CreateNew);
                }
                catch (IOException) when (File.Exists(path))
                {
                }
            }
        }
    }
}
