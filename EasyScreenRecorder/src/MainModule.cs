/*
 * Registers the application's service implementations and view models with the binder when the
 * module loads. Interfaces map to concrete classes and the listed view models become singletons.
 * Two entries are delegates that read AppShell.TrayIcon and MainWindow.Instance only when they
 * run.
 */
using System;
using EasyScreenRecorder.Audio;
using EasyScreenRecorder.FFmpeg;
using EasyScreenRecorder.Hotkeys;
using EasyScreenRecorder.Models;
using EasyScreenRecorder.ViewModels;
using EasyScreenRecorder.Views;
using EasyScreenRecorder.Video;
using Hardcodet.Wpf.TaskbarNotification;

namespace EasyScreenRecorder
{
    public class MainModule : IModule, IDisposable
    {
        public void OnLoad(IBinder Binder)
        {
            Binder.Bind<IMessageProvider, MessageProvider>(true);
            Binder.Bind<IRegionProvider, RegionSelectorProvider>(true);
            Binder.Bind<ISystemTray, SystemTray>(true);
            Binder.Bind<IPreviewWindow, PreviewWindowService>(true);
            Binder.Bind<IVideoSourcePicker, VideoSourcePicker>(true);
            Binder.Bind<IAudioPlayer, AudioPlayer>(true);
            Binder.Bind<IFFmpegViewsProvider, FFmpegViewsProvider>(true);
            Binder.Bind<IHotkeyListener, HotkeyListener>(true);
            Binder.Bind<IHotkeyActor, HotkeyViewActor>(true);
            Binder.BindSingleton<AboutViewModel>();
            Binder.BindSingleton<RegionSelectorViewModel>();
            Binder.BindSingleton<ShellViewModel>();
            Binder.BindSingleton<RecordingScheduler>();
            Binder.BindSingleton<RecordOptionsViewModel>();
            Binder.BindSingleton<MainStatusViewModel>();
            // A factory returning a factory: the outer lambda runs on resolution, and the inner
            // one reads AppShell.TrayIcon only when the consumer invokes it, so it gets whatever
            // icon exists at that moment.
            Binder.Bind<Func<TaskbarIcon>>(() => () => AppShell.TrayIcon, true);
            // MainWindowProvider receives a delegate rather than the window, so
            // MainWindow.Instance is read only when that delegate is invoked.
            Binder.Bind<IMainWindow>(() => new MainWindowProvider(() => MainWindow.Instance), true);
        }

        /// <summary>
        /// The module holds nothing to release.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
