/*
 * Turns the start-with-Windows choice into a check for, and a write of, one named string value
 * under the current user's Run key. Reading never throws. Writing reports failures through the
 * message provider instead of throwing.
 */
using Microsoft.Win32;
using System;

namespace EasyScreenRecorder
{
    // Launch on system start-up, via the per-user Run registry key. The entry
    // points at the executable this instance is running from and starts
    // hidden in the tray.
    public static class AutoStart
    {
        const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        const string ValueName = "EasyScreenRecorder";

        static string Command
        {
            get
            {
                // Quoted so that a path with spaces stays one argument; --tray is the switch that
                // CmdOptions.Tray parses.
                return "\"" + Environment.ProcessPath + "\" --tray";
            }
        }

        public static bool IsEnabled
        {
            get
            {
                try
                {
                    using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RunKey))
                    {
                        var value = key?.GetValue(ValueName) as string;
                        // A missing key, a missing value, a non-string value and a blank string
                        // all read as disabled.
                        return value != null && !string.IsNullOrWhiteSpace(value);
                    }
                }
                catch
                {
                    return false;
                }
            }
            set
            {
                try
                {
                    // CreateSubKey opens the key, or creates it if it is absent, so enabling works
                    // on a profile that has no Run key yet.
                    using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKey))
                    {
                        if (key == null)
                            return;
                        if (value)
                            key.SetValue(ValueName, Command);
                        else
                            key.DeleteValue(ValueName, false);
                    }
                }
                catch (Exception ex)
                {
                    // The error is shown, not rethrown, and if no message provider is set it is
                    // dropped silently.
                    ServiceProvider.MessageProvider?.ShowException(ex, Tr.Get("AutoStartFailed"), false);
                }
            }
        }
    }
}
