/*
 * Builds a table of browsers registered on the machine, with one row per browser giving its launch
 * command, whether it is the user's default, and the executable's product version. GetBrowserPaths
 * scans the StartMenuInternet keys under the current-user and local-machine hives, including the
 * Wow6432Node copies, and maps each subkey name to its open command. GetDefaultBrowser then
 * matches the user's http association command against those commands. GenerateNamed combines both
 * results into a TableItem.
 */
using Microsoft.Win32;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using UiPath.DiagTool.Helpers;
using UiPath.DiagTool.Tree;

namespace UiPath.DiagTool.InfoProviders
{
    internal class BrowserInfoProvider : InfoProviderBase
    {
        public override string OptionsPrefix { get; } = "browsers";
        public override string Description { get; } = "Retreive information about installed browsers.";
        public override string DisplayName { get; } = "Browser Installations";

        protected override ITreeItem GenerateNamed()
        {
            var browserCommands = GetBrowserPaths();
            var defaultBrowser = GetDefaultBrowser(browserCommands);
            var table = new DataTable();
            table.Columns.Add("Name", typeof(string));
            table.Columns.Add("Command", typeof(string));
            table.Columns.Add("Default", typeof(string));
            table.Columns.Add("Version", typeof(string));

            foreach (var name in browserCommands.Keys)
            {
                var command = browserCommands[name];
                var row = table.NewRow();
                row["Name"] = name;
                row["Command"] = command;
                // Compares by registry subkey name; when GetDefaultBrowser found no match it
                // returns null, so every row reads False.
                row["Default"] = (name == defaultBrowser).ToString();
                // The command string is used as the executable path, so the version comes from
                // that file's version resource; the lookup is wrapped in SafeEvaluator.SafeEval.
                row["Version"] = SafeEvaluator.SafeEval(() => FileVersionInfo.GetVersionInfo(command).ProductVersion);
                table.Rows.Add(row);
            }

            return new TableItem(table);
        }

        static Dictionary<string, string> GetBrowserPaths()
        {
            var browserCommands = new Dictionary<string, string>();

            // Order matters: later roots overwrite entries with the same subkey name, so a
            // local-machine registration replaces a current-user one.
            var paths = new[]
            {
                SafeEvaluator.SafeEval(()=> RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64).OpenSubKey(@"SOFTWARE\Clients\StartMenuInternet")),
                SafeEvaluator.SafeEval(()=> RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64).OpenSubKey(@"SOFTWARE\Wow6432Node\Clients\StartMenuInternet")),
                SafeEvaluator.SafeEval(()=> RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(@"SOFTWARE\Clients\StartMenuInternet")),
                SafeEvaluator.SafeEval(()=> RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(@"SOFTWARE\Wow6432Node\Clients\StartMenuInternet")),
            };

            foreach (var root in paths)
            {
                try
                {
                    // A null root, or any failure while reading its subkeys, throws into the empty
                    // catch below, which abandons the rest of that root and moves on to the next
                    // one.
                    foreach (var subkeyName in root.GetSubKeyNames())
                    {
                        var openSubKey = root.OpenSubKey(subkeyName + @"\shell\open\command");
                        var value = openSubKey.GetValue(null).ToString();
                        // Strips double quotes from both ends, so "C:\b\b.exe" in quotes becomes
                        // C:\b\b.exe.
                        var command = value.Trim('"');
                        browserCommands[subkeyName] = command;
                    }
                }
                catch { }
            }
            return browserCommands;
        }

        private static string GetDefaultBrowser(Dictionary<string, string> browserCommands)
        {
            try
            {
                // Reads the ProgId the user chose for http links, then resolves that ProgId's open
                // command under HKEY_CLASSES_ROOT.
                var openBaseKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
                var openSubKey = openBaseKey.OpenSubKey(@"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\http\UserChoice");
                var userChoiceValue = openSubKey.GetValue("Progid").ToString();
                var commandKey = Registry.ClassesRoot.OpenSubKey(userChoiceValue + @"\shell\open\command");
                var defaultCommand = commandKey.GetValue(null).ToString();
                // Uses a substring match because the association command may wrap the path in
                // quotes and arguments; the first matching name in dictionary order wins.
                foreach (var name in browserCommands.Keys)
                    if (defaultCommand.Contains(browserCommands[name]))
                        return name;
            }
            catch { }

            // Reached when any registry step fails or no command matches.
            return null;
        }
    }
}
