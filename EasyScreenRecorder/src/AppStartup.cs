using System;
using System.IO;
using CommandLine;

namespace EasyScreenRecorder
{
    /// <summary>
    /// The parts of the start and exit sequence that need no window: App calls them, so they run
    /// (and are tested) without WPF.
    /// </summary>
    public static class AppStartup
    {
        /// <summary>
        /// Parses the switches, ignoring unknown ones, and points SettingsDir at --settings before
        /// anything reads it.
        /// </summary>
        public static CmdOptions ParseOptions(string[] Args)
        {
            var parser = new Parser(M => M.IgnoreUnknownArguments = true);
            var options = parser.ParseArguments<CmdOptions>(Args).MapResult(M => M, M => new CmdOptions());
            if (!string.IsNullOrWhiteSpace(options.Settings))
                ServiceProvider.SettingsDir = options.Settings;
            return options;
        }

        /// <summary>The exit's save: the settings are written unless the run was started with --no-persist.</summary>
        public static void SaveSettings(Settings Settings, CmdOptions Options)
        {
            if (!Options.NoPersist)
                Settings.Save();
        }

        /// <summary>Writes the exception to a new file in SettingsDir\Crashes; returns its path, or null when it can't be written.</summary>
        public static string WriteCrashFile(Exception Exception)
        {
            try
            {
                var folder = Directory.CreateDirectory(Path.Combine(ServiceProvider.SettingsDir, "Crashes")).FullName;
                var path = Path.Combine(folder, "crash-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + ".txt");
                File.WriteAllText(path, $"{ServiceProvider.AppVersion}{Environment.NewLine}{Environment.OSVersion}{Environment.NewLine}{Exception}");
                return path;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
