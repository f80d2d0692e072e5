using System;
using System.Globalization;
using System.Linq;
using System.Windows.Controls;
using Keys = System.Windows.Forms.Keys;

namespace EasyScreenRecorder.Hotkeys
{
    /// <summary>The Settings window's Hotkeys page: edits HotKeyManager's entries in place, which registers them again.</summary>
    public partial class HotkeysPanel : UserControl
    {
        public static Keys[] KeyChoices { get; } = new[] { Keys.None }
            .Concat(Enumerable.Range((int)Keys.A, 26).Select(M => (Keys)M))
            .Concat(Enumerable.Range((int)Keys.D0, 10).Select(M => (Keys)M))
            // F12 is kept for debuggers and can't be registered.
            .Concat(Enumerable.Range((int)Keys.F1, 11).Select(M => (Keys)M))
            .Concat(new[] { Keys.PrintScreen, Keys.Pause, Keys.Insert, Keys.Delete, Keys.Home, Keys.End, Keys.PageUp, Keys.PageDown })
            .ToArray();

        /// <summary>Every combination of the four modifiers.</summary>
        public static Modifiers[] ModifierChoices { get; } = Enumerable.Range(0, 16).Select(M => (Modifiers)M).ToArray();

        public HotkeysPanel()
        {
            InitializeComponent();
            HotkeyList.ItemsSource = ServiceProvider.Get<HotKeyManager>().Hotkeys;
        }
    }

    /// <summary>Shows a Keys or Modifiers value as in a key combination ("Ctrl + Shift", "F9").</summary>
    public class HotkeyTextConverter : OneWayConverter
    {
        public override object Convert(object Value, Type TargetType, object Parameter, CultureInfo Culture) => Value switch
        {
            Keys key => HotkeyEntry.Describe(Modifiers.None, (int)key),
            Modifiers modifiers => HotkeyEntry.Describe(modifiers, 0),
            _ => Value
        };
    }
}
