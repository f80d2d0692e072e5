using System;
using System.Linq;
using System.Reactive.Linq;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using Hardcodet.Wpf.TaskbarNotification;
using Reactive.Bindings.Extensions;
using EasyScreenRecorder.Hotkeys;
using EasyScreenRecorder.ViewModels;
using EasyScreenRecorder.Models;
using EasyScreenRecorder.Views.Overlays;
using KbdMouseEventArgs = EasyScreenRecorder.MouseKeyHook.EventArguments.KeyboardMouseEventArgs;
using DiagTrace = System.Diagnostics.Trace;
using Stopwatch = System.Diagnostics.Stopwatch;

namespace EasyScreenRecorder.Views
{
    // Owns app-lifetime window concerns: tray icon, the mini recording bar, the
    // "minimize to tray" idle policy and final shutdown. The main window
    // itself is created lazily.
    static class AppShell
    {
        // How long the app must sit idle in the tray before memory is released.
        private static readonly TimeSpan ReleaseDelay = TimeSpan.FromMinutes(3);

        // A background launch trims almost immediately, but not so soon that a
        // user console-launching the exe sees it vanish.
        private static readonly TimeSpan StartupTrimDelay = TimeSpan.FromSeconds(5);

        /// <summary>
        /// After this, exit goes ahead even if the save is still running.
        /// </summary>
        private static readonly TimeSpan SaveOnExitTimeout = TimeSpan.FromSeconds(60);

        private static TrayIcon _trayIcon;
        private static RecordingBar _recordingBar;
        private static RecorderState _lastState;
        private static DispatcherTimer _idleTimer;
        private static bool _exitInProgress;
        private static bool _exiting;

        public static TaskbarIcon TrayIcon => _trayIcon;
        public static bool IsExiting => _exiting;

        [DllImport("kernel32.dll")]
        private static extern bool SetProcessWorkingSetSize(IntPtr Process, IntPtr Min, IntPtr Max);

        public static void Init()
        {
            var settings = ServiceProvider.Get<Settings>();

            _trayIcon = new TrayIcon();

            ServiceProvider.Get<MainViewModel>().Init(persist: !App.CmdOptions.NoPersist, restoreLast: !App.CmdOptions.Reset);

            // Without hotkeys, neither the global hotkeys nor the PrintScreen hook are installed.
            if (!App.CmdOptions.NoHotkeys)
            {
                ServiceProvider.Get<HotkeySetup>().Setup();
                PrintScreenHook.Init(settings, CaptureToolbar.Toggle);
            }

            ServiceProvider.Get<TimerModel>().Init();
            CountdownOverlay.Attach();
            ClickRippleOverlay.Attach();
            ServiceProvider.Get<ShellViewModel>().RefreshHotkeys();
            ServiceProvider.Get<RecordOptionsViewModel>();

            ServiceProvider.Get<RecordingScheduler>().Start();

            // Recorder state can change off the UI thread, and the handler opens and closes
            // windows. The value replayed on subscribing is the start's Idle: handled later, it
            // would put StartInTray's early trim back to ReleaseDelay.
            ServiceProvider.Get<RecordingViewModel>().RecorderState
                .Skip(1)
                .ObserveOnUIDispatcher()
                .Subscribe(OnRecorderStateChanged);

            SingleInstanceManager.StartListening(WakeApp);

            // Runs for every window's Unloaded, including the recording bar closed on Stopped. The
            // main window reports its state through OnMainWindowVisibleChanged instead.
            EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.UnloadedEvent, new RoutedEventHandler(static (S, E) =>
            {
                if (S is Window W && W is not MainWindow)
                    ScheduleIdle(ReleaseDelay);
            }));
        }

        // Called when launched minimized to tray: the main window never shows, so
        // schedule an early trim.
        public static void StartInTray() => ScheduleIdle(StartupTrimDelay);

        public static MainWindow GetOrCreateMainWindow()
        {
            if (MainWindow.Instance is {} Existing)
                return Existing;

            var Window = new MainWindow();
            // Registered as the application main window because it is created lazily rather than
            // at startup.
            Application.Current.MainWindow = Window;
            return Window;
        }

        public static void ShowMainWindow()
        {
            // Prevents a new main window from being created while the app is exiting.
            if (_exiting || App.IsShuttingDown)
                return;

            GetOrCreateMainWindow().ShowAndFocus();
        }

        // Marshals to the UI thread; the guard covers the exit race.
        private static void WakeApp()
        {
            var Dispatcher = Application.Current?.Dispatcher;

            // A BeginInvoke queued after dispatcher shutdown has started would never run.
            if (Dispatcher is null || Dispatcher.HasShutdownStarted)
                return;

            Dispatcher.BeginInvoke(new Action(ShowMainWindow));
        }

        private static void OnRecorderStateChanged(RecorderState State)
        {
            var Previous = _lastState;
            _lastState = State;
            if (State == RecorderState.Stopped)
            {
                _recordingBar?.Close();
                _recordingBar = null;

                // Recording's over — schedule the idle release.
                ScheduleIdle(ReleaseDelay);
                return;
            }

            // Any state other than Stopped counts as active and stops the idle release.
            CancelIdle();

            // Only a recording that starts hides the main window; a pause or a resume doesn't.
            if (Previous == RecorderState.Idle && ServiceProvider.Get<Settings>().Tray.MinToTrayOnCaptureStart)
                MainWindow.Instance?.Hide();

            // The setting is read on each state change. Turning it off mid-recording does not
            // close a bar that is already shown.
            if (ServiceProvider.Get<Settings>().UI.ShowRecordingBar && _recordingBar is null)
            {
                _recordingBar = new RecordingBar();
                _recordingBar.Show();
            }
        }

        public static void OnMainWindowVisibleChanged(bool Visible)
        {
            ServiceProvider.Get<RecordOptionsViewModel>().SetDiskPolling(Visible);

            if (Visible)
                CancelIdle();
            else
                ScheduleIdle(ReleaseDelay);
        }

        private static void ScheduleIdle(TimeSpan Delay)
        {
            if (_exiting || App.IsShuttingDown)
                return;

            if (_idleTimer is null)
            {
                _idleTimer = new DispatcherTimer(DispatcherPriority.Background);
                _idleTimer.Tick += OnIdleTick;
            }

            // Every call restarts the full countdown and the latest delay wins. A 5 s startup trim
            // is replaced by 3 min if a window hides first.
            _idleTimer.Stop();
            _idleTimer.Interval = Delay;
            _idleTimer.Start();
        }

        private static void CancelIdle() => _idleTimer?.Stop();

        private static void OnIdleTick(object Sender, EventArgs E)
        {
            // The timer is one-shot per schedule. Nothing re-arms it until the next ScheduleIdle.
            _idleTimer.Stop();

            if (_exiting || _exitInProgress || App.IsShuttingDown)
                return;

            var Recording = ServiceProvider.Get<RecordingViewModel>();

            if (Recording.RecorderState.Value != RecorderState.Stopped || Recording.IsBusy)
                return;

            var Main = MainWindow.Instance;

            if (Main is not null && (Main.IsVisible || !Main.CanRelease()))
                return;

            // Any other visible window, such as the recording bar or a toolbar, blocks the
            // release.
            var AnyWindowOpen = Application.Current.Windows.OfType<Window>()
                .Any(M => M != Main && M.IsVisible);

            if (AnyWindowOpen)
                return;

            Main?.Release();

            // Reclaim whatever the GC will part with and hand the pages back to
            // Windows. This runs from the idle timer rather than after recordings
            // so that quick back-to-back records don't keep paying for full
            // collections.
            Application.Current.Dispatcher.BeginInvoke(new Action(TrimMemory),
                DispatcherPriority.ContextIdle);
        }

        private static void TrimMemory()
        {
            if (_exiting || App.IsShuttingDown || MainWindow.Instance?.IsVisible == true)
                return;

            try
            {
                // Drop managed references first (thumbnail bitmaps), then let
                // the GC actually give the memory back.
                RecentThumbnails.ClearMemoryCache();
                // CompactOnce applies only to the next blocking full collection and then resets by
                // itself, so only the first Collect below compacts the large object heap.
                GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
                GC.Collect(2, GCCollectionMode.Forced, blocking: true, compacting: true);
                GC.WaitForPendingFinalizers();
                // Second pass: objects held by finalizers still get freed.
                GC.Collect(2, GCCollectionMode.Forced, blocking: true, compacting: true);

                using var Process = System.Diagnostics.Process.GetCurrentProcess();
                // Passing -1 for both sizes asks Windows to trim as much of the working set as it
                // can. The pages are not freed: they fault back in when touched, so this only
                // lowers the reported footprint while idle.
                SetProcessWorkingSetSize(Process.Handle, (IntPtr)(-1), (IntPtr)(-1));
            }
            catch (Exception E)
            {
                DiagTrace.TraceWarning($"TrimMemory: {E.Message}");
            }
        }

        public static async void Exit()
        {
            await TryExitAsync();
        }

        private static bool IsRegionSelector(Window W) => W is RegionSelector;

        // Returns false when the exit was aborted (declined, or another window
        // still refused to close) — callers must not start shutdown then.
        public static async Task<bool> TryExitAsync()
        {
            if (_exitInProgress)
                return false;

            RecordingViewModel Recording = ServiceProvider.Get<RecordingViewModel>();

            // Gate first, reset second: a declined exit must leave idle release
            // exactly as it was — the window is still here.

            if (!Recording.CanExit())
                return false;

            // Set before the first await, so a second Exit during the save wait returns false at
            // the guard above. It is cleared again only when another window refuses to close.
            _exitInProgress = true;
            CancelIdle();

            try
            {
                // Wait for a running save to finish, bounded by the exit
                // timeout, with the saving overlay up.
                var Waited = Stopwatch.StartNew();

                while (Recording.IsBusy && Waited.Elapsed < SaveOnExitTimeout)
                {
                    MainWindow.Instance?.ShowSavingOverlay(true);

                    try
                    {
                        // Elapsed can pass the timeout between the loop check and here. Task.Delay
                        // throws on negative spans other than -1 ms, hence the clamp to zero.
                        var Remaining = SaveOnExitTimeout - Waited.Elapsed;
                        // The delay caps this wait at the time left. If the delay wins, the stop
                        // keeps running, and the loop checks IsBusy again with a smaller
                        // remainder. For example, a stop that returns at 20 s while still busy
                        // leaves 40 s. WhenAny does not fault, so the catch sees only exceptions
                        // StopAndWaitAsync throws before it returns a task.
                        await Task.WhenAny(Recording.StopAndWaitAsync(), Task.Delay(Remaining > TimeSpan.Zero ? Remaining : TimeSpan.Zero));
                    }
                    catch (Exception E)
                    {
                        DiagTrace.TraceWarning($"Exit: stop failed: {E}");
                        break;
                    }
                }

                _recordingBar?.Close();
                _recordingBar = null;

                if (!CloseOtherWindows())
                {
                    MainWindow.Instance?.ShowSavingOverlay(false);
                    // Lets the user try again. The idle timer stays cancelled until something
                    // schedules it anew.
                    _exitInProgress = false;
                    return false;
                }

                // Set before Shutdown, so Unloaded handlers, WakeApp and pending trims see it and
                // do nothing during teardown.
                _exiting = true;
                MainWindow.Instance?.PrepareExit();
                Application.Current.Shutdown();
                return true;
            }
            catch (Exception E)
            {
                DiagTrace.TraceWarning($"Exit failed: {E}");
                _exiting = true;
                Application.Current?.Shutdown();
                return true;
            }
        }

        private static bool CloseOtherWindows()
        {
            var Main = MainWindow.Instance;

            // Close hidden helper windows here so they never block exit.
            // Owner-less windows go first; closing an owner can close its children
            // with it, which makes the late Close throw InvalidOperationException.
            foreach (var W in Application.Current.Windows
                .OfType<Window>()
                .Where(M => M != Main && !IsRegionSelector(M))
                .ToList()
                .OrderBy(static M => M.Owner is null ? 0 : 1))
            {
                try
                {
                    // Windows that were never loaded and are hidden are left alone.
                    if (W.IsLoaded || W.IsVisible)
                        W.Close();
                }
                catch (InvalidOperationException)
                {
                    // Already destroyed by its owner's close handler.
                }
            }

            // A window whose Closing handler cancelled is still visible, which aborts the exit.
            // RegionSelector windows were never closed, so they are ignored here too.
            return !Application.Current.Windows.OfType<Window>().Any(M => M != Main && !IsRegionSelector(M) && M.IsVisible);
        }
    }
}
