using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EasyScreenRecorder.Audio;
using EasyScreenRecorder.Data;
using EasyScreenRecorder.FFmpeg;
using EasyScreenRecorder.Licensing;
using EasyScreenRecorder.Models;
using EasyScreenRecorder.Video;
using EasyScreenRecorder.ViewModels;
using NAudio.Wave;
using Xunit;

namespace EasyScreenRecorder.Tests
{
    [Collection("Global")]
    public class RecordingTests : IDisposable
    {
        private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "esr-" + Guid.NewGuid())).FullName;
        private readonly SystemFFmpeg _ffmpeg = new SystemFFmpeg();
        private readonly Settings _settings = new Settings();
        private readonly TestModule _module = new TestModule();
        private readonly AudioDeviceItem _mic = new AudioDeviceItem("mic", "Test microphone", () => new SineWaveIn());

        /// <summary>
        /// Every state folder points into the temp folder. The countdown is off, so RecordCommand
        /// starts at once, and only the microphone records.
        /// </summary>
        public RecordingTests()
        {
            ServiceProvider.SettingsDir = _dir;
            LicenseService.StateDir = _dir;
            _settings.SaveDirectory = Path.Combine(_dir, "out");
            _settings.CountdownEnabled = false;
            _settings.Video.FrameRate = 10;
            _settings.Audio.RecordMicrophone = true;
            _settings.Audio.RecordSpeaker = false;
            _module.Settings = _settings;
            // The module is loaded after the settings are set, since it binds this same Settings
            // object.
            ServiceProvider.LoadModule(_module);
            ServiceProvider.Get<AudioSourceViewModel>().SelectedMicrophone = _mic;
        }

        public void Dispose()
        {
            // A recording still running is stopped before ffmpeg is disposed and the folder
            // deleted.
            ServiceProvider.Get<RecordingViewModel>().StopAndWaitAsync().Wait();
            _ffmpeg.Dispose();
            LocalDatabase.DisposeDefault();
            ServiceProvider.SettingsDir = null;
            LicenseService.StateDir = null;
            try { Directory.Delete(_dir, true); } catch (IOException) { }
        }

        private static RecordingViewModel Recording => ServiceProvider.Get<RecordingViewModel>();

        private static FileRecentItem LastFile => ServiceProvider.Get<IRecentList>().Items.OfType<FileRecentItem>().First();

        /// <summary>
        /// Polls every 20 ms and fails the test after 10 s.
        /// </summary>
        private static void WaitFor(Func<bool> Condition)
        {
            var watch = Stopwatch.StartNew();
            while (!Condition())
            {
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(10), "timed out");
                Thread.Sleep(20);
            }
        }

        /// <summary>Lines like "codec_type=video", "width=64", "duration=1.2".</summary>
        internal static string[] Probe(string File, string Entries = "stream=codec_type,width,height:format=duration")
        {
            // The tests need ffprobe at this path.
            var info = new ProcessStartInfo("/usr/bin/ffprobe") { RedirectStandardOutput = true, RedirectStandardError = true };
            // ArgumentList passes each argument as it is, so the file path needs no quoting.
            // "default=nw=1" prints bare key=value lines without section wrappers.
            foreach (var arg in new[] { "-v", "error", "-show_entries", Entries, "-of", "default=nw=1", File })
                info.ArgumentList.Add(arg);
            using var process = Process.Start(info);
            // Standard output is read to the end before WaitForExit, so a full pipe can't block
            // ffprobe.
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        }

        internal static double Duration(string[] Probe) =>
            double.Parse(Probe.First(M => M.StartsWith("duration=")).Substring(9), System.Globalization.CultureInfo.InvariantCulture);

        [Fact]
        public void FFmpegWriterEncodesTheFramesAndMuxesTheSound()
        {
            var file = Path.Combine(_dir, "clip.mp4");
            var format = new WaveFormat(16000, 16, 1);
            // A microphone and a speaker of another format: mixed into one track.
            var speaker = WaveFormat.CreateIeeeFloatWaveFormat(48000, 2);
            using (var writer = new FFmpegWriterProvider(new Settings()).GetVideoFileWriter(file, 64, 48, 10, 70, new[] { format, speaker }))
            {
                var frames = new TestImageProvider();
                // 64 × 48 pixels at 4 bytes each.
                var buffer = new byte[64 * 48 * 4];
                for (var i = 0; i < 15; i++)
                {
                    frames.Capture(buffer);
                    writer.WriteFrame(buffer);
                }
                // 24000 samples at 16 kHz is 1.5 s, as long as 15 frames at 10 fps. The speaker
                // gets one second of silence.
                var sound = SineWaveIn.Sine(format, 24000);
                writer.WriteAudio(0, sound, sound.Length);
                writer.WriteAudio(1, new byte[speaker.AverageBytesPerSecond], speaker.AverageBytesPerSecond);
            }

            var probe = Probe(file);
            Assert.Equal(new[] { "codec_type=video", "width=64", "height=48", "codec_type=audio" }, probe.Where(M => !M.StartsWith("duration=")));
            Assert.InRange(Duration(probe), 1.4, 1.6);
            // The sound and the silent video were muxed and removed.
            Assert.Equal(new[] { file }, Directory.GetFiles(_dir, "clip*"));
        }

        [Fact]
        public async Task RecordsPausesResumesAndStops()
        {
            // The cast holds because TestModule binds IAudioPlayer to SilentPlayer.
            var sounds = ((SilentPlayer)ServiceProvider.Get<IAudioPlayer>()).Played;
            Recording.RecordCommand.Execute(null);
            Assert.Equal(RecorderState.Recording, Recording.RecorderState.Value);
            Assert.Same(_mic, ServiceProvider.Get<RecordingModel>().RecordingMicrophone);
            Assert.Null(ServiceProvider.Get<RecordingModel>().RecordingSpeaker);
            Thread.Sleep(500);

            Recording.PauseCommand.Execute(null);
            Assert.Equal(RecorderState.Paused, ServiceProvider.Get<RecordingModel>().RecorderState);
            Thread.Sleep(1800);
            Recording.PauseCommand.Execute(null);
            Assert.Equal(RecorderState.Recording, Recording.RecorderState.Value);
            Thread.Sleep(500);

            Recording.RecordCommand.Execute(null);
            Assert.Equal(RecorderState.Idle, Recording.RecorderState.Value);
            Assert.Null(ServiceProvider.Get<RecordingModel>().RecordingMicrophone);
            var item = LastFile;
            var tray = (TestTray)ServiceProvider.Get<ISystemTray>();
            // The notification came while the file was still listed as saving.
            Assert.True(tray.SavingWhenShown);
            Assert.Equal(item.FileName, ((FileSaveNotification)tray.Shown.Single()).FileName);

            // After saving ends, the same notification, still the only one, is marked finished.
            await Recording.StopAndWaitAsync();
            Assert.False(item.IsSaving || Recording.IsBusy);
            Assert.True(((FileSaveNotification)tray.Shown.Single()).Finished);
            Assert.Equal(RecentFileType.Video, item.FileType);
            Assert.Equal(_settings.SaveDirectory, Path.GetDirectoryName(item.FileName));
            Assert.EndsWith(".mp4", item.FileName);
            var probe = Probe(item.FileName);
            Assert.Contains("codec_type=audio", probe);
            Assert.Contains("width=64", probe);
            // The 1.8 s of pause are left out of the 2.8 s.
            Assert.InRange(Duration(probe), 0.8, 2.4);
            // Resuming plays the start sound again.
            Assert.Equal(new[] { SoundKind.Start, SoundKind.Pause, SoundKind.Start, SoundKind.Stop }, sounds);
        }

        [Fact]
        public void RecordCommandCancelsTheCountdownOrRecordsAfterIt()
        {
            var timer = ServiceProvider.Get<TimerModel>();
            _settings.CountdownEnabled = true;
            _settings.PreStartCountdown = 1;

            Recording.RecordCommand.Execute(null);
            // Already "recording" for those who check right after the command (CaptureActions).
            Assert.Equal(RecorderState.Recording, Recording.RecorderState.Value);
            Assert.True(timer.Waiting);
            Assert.Equal(1, timer.Countdown);
            // A second command during the countdown cancels it.
            Recording.RecordCommand.Execute(null);
            Assert.Equal(RecorderState.Idle, Recording.RecorderState.Value);
            Assert.False(timer.Waiting);
            // Waiting past the 1 s countdown shows that nothing starts late.
            Thread.Sleep(1300);
            Assert.Equal(RecorderState.Idle, Recording.RecorderState.Value);
            Assert.Empty(ServiceProvider.Get<IRecentList>().Items);

            Recording.RecordCommand.Execute(null);
            // The start sound is played once the recorder runs.
            WaitFor(() => ((SilentPlayer)ServiceProvider.Get<IAudioPlayer>()).Played.Contains(SoundKind.Start));
            Assert.False(timer.Waiting);
            Assert.Equal(RecorderState.Recording, Recording.RecorderState.Value);
            Recording.RecordCommand.Execute(null);
            // Stopping adds exactly one file.
            Assert.Single(ServiceProvider.Get<IRecentList>().Items);
        }

        [Fact]
        public async Task DurationStopsASoundOnlyRecording()
        {
            _settings.Duration = 1;
            var sources = ServiceProvider.Get<VideoSourcesViewModel>();
            // With no video source only sound is recorded, saved as .wav.
            sources.RestoreSourceKind(sources.VideoSources.OfType<NoVideoSourceProvider>().Single());

            Recording.RecordCommand.Execute(null);
            WaitFor(() => Recording.RecorderState.Value == RecorderState.Idle);
            // Duration is in seconds, and the recording stops by itself once it has run that long.
            Assert.True(ServiceProvider.Get<TimerModel>().Elapsed >= TimeSpan.FromSeconds(1));
            await Recording.StopAndWaitAsync();

            Assert.Equal(RecentFileType.Audio, LastFile.FileType);
            Assert.EndsWith(".wav", LastFile.FileName);
            var probe = Probe(LastFile.FileName);
            Assert.Equal(new[] { "codec_type=audio" }, probe.Where(M => !M.StartsWith("duration=")));
            Assert.InRange(Duration(probe), 0.7, 3);
        }

        [Fact]
        public void StartFailsWithoutFFmpegWithNothingToRecordOrWithADeviceThatCantStart()
        {
            // A folder without ffmpeg: starting fails and the unavailable view is shown instead of
            // an error message.
            FFmpegService.FFmpegFolder = _dir;
            Recording.RecordCommand.Execute(null);
            Assert.Equal(RecorderState.Idle, Recording.RecorderState.Value);
            Assert.Equal(1, ((TestFFmpegViews)ServiceProvider.Get<IFFmpegViewsProvider>()).Shown);
            FFmpegService.FFmpegFolder = _ffmpeg.Folder;

            // A microphone that can't start: the half-started recording is closed and its files are removed.
            var audio = ServiceProvider.Get<AudioSourceViewModel>();
            audio.SelectedMicrophone = new AudioDeviceItem("bad", "Failing microphone", () => new FailingWaveIn());
            Recording.RecordCommand.Execute(null);
            Assert.Equal(RecorderState.Idle, Recording.RecorderState.Value);
            Assert.Empty(Directory.GetFiles(_settings.SaveDirectory));
            audio.SelectedMicrophone = _mic;

            // A screen kind with no screen picked doesn't record the microphone alone.
            var sources = ServiceProvider.Get<VideoSourcesViewModel>();
            // The screen provider was built with no screen, so nothing is picked.
            sources.RestoreSourceKind(sources.VideoSources.OfType<ScreenSourceProvider>().Single());
            Recording.RecordCommand.Execute(null);
            Assert.Equal(RecorderState.Idle, Recording.RecorderState.Value);

            _settings.Audio.RecordMicrophone = false;
            sources.RestoreSourceKind(sources.VideoSources.OfType<NoVideoSourceProvider>().Single());
            Recording.RecordCommand.Execute(null);
            Assert.Equal(RecorderState.Idle, Recording.RecorderState.Value);
            // The failing microphone's message comes first, then "NothingToRecord" for the screen
            // with nothing picked, and again with neither microphone nor video. Missing ffmpeg
            // adds no message here.
            Assert.Equal(new[] { FailingWaveIn.Error, Tr.Get("NothingToRecord"), Tr.Get("NothingToRecord") }, ((TestMessages)ServiceProvider.MessageProvider).Errors);
            Assert.Empty(ServiceProvider.Get<IRecentList>().Items);
        }

        [Fact]
        public void SchedulerStartsAtTheTimeThenRepeatsDailyOrTurnsItselfOff()
        {
            var now = new DateTime(2026, 3, 10, 12, 0, 0);
            // A time still ahead today is kept. One already past moves to the same time tomorrow,
            // and one days ago to its next time of day, here today at 14:00.
            Assert.Equal(now.AddHours(1), RecordingScheduler.NextStart(now.AddHours(1), now));
            Assert.Equal(now.AddDays(1).AddHours(-1), RecordingScheduler.NextStart(now.AddHours(-1), now));
            Assert.Equal(now.AddHours(2), RecordingScheduler.NextStart(now.AddDays(-3).AddHours(2), now));

            var schedule = _settings.Schedule;
            var scheduler = ServiceProvider.Get<RecordingScheduler>();
            scheduler.Start();
            schedule.StopAfterMinutes = 5;
            schedule.RepeatDaily = true;
            // Half a second ahead, so the scheduler fires within the test.
            var start = schedule.StartAt = DateTime.Now.AddMilliseconds(500);
            schedule.Enabled = true;

            WaitFor(() => Recording.RecorderState.Value == RecorderState.Recording);
            WaitFor(() => schedule.StartAt != start);
            // RepeatDaily moves StartAt on one day and keeps the schedule on. The stop time is set
            // five minutes after the start.
            Assert.Equal(start.AddDays(1), schedule.StartAt);
            Assert.True(schedule.Enabled);
            Assert.InRange(scheduler.StopAt.Value - DateTime.Now, TimeSpan.FromMinutes(4.9), TimeSpan.FromMinutes(5));
            Recording.RecordCommand.Execute(null);
            Assert.Null(scheduler.StopAt);

            // With StopAfterMinutes at 0 there is no stop time. Without a repeat the schedule
            // turns itself off after starting, and that is saved, as a fresh Load shows.
            schedule.StopAfterMinutes = 0;
            schedule.RepeatDaily = false;
            schedule.StartAt = DateTime.Now.AddMilliseconds(500);
            WaitFor(() => !schedule.Enabled);
            Assert.Equal(RecorderState.Recording, Recording.RecorderState.Value);
            Assert.Null(scheduler.StopAt);
            var stored = new Settings();
            stored.Load();
            Assert.False(stored.Schedule.Enabled);
        }

        /// <summary>
        /// Binds test doubles for sounds, tray, ffmpeg view and messages. RecordingModel resolves
        /// to the RecordingViewModel singleton, so both names reach one object.
        /// </summary>
        private class TestModule : IModule
        {
            public Settings Settings;

            public void OnLoad(IBinder Binder)
            {
                Binder.Bind(() => Settings);
                Binder.Bind<IAudioPlayer, SilentPlayer>();
                Binder.Bind<ISystemTray, TestTray>();
                Binder.Bind<IFFmpegViewsProvider, TestFFmpegViews>();
                Binder.Bind<IMessageProvider, TestMessages>();
                Binder.BindSingleton<RecentViewModel>();
                Binder.Bind<IRecentList>(() => ServiceProvider.Get<RecentViewModel>());
                Binder.Bind(() => new VideoSourcesViewModel(new TestSource(), new ScreenSourceProvider(null), null, null, new NoVideoSourceProvider(), null, null, null, new TestRegion()));
                Binder.BindSingleton<AudioSourceViewModel>();
                Binder.BindSingleton<VideoWritersViewModel>();
                Binder.BindSingleton<TimerModel>();
                Binder.BindSingleton<RecordingViewModel>();
                Binder.Bind<RecordingModel>(() => ServiceProvider.Get<RecordingViewModel>());
                Binder.BindSingleton<RecordingScheduler>();
            }
        }

        private class SilentPlayer : IAudioPlayer
        {
            public List<SoundKind> Played { get; } = new List<SoundKind>();

            public void Play(SoundKind SoundKind) => Played.Add(SoundKind);
        }

        private class TestTray : ISystemTray
        {
            public List<INotification> Shown { get; } = new List<INotification>();

            /// <summary>Whether the file stood in the recent list as saving, and the recorder was busy, when the balloon came.</summary>
            public bool SavingWhenShown;

            public void ShowNotification(INotification Notification)
            {
                Shown.Add(Notification);
                // The state is read at the moment the notification is shown.
                SavingWhenShown = LastFile.IsSaving && Recording.IsBusy;
            }

            public void HideNotification() { }
        }

        private class TestFFmpegViews : IFFmpegViewsProvider
        {
            public int Shown;

            public void ShowUnavailable() => Shown++;
        }

        private class TestMessages : IMessageProvider
        {
            public List<string> Errors { get; } = new List<string>();

            public void ShowError(string Message, string Header = null) => Errors.Add(Message);

            public void ShowException(Exception Exception, string Message, bool Blocking = false) => Errors.Add(Message + ": " + Exception);

            public bool ShowYesNo(string Message, string Title) => true;
        }

        private class TestRegion : IRegionProvider
        {
            public System.Drawing.Rectangle SelectedRegion { get; set; }

            public bool SelectorVisible { get; set; }

            public IntPtr Handle => IntPtr.Zero;
        }

        /// <summary>The "full screen" of the tests: 64 × 48 frames of the test's own.</summary>
        private class TestSource : FullScreenSourceProvider
        {
            public override IVideoItem Source { get; } = new TestItem();

            private class TestItem : IVideoItem
            {
                public string Name => "Test";

                public IImageProvider GetImageProvider(bool IncludeCursor) => new TestImageProvider();
            }
        }

        internal class TestImageProvider : IImageProvider
        {
            private byte _frame;

            public int Width => 64;

            public int Height => 48;

            public void Capture(byte[] Buffer)
            {
                // _frame wraps past 255, and every frame differs from the one before. The fourth
                // byte of each pixel is always 255.
                _frame += 8;
                for (var i = 0; i < Buffer.Length; i++)
                    Buffer[i] = (byte)(i % 4 == 3 ? 255 : _frame + i / 256);
            }

            public void Dispose() { }
        }

        /// <summary>A microphone that hears a 440 Hz tone, delivered every 50 ms.</summary>
        internal class SineWaveIn : IWaveIn
        {
            private Timer _timer;
            private int _sample;

            public WaveFormat WaveFormat { get; set; } = new WaveFormat(16000, 16, 1);

            public event EventHandler<WaveInEventArgs> DataAvailable;

            public event EventHandler<StoppedEventArgs> RecordingStopped;

            /// <summary>
            /// 16-bit mono only: two bytes per sample, amplitude 8000. From continues the phase of
            /// the previous buffer.
            /// </summary>
            public static byte[] Sine(WaveFormat Format, int Samples, int From = 0)
            {
                var buffer = new byte[Samples * 2];
                for (var i = 0; i < Samples; i++)
                    BitConverter.GetBytes((short)(8000 * Math.Sin(2 * Math.PI * 440 * (From + i) / Format.SampleRate))).CopyTo(buffer, i * 2);
                return buffer;
            }

            public void StartRecording() => _timer = new Timer(M =>
            {
                // SampleRate / 20 samples every 50 ms keeps pace with real time: 16000 / 20 = 800
                // samples.
                var buffer = Sine(WaveFormat, WaveFormat.SampleRate / 20, _sample);
                _sample += WaveFormat.SampleRate / 20;
                DataAvailable?.Invoke(this, new WaveInEventArgs(buffer, buffer.Length));
            }, null, 50, 50);

            public void StopRecording()
            {
                _timer?.Dispose();
                RecordingStopped?.Invoke(this, new StoppedEventArgs());
            }

            public void Dispose() => _timer?.Dispose();
        }

        /// <summary>A microphone that can't start.</summary>
        private class FailingWaveIn : SineWaveIn, IWaveIn
        {
            public const string Error = "The device can't start.";

            /// <summary>
            /// SineWaveIn.StartRecording isn't virtual. Naming IWaveIn again and implementing it
            /// explicitly makes calls through the interface throw.
            /// </summary>
            void IWaveIn.StartRecording() => throw new InvalidOperationException(Error);
        }
    }
}
