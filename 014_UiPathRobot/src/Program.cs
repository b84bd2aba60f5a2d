using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Windows;
using Topshelf.HostConfigurators;
using UiPath.Robot.Agent;
using UiPath.Robot.ArgCommands;
using UiPath.Robot.ArgCommands.Core;

namespace UiPath.Robot
{
    /// <summary>
    /// UiRobot.exe: runs the command its command line names, or starts the tray when it names none.
    /// </summary>
    public static class Program
    {
        private static readonly string[] HelpArguments = { "--help", "-help", "/help", "-h", "/h", "-?", "/?", "help" };

        [STAThread]
        public static int Main(string[] args)
        {
            var callback = new ArgCommandCallback();
            var bootstrapManager = new BootstrapManager(callback);

            if (args.Any(arg => HelpArguments.Contains(arg, StringComparer.OrdinalIgnoreCase)))
            {
                callback.DoAction_WriteMessage(Properties.Resources.HelpString + "\n\n" + bootstrapManager.GetHelpText());
                return 0;
            }

            // the command line as typed: a value with spaces in quotes, as in -file:"C:\My Project\Main.xaml",
            // and its own quotes escaped, as in -input "{\"inArg\":\"value\"}"
            var commandLine = string.Join(" ", args.Select(arg => arg.Replace("\"", "\\\"")).Select(arg => arg.Any(char.IsWhiteSpace) ? Regex.Replace(arg, "^([-/]+\\w+[:=])?(.*)$", "$1\"$2\"") : arg));
            if (!TopshelfToBootstrap.ConfigureCommandLine(bootstrapManager, new HostConfiguratorImpl(), commandLine))
            {
                return 1;
            }

            if (bootstrapManager.IsCommandDefined())
            {
                return bootstrapManager.Execute() ? 0 : 1;
            }

            try
            {
                return StartTray();
            }
            catch (Exception ex)
            {
                callback.DoAction_WriteMessage("The tray cannot start: " + ex.Message);
                return 1;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int StartTray()
        {
            var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            var window = new MainWindow();
            if (!window.Initialize())
            {
                // another tray is running
                return 0;
            }
            app.Run();
            return 0;
        }
    }
}
