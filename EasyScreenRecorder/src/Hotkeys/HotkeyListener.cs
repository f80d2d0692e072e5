/*
 * Listens to every message pumped on the WPF thread that constructs it and raises HotkeyReceived
 * with the hotkey id for thread-level hotkey messages.
 */
using System;
using System.Windows.Interop;

namespace EasyScreenRecorder.Hotkeys
{
    public class HotkeyListener : IHotkeyListener
    {
        const int WindowsMessageHotkey = 786;

        public HotkeyListener() => ComponentDispatcher.ThreadPreprocessMessage += ThreadPreprocessMessage;

        public event Action<int> HotkeyReceived;

        void ThreadPreprocessMessage(ref MSG Message, ref bool Handled)
        {
            // 786 is WM_HOTKEY; a zero hwnd means the hotkey was registered to the thread rather
            // than a window, and wParam holds its id.
            if (Message.message == WindowsMessageHotkey && Message.hwnd == IntPtr.Zero)
            {
                var id = Message.wParam.ToInt32();

                HotkeyReceived?.Invoke(id);
            }
        }
    }
}
