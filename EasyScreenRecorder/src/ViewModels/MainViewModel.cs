using System.Windows.Input;

namespace EasyScreenRecorder.ViewModels
{
    /// <summary>The program-wide state the shell starts from: the settings' start-up and the tray icon's click.</summary>
    public class MainViewModel
    {
        private readonly Settings _settings;
        private bool _initialized;

        public MainViewModel(Settings Settings)
        {
            _settings = Settings;
            // A lambda, so that making this view model loads no window type (tests build it without WPF).
            TrayLeftClickCommand = new DelegateCommand(() => Views.AppShell.ShowMainWindow());
        }

        /// <summary>A left click on the tray icon shows the main window.</summary>
        public ICommand TrayLeftClickCommand { get; }

        /// <summary>
        /// Keeps the settings in the store unless persist is false (--no-persist) and reads the
        /// stored values unless restoreLast is false (--reset). Runs once: App calls it before the
        /// theme is applied, so AppShell.Init's call finds it done.
        /// </summary>
        public void Init(bool persist, bool restoreLast)
        {
            if (_initialized)
                return;
            _initialized = true;
            _settings.Persist = persist;
            if (restoreLast)
                _settings.Load();
        }
    }
}
