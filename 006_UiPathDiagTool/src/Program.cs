using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using UiPath.DiagTool.DestinationRenderer;
using UiPath.DiagTool.InfoProviders;
using UiPath.DiagTool.Tree;

namespace UiPath.DiagTool
{
    internal static class Program
    {
        private static readonly InfoProviderBase[] Providers = { new BrowserInfoProvider() };

        /// <summary>
        /// Runs the providers named on the command line (all when none is named), and puts their
        /// report on the clipboard.
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            var unknown = args.Where(a => Providers.All(p => p.OptionsPrefix != a)).ToArray();
            if (unknown.Length > 0)
            {
                Console.Error.WriteLine("DiagTool: unknown info provider: " + string.Join(", ", unknown));
                foreach (var provider in Providers)
                    Console.Error.WriteLine($"  {provider.OptionsPrefix}: {provider.Description}");
                return 1;
            }

            var chosen = args.Length == 0 ? Providers : Providers.Where(p => args.Contains(p.OptionsPrefix));
            var tree = new CollectionItem(chosen.Select(p =>
            {
                Console.WriteLine(p.DisplayName);
                return p.Generate();
            }));
            Renderer.Render(tree, new ClipboardDestination());
            Console.WriteLine("The report is on the clipboard, ready to paste. Press Enter to exit.");

            // An X11 clipboard is served by the program that set it, so messages are pumped until
            // Enter (or the end of input).
            var reader = new Thread(() => Console.ReadLine()) { IsBackground = true };
            reader.Start();
            while (reader.IsAlive)
            {
                Application.DoEvents();
                Thread.Sleep(50);
            }
            return 0;
        }
    }
}
