/*
 * Starts one server process for every test class in the server collection and gives those classes
 * HTTP and database helpers. The constructor walks up from the test binaries to the folder with
 * UiPath.sln and picks Release or Debug from the binaries' path. It then makes a fresh data
 * folder, launches IisHost under mono on a free port and waits for its output to report the start.
 * SendAsync carries every HTTP call: it adds a JSON body, a bearer token and an API version
 * header, then returns the status with the body parsed or kept as text. LogInAsync builds on it to
 * get tokens, and QueryData reads the data folder's SQLite files directly.
 */
using System;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace UiPath.WebApi.Tests
{
    /// <summary>
    /// Starts the server as the README says: IisHost serving the UiPath.Web folder on a free port of
    /// 127.0.0.1, its database new in a temporary folder; stops it at the end.
    /// </summary>
    public sealed class ServerFixture : IDisposable
    {
        private readonly Process _process;
        /// <summary>
        /// Holds stdout and stderr lines for the failure message; it is locked because both
        /// handlers append from their own threads.
        /// </summary>
        private readonly StringBuilder _output = new StringBuilder();

        /// <summary>
        /// Each request may take up to 60 seconds.
        /// </summary>
        public HttpClient Client { get; } = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };

        /// <summary>The server's data folder (IisHost's -data).</summary>
        public string Data { get; }

        public ServerFixture()
        {
            // Parent folders are climbed until UiPath.sln is found; TrimEnd drops a trailing slash
            // so that GetDirectoryName moves up a level instead of only removing the slash.
            var root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "UiPath.sln"))) root = Path.GetDirectoryName(root.TrimEnd('/'));
            // Any base path without /Release/ picks Debug.
            var configuration = AppDomain.CurrentDomain.BaseDirectory.Contains("/Release/") ? "Release" : "Debug";
            var data = Data = Path.Combine(Path.GetTempPath(), "uipath-webapi-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(data);
            var port = FreePort();

            _process = Process.Start(new ProcessStartInfo("mono",
                $"\"{root}/stubs/IisHost/bin/{configuration}/net48/IisHost.exe\" \"{root}/UiPath.Web\" -port {port} -data \"{data}\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            });
            var started = new TaskCompletionSource<bool>();
            // The wait completes with true on the first line containing "started on"; TrySetResult
            // makes later lines and the exit handler harmless.
            _process.OutputDataReceived += (s, e) => { lock (_output) _output.AppendLine(e.Data); if (e.Data?.Contains("started on") == true) started.TrySetResult(true); };
            _process.ErrorDataReceived += (s, e) => { lock (_output) _output.AppendLine(e.Data); };
            // If the process dies first, the wait ends with false instead of running out the 180
            // seconds.
            _process.Exited += (s, e) => started.TrySetResult(false);
            // Exited is only raised once this is set.
            _process.EnableRaisingEvents = true;
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
            // A timeout or an early exit stops the process through Dispose, and the captured
            // output goes into the exception.
            if (!started.Task.Wait(TimeSpan.FromSeconds(180)) || !started.Task.Result)
            {
                Dispose();
                throw new InvalidOperationException("The server did not start:\n" + _output);
            }
            // The base address is set only once the server has started, so every relative URL goes
            // to this port.
            Client.BaseAddress = new Uri($"http://127.0.0.1:{port}/");
        }

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public async Task<(HttpStatusCode Status, JToken Body)> SendAsync(HttpMethod method, string url, object body = null, string token = null, string apiVersion = null)
        {
            using (var request = new HttpRequestMessage(method, url))
            {
                // JToken.FromObject keeps the property names of anonymous objects exactly as
                // written.
                if (body != null) request.Content = new StringContent(JToken.FromObject(body).ToString(), Encoding.UTF8, "application/json");
                if (token != null) request.Headers.Add("Authorization", "Bearer " + token);
                if (apiVersion != null) request.Headers.Add("api-version", apiVersion);
                using (var response = await Client.SendAsync(request))
                {
                    var text = await response.Content.ReadAsStringAsync();
                    // JSON is parsed only when the first non-blank character is { or [; other
                    // bodies, such as empty, CSV or XML ones, stay a string token, so "  [1]"
                    // parses while "a,b" stays text.
                    return (response.StatusCode, text.Length == 0 || !"{[".Contains(text.TrimStart().FirstOrDefault()) ? (JToken)text : JToken.Parse(text));
                }
            }
        }

        public Task<(HttpStatusCode Status, JToken Body)> GetAsync(string url, string token = null) => SendAsync(HttpMethod.Get, url, null, token);

        public Task<(HttpStatusCode Status, JToken Body)> PostAsync(string url, object body, string token = null) => SendAsync(HttpMethod.Post, url, body, token);

        /// <summary>
        /// The first value of a query on a SQLite file of the server's data folder. Not enlisted: Mono's
        /// net.tcp channels leave an ambient transaction on the thread that opens them (the robot
        /// service's test), and an enlisted connection would keep the database's write lock with it.
        /// </summary>
        public object QueryData(string file, string sql, object parameter)
        {
            using (var connection = new SQLiteConnection("Enlist=False;Data Source=" + Path.Combine(Data, file)))
            using (var command = new SQLiteCommand(sql, connection))
            {
                connection.Open();
                command.Parameters.AddWithValue("@p", parameter);
                // Gives the first column of the first row, or null when there is none; callers
                // also pass UPDATE statements and ignore the result.
                return command.ExecuteScalar();
            }
        }

        /// <summary>The bearer token of a sign-in through the account endpoint.</summary>
        public async Task<string> LogInAsync(string tenancyName = "Default", string user = "admin", string password = "890iop")
        {
            // The defaults sign in as the default tenant's admin.
            var (status, body) = await PostAsync("api/Account/Authenticate", new { tenancyName, usernameOrEmailAddress = user, password });
            Assert.True(status == HttpStatusCode.OK, body.ToString());
            // The token is the body's result field.
            return (string)body["result"];
        }

        public void Dispose()
        {
            Client.Dispose();
            // An InvalidOperationException from HasExited or Kill, as when no process is
            // associated, is swallowed so disposal still finishes.
            try
            {
                // The process is killed only if still running, and the wait for it is bounded to
                // 10 seconds.
                if (!_process.HasExited) _process.Kill();
                _process.WaitForExit(10000);
            }
            catch (InvalidOperationException)
            {
            }
        }
    }

    /// <summary>
    /// xUnit makes one ServerFixture for all classes marked with this collection name, runs them
    /// one after another and disposes the fixture after the last.
    /// </summary>
    [CollectionDefinition(Name)]
    public class ServerCollection : ICollectionFixture<ServerFixture>
    {
        public const string Name = "server";
    }
}
