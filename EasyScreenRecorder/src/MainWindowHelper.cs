/*
 * Bundles the main view model, hotkey setup, timer, settings and recording view model into one
 * object. Each is passed to the constructor and exposed through a read-only property, and no
 * behaviour is added.
 */
using EasyScreenRecorder.Models;
using EasyScreenRecorder.ViewModels;
using EasyScreenRecorder.Hotkeys;

namespace EasyScreenRecorder
{
    internal class MainWindowHelper
    {
        /// <summary>
        /// Arguments are stored as given, with no null checks.
        /// </summary>
        public MainWindowHelper(MainViewModel MainViewModel, HotkeySetup HotkeySetup, TimerModel TimerModel, Settings Settings, RecordingViewModel RecordingViewModel)
        {
            this.MainViewModel = MainViewModel;
            this.HotkeySetup = HotkeySetup;
            this.TimerModel = TimerModel;
            this.Settings = Settings;
            this.RecordingViewModel = RecordingViewModel;
        }

        public MainViewModel MainViewModel { get; }

        public HotkeySetup HotkeySetup { get; }

        public TimerModel TimerModel { get; }

        public Settings Settings { get; }

        public RecordingViewModel RecordingViewModel { get; }
    }
}
