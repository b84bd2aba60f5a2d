/*
 * Starts the OCR host as a separate process and talks to it through HostServiceProxy. The tests
 * ping it, scrape a rendered image, read a full page and shut it down. DisplayFixture runs once
 * for the class before any test and makes sure DISPLAY names an X server, which the host process
 * inherits. Each host test runs inside Task.Run with a timeout, and kills the host in finally if
 * Shutdown did not end it. The last two tests check the client's wait timeout and the host's idle
 * state without starting a host.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using UiPath.Vision.Core.OCR;
using UiPath.Vision.Hosting;
using UiPath.Vision.Hosting.Service;
using UiPath.Vision.Host.Service;
using UiPath.Vision.OCR;
using System.Threading.Tasks;
using Xunit;

namespace UiPath.Vision.Tests
{
    /// <summary>
    /// The host runs a Windows Forms message loop, which under Mono needs an X display: without one, a
    /// private Xvfb is started for the host to inherit.
    /// </summary>
    public sealed class DisplayFixture : IDisposable
    {
        /// <summary>
        /// Stays null when a display was already set, and Dispose then does nothing.
        /// </summary>
        private readonly Process _xvfb;

        public DisplayFixture()
        {
            if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY"))) return;
            // Picks a display number from the process id: pid 12345 gives 100 + 345 = 445. It then
            // steps up past any number whose lock file already exists.
            var number = 100 + Process.GetCurrentProcess().Id % 800;
            while (File.Exists($"/tmp/.X{number}-lock")) number++;
            // With UseShellExecute false, the started process is Xvfb itself, so Dispose can
            // signal it by id.
            _xvfb = Process.Start(new ProcessStartInfo("Xvfb", $":{number} -nolisten tcp") { UseShellExecute = false });
            var sw = Stopwatch.StartNew();
            while (!File.Exists($"/tmp/.X11-unix/X{number}") && sw.ElapsedMilliseconds < 10000) Thread.Sleep(50);
            // Set on this process, so host processes started later inherit it.
            Environment.SetEnvironmentVariable("DISPLAY", $":{number}");
        }

        public void Dispose()
        {
            if (_xvfb == null) return;
            Environment.SetEnvironmentVariable("DISPLAY", null);
            // A plain TERM lets Xvfb remove its lock file.
            Process.Start("kill", _xvfb.Id.ToString()).WaitForExit();
            // Waits at most five seconds for Xvfb to exit.
            _xvfb.WaitForExit(5000);
        }
    }

    public class HostTests : IClassFixture<DisplayFixture>
    {
        [Fact(Timeout = 120000)]
        public async Task HostStartsAnswersPingAndScrapeAndShutsDown()
        {
            await Task.Run(() =>
            {
                var client = new HostClient();
                // Returns the host's process id, which also picks its endpoint address and its
                // sync file.
                var pid = client.StartHostService(ServiceConfig.DefaultStartTimeoutMs);
                var host = Process.GetProcessById(pid);
                try
                {
                    using (var proxy = new HostServiceProxy(ServiceConfig.GetServiceHostEndPointAddress(typeof(IHostService), pid)))
                    using (var image = Pictures.Text("Hello Vision 42"))
                    {
                        Assert.True(proxy.Ping());
                        // ExtractWords asks for results per word, and "Hello Vision 42" has three
                        // words, hence three TextInfo entries.
                        var code = proxy.Scrape(new OCRInput(image), new OCROptions { Engine = OCR.Engines.TesseractLegacy, ExtractWords = true }, out var output);
                        Assert.Equal(OCRResultCode.Success, code);
                        Assert.Equal("Hello Vision 42", output.Text.Trim());
                        Assert.Equal(3, output.TextInfo.Count);

                        proxy.Shutdown();
                    }
                    // Shutdown must end the process within 20 seconds and remove its sync file.
                    Assert.True(host.WaitForExit(20000), "the host did not exit on Shutdown");
                    Assert.False(File.Exists(ServiceConfig.GetSyncFilePath(pid)));
                }
                finally
                {
                    // Kills a host that is still running, so a failed assertion does not leave the
                    // process behind.
                    if (!host.HasExited) host.Kill();
                }
            });
        }

        [Fact(Timeout = 300000)]
        public async Task HostReadsAFullPageOfText()
        {
            await Task.Run(() =>
            {
                var pid = new HostClient().StartHostService(ServiceConfig.DefaultStartTimeoutMs);
                var host = Process.GetProcessById(pid);
                try
                {
                    // A screenshot of more than 16 KB in, a text of more than 8192 characters back.
                    using (var proxy = new HostServiceProxy(ServiceConfig.GetServiceHostEndPointAddress(typeof(IHostService), pid)))
                    using (var page = new Bitmap(1400, 3040))
                    {
                        using (var g = Graphics.FromImage(page))
                        using (var font = new Font("DejaVu Sans", 14))
                        {
                            g.Clear(Color.White);
                            // 100 lines, 30 pixels apart starting at y=10, end at y=2980, inside
                            // the 3040-pixel page. Each line is about 84 characters, so the text
                            // is over 8192 in total.
                            for (int i = 0; i < 100; i++)
                                g.DrawString($"Line {i} the quick brown fox jumps over the lazy dog again and again 0123456789 words", font, Brushes.Black, 10, 10 + 30 * i);
                        }
                        var code = proxy.Scrape(new OCRInput(page), new OCROptions { Engine = OCR.Engines.TesseractLegacy }, out var output);
                        Assert.Equal(OCRResultCode.Success, code);
                        Assert.True(output.Text.Length > 8192, output.Text.Length.ToString());
                        // Reading the last line shows the bottom of the page was not cut off.
                        Assert.Contains("Line 99 the quick brown fox", output.Text);
                        proxy.Shutdown();
                    }
                    Assert.True(host.WaitForExit(20000), "the host did not exit on Shutdown");
                }
                finally
                {
                    if (!host.HasExited) host.Kill();
                }
            });
        }

        [Fact]
        public void WaitingForAHostThatNeverSignalsTimesOut()
        {
            var sw = Stopwatch.StartNew();
            // The current process never signals, so the wait must return false, after at least 300
            // ms and within 5 seconds.
            Assert.False(HostClient.WaitForHostService(300, Process.GetCurrentProcess().Id));
            Assert.InRange(sw.ElapsedMilliseconds, 300, 5000);
        }

        [Fact]
        public void HostIsNotIdleWhileARequestRuns()
        {
            // IsIdle must be false while a RefContext is open and also right after it is disposed.
            using (new HostServiceBase.RefContext())
                Assert.False(HostServiceBase.IsIdle());
            Assert.False(HostServiceBase.IsIdle());
        }
    }
}
