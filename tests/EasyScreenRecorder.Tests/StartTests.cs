using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using EasyScreenRecorder.Data;
using EasyScreenRecorder.ViewModels;
using Xunit;

namespace EasyScreenRecorder.Tests
{
    [Collection("Global")]
    public class StartTests : IDisposable
    {
        private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "esr-" + Guid.NewGuid())).FullName;
        /// <summary>
        /// A unique name keeps the lock file and wake channel apart from a running app and from
        /// other tests.
        /// </summary>
        private readonly string _instanceName = "esr-test-" + Guid.NewGuid().ToString("N");

        public void Dispose()
        {
            // The store is closed before its folder is deleted.
            LocalDatabase.DisposeDefault();
            ServiceProvider.SettingsDir = null;
            try { Directory.Delete(_dir, true); } catch (IOException) { }
            // The lock file SingleInstanceManager keeps in the temp folder.
            File.Delete(Path.Combine(Path.GetTempPath(), _instanceName + ".lock"));
        }

        /// <summary>
        /// One run as App runs it, from loading the settings to the exit's save: returns the frame
        /// rate the run starts with, then sets it to FrameRate if one is given.
        /// </summary>
        private static int Run(CmdOptions Options, int? FrameRate = null)
        {
            ServiceProvider.LoadModule(new AppModule());
            var settings = ServiceProvider.Get<Settings>();
            // NoPersist turns persisting off, and Reset turns off restoring the last values.
            ServiceProvider.Get<MainViewModel>().Init(persist: !Options.NoPersist, restoreLast: !Options.Reset);
            var seen = settings.Video.FrameRate;
            if (FrameRate.HasValue)
                settings.Video.FrameRate = FrameRate.Value;
            AppStartup.SaveSettings(settings, Options);
            // Closing the store makes the next Run reopen it, as a new process would.
            LocalDatabase.DisposeDefault();
            return seen;
        }

        [Fact]
        public void SwitchesAreParsedUnknownOnesIgnoredAndSettingsDirSetFirst()
        {
            // The relative path must come back as the absolute _dir, so --settings resolves it
            // against the current directory.
            var relative = Path.GetRelativePath(Environment.CurrentDirectory, _dir);
            // "--bogus" before "--settings" shows that an unknown switch stops neither parsing nor
            // the following switches.
            var options = AppStartup.ParseOptions(new[] { "--bogus", "--settings", relative, "--reset", "--no-persist", "--tray", "--what=1" });

            Assert.True(options.Reset && options.NoPersist && options.Tray);
            Assert.False(options.NoHotkeys || options.Restart);
            Assert.Null(options.Theme);
            Assert.Equal(_dir, ServiceProvider.SettingsDir);

            var plain = AppStartup.ParseOptions(new[] { "--restart", "--theme", "Claude" });
            Assert.True(plain.Restart);
            Assert.Equal("Claude", plain.Theme);
            Assert.False(plain.Reset || plain.NoPersist || plain.Tray);
        }

        [Fact]
        public void SettingsAreKeptAcrossRunsExceptWithNoPersistAndResetStartsFromDefaults()
        {
            ServiceProvider.SettingsDir = _dir;
            // This run starts from the defaults and saves 30 at exit.
            Run(new CmdOptions(), 30);
            Assert.Equal(30, Run(new CmdOptions()));

            // --no-persist: the run starts from the stored values, its changes are not saved.
            Assert.Equal(30, Run(AppStartup.ParseOptions(new[] { "--no-persist" }), 15));
            Assert.Equal(30, Run(new CmdOptions()));

            // --reset: the stored values are not read, and the defaults are saved over them.
            Assert.Equal(20, Run(new CmdOptions { Reset = true }));
            Assert.Equal(20, Run(new CmdOptions()));
        }

        [Fact]
        public async Task ASecondInstanceWakesTheFirstAndARestartWaitsForItToEnd()
        {
            var name = _instanceName;
            using var woken = new ManualResetEventSlim();
            using var first = new SingleInstanceManager(name);
            // A zero wait makes the first instance take the lock at once or fail.
            Assert.True(first.TryAcquire(TimeSpan.Zero));
            first.Listen(woken.Set);

            var second = await Task.Run(() =>
            {
                using var manager = new SingleInstanceManager(name);
                // With the lock held, a zero-wait acquire fails and the second instance must wake
                // the first; "unreachable" marks both failing.
                return manager.TryAcquire(TimeSpan.Zero) ? "acquired" : manager.WakeFirst() ? "woke" : "unreachable";
            });
            Assert.Equal("woke", second);
            // Ten seconds bounds the wait so a lost wake-up fails instead of hanging.
            Assert.True(woken.Wait(TimeSpan.FromSeconds(10)));

            var restart = Task.Run(() =>
            {
                using var manager = new SingleInstanceManager(name);
                return manager.TryAcquire(TimeSpan.FromSeconds(10));
            });
            // After 200 ms an unblocked acquire would have finished; still running shows it waits
            // for the holder.
            await Task.Delay(200);
            Assert.False(restart.IsCompleted);
            // Releasing the first instance lets the waiting acquire succeed within its ten
            // seconds.
            first.Dispose();
            Assert.True(await restart);
        }
    }
}
