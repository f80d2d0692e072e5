using EasyScreenRecorder.FFmpeg;
using EasyScreenRecorder.Hotkeys;
using EasyScreenRecorder.Loc;
using EasyScreenRecorder.Models;
using EasyScreenRecorder.Video;
using EasyScreenRecorder.ViewModels;
using EasyScreenRecorder.Webcam;

namespace EasyScreenRecorder
{
    /// <summary>The program's own module, loaded after MainModule: binds what MainModule doesn't.</summary>
    public class AppModule : IModule
    {
        public void OnLoad(IBinder Binder)
        {
            Binder.BindSingleton<Settings>();
            Binder.Bind<SoundSettings>(() => ServiceProvider.Get<Settings>().Sounds);
            Binder.Bind<ILocalizationProvider>(() => LanguageManager.Instance);
            // One list seen through both types: every window adds to the list the main window shows.
            Binder.BindSingleton<RecentViewModel>();
            Binder.Bind<IRecentList>(() => ServiceProvider.Get<RecentViewModel>());
            Binder.Bind<IFFmpegLogRepository, FFmpegLogRepository>();
            Binder.BindSingleton<MainViewModel>();

            Binder.Bind<IPlatformServices, PlatformServices>();
            Binder.Bind<IClipboardService, ClipboardService>();
            Binder.Bind<IImagingSystem, ImagingSystem>();

            // The source kinds are compared by reference (VideoSourcesViewModel lists them; CaptureActions asks for them).
            Binder.BindSingleton<FullScreenSourceProvider>();
            Binder.BindSingleton<ScreenSourceProvider>();
            Binder.BindSingleton<RegionSourceProvider>();
            Binder.BindSingleton<WindowSourceProvider>();
            Binder.BindSingleton<NoVideoSourceProvider>();
            Binder.BindSingleton<WebcamSourceProvider>();
            Binder.BindSingleton<AroundMouseSourceProvider>();
            Binder.BindSingleton<PointerSourceProvider>();
            Binder.BindSingleton<VideoSourcesViewModel>();
            Binder.BindSingleton<WebcamModel>();

            Binder.BindSingleton<AudioSourceViewModel>();
            Binder.BindSingleton<VideoWritersViewModel>();
            Binder.BindSingleton<TimerModel>();
            // The recording engine is one object seen through both types.
            Binder.BindSingleton<RecordingViewModel>();
            Binder.Bind<RecordingModel>(() => ServiceProvider.Get<RecordingViewModel>());
            Binder.BindSingleton<ScreenShotModel>();

            Binder.BindSingleton<HotKeyManager>();
            Binder.BindSingleton<HotkeySetup>();
        }
    }
}
