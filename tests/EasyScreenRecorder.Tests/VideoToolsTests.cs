using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using EasyScreenRecorder.Data;
using EasyScreenRecorder.FFmpeg;
using EasyScreenRecorder.Licensing;
using EasyScreenRecorder.Models;
using Xunit;

namespace EasyScreenRecorder.Tests
{
    /// <summary>
    /// These tests swap static settings, paths and the clock, so they must not run alongside others
    /// in the same collection.
    /// </summary>
    [Collection("Global")]
    public class VideoToolsTests : IDisposable
    {
        private readonly SystemFFmpeg _ffmpeg = new SystemFFmpeg();
        private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "esr-" + Guid.NewGuid())).FullName;
        /// <summary>
        /// Kept so Dispose can restore the clock that the compress test replaces.
        /// </summary>
        private readonly Func<DateTime> _clock = LicenseService.Now;
        private readonly string _clip;

        public VideoToolsTests()
        {
            // The licence state (CapCrf) lives in a fresh store, so the trial has just begun.
            ServiceProvider.SettingsDir = _dir;
            LicenseService.StateDir = _dir;
            _clip = Generate("clip.mp4", "-f lavfi -i testsrc=size=160x120:rate=15:duration=2 -f lavfi -i sine=duration=2 -c:v libx264 -preset ultrafast -pix_fmt yuv420p -c:a aac");
        }

        public void Dispose()
        {
            // Every static changed by a test is reset here, and the default database is released
            // before the directory is deleted.
            LicenseService.Now = _clock;
            LicenseService.StateDir = null;
            LocalDatabase.DisposeDefault();
            ServiceProvider.SettingsDir = null;
            _ffmpeg.Dispose();
            // A failed cleanup must not fail the test.
            try { Directory.Delete(_dir, true); } catch (IOException) { }
        }

        private string Generate(string Name, string Args)
        {
            string path = Path.Combine(_dir, Name);
            using (var process = Process.Start(new ProcessStartInfo("/usr/bin/ffmpeg", "-hide_banner -loglevel error -y " + Args + " \"" + path + "\"") { UseShellExecute = false }))
                process.WaitForExit();
            return path;
        }

        /// <summary>x264 writes its settings into the stream, so the CRF ffmpeg was given can be read from the file.</summary>
        private static int Crf(string File) =>
            (int)double.Parse(Regex.Match(Encoding.Latin1.GetString(System.IO.File.ReadAllBytes(File)), @"crf=(\d+\.\d+)").Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);

        private class Reports : IProgress<double>
        {
            private readonly Action<double> _report;
            public Reports(Action<double> Report) { _report = Report; }
            public double Last { get; private set; }
            public void Report(double Value) { Last = Value; _report?.Invoke(Value); }
        }

        [Fact]
        public async Task ProbeAndTrimFastAndPrecise()
        {
            MediaProbeInfo info = await VideoTools.ProbeAsync(_clip);
            Assert.True(info.HasVideo && info.HasAudio);
            Assert.InRange(info.Duration.Value.TotalSeconds, 1.9, 2.1);

            string fast = VideoTools.GetTrimOutputPath(_clip, false);
            var progress = new Reports(null);
            await VideoTools.TrimAsync(_clip, TimeSpan.FromSeconds(0.5), TimeSpan.FromSeconds(1.5), fast, false, progress);
            // Progress must finish at exactly 1.
            Assert.Equal(1, progress.Last);
            info = await VideoTools.ProbeAsync(fast);
            Assert.True(info.HasVideo && info.HasAudio);
            // The fast trim may not cut exactly at 0.5 s, so it gets a looser range than the
            // precise trim below.
            Assert.InRange(info.Duration.Value.TotalSeconds, 0.9, 1.6);

            string precise = VideoTools.GetTrimOutputPath(_clip, true);
            Assert.NotEqual(fast, precise);
            await VideoTools.TrimAsync(_clip, TimeSpan.FromSeconds(0.5), TimeSpan.FromSeconds(1.5), precise, true);
            info = await VideoTools.ProbeAsync(precise);
            Assert.True(info.HasVideo && info.HasAudio);
            Assert.InRange(info.Duration.Value.TotalSeconds, 0.9, 1.15);
            // Precise trimming re-encodes, so the CRF it used can be read from the file.
            Assert.Equal(20, Crf(precise));

            // The output path may not be the input path.
            await Assert.ThrowsAsync<ArgumentException>(() => VideoTools.TrimAsync(_clip, TimeSpan.Zero, TimeSpan.FromSeconds(1), _clip, false));
            // An empty range, with start equal to end, is rejected.
            await Assert.ThrowsAsync<ArgumentException>(() => VideoTools.TrimAsync(_clip, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1), precise + ".mp4", false));
        }

        [Fact]
        public async Task GifAndAudioExtraction()
        {
            string gif = VideoTools.GetGifOutputPath(_clip);
            await VideoTools.ConvertToGifAsync(_clip, gif, 10, 80);
            Assert.Equal(".gif", Path.GetExtension(gif));
            // A width of 80 from a 160x120 source gives a height of 60.
            Assert.Equal(new[] { "width=80", "height=60" }, RecordingTests.Probe(gif, "stream=width,height"));

            string mp3 = VideoTools.GetAudioOutputPath(_clip);
            await VideoTools.ExtractAudioAsync(_clip, mp3);
            MediaProbeInfo info = await VideoTools.ProbeAsync(mp3);
            Assert.True(info.HasAudio && !info.HasVideo);
            Assert.InRange(info.Duration.Value.TotalSeconds, 1.9, 2.2);

            // A clip without sound has nothing to extract, and nothing is written.
            string silent = Generate("silent.mp4", "-f lavfi -i testsrc=size=160x120:rate=15:duration=1 -c:v libx264 -preset ultrafast -pix_fmt yuv420p");
            string none = VideoTools.GetAudioOutputPath(silent);
            var error = await Assert.ThrowsAsync<VideoToolException>(() => VideoTools.ExtractAudioAsync(silent, none));
            Assert.Equal(Tr.Get("VideoToolNoAudio"), error.Message);
            Assert.False(File.Exists(none));
        }

        [Fact]
        public async Task CompressAtAQualityAndHeightWithTheCrfCappedAfterTheTrial()
        {
            // A height of 0 keeps the source 160x120. A height of 60 scales to 80x60, preserving
            // the 4:3 ratio.
            foreach (var (quality, crf, height) in new[] { (CompressQuality.High, 23, 0), (CompressQuality.Medium, 28, 60) })
            {
                string output = VideoTools.GetCompressOutputPath(_clip);
                await VideoTools.CompressAsync(_clip, output, quality, height);
                Assert.Equal(crf, Crf(output));
                Assert.Equal(height == 0 ? new[] { "width=160", "height=120" } : new[] { "width=80", "height=60" }, RecordingTests.Probe(output, "stream=width,height"));
                Assert.True((await VideoTools.ProbeAsync(output)).HasAudio);
            }

            // Moving the clock one day past the trial makes the licence lapse, so even High
            // quality is encoded at FreeCrf rather than 23.
            LicenseService.Now = () => DateTime.UtcNow.AddDays(LicenseService.TrialDays + 1);
            string capped = VideoTools.GetCompressOutputPath(_clip);
            await VideoTools.CompressAsync(_clip, capped, CompressQuality.High);
            Assert.Equal(LicenseService.FreeCrf, Crf(capped));
        }

        [Fact]
        public async Task MissingFFmpegAndCancellationFail()
        {
            string output = VideoTools.GetCompressOutputPath(_clip);
            using (var cts = new CancellationTokenSource())
            {
                bool existed = false;
                // The first progress report records whether the output file already exists, then
                // cancels. The asserts below require a partial file to have been written and then
                // removed.
                var progress = new Reports(P => { existed |= File.Exists(output); cts.Cancel(); });
                await Assert.ThrowsAnyAsync<OperationCanceledException>(() => VideoTools.CompressAsync(_clip, output, CompressQuality.Medium, 0, progress, cts.Token));
                Assert.True(existed);
                Assert.False(File.Exists(output));
            }

            // The temp directory holds no ffmpeg, so even probing fails, surfacing the not-found
            // message as a VideoToolException.
            FFmpegService.FFmpegFolder = _dir;
            var error = await Assert.ThrowsAsync<VideoToolException>(() => VideoTools.ProbeAsync(_clip));
            Assert.Equal(new FFmpegNotFoundException().Message, error.Message);
        }
    }
}
