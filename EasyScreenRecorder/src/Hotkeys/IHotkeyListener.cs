using System;

namespace EasyScreenRecorder.Hotkeys
{
    /// <summary>Reports the id of each registered hotkey that is pressed.</summary>
    public interface IHotkeyListener
    {
        event Action<int> HotkeyReceived;
    }

    /// <summary>Runs the services that belong to the views (capture toolbar, main window, screen pen).</summary>
    public interface IHotkeyActor
    {
        void Act(ServiceName Service);
    }
}
