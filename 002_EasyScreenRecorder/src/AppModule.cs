using EasyScreenRecorder.FFmpeg;
using EasyScreenRecorder.Loc;
using EasyScreenRecorder.Models;
using EasyScreenRecorder.ViewModels;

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
        }
    }
}
