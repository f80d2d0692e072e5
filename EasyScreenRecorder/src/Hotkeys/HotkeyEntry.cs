using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace EasyScreenRecorder.Hotkeys
{
    /// <summary>
    /// One hotkey of HotKeyManager.Hotkeys. The key is kept as its virtual-key code (KeyCode), so that the rules
    /// reading it don't load System.Windows.Forms; Key is the same value as Forms Keys.
    /// </summary>
    public class HotkeyEntry : NotifyPropertyChanged
    {
        private bool _isActive;
        private int _key;
        private Modifiers _modifiers;
        private bool _isRegistered;

        public HotkeyEntry(ServiceName Service, int KeyCode, Modifiers Modifiers, bool IsActive)
        {
            this.Service = new HotkeyServiceEntry(Service);
            _key = KeyCode;
            _modifiers = Modifiers;
            _isActive = IsActive;
        }

        public HotkeyServiceEntry Service { get; }

        public bool IsActive { get => _isActive; set => Set(ref _isActive, value); }

        public Keys Key { get => (Keys)_key; set => KeyCode = (int)value; }

        public int KeyCode { get => _key; set => Set(ref _key, value, nameof(Key)); }

        public Modifiers Modifiers { get => _modifiers; set => Set(ref _modifiers, value); }

        /// <summary>True while the key is registered with Windows for this entry.</summary>
        public bool IsRegistered { get => _isRegistered; internal set => Set(ref _isRegistered, value); }

        /// <summary>The id it is registered under.</summary>
        internal int Id { get; set; }

        public override string ToString() => Describe(Modifiers, KeyCode);

        /// <summary>The text of a key combination, e.g. "Ctrl + Shift + F9"; empty for no key and no modifier.</summary>
        public static string Describe(Modifiers Modifiers, int Key)
        {
            var parts = new List<string>();
            if (Modifiers.HasFlag(Modifiers.Control)) parts.Add("Ctrl");
            if (Modifiers.HasFlag(Modifiers.Alt)) parts.Add("Alt");
            if (Modifiers.HasFlag(Modifiers.Shift)) parts.Add("Shift");
            if (Modifiers.HasFlag(Modifiers.Win)) parts.Add("Win");
            if (Key != 0) parts.Add(KeyName(Key));
            return string.Join(" + ", parts);
        }

        // Letters, digits, function keys and Print Screen by hand; other keys by their Forms name.
        private static string KeyName(int Key) =>
            Key >= 0x30 && Key <= 0x39 || Key >= 0x41 && Key <= 0x5A ? ((char)Key).ToString()
            : Key >= 0x70 && Key <= 0x87 ? "F" + (Key - 0x6F)
            : Key == 0x2C ? "PrtSc"
            : FormsKeyName(Key);

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string FormsKeyName(int Key) => ((Keys)Key).ToString();
    }

    /// <summary>The service a hotkey runs.</summary>
    public class HotkeyServiceEntry
    {
        public HotkeyServiceEntry(ServiceName ServiceName) => this.ServiceName = ServiceName;

        public ServiceName ServiceName { get; }

        /// <summary>
        /// The localized name, from the text "hk" + the service's name (of the two names of the capture toolbar, the
        /// first; an alias's ToString may give either).
        /// </summary>
        public string Description
        {
            get
            {
                var key = ServiceName == ServiceName.CaptureAreaWindow ? "hkCaptureAreaWindow" : "hk" + ServiceName;
                return Tr.Get(key);
            }
        }
    }

    /// <summary>A hotkey as kept in Settings.Hotkeys; Key is the virtual-key code.</summary>
    public class HotkeySetting
    {
        public ServiceName ServiceName { get; set; }

        public int Key { get; set; }

        public Modifiers Modifiers { get; set; }

        public bool IsActive { get; set; }
    }
}
