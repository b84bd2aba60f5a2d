/*
 * Runs the built DiagTool under Mono inside a virtual X display and checks what it puts on the
 * clipboard or prints. Run pipes a shell command's output into the tool's standard input and
 * returns the exit code along with stdout followed by stderr. The browser test writes two
 * StartMenuInternet entries and a default http choice into the current user's registry, lets the
 * shell copy the clipboard into a temp file, and checks the markdown rows; the finally block
 * removes the keys and restores the earlier choice. The other test checks that an unknown provider
 * name fails with usage text and no report.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace UiPath.DiagTool.Tests
{
    /// <summary>
    /// The tool as started: browsers written into (Mono's) registry reach the clipboard as a markdown table.
    /// </summary>
    public class BrowserReportTests
    {
        /// <summary>
        /// Registry paths for installed browsers and for the user's chosen http handler.
        /// </summary>
        private const string Clients = @"SOFTWARE\Clients\StartMenuInternet\";
        private const string UserChoice = @"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\http\UserChoice";
        private static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UiPath.DiagTool.exe");

        private static (int code, string output) Run(string shellCommand, string args)
        {
            // xvfb-run -a picks a free display; the exe path is passed as $0 of sh -c, so the
            // single-quoted command uses it without nested quoting, and shellCommand's output
            // feeds mono's stdin.
            var info = new ProcessStartInfo("xvfb-run", $"-a sh -c '{shellCommand} | mono \"$0\" {args}' \"{Exe}\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using (var process = Process.Start(info))
            {
                // Both streams are read asynchronously before waiting, so a full pipe cannot stall
                // the tool while the test waits for exit.
                var output = process.StandardOutput.ReadToEndAsync();
                var error = process.StandardError.ReadToEndAsync();
                // Waits up to 60000 ms, then kills the process and fails the test with
                // TimeoutException.
                if (!process.WaitForExit(60000))
                {
                    process.Kill();
                    throw new TimeoutException("DiagTool did not exit");
                }
                return (process.ExitCode, output.Result + error.Result);
            }
        }

        // Closing the key writes it to Mono's registry files, where the tool reads it.
        private static void Set(RegistryKey root, string path, string name, object value)
        {
            // CreateSubKey also creates missing parent keys, and a null name sets the key's
            // default value.
            using (var key = root.CreateSubKey(path))
                key.SetValue(name, value);
        }

        [Fact]
        public void BrowsersReachTheClipboardAsAMarkdownTable()
        {
            var cu = Registry.CurrentUser;
            object oldChoice;
            // The previous Progid is kept for restoring; a missing key leaves it null.
            using (var key = cu.OpenSubKey(UserChoice))
                oldChoice = key?.GetValue("Progid");
            var clip = Path.GetTempFileName();
            // The runtime's core assembly is used as a real file with version info, whose
            // ProductVersion is expected in the Version column.
            var versioned = typeof(object).Assembly.Location;
            try
            {
                Set(cu, Clients + @"diagtest-a\shell\open\command", null, $"\"{versioned}\"");
                // A path to no file, so this row's version cell is empty.
                Set(cu, Clients + @"diagtest-b\shell\open\command", null, "\"/nowhere/diagtest-b\"");
                // The default choice points at DiagTestURL, whose command uses diagtest-b's path,
                // so diagtest-b is reported as Default True.
                Set(cu, UserChoice, "Progid", "DiagTestURL");
                Set(Registry.ClassesRoot, @"DiagTestURL\shell\open\command", null, "\"/nowhere/diagtest-b\" \"%1\"");

                // Polls the clipboard while the tool serves it, then presses Enter.
                var (code, output) = Run("{ for i in $(seq 150); do xclip -o -selection clipboard > " + clip +
                                         " 2>/dev/null && break; sleep 0.2; done; echo; }", "browsers");

                // The tool's output is shown as the failure message.
                Assert.True(code == 0, output);
                var report = File.ReadAllText(clip);
                var version = FileVersionInfo.GetVersionInfo(versioned).ProductVersion;
                // Lines end in CRLF, and the table follows the summary heading with a header row
                // and a separator row.
                Assert.Contains("<summary>Browser Installations</summary>\r\n\r\nName|Command|Default|Version|\r\n-|-|-|-|\r\n", report);
                Assert.Contains($"diagtest-a|{versioned}|False|{version}|\r\n", report);
                // Quotes are stripped from the command, and an empty cell is written as a
                // non-breaking space.
                Assert.Contains("diagtest-b|/nowhere/diagtest-b|True|\u00A0|\r\n", report);
            }
            finally
            {
                // With false, DeleteSubKeyTree does not throw when the key is missing.
                cu.DeleteSubKeyTree(Clients + "diagtest-a", false);
                cu.DeleteSubKeyTree(Clients + "diagtest-b", false);
                Registry.ClassesRoot.DeleteSubKeyTree("DiagTestURL", false);
                if (oldChoice != null)
                    Set(cu, UserChoice, "Progid", oldChoice);
                else
                    cu.DeleteSubKeyTree(UserChoice, false);
                File.Delete(clip);
            }
        }

        [Fact]
        public void AnUnknownProviderIsReportedAndNothingRuns()
        {
            // "true" sends nothing to stdin and exits at once.
            var (code, output) = Run("true", "browsers nosuch");

            // Exit code 1 with the provider list in the output, and the valid "browsers" provider
            // produces no report.
            Assert.Equal(1, code);
            Assert.Contains("unknown info provider: nosuch", output);
            Assert.Contains("browsers: Retreive information about installed browsers.", output);
            Assert.DoesNotContain("Browser Installations", output);
        }
    }
}
