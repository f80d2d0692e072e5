using System;
using System.Windows;
using System.Windows.Threading;
using EasyScreenRecorder.Data;
using EasyScreenRecorder.Hotkeys;
using EasyScreenRecorder.Models;
using EasyScreenRecorder.ViewModels;
using EasyScreenRecorder.Views;

namespace EasyScreenRecorder
{
    public partial class App
    {
        /// <summary>The switches of this run; never null.</summary>
        public static CmdOptions CmdOptions { get; private set; } = new CmdOptions();

        public static bool IsShuttingDown { get; private set; }

        /// <summary>How long --restart waits for the previous instance to exit.</summary>
        private static readonly TimeSpan RestartWait = TimeSpan.FromSeconds(30);

        private bool _started;

        protected override void OnStartup(StartupEventArgs E)
        {
            base.OnStartup(E);
            CmdOptions = AppStartup.ParseOptions(E.Args);

            var instance = new SingleInstanceManager("EasyScreenRecorder-" + Environment.UserName);
            if (!instance.TryAcquire(CmdOptions.Restart ? RestartWait : TimeSpan.Zero))
            {
                // Another instance runs: it shows its main window, this one ends.
                instance.WakeFirst();
                instance.Dispose();
                IsShuttingDown = true;
                Shutdown();
                return;
            }
            SingleInstanceManager.Current = instance;
            _started = true;

            DispatcherUnhandledException += OnDispatcherUnhandledException;
            AppDomain.CurrentDomain.UnhandledException += (S, Args) => ReportCrash(Args.ExceptionObject as Exception);

            ServiceProvider.LoadModule(new MainModule());
            ServiceProvider.LoadModule(new AppModule());

            // The settings are read here, before the theme they name is applied.
            var settings = ServiceProvider.Get<Settings>();
            ServiceProvider.Get<MainViewModel>().Init(persist: !CmdOptions.NoPersist, restoreLast: !CmdOptions.Reset);
            // The language follows the system's UI language (LanguageManager picks it when first used).
            ThemeManager.Apply(CmdOptions.Theme ?? settings.UI.Theme);

            AppShell.Init();
            if (CmdOptions.Tray || settings.Tray.MinToTrayOnStartup)
                AppShell.StartInTray();
            else
                AppShell.ShowMainWindow();
        }

        protected override void OnExit(ExitEventArgs E)
        {
            IsShuttingDown = true;
            if (_started)
            {
                AppStartup.SaveSettings(ServiceProvider.Get<Settings>(), CmdOptions);
                ServiceProvider.Dispose();
                AppShell.TrayIcon?.Dispose();
                PrintScreenHook.Uninstall();
                if (!CmdOptions.NoHotkeys)
                    ServiceProvider.Get<HotKeyManager>().UnregisterAll();
                LocalDatabase.DisposeDefault();
                // Released before a restart, so the new instance can start at once.
                SingleInstanceManager.Current.Dispose();
                if (ThemeManager.RestartOnExit)
                    ThemeManager.StartNewInstance();
            }
            base.OnExit(E);
        }

        private void OnDispatcherUnhandledException(object Sender, DispatcherUnhandledExceptionEventArgs E)
        {
            // The program goes on after an error on the UI thread; the user sees it in the error window.
            E.Handled = true;
            ReportCrash(E.Exception);
        }

        private static void ReportCrash(Exception Exception)
        {
            if (Exception == null)
                return;
            AppStartup.WriteCrashFile(Exception);
            try
            {
                ServiceProvider.MessageProvider.ShowException(Exception, Exception.Message, true);
            }
            catch (Exception Inner)
            {
                System.Diagnostics.Trace.TraceError("The error window failed: " + Inner);
            }
        }
    }
}
