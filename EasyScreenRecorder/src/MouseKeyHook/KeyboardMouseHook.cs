using System;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using EasyScreenRecorder.Hotkeys;
using EasyScreenRecorder.MouseKeyHook.EventArguments;

namespace EasyScreenRecorder.MouseKeyHook
{
    /// <summary>
    /// The global low-level mouse and keyboard hook (WH_MOUSE_LL, WH_KEYBOARD_LL). It is installed while any handler
    /// is attached, on a thread of its own that pumps messages (a low-level hook is only called while its thread
    /// does), and raises its events on that thread: handlers must return at once and hand their work to their own
    /// thread. Nothing is swallowed; every event goes on to the other hooks and programs.
    /// </summary>
    public static class KeyboardMouseHook
    {
        private const int WhKeyboardLl = 13;
        private const int WhMouseLl = 14;
        private const int WmKeyDown = 0x0100;
        private const int WmSysKeyDown = 0x0104;
        private const int WmLButtonDown = 0x0201;
        private const int WmRButtonDown = 0x0204;
        private const int WmMButtonDown = 0x0207;
        private const int WmXButtonDown = 0x020B;
        private const uint WmQuit = 0x0012;

        private static readonly object Sync = new object();
        // Kept in fields so the delegates handed to Windows are never collected.
        private static readonly HookProc KeyboardProc = OnKeyboard;
        private static readonly HookProc MouseProc = OnMouse;
        private static EventHandler<KeyboardMouseEventArgs> _mouseDown;
        private static EventHandler<KeyboardMouseEventArgs> _keyDown;
        private static uint _threadId;
        private static bool _installed;

        /// <summary>A mouse button went down (Location, Button).</summary>
        public static event EventHandler<KeyboardMouseEventArgs> MouseDown
        {
            add { lock (Sync) { _mouseDown += value; Update(); } }
            remove { lock (Sync) { _mouseDown -= value; Update(); } }
        }

        /// <summary>A key went down (Key, Modifiers); auto-repeat raises it again.</summary>
        public static event EventHandler<KeyboardMouseEventArgs> KeyDown
        {
            add { lock (Sync) { _keyDown += value; Update(); } }
            remove { lock (Sync) { _keyDown -= value; Update(); } }
        }

        private static void Update()
        {
            var wanted = _mouseDown != null || _keyDown != null;
            if (wanted == _installed)
                return;
            _installed = wanted;
            if (wanted)
                Install();
            else
                PostThreadMessage(_threadId, WmQuit, IntPtr.Zero, IntPtr.Zero);
        }

        /// <summary>Blocks until the hook thread has its message queue, so the quit message can always reach it.</summary>
        private static void Install()
        {
            using var ready = new ManualResetEventSlim();
            var thread = new Thread(() =>
            {
                IntPtr keyboard = IntPtr.Zero, mouse = IntPtr.Zero;
                try
                {
                    _threadId = GetCurrentThreadId();
                    PeekMessage(out _, IntPtr.Zero, 0, 0, 0);
                    var module = GetModuleHandle(null);
                    keyboard = SetWindowsHookEx(WhKeyboardLl, KeyboardProc, module, 0);
                    mouse = SetWindowsHookEx(WhMouseLl, MouseProc, module, 0);
                    if (keyboard == IntPtr.Zero || mouse == IntPtr.Zero)
                        Trace.TraceWarning($"KeyboardMouseHook: SetWindowsHookEx failed ({Marshal.GetLastWin32Error()})");
                }
                finally
                {
                    ready.Set();
                }
                while (GetMessage(out _, IntPtr.Zero, 0, 0) > 0)
                {
                }
                UnhookWindowsHookEx(keyboard);
                UnhookWindowsHookEx(mouse);
            })
            {
                IsBackground = true,
                Name = "KeyboardMouseHook",
                Priority = ThreadPriority.AboveNormal
            };
            thread.Start();
            ready.Wait();
        }

        private static IntPtr OnMouse(int Code, IntPtr WParam, IntPtr LParam)
        {
            if (Code >= 0)
            {
                var button = (int)WParam switch
                {
                    WmLButtonDown => MouseButtons.Left,
                    WmRButtonDown => MouseButtons.Right,
                    WmMButtonDown => MouseButtons.Middle,
                    // The high word of mouseData tells which X button.
                    WmXButtonDown => Marshal.ReadInt32(LParam, 8) >> 16 == 1 ? MouseButtons.XButton1 : MouseButtons.XButton2,
                    _ => MouseButtons.None
                };
                if (button != MouseButtons.None)
                    Raise(_mouseDown, new KeyboardMouseEventArgs(new Point(Marshal.ReadInt32(LParam), Marshal.ReadInt32(LParam, 4)), button));
            }
            return CallNextHookEx(IntPtr.Zero, Code, WParam, LParam);
        }

        private static IntPtr OnKeyboard(int Code, IntPtr WParam, IntPtr LParam)
        {
            if (Code >= 0 && ((int)WParam == WmKeyDown || (int)WParam == WmSysKeyDown))
                Raise(_keyDown, new KeyboardMouseEventArgs((Keys)Marshal.ReadInt32(LParam), HeldModifiers()));
            return CallNextHookEx(IntPtr.Zero, Code, WParam, LParam);
        }

        private static Modifiers HeldModifiers() =>
            (IsDown(Keys.ControlKey) ? Modifiers.Control : Modifiers.None)
            | (IsDown(Keys.Menu) ? Modifiers.Alt : Modifiers.None)
            | (IsDown(Keys.ShiftKey) ? Modifiers.Shift : Modifiers.None)
            | (IsDown(Keys.LWin) || IsDown(Keys.RWin) ? Modifiers.Win : Modifiers.None);

        private static bool IsDown(Keys Key) => (GetAsyncKeyState((int)Key) & 0x8000) != 0;

        /// <summary>A failing handler must not break the hook, which Windows drops when it stalls.</summary>
        private static void Raise(EventHandler<KeyboardMouseEventArgs> Handler, KeyboardMouseEventArgs Args)
        {
            try
            {
                Handler?.Invoke(null, Args);
            }
            catch (Exception E)
            {
                Trace.TraceWarning("KeyboardMouseHook: " + E);
            }
        }

        private delegate IntPtr HookProc(int Code, IntPtr WParam, IntPtr LParam);

        [StructLayout(LayoutKind.Sequential)]
        private struct Msg
        {
            public IntPtr Hwnd;
            public uint Message;
            public IntPtr WParam;
            public IntPtr LParam;
            public uint Time;
            public int X;
            public int Y;
        }

        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr SetWindowsHookEx(int IdHook, HookProc Proc, IntPtr Module, uint ThreadId);

        [DllImport("user32.dll")]
        private static extern bool UnhookWindowsHookEx(IntPtr Hook);

        [DllImport("user32.dll")]
        private static extern IntPtr CallNextHookEx(IntPtr Hook, int Code, IntPtr WParam, IntPtr LParam);

        [DllImport("user32.dll")]
        private static extern short GetAsyncKeyState(int Key);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr GetModuleHandle(string ModuleName);

        [DllImport("kernel32.dll")]
        private static extern uint GetCurrentThreadId();

        [DllImport("user32.dll")]
        private static extern int GetMessage(out Msg Message, IntPtr Hwnd, uint FilterMin, uint FilterMax);

        [DllImport("user32.dll")]
        private static extern bool PeekMessage(out Msg Message, IntPtr Hwnd, uint FilterMin, uint FilterMax, uint Remove);

        [DllImport("user32.dll")]
        private static extern bool PostThreadMessage(uint ThreadId, uint Message, IntPtr WParam, IntPtr LParam);
    }
}
