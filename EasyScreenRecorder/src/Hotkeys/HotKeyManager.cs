using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using EasyScreenRecorder.Models;

namespace EasyScreenRecorder.Hotkeys
{
    /// <summary>
    /// The global hotkeys: one entry per service, kept in Settings.Hotkeys, registered with Windows for the UI
    /// thread (no window: HotkeyListener picks up the thread's WM_HOTKEY). Register, the entries' edits and
    /// UnregisterAll must run on the UI thread.
    /// </summary>
    public class HotKeyManager
    {
        private const int VkF5 = 0x74, VkF6 = 0x75, VkF7 = 0x76, VkF8 = 0x77, VkF9 = 0x78, VkF10 = 0x79, VkF11 = 0x7A;

        /// <summary>The services in the order they are listed, with their default keys.</summary>
        private static readonly (ServiceName Service, int Key)[] Defaults =
        {
            (ServiceName.RecordService, VkF9),
            (ServiceName.PauseRecordService, VkF10),
            (ServiceName.ScreenShotService, VkF11),
            (ServiceName.DesktopScreenShotService, VkF8),
            (ServiceName.CaptureAreaWindow, VkF7),
            (ServiceName.ShowMainWindow, VkF6),
            (ServiceName.AnnotationToggle, VkF5)
        };

        private const Modifiers DefaultModifiers = Modifiers.Control | Modifiers.Shift;

        private readonly Settings _settings;

        public HotKeyManager(Settings Settings, IHotkeyListener Listener)
        {
            _settings = Settings;
            Listener.HotkeyReceived += OnHotkeyReceived;
        }

        /// <summary>Empty until Register fills it, so that with --no-hotkey no hotkey is shown or reported.</summary>
        public ObservableCollection<HotkeyEntry> Hotkeys { get; } = new ObservableCollection<HotkeyEntry>();

        /// <summary>Raised on the UI thread with the service of a pressed hotkey.</summary>
        public event Action<ServiceName> Pressed;

        /// <summary>
        /// The active hotkeys that aren't registered (taken by another program, or by an entry above them),
        /// except a plain Print Screen that the PrintScreenHook takes.
        /// </summary>
        public IEnumerable<HotkeyEntry> Unregistered => Hotkeys.Where(H => H.IsActive && !H.IsRegistered && H.KeyCode != 0
            && H.Service.ServiceName != ServiceName.None && !PrintScreenHook.Covers(H.KeyCode, H.Modifiers));

        /// <summary>Fills the list from the settings (defaults for services not kept there) and registers it.</summary>
        public void Register()
        {
            if (Hotkeys.Count == 0)
            {
                foreach (var (service, key) in Defaults)
                {
                    var kept = _settings.Hotkeys.LastOrDefault(M => M.ServiceName == service);
                    var entry = kept == null
                        ? new HotkeyEntry(service, key, DefaultModifiers, true)
                        : new HotkeyEntry(service, kept.Key, kept.Modifiers, kept.IsActive);
                    entry.PropertyChanged += OnEntryChanged;
                    Hotkeys.Add(entry);
                }
            }

            UnregisterAll();
            for (var i = 0; i < Hotkeys.Count; i++)
            {
                var entry = Hotkeys[i];
                // Of two active entries with the same keys, the first one has them.
                var taken = Hotkeys.Take(i).Any(M => M.IsActive && M.KeyCode == entry.KeyCode && M.Modifiers == entry.Modifiers);
                entry.Id = i + 1;
                entry.IsRegistered = entry.IsActive && entry.KeyCode != 0 && !taken
                    && RegisterHotKey(entry.Id, entry.Modifiers, entry.KeyCode);
            }
        }

        public void UnregisterAll()
        {
            foreach (var entry in Hotkeys.Where(M => M.IsRegistered))
            {
                UnregisterHotKey(entry.Id);
                entry.IsRegistered = false;
            }
        }

        /// <summary>An edit of an entry is kept in the settings and registers the list again.</summary>
        private void OnEntryChanged(object Sender, PropertyChangedEventArgs E)
        {
            if (E.PropertyName == nameof(HotkeyEntry.IsRegistered))
                return;

            _settings.Hotkeys.Clear();
            _settings.Hotkeys.AddRange(Hotkeys.Select(M => new HotkeySetting
            {
                ServiceName = M.Service.ServiceName,
                Key = M.KeyCode,
                Modifiers = M.Modifiers,
                IsActive = M.IsActive
            }));
            Register();
        }

        private void OnHotkeyReceived(int Id)
        {
            var entry = Hotkeys.FirstOrDefault(M => M.IsRegistered && M.Id == Id);
            if (entry != null)
                Pressed?.Invoke(entry.Service.ServiceName);
        }

        /// <summary>MOD_NOREPEAT (0x4000): a held key runs its service once.</summary>
        protected virtual bool RegisterHotKey(int Id, Modifiers Modifiers, int Key) =>
            NativeRegisterHotKey(IntPtr.Zero, Id, (uint)Modifiers | 0x4000, (uint)Key);

        protected virtual void UnregisterHotKey(int Id) => NativeUnregisterHotKey(IntPtr.Zero, Id);

        [DllImport("user32.dll", EntryPoint = "RegisterHotKey")]
        private static extern bool NativeRegisterHotKey(IntPtr Hwnd, int Id, uint Modifiers, uint Key);

        [DllImport("user32.dll", EntryPoint = "UnregisterHotKey")]
        private static extern bool NativeUnregisterHotKey(IntPtr Hwnd, int Id);
    }
}
