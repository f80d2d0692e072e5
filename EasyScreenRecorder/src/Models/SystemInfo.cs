using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;

namespace EasyScreenRecorder.Models
{
    /// <summary>The facts about this machine that an error report needs.</summary>
    public static class SystemInfo
    {
        public static string GetInfo()
        {
            var builder = new StringBuilder();
            builder.AppendLine($"EasyScreenRecorder {ServiceProvider.AppVersion}");
            builder.AppendLine($"OS: {RuntimeInformation.OSDescription} ({RuntimeInformation.OSArchitecture})");
            builder.AppendLine($"Runtime: {RuntimeInformation.FrameworkDescription} ({RuntimeInformation.ProcessArchitecture})");
            builder.AppendLine($"Culture: {CultureInfo.CurrentCulture.Name} / UI {CultureInfo.CurrentUICulture.Name}");
            builder.AppendLine($"Scale: {Dpi.X:0.##} x {Dpi.Y:0.##}, per monitor: {Dpi.PerMonitor}");
            foreach (System.Windows.Forms.Screen screen in System.Windows.Forms.Screen.AllScreens)
                builder.AppendLine($"Screen: {screen.DeviceName} {screen.Bounds.Width}x{screen.Bounds.Height} at {screen.Bounds.X},{screen.Bounds.Y}{(screen.Primary ? " (primary)" : "")}");
            builder.Append($"Memory: {Environment.WorkingSet / (1024 * 1024)} MB in use");
            return builder.ToString();
        }
    }
}
