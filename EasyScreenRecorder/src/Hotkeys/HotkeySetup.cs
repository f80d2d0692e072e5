using System;
using System.Linq;
using System.Threading.Tasks;
using EasyScreenRecorder.Loc;
using EasyScreenRecorder.Models;
using EasyScreenRecorder.Video;
using EasyScreenRecorder.ViewModels;

namespace EasyScreenRecorder.Hotkeys
{
    /// <summary>Registers the hotkeys at start, runs the service of each one pressed, and reports those that failed.</summary>
    public class HotkeySetup
    {
        private readonly HotKeyManager _manager;
        private readonly IHotkeyActor _actor;
        private bool _listening;

        public HotkeySetup(HotKeyManager Manager, IHotkeyActor Actor)
        {
            _manager = Manager;
            _actor = Actor;
        }

        /// <summary>Call on the UI thread; not with --no-hotkey.</summary>
        public void Setup()
        {
            if (!_listening)
            {
                _listening = true;
                _manager.Pressed += Run;
            }
            _manager.Register();
        }

        /// <summary>Tells the user which active hotkeys couldn't be registered, if any.</summary>
        public void ShowUnregistered()
        {
            var list = _manager.Unregistered.Select(M => M.ToString()).Distinct().ToArray();
            if (list.Length > 0)
                ServiceProvider.MessageProvider?.ShowError(Tr.Format(nameof(Strings.MainStatus_HotkeyUnavailable),
                    string.Join(Tr.Get(nameof(Strings.Status_HotkeyListSeparator)), list)));
        }

        private void Run(ServiceName Service)
        {
            switch (Service)
            {
                case ServiceName.RecordService:
                    ServiceProvider.Get<RecordingViewModel>().RecordCommand.ExecuteIfCan();
                    break;

                case ServiceName.PauseRecordService:
                    ServiceProvider.Get<RecordingViewModel>().PauseCommand.ExecuteIfCan();
                    break;

                case ServiceName.ScreenShotService:
                    // As in the capture toolbar, the closed picker gets 120 ms to leave the screen before the shot.
                    RunTask(async () => { if (RegionPickerWindow.PickRegion() is { } region) { await Task.Delay(120); await CaptureActions.ScreenShotRegion(region); } });
                    break;

                case ServiceName.DesktopScreenShotService:
                    RunTask(CaptureActions.ScreenShotFullScreen);
                    break;

                default:
                    _actor.Act(Service);
                    break;
            }
        }

        /// <summary>Failures of a screenshot are reported, as nothing else awaits it.</summary>
        private static async void RunTask(Func<Task> Action)
        {
            try
            {
                await Action();
            }
            catch (Exception E)
            {
                ServiceProvider.MessageProvider?.ShowException(E, E.Message);
            }
        }
    }
}
