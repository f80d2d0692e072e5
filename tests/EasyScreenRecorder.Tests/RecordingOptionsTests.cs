using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using EasyScreenRecorder.Audio;
using EasyScreenRecorder.Data;
using EasyScreenRecorder.FFmpeg;
using EasyScreenRecorder.Video;
using Xunit;
using static EasyScreenRecorder.Tests.RecordingTests;

namespace EasyScreenRecorder.Tests
{
    /// <summary>
    /// In the "Global" collection because it points ServiceProvider.SettingsDir at its own folder.
    /// </summary>
    [Collection("Global")]
    public class RecordingOptionsTests : IDisposable
    {
        private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "esr-" + Guid.NewGuid())).FullName;

        // The ffmpeg runs are logged in the data store when a module binds the log.
        public RecordingOptionsTests() => ServiceProvider.SettingsDir = _dir;

        public void Dispose()
        {
            LocalDatabase.DisposeDefault();
            ServiceProvider.SettingsDir = null;
            Directory.Delete(_dir, true);
        }

        [Fact]
        public void WatermarkTokensAndPlacement()
        {
            var now = new DateTime(2026, 3, 10, 9, 5, 7);
            // Dates are yyyy-MM-dd and times 24-hour HH:mm:ss. An unknown token like {x} is left
            // as it is.
            Assert.Equal("2026-03-10 | 09:05:07 | 2026-03-10 09:05:07 {x}", OverlayRules.ExpandWatermark("{date} | {time} | {datetime} {x}", now));

            Rectangle Place(WatermarkPosition Position) => OverlayRules.Place(new Size(640, 480), new Size(100, 20), Position, 10);
            Assert.Equal(new Rectangle(10, 10, 100, 20), Place(WatermarkPosition.TopLeft));
            // Right and bottom keep the margin: 640 − 100 − 10 = 530 and 480 − 20 − 10 = 450. The
            // centre is (640 − 100) / 2 = 270 and (480 − 20) / 2 = 230.
            Assert.Equal(new Point(530, 10), Place(WatermarkPosition.TopRight).Location);
            Assert.Equal(new Point(10, 450), Place(WatermarkPosition.BottomLeft).Location);
            Assert.Equal(new Point(530, 450), Place(WatermarkPosition.BottomRight).Location);
            // The centre takes no margin.
            Assert.Equal(new Point(270, 230), Place(WatermarkPosition.Center).Location);
        }

        [Fact]
        public void KeystrokesShowForTheirTimeout()
        {
            // These checks hold for a 2 s default. "A", added at 1 s, is still shown at 2.9 s and
            // gone at 3 s, and at 1.5 s its value is (1.5 − 1) / 2 = 0.25.
            var keys = new ShownFor<string>(TimeSpan.FromSeconds(new Settings().Keystrokes.Timeout));
            keys.Add(TimeSpan.FromSeconds(1), "A");
            keys.Add(TimeSpan.FromSeconds(2.5), "Ctrl + C");

            Assert.Equal(new[] { ("A", 0.25) }, keys.At(TimeSpan.FromSeconds(1.5)));
            Assert.Equal(new[] { "A", "Ctrl + C" }, keys.At(TimeSpan.FromSeconds(2.9)).Select(M => M.Item));
            // An entry is gone exactly at its add time plus the timeout.
            Assert.Equal(new[] { "Ctrl + C" }, keys.At(TimeSpan.FromSeconds(3)).Select(M => M.Item));
            Assert.Empty(keys.At(TimeSpan.FromSeconds(4.5)));
        }

        [Fact]
        public void SegmentsAreSplitOrJoinedAndEachSourceGetsItsFile()
        {
            using var ff = new SystemFFmpeg();
            var settings = new Settings();
            settings.Video.SegmentEnabled = true;
            settings.Video.SegmentLength = TimeSpan.FromSeconds(1);
            settings.Audio.SeparateFilePerSource = true;
            // Quality 32 is checked below as a bit rate between 20 and 40 kb/s.
            settings.Audio.Quality = 32;

            string[] Record(string Name)
            {
                var audio = new[] { "Mic/USB", "Speaker" }.Select(M => new AudioDeviceItem(M, M, () => new SineWaveIn())).ToList();
                var recorder = new Recorder(new FFmpegWriterProvider(settings), Path.Combine(_dir, Name + ".mp4"), new TestImageProvider(), 10, 70, audio, settings);
                recorder.Start();
                Thread.Sleep(1500);
                recorder.Stop();
                // Ordinal order keeps the expected file order the same in every culture.
                return Directory.GetFiles(_dir, Name + "*").Select(Path.GetFileName).OrderBy(M => M, StringComparer.Ordinal).ToArray();
            }

            // 1.5 s in 1 s segments gives two video parts. Each audio source gets one file for the
            // whole recording, with the "/" of "Mic/USB" turned into "_".
            Assert.Equal(new[] { "split (part 2).mp4", "split - Mic_USB.m4a", "split - Speaker.m4a", "split.mp4" }, Record("split"));
            var part = Probe(Path.Combine(_dir, "split.mp4"));
            Assert.Contains("codec_type=audio", part);
            // The first part is about one segment long, while the microphone file covers the whole
            // recording.
            Assert.InRange(Duration(part), 0.9, 1.4);
            var mic = Probe(Path.Combine(_dir, "split - Mic_USB.m4a"), "stream=codec_type,bit_rate:format=duration");
            Assert.InRange(Duration(mic), 1.2, 2.2);
            Assert.InRange(int.Parse(mic.Single(M => M.StartsWith("bit_rate=")).Substring(9)), 20000, 40000);

            settings.Video.SegmentMerge = true;
            // With SegmentMerge the parts become one file, with no "(part 2)".
            Assert.Equal(new[] { "joined - Mic_USB.m4a", "joined - Speaker.m4a", "joined.mp4" }, Record("joined"));
            var joined = Path.Combine(_dir, "joined.mp4");
            var probe = Probe(joined);
            Assert.Equal(new[] { "codec_type=video", "width=64", "height=48", "codec_type=audio" }, probe.Where(M => !M.StartsWith("duration=")));
            Assert.InRange(Duration(probe), 1.2, 2.2);
            // A standard MP4 has its index (moov) before the media (mdat).
            var bytes = Encoding.ASCII.GetString(File.ReadAllBytes(joined));
            Assert.True(bytes.IndexOf("moov", StringComparison.Ordinal) < bytes.IndexOf("mdat", StringComparison.Ordinal));
        }
    }
}
