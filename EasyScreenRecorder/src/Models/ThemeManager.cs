using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Threading;

namespace EasyScreenRecorder.Models
{
  /// <summary>
  /// Switches the application theme at runtime by reloading the merged resource dictionaries.
  /// ThemeManager.Default is the original theme; Claude is the alternative palette.
  /// </summary>
  public static class ThemeManager
  {
    public const string Default = "Default";
    public const string Claude = "Claude";
    public static string[] Themes { get; } = { Default, Claude };
    public static string Current { get; private set; } = ThemeManager.Default;

    /// <summary>
    /// ThemeColors reads this in its constructor, so Current must be set before the dictionaries
    /// are recreated.
    /// </summary>
    internal static string ColorsFile => Current == ThemeManager.Claude ? "Theme.Claude.xaml" : "Theme.Default.xaml";

    public static void Apply(string Theme)
    {
      if (!Themes.Contains(Theme)) Theme = ThemeManager.Default;
      if (Theme == Current) return;
      Collection<ResourceDictionary> merged = Application.Current.Resources.MergedDictionaries;
      // Only the Source URIs are kept; recreating each dictionary lets ThemeColors pick up the new
      // colours file.
      List<Uri> keep = merged.Select(M => M.Source).ToList();
      // Set before reloading; see ColorsFile.
      Current = Theme;
      try {
        merged.Clear();
        foreach (Uri uri in keep) merged.Add(new ResourceDictionary { Source = uri });
      } catch (Exception ex) {
        Trace.TraceWarning($"Theme '{Theme}' failed: {ex}");
        // Reload once more so ThemeColors loads the default colours.
        Current = ThemeManager.Default; // fall back to the default theme
        merged.Clear();
        foreach (Uri uri in keep) merged.Add(new ResourceDictionary { Source = uri });
      }
    }

    /// <summary>
    /// Windows argument quoting: backslashes are doubled only before a quote or the closing quote,
    /// e.g. a\"b becomes "a\\\"b". An empty argument becomes "".
    /// </summary>
    private static string Quote(string Arg)
    {
      if (Arg.Length > 0 && Arg.IndexOfAny(new char[] { ' ', '\t', '"' }) < 0) return Arg;
      System.Text.StringBuilder sb = new System.Text.StringBuilder("\"");
      int backslashes = 0;
      foreach (char c in Arg) {
        if (c == '\\') {
          backslashes++;
        } else {
          if (c == '"') sb.Append('\\', backslashes * 2 + 1).Append('"');
          else sb.Append('\\', backslashes).Append(c);
          backslashes = 0;
        }
      }
      sb.Append('\\', backslashes * 2).Append('"');
      return sb.ToString();
    }

    /// <summary>When set, a new instance with the same arguments is started at application exit.</summary>
    public static bool RestartOnExit { get; set; }

    /// <summary>
    /// Launches a new instance (non-blocking) with the same arguments, minus the one-shot and
    /// theme/snapshot options, plus --restart.
    /// </summary>
    public static void StartNewInstance()
    {
      try {
        List<string> args = Environment.GetCommandLineArgs().Skip(1).ToList();
        List<string> keep = new List<string>();
        for (int i = 0; i < args.Count; i++) {
          // The option name is the part before '=', compared case-insensitively.
          string name = args[i].Split('=')[0].ToLowerInvariant();
          if (name == "--reset" || name == "--restart") continue; // one-shot
          if (name == "--theme" || name == "--snapshot") {
            // In the "--theme value" form the following argument is dropped as well.
            if (!args[i].Contains("=") && i + 1 < args.Count) i++;
            continue;
          }
          keep.Add(args[i]);
        }
        keep.Add("--restart"); // Suppress single instance error in relay process (Shutdown → new start race)
        // Restarts the executable of the running process rather than relying on the current
        // directory.
        Process.Start(new ProcessStartInfo {
          FileName = Process.GetCurrentProcess().MainModule.FileName,
          Arguments = string.Join(" ", keep.Select(Quote)),
          UseShellExecute = false
        });
      } catch (Exception ex) {
        Trace.TraceWarning($"Restart failed: {ex}");
      }
    }
  }

  /// <summary>Resource dictionary that loads the colours of the current theme.</summary>
  public class ThemeColors : ResourceDictionary
  {
    public ThemeColors()
    {
      Source = new Uri("pack://application:,,,/EasyScreenRecorder;component/Style/" + ThemeManager.ColorsFile, UriKind.Absolute);
    }
  }
}
