using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using EasyScreenRecorder.Data;
using EasyScreenRecorder.Models;
using Xunit;

namespace EasyScreenRecorder.Tests
{
    /// <summary>
    /// SettingsDir and LocalDatabase.Default are process-wide, so this class shares the serial
    /// "Global" collection.
    /// </summary>
    [Collection("Global")]
    public class SettingsTests : IDisposable
    {
        private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "esr-" + Guid.NewGuid())).FullName;

        public SettingsTests()
        {
            // Set before any Settings is loaded or saved, so the store lives in this test's
            // folder.
            ServiceProvider.SettingsDir = _dir;
        }

        public void Dispose()
        {
            // The store is closed before its folder is deleted, since it may keep its files open.
            LocalDatabase.DisposeDefault();
            ServiceProvider.SettingsDir = null;
            try { Directory.Delete(_dir, true); } catch (IOException) { }
        }

        [Fact]
        public void SavedValuesComeBackFromTheStore()
        {
            var start = new DateTime(2030, 5, 6, 7, 8, 0);
            var settings = new Settings { SaveDirectory = Path.Combine(_dir, "out") };
            settings.Video.FrameRate = 30;
            settings.Clicks.RightClickColor = Color.FromArgb(90, 1, 2, 3);
            settings.Watermark.Position = WatermarkPosition.TopLeft;
            settings.Sounds.Items[EasyScreenRecorder.Audio.SoundKind.Countdown] = "beep.wav";
            settings.Schedule.StartAt = start;
            settings.Save();
            // Closes the store, so Load below works through a newly opened store rather than the
            // one that saved.
            LocalDatabase.DisposeDefault();

            var loaded = new Settings();
            loaded.Load();
            Assert.Equal(Path.Combine(_dir, "out"), loaded.SaveDirectory);
            Assert.Equal(30, loaded.Video.FrameRate);
            Assert.Equal(Color.FromArgb(90, 1, 2, 3), loaded.Clicks.RightClickColor);
            Assert.Equal(WatermarkPosition.TopLeft, loaded.Watermark.Position);
            Assert.Equal("beep.wav", loaded.Sounds.Items[EasyScreenRecorder.Audio.SoundKind.Countdown]);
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
            // A stored IncludeCursor of false lets the Load below show that Persist = false still
            // reads the store.
            new Settings { IncludeCursor = false }.Save();
            string stored = LocalDatabase.Default.GetJson("Settings");

            var settings = new Settings { Persist = false };
            settings.Load();
            Assert.False(settings.IncludeCursor);
            settings.UI.Theme = "Claude";
            settings.Save();

            // The stored JSON is compared as text, so any write at all would fail the test.
            Assert.Equal(stored, LocalDatabase.Default.GetJson("Settings"));
        }

        [Fact]
        public void ResetToDefaultRestoresOnlyTheNamedSettings()
        {
            // No reset call names SaveDirectory or MiddleClickColor, so both must keep their
            // changed values.
            var s = new Settings { Duration = 60, IncludeCursor = false, SaveDirectory = "elsewhere" };
            s.Clicks.Color = s.Clicks.MiddleClickColor = Color.FromArgb(1, 2, 3, 4);
            s.Watermark.Text = "mine";
            s.WebcamOverlay.Scale = 0.5;
            string changed = null;
            // Records the last changed property; "Scale" shows that a reset raises PropertyChanged
            // on the section.
            s.WebcamOverlay.PropertyChanged += (S, E) => changed = E.PropertyName;

            // Every ResetToDefault call of SettingsWindow.GetSectionReset, with the names written there.
            var root = AppContext.BaseDirectory;
            // Walks up from the build output to the solution folder; with no solution file,
            // GetDirectoryName ends in null and Path.Combine throws.
            while (!File.Exists(Path.Combine(root, "EasyScreenRecorder.sln")))
                root = Path.GetDirectoryName(root);
            // Group 1 is the optional section property after "s."; group 2 is the argument list,
            // whose quoted words are the setting names.
            var calls = Regex.Matches(File.ReadAllText(Path.Combine(root, "EasyScreenRecorder", "src", "Views", "SettingsWindow.xaml.cs")), @"\bs(?:\.(\w+))?\.ResetToDefault\(([^)]*)\)");
            // Guards against the pattern quietly matching nothing once the source is reworded.
            Assert.True(calls.Count > 15);
            // Without a section name the call is made on Settings itself.
            foreach (Match call in calls)
                ((SettingsSection)(call.Groups[1].Success ? typeof(Settings).GetProperty(call.Groups[1].Value).GetValue(s) : s))
                    .ResetToDefault(Regex.Matches(call.Groups[2].Value, @"""(\w+)""").Select(M => M.Groups[1].Value).ToArray());

            var d = new Settings();
            Assert.Equal((d.Duration, d.IncludeCursor, d.Clicks.Color, d.Watermark.Text, d.WebcamOverlay.Scale),
                (s.Duration, s.IncludeCursor, s.Clicks.Color, s.Watermark.Text, s.WebcamOverlay.Scale));
            Assert.Equal("Scale", changed);
            Assert.Equal("elsewhere", s.SaveDirectory);
            Assert.Equal(Color.FromArgb(1, 2, 3, 4), s.Clicks.MiddleClickColor);
            // An unknown name throws rather than being skipped.
            Assert.Throws<ArgumentException>(() => s.Video.ResetToDefault("NoSuchSetting"));
        }
    }
}
