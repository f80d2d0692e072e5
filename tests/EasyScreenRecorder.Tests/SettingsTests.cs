using System;
using System.Drawing;
using System.IO;
using EasyScreenRecorder.Data;
using EasyScreenRecorder.Models;
using Xunit;

namespace EasyScreenRecorder.Tests
{
    [Collection("Global")]
    public class SettingsTests : IDisposable
    {
        private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "esr-" + Guid.NewGuid())).FullName;

        public SettingsTests()
        {
            ServiceProvider.SettingsDir = _dir;
        }

        public void Dispose()
        {
            LocalDatabase.DisposeDefault();
            ServiceProvider.SettingsDir = null;
            try { Directory.Delete(_dir, true); } catch (IOException) { }
        }

        [Fact]
        public void SavedValuesComeBackFromTheStore()
        {
            var start = new DateTime(2030, 5, 6, 7, 8, 0);
            var settings = new Settings();
            settings.SaveDirectory = Path.Combine(_dir, "out");
            settings.UI.MainWindowLeft = 300;
            settings.Video.FrameRate = 30;
            settings.Clicks.RightClickColor = Color.FromArgb(90, 1, 2, 3);
            settings.Watermark.Position = WatermarkPosition.TopLeft;
            settings.Sounds.Items[EasyScreenRecorder.Audio.SoundKind.Countdown] = "beep.wav";
            settings.ScreenShots.ImageFormat = ImageFormats.JPEG;
            settings.Schedule.StartAt = start;
            settings.Save();
            LocalDatabase.DisposeDefault();

            var loaded = new Settings();
            loaded.Load();
            Assert.Equal(Path.Combine(_dir, "out"), loaded.SaveDirectory);
            Assert.Equal(300, loaded.UI.MainWindowLeft);
            Assert.Equal(50, loaded.UI.MainWindowTop);
            Assert.Equal(30, loaded.Video.FrameRate);
            Assert.Equal(Color.FromArgb(90, 1, 2, 3), loaded.Clicks.RightClickColor);
            Assert.Equal(WatermarkPosition.TopLeft, loaded.Watermark.Position);
            Assert.Equal("beep.wav", loaded.Sounds.Items[EasyScreenRecorder.Audio.SoundKind.Countdown]);
            Assert.Equal(ImageFormats.JPEG, loaded.ScreenShots.ImageFormat);
            Assert.Equal(start, loaded.Schedule.StartAt);
            Assert.True(Directory.Exists(loaded.GetOutputPath()));

            // Values the store doesn't hold keep their defaults.
            LocalDatabase.Default.SetJson("Settings", "{\"Video\":{\"Quality\":55}}");
            var partial = new Settings();
            partial.Load();
            Assert.Equal(55, partial.Video.Quality);
            Assert.Equal(20, partial.Video.FrameRate);
            Assert.Equal("Default", partial.UI.Theme);
        }

        [Fact]
        public void WithoutPersistSaveLeavesTheStoreUntouched()
        {
            new Settings { IncludeCursor = false }.Save();
            string stored = LocalDatabase.Default.GetJson("Settings");

            var settings = new Settings { Persist = false };
            settings.Load();
            Assert.False(settings.IncludeCursor);
            settings.UI.Theme = "Claude";
            settings.Save();

            Assert.Equal(stored, LocalDatabase.Default.GetJson("Settings"));
        }

        [Fact]
        public void ResetToDefaultRestoresOnlyTheNamedSettings()
        {
            var s = new Settings();
            s.Duration = 60;
            s.IncludeCursor = false;
            s.SaveDirectory = "elsewhere";
            s.UI.AfterRecording = "Play";
            s.UI.MainWindowLeft = 300;
            s.Clicks.Color = Color.FromArgb(1, 2, 3, 4);
            s.Clicks.MiddleClickColor = Color.FromArgb(1, 2, 3, 4);
            s.Watermark.Text = "mine";
            s.Watermark.Position = WatermarkPosition.Center;
            s.WebcamOverlay.Scale = 0.5;
            string changed = null;
            s.WebcamOverlay.PropertyChanged += (S, E) => changed = E.PropertyName;

            // The names SettingsWindow.GetSectionReset passes.
            s.UI.ResetToDefault("MinimizeOnRecord", "ShowRecordingBar");
            s.Tray.ResetToDefault("MinToTrayOnCaptureStart");
            s.Tray.ResetToDefault("MinToTrayOnClose", "MinToTrayOnStartup", "ShowNotifications");
            s.Sounds.ResetToDefault("Enabled", "CountdownSound", "ClickSound", "PenSound");
            s.UI.ResetToDefault("AfterRecording");
            s.ResetToDefault("PreStartCountdown", "CountdownEnabled", "Duration");
            s.Video.ResetToDefault("SegmentEnabled", "SegmentMinutes", "SegmentMerge", "RemuxToStandardMp4");
            s.Elapsed.ResetToDefault("Display");
            s.WindowsSettings.ResetToDefault("UseGdi");
            s.Audio.ResetToDefault("Quality", "SeparateFilePerSource");
            s.ResetToDefault("IncludeCursor");
            s.MousePointerOverlay.ResetToDefault("Display", "Radius");
            s.Clicks.ResetToDefault("Display", "LiveFeedback", "Color", "RightClickColor", "Radius");
            s.Keystrokes.ResetToDefault("Display", "FontSize", "FontColor", "BackgroundColor", "Timeout", "SeparateTextFile");
            s.Watermark.ResetToDefault("TextEnabled", "Text", "FontSize", "TextColor", "TextBackground");
            s.Watermark.ResetToDefault("ImageEnabled", "ImagePath", "ImageWidth");
            s.Watermark.ResetToDefault("Position", "Margin", "Opacity");
            s.WebcamOverlay.ResetToDefault("XLoc", "YLoc", "Scale", "Opacity", "SeparateFile");

            var d = new Settings();
            Assert.Equal(d.Duration, s.Duration);
            Assert.Equal(d.IncludeCursor, s.IncludeCursor);
            Assert.Equal(d.UI.AfterRecording, s.UI.AfterRecording);
            Assert.Equal(d.Clicks.Color, s.Clicks.Color);
            Assert.Equal(d.Watermark.Text, s.Watermark.Text);
            Assert.Equal(d.Watermark.Position, s.Watermark.Position);
            Assert.Equal(d.WebcamOverlay.Scale, s.WebcamOverlay.Scale);
            Assert.Equal("Scale", changed);
            Assert.Equal("elsewhere", s.SaveDirectory);
            Assert.Equal(300, s.UI.MainWindowLeft);
            Assert.Equal(Color.FromArgb(1, 2, 3, 4), s.Clicks.MiddleClickColor);
            Assert.Throws<ArgumentException>(() => s.Video.ResetToDefault("NoSuchSetting"));
        }
    }
}
