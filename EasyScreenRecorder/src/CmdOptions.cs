/*
 * Declares the command-line switches that the CommandLine parser maps onto properties. A bool
 * option is true only when its flag is present, and settings and theme take a string value.
 */
using CommandLine;

namespace EasyScreenRecorder
{
    public class CmdOptions
    {
        [Option("reset", HelpText = "Reset all setting values to default.")]
        public bool Reset { get; set; }

        /// <summary>
        /// AutoStart writes this switch into the Run entry, so a start at login begins in the tray.
        /// </summary>
        [Option("tray", HelpText = "Start minimized into the system tray.")]
        public bool Tray { get; set; }

        [Option("no-hotkey", HelpText = "Do not Register hotkeys.")]
        public bool NoHotkeys { get; set; }

        [Option("no-persist", HelpText = "Do not save any changes in settings.")]
        public bool NoPersist { get; set; }

        /// <summary>
        /// Stays null when the switch is not given.
        /// </summary>
        [Option("settings", HelpText = "Settings Directory")]
        public string Settings { get; set; }

        [Option("theme", HelpText = "Use this UI theme for this run (Default / Claude).")]
        public string Theme { get; set; }

        [Option("restart", HelpText = "Internal: wait for the previous instance to exit.")]
        public bool Restart { get; set; }
    }
}
