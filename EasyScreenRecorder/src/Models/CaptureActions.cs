/*
 * Static helpers that take screenshots of a region, window, screen or full screen and save them
 * through the screenshot model, and that start a recording for a chosen capture area. Services are
 * resolved from the global service provider on each call rather than cached. StartRecording
 * temporarily switches the main window's video source to the requested one, presses Record, and
 * puts the previous source, region, window or screen back when recording fails to start or later
 * returns to the None state.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;

using EasyScreenRecorder.Video;
using EasyScreenRecorder.ViewModels;

using Reactive.Bindings.Extensions;

namespace EasyScreenRecorder.Models
{
    internal static class CaptureActions
    {
        static T Get<T>() => ServiceProvider.Get<T>();

        public static Task ScreenShotRegion(Rectangle Region) =>
            Save(ScreenShot.Capture(Region));

        public static Task ScreenShotWindow(IWindow Window) =>
            Save(Get<ScreenShotModel>().ScreenShotWindow(Window));

        public static async Task ScreenShotFullScreen() => await Save(await Get<ScreenShotModel>().GetScreenShot(Get<FullScreenSourceProvider>()));

        public static async Task ScreenShotScreen(IScreen Screen)
        {
            var settings = Get<Settings>();
            var mainWindow = Get<IMainWindow>();

            Get<ISystemTray>().HideNotification();

            // The main window is hidden only if it is showing and the setting asks for it, so the
            // finally block restores only what this method changed.
            var hide = mainWindow.IsVisible && settings.UI.HideOnFullScreenShot;

            if (hide)
            {
                mainWindow.IsVisible = false;
                // Gives the hidden window time to disappear from the screen before the capture is
                // taken.
                await Task.Delay(300);
            }

            IBitmapImage bitmap;
            try
            {
                bitmap = ScreenShot.Capture(Screen.Rectangle, settings.IncludeCursor);
            }
            finally
            {
                if (hide)
                {
                    mainWindow.IsVisible = true;
                }
            }

            await Save(bitmap);
        }

        static Task Save(IBitmapImage Bmp) =>
            Get<ScreenShotModel>().SaveScreenShot(Bmp);

        public static IScreen ScreenUnderCursor()
        {
            var platformServices = Get<IPlatformServices>();

            var cursor = platformServices.CursorPosition;

            var monitors = platformServices.EnumerateScreens().ToArray();

            // Picks the monitor whose rectangle holds the cursor, else the first monitor, else
            // null when no screens are enumerated.
            return
                monitors.FirstOrDefault(M => M.Rectangle.Contains(cursor)) ??
                monitors.FirstOrDefault();
        }

        public static bool IsRecording =>
            Get<RecordingViewModel>().RecorderState.Value != RecorderState.None;

        // Start capture: put the requested source into the main window and press Record.
        // Returns false if it can't record; the source kind is restored afterward.
        public static bool StartRecording(CaptureArea Area, Rectangle? Region = null, IWindow Window = null, IScreen Screen = null)
        {
            var recording = Get<RecordingViewModel>();

            if (IsRecording)
            {
                return false;
            }

            var sources = Get<VideoSourcesViewModel>();
            var regionProvider = Get<IRegionProvider>();
            var windowSource = Get<WindowSourceProvider>();
            var screenSource = Get<ScreenSourceProvider>();

            // Snapshot of the current source state, used by Restore to undo the switch; nothing is
            // changed before this point, so the early returns below need no restore.
            var previousKind = sources.SelectedVideoSourceKind;
            var previousRegion = regionProvider.SelectedRegion;
            var previousSelectorVisible = regionProvider.SelectorVisible;
            var previousWindow = (windowSource.Source as WindowItem)?.Window;
            var previousScreen = (screenSource.Source as ScreenItem)?.Screen;

            IVideoSourceProvider source;
            switch (Area)
            {
                case CaptureArea.Region:
                    if (!Region.HasValue)
                    {
                        return false;
                    }
                    regionProvider.SelectedRegion = Region.Value;
                    // The region source is selected together with a visible selector; Restore
                    // turns it back off unless the previous kind was also a region with a visible
                    // selector.
                    regionProvider.SelectorVisible = true;
                    source = Get<RegionSourceProvider>();
                    break;

                case CaptureArea.Window:
                    if (Window == null)
                    {
                        return false;
                    }
                    windowSource.Set(Window);
                    source = windowSource;
                    break;

                case CaptureArea.Screen:
                    if (Screen == null)
                    {
                        return false;
                    }
                    screenSource.Set(Screen);
                    source = screenSource;
                    break;

                case CaptureArea.FullScreen:
                    source = Get<FullScreenSourceProvider>();
                    break;

                default:
                    return false;
            }

            sources.RestoreSourceKind(source);

            // RestoreSourceKind may leave a different kind selected, in which case the requested
            // source is unusable and the old state is put back.
            if (sources.SelectedVideoSourceKind != source)
            {
                Restore();
                return false;
            }

            // ExecuteIfCan can do nothing, so success is judged afterward by the recorder state,
            // not by this call.
            recording.RecordCommand.ExecuteIfCan();

            if (!IsRecording)
            {
                Restore();
                return false;
            }

            // Declared before assignment so the lambda can dispose its own subscription; the null
            // check inside guards against handling the None state twice.
            IDisposable subscription = null;
            subscription = recording.RecorderState
                .ObserveOnUIDispatcher()
                .Subscribe(state =>
                {
                    if (state == RecorderState.None && subscription != null)
                    {
                        subscription.Dispose();
                        subscription = null;

                        // When the selected kind is a PointerSourceProvider at stop time, the
                        // previous source is left unrestored.
                        if (!(sources.SelectedVideoSourceKind is PointerSourceProvider))
                        {
                            Restore();
                        }
                    }
                });

            // Covers a recording that stopped before the subscription was in place: it is disposed
            // and the state restored here, and the null subscription makes any later callback skip
            // its own restore.
            if (!IsRecording && subscription != null)
            {
                subscription.Dispose();
                subscription = null;
                Restore();
            }

            return true;

            void Restore()
            {
                try
                {
                    if (Area == CaptureArea.Window && previousWindow != null)
                    {
                        windowSource.Set(previousWindow);
                    }
                    if (Area == CaptureArea.Screen && previousScreen != null)
                    {
                        screenSource.Set(previousScreen);
                    }
                    // The region is reset only when this call changed it, leaving a region the
                    // user set in other capture modes untouched.
                    if (Area == CaptureArea.Region)
                    {
                        regionProvider.SelectedRegion = previousRegion;
                    }
                    sources.RestoreSourceKind(previousKind);
                    regionProvider.SelectorVisible = previousKind is RegionSourceProvider && previousSelectorVisible;
                }
                catch (Exception Exception)
                {
                    // Restore failures are logged as trace warnings and not rethrown, so
                    // StartRecording still returns its result.
                    System.Diagnostics.Trace.TraceWarning(string.Format("CaptureActions: restore source failed: {0}", Exception));
                }
            }
        }
    }
}
