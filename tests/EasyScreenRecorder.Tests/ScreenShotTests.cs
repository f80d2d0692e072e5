using System;
using System.IO;
using EasyScreenRecorder.Models;
using Xunit;

namespace EasyScreenRecorder.Tests
{
    public class ScreenShotTests : IDisposable
    {
        /// <summary>
        /// Each test instance gets its own folder under the temp path, so tests never see each
        /// other's screenshots.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "esr-" + Guid.NewGuid());

        public void Dispose()
        {
            // The folder only exists once CreateFile has made it; a missing folder throws
            // DirectoryNotFoundException, an IOException, and is ignored here.
            try { Directory.Delete(_dir, true); } catch (IOException) { }
        }

        [Fact]
        public void ScreenshotFilesAreNamedByTimeInTheChosenFormatAndNeverOverwritten()
        {
            var settings = new Settings { SaveDirectory = Path.Combine(_dir, "shots") };
            // Nulls for the four other dependencies show that naming and creating the file needs
            // only the settings.
            var model = new ScreenShotModel(settings, null, null, null, null);
            var time = new DateTime(2024, 5, 1, 13, 45, 7);

            string Create()
            {
                // The stream is disposed before the next call, so each file is closed when the
                // next name is chosen.
                using var stream = model.CreateFile(time);
                return stream.Name;
            }

            // The default format is PNG; the output folder is created when missing.
            Assert.Equal(Path.Combine(_dir, "shots", "2024-05-01-13-45-07.png"), Create());
            // A second shot in the same second gets its own file.
            Assert.Equal("2024-05-01-13-45-07 (2).png", Path.GetFileName(Create()));
            Assert.Equal("2024-05-01-13-45-07 (3).png", Path.GetFileName(Create()));

            settings.ScreenShots.ImageFormat = ImageFormats.JPEG;
            // Numbering goes by the full file name, so the first JPEG takes the plain name even
            // though three PNGs share the time.
            Assert.Equal("2024-05-01-13-45-07.jpg", Path.GetFileName(Create()));
            // Three PNGs and one JPEG: no call overwrote another.
            Assert.Equal(4, Directory.GetFiles(Path.Combine(_dir, "shots")).Length);
        }
    }
}
