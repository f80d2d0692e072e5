using System;
using System.Drawing;
using System.Windows.Forms;
using EasyScreenRecorder.Hotkeys;

namespace EasyScreenRecorder.MouseKeyHook.EventArguments
{
    /// <summary>A mouse click (Location in physical screen pixels, Button) or a key press (Key, Modifiers) from KeyboardMouseHook.</summary>
    public class KeyboardMouseEventArgs : EventArgs
    {
        public KeyboardMouseEventArgs(Point Location, MouseButtons Button)
        {
            this.Location = Location;
            this.Button = Button;
        }

        public KeyboardMouseEventArgs(Keys Key, Modifiers Modifiers)
        {
            this.Key = Key;
            this.Modifiers = Modifiers;
        }

        public Point Location { get; }

        public MouseButtons Button { get; }

        public Keys Key { get; }

        /// <summary>The modifier keys held with Key.</summary>
        public Modifiers Modifiers { get; }

        /// <summary>For a key, its text with the modifiers held, e.g. "Ctrl + C".</summary>
        public override string ToString() => HotkeyEntry.Describe(Modifiers, (int)Key);
    }
}
