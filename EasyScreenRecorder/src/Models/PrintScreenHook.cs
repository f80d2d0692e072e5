/*
 * Installs a global low-level keyboard hook, while the PrintScreenOpensCaptureToolbar setting is
 * on, that swallows a plain PrintScreen press and queues a callback on the dispatcher of the
 * thread that called Init. Init records the settings, callback and dispatcher, and Apply installs
 * or removes the hook whenever that setting changes. Install runs the hook on its own background
 * thread, which pumps messages until Uninstall posts WM_QUIT to it; the hook callback runs on that
 * thread. PrintScreen pressed with Ctrl, Shift, Alt or Windows is passed on to other hooks and the
 * system.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;
using System.Windows.Threading;
using System.Runtime.InteropServices;
using System.Threading;
using EasyScreenRecorder.Hotkeys;
namespace EasyScreenRecorder.Models;
static class PrintScreenHook
{
    const int WhKeyboardLl = 13;
    const int WmKeyDown = 0x0100;
    const int WmKeyUp = 0x0101;
    const int WmSysKeyDown = 0x0104;
    const int WmSysKeyUp = 0x0105;
    const int VkSnapshot = 0x2C;
    const int VkShift = 0x10;
    const int VkControl = 0x11;
    const int VkMenu = 0x12;
    const int VkLWin = 0x5B;
    const int VkRWin = 0x5C;
    const int LlkhfAltDown = 0x20;
    const uint WmQuit = 0x0012;
    /// <summary>
    /// Held in a static field so the delegate given to native code stays alive for as long as the
    /// hook.
    /// </summary>
    static readonly LowLevelKeyboardProc Proc = HookCallback;
    static volatile IntPtr _hook = IntPtr.Zero;
    static Thread? _thread;
    static uint _threadId;
    static Dispatcher? _dispatcher;
    static Action? _pressed;
    static Settings? _settings;
    /// <summary>
    /// True between a swallowed PrintScreen press and its release; used to fire once per press and
    /// to swallow the matching key-up.
    /// </summary>
    static bool _down;
    [DllImport("user32.dll", SetLastError = true)]
    static extern IntPtr SetWindowsHookEx(int IdHook, LowLevelKeyboardProc Proc, IntPtr Module, uint ThreadId);
    [DllImport("user32.dll", SetLastError = true)]
    static extern bool UnhookWindowsHookEx(IntPtr Hook);
    [DllImport("user32.dll")]
    static extern IntPtr CallNextHookEx(IntPtr Hook, int Code, IntPtr WParam, IntPtr LParam);
    [DllImport("user32.dll")]
    static extern short GetAsyncKeyState(int Key);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    static extern IntPtr GetModuleHandle(string? ModuleName);
    [DllImport("kernel32.dll")]
    static extern uint GetCurrentThreadId();
    [DllImport("user32.dll")]
    static extern int GetMessage(out Msg Msg, IntPtr Hwnd, uint FilterMin, uint FilterMax);
    [DllImport("user32.dll", SetLastError = true)]
    static extern bool PostThreadMessage(uint ThreadId, uint Msg, IntPtr WParam, IntPtr LParam);
    public static bool IsActive => _hook != IntPtr.Zero;
    /// <summary>
    /// True only for unmodified PrintScreen while the hook is installed.
    /// </summary>
    public static bool Covers(Keys Key, Modifiers Modifiers) => Covers((int)Key, Modifiers);
    /// <summary>The same for a virtual-key code, for callers that must not load System.Windows.Forms.</summary>
    public static bool Covers(int Key, Modifiers Modifiers) => IsActive && Key == VkSnapshot && Modifiers == Modifiers.None;
    public static void Init(Settings Settings, Action Pressed)
    {
        _settings = Settings;
        _pressed = Pressed;
        _dispatcher = Dispatcher.CurrentDispatcher;
        Settings.UI.PropertyChanged += (S, E) =>
        {
            if (E.PropertyName == nameof(Settings.UI.PrintScreenOpensCaptureToolbar))
            {
                Apply();
            }
        };
        Apply();
    }
    static void Apply()
    {
        // Returns early when the hook state already matches the setting, so repeated change events
        // are harmless.
        bool Want = _settings != null && _settings.UI.PrintScreenOpensCaptureToolbar;
        if (Want == IsActive)
        {
            return;
        }
        if (Want)
        {
            Install();
        }
        else
        {
            Uninstall();
        }
    }
    static void Install()
    {
        using ManualResetEventSlim Ready = new();
        Thread Thread = new(() =>
        {
            // Recorded before hooking so Uninstall can post WM_QUIT to this thread.
            _threadId = GetCurrentThreadId();
            try
            {
                _hook = SetWindowsHookEx(WhKeyboardLl, Proc, GetModuleHandle(null), 0);
                if (_hook == IntPtr.Zero)
                {
                    Trace.TraceWarning($"PrintScreenHook: SetWindowsHookEx failed ({Marshal.GetLastWin32Error()})");
                }
            }
            catch (Exception E)
            {
                Trace.TraceWarning("PrintScreenHook: " + E.Message);
                _hook = IntPtr.Zero;
            }
            finally
            {
                Ready.Set();
            }
            // On failure the thread ends at once, and Install leaves _thread null.
            if (_hook == IntPtr.Zero)
            {
                return;
            }
            // The hook is called through this thread's message loop, so the thread must keep
            // pumping. GetMessage returns 0 on WM_QUIT and -1 on error, and either ends the loop
            // and removes the hook.
            while (GetMessage(out Msg Message, IntPtr.Zero, 0, 0) > 0)
            {
            }
            UnhookWindowsHookEx(_hook);
            _hook = IntPtr.Zero;
            _down = false;
        })
        {
            IsBackground = true,
            Name = "PrintScreenHook",
            Priority = ThreadPriority.AboveNormal
        };
        Thread.Start();
        Ready.Wait();
        _thread = _hook != IntPtr.Zero ? Thread : null;
    }
    public static void Uninstall()
    {
        Thread? Thread = _thread;
        if (Thread == null)
        {
            return;
        }
        _thread = null;
        // If WM_QUIT can't be posted or the thread doesn't end within 2 seconds, the hook is
        // removed from this thread instead.
        if (PostThreadMessage(_threadId, WmQuit, IntPtr.Zero, IntPtr.Zero) && Thread.Join(2_000))
        {
            return;
        }
        IntPtr Hook = _hook;
        if (Hook != IntPtr.Zero)
        {
            UnhookWindowsHookEx(Hook);
        }
        _hook = IntPtr.Zero;
        _down = false;
    }
    /// <summary>
    /// The high bit of GetAsyncKeyState means the key is down right now.
    /// </summary>
    static bool IsDown(int Key) => (GetAsyncKeyState(Key) & 0x8000) != 0;
    static IntPtr HookCallback(int Code, IntPtr WParam, IntPtr LParam)
    {
        if (Code >= 0)
        {
            KbdLlHookStruct Info = Marshal.PtrToStructure<KbdLlHookStruct>(LParam);
            if (Info.VkCode == VkSnapshot)
            {
                int Message = WParam.ToInt32();
                bool IsDownEvent = Message == WmKeyDown || Message == WmSysKeyDown;
                bool IsUpEvent = Message == WmKeyUp || Message == WmSysKeyUp;
                if (IsDownEvent)
                {
                    // Alt is read from the event's own flags; the other modifiers come from the
                    // current key state.
                    bool OtherModifier = (Info.Flags & LlkhfAltDown) != 0 || IsDown(VkControl) || IsDown(VkShift) || IsDown(VkMenu) || IsDown(VkLWin) || IsDown(VkRWin);
                    if (!OtherModifier)
                    {
                        // Auto-repeat key-downs are still swallowed but don't call _pressed again.
                        if (!_down)
                        {
                            _down = true;
                            _dispatcher?.BeginInvoke(_pressed!);
                        }
                        // Returning nonzero without calling the next hook keeps the key from other
                        // hooks and applications.
                        return (IntPtr)1;
                    }
                }
                else if (IsUpEvent && _down)
                {
                    // Only a release that follows a swallowed press is eaten; other releases pass
                    // through.
                    _down = false;
                    return (IntPtr)1;
                }
            }
        }
        return CallNextHookEx(_hook, Code, WParam, LParam);
    }
    /// <summary>
    /// Layout of the native KBDLLHOOKSTRUCT that LParam points to.
    /// </summary>
    struct KbdLlHookStruct
    {
        public int VkCode;
        public int ScanCode;
        public int Flags;
        public int Time;
        public nint ExtraInfo;
    }
    delegate nint LowLevelKeyboardProc(int Code, nint WParam, nint LParam);
    /// <summary>
    /// Layout of the native MSG structure; the message is discarded because the loop only needs to
    /// run.
    /// </summary>
    struct Msg
    {
        public nint Hwnd;
        public uint Message;
        public nint WParam;
        public nint LParam;
        public uint Time;
        public int X;
        public int Y;
    }
}
