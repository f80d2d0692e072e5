using System.Linq;
using System.Windows;
using CommandLine;

namespace EasyScreenRecorder
{
    public partial class App
    {
        /// <summary>The switches of this run; never null.</summary>
        public static CmdOptions CmdOptions { get; private set; } = new CmdOptions();

        public static bool IsShuttingDown { get; private set; }

        /// <summary>Parses the switches; unknown ones are ignored.</summary>
        public static CmdOptions ParseOptions(string[] Args)
        {
            var parser = new Parser(M => M.IgnoreUnknownArguments = true);
            return parser.ParseArguments<CmdOptions>(Args).MapResult(M => M, M => new CmdOptions());
        }

        protected override void OnStartup(StartupEventArgs E)
        {
            CmdOptions = ParseOptions(E.Args);
            if (CmdOptions.Settings != null)
                ServiceProvider.SettingsDir = CmdOptions.Settings;
            base.OnStartup(E);
        }
    }
}
