using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

namespace ModMachine.Tests
{
    /// <summary>
    /// Starts the account service stand-in (stubs/account/account_server.py) on a free port and
    /// points the program at it through MODMACHINE_ACCOUNT_URL; stops it when the tests are done.
    /// The test routes of the stand-in (codes, grants, roles, token expiry, 429s) are reached here.
    /// </summary>
    public sealed class AccountService : IDisposable
    {
        readonly Process process;
        readonly StringBuilder log = new StringBuilder();
        public readonly string Url;

        public AccountService()
        {
            string script = FindScript();
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = "http://127.0.0.1:" + port;
            process = new Process { StartInfo = new ProcessStartInfo("python3", "\"" + script + "\" --port " + port) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true } };
            process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (log) log.AppendLine(e.Data); };
            process.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (log) log.AppendLine(e.Data); };
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            for (var waited = Stopwatch.StartNew(); ; Thread.Sleep(100))
            {
                try { using (var client = new TcpClient()) { client.Connect(IPAddress.Loopback, port); break; } }
                catch (SocketException) { if (process.HasExited || waited.Elapsed.TotalSeconds > 15) throw new InvalidOperationException("The account service stand-in did not start:\n" + Log); }
            }
            Environment.SetEnvironmentVariable("MODMACHINE_ACCOUNT_URL", Url);
        }

        static string FindScript()
        {
            for (var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); dir != null; dir = dir.Parent)
            {
                string script = Path.Combine(dir.FullName, "stubs", "account", "account_server.py");
                if (File.Exists(script)) return script;
            }
            throw new FileNotFoundException("stubs/account/account_server.py not found above " + AppDomain.CurrentDomain.BaseDirectory);
        }

        public string Log { get { lock (log) return log.ToString(); } }

        /// <summary>The last code the stand-in "emailed" to this address.</summary>
        public string Code(string email) { return (string)Call("GET", "/__test/code?email=" + Uri.EscapeDataString(email), null)["code"]; }
        public void Grant(string email, string game) { Call("POST", "/__test/grant", new { email, game }); }
        public void Role(string email, bool admin, bool publisher) { Call("POST", "/__test/role", new { email, admin, publisher }); }
        /// <summary>Lifetime in seconds of the access tokens issued from now on.</summary>
        public void Expiry(int seconds) { Call("POST", "/__test/expiry", new { seconds }); }
        /// <summary>The next count requests whose route matches ("rpc", "refresh" or a path part) get 429.</summary>
        public void RateLimit(string route, int count, string retryAfter) { Call("POST", "/__test/ratelimit", new { route, count, retry_after = retryAfter }); }
        /// <summary>The next call of this RPC answers 200 with body as it is (a malformed reply).</summary>
        public void Answer(string rpc, object body) { Call("POST", "/__test/answer", new { rpc, body }); }

        Dictionary<string, object> Call(string method, string path, object body)
        {
            using (var client = new WebClient())
            {
                client.Headers[HttpRequestHeader.ContentType] = "application/json";
                string reply = method == "GET" ? client.DownloadString(Url + path) : client.UploadString(Url + path, method, new JavaScriptSerializer().Serialize(body));
                return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(reply);
            }
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("MODMACHINE_ACCOUNT_URL", null);
            try { if (!process.HasExited) { process.Kill(); process.WaitForExit(5000); } } catch (InvalidOperationException) { }
            process.Dispose();
        }
    }

    /// <summary>
    /// Every test class that talks to the account service joins this collection: one stand-in for
    /// all of them, and none runs while another changes its settings (expiry, 429s).
    /// </summary>
    [CollectionDefinition("Account service")]
    public sealed class AccountServiceCollection : ICollectionFixture<AccountService> { }
}
