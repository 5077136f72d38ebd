using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Web.Script.Serialization;
using BRIROREL.Distribution;
using Xunit;

namespace ModMachine.Tests
{
    /// <summary>
    /// Starts the release feed stand-in once for the tests that use it: stubs/feed/start.sh builds the
    /// stand-in content and the signed feed when needed, trusts its localhost certificate and serves it on
    /// https://localhost:8443 (the feeds of the shipped installer-config.json).
    /// </summary>
    public sealed class FeedService
    {
        public readonly string Repository;

        public FeedService()
        {
            Repository = FindRepository();
            var start = new ProcessStartInfo("bash", "stubs/feed/start.sh")
            {
                WorkingDirectory = Repository, UseShellExecute = false,
                RedirectStandardOutput = true, RedirectStandardError = true
            };
            using (var process = Process.Start(start))
            {
                var error = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                if (!process.WaitForExit(600000) || process.ExitCode != 0)
                    throw new InvalidOperationException("stubs/feed/start.sh failed:\n" + output + error.Result);
            }
            // As Program.Main does before any request.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        }

        /// <summary>
        /// The program's embedded config, read the way Program.Main reads it; engines go under
        /// engineRoot, and feedBaseUrl may point at another folder of the stand-in (a test variant).
        /// </summary>
        public Config Config(string engineRoot, string feed = null)
        {
            Config config;
            using (var stream = typeof(Updater).Assembly.GetManifestResourceStream("installer-config.json"))
            using (var reader = new StreamReader(stream))
                config = new JavaScriptSerializer().Deserialize<Config>(reader.ReadToEnd());
            config.engineInstallRoot = engineRoot;
            if (feed != null) config.feedBaseUrl = "https://localhost:8443/" + feed;
            return config;
        }

        static string FindRepository()
        {
            for (var folder = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); folder != null; folder = folder.Parent)
                if (File.Exists(Path.Combine(folder.FullName, "stubs", "feed", "start.sh"))) return folder.FullName;
            throw new InvalidOperationException("stubs/feed/start.sh not found above " + AppDomain.CurrentDomain.BaseDirectory);
        }
    }

    [CollectionDefinition("Feed")]
    public sealed class FeedCollection : ICollectionFixture<FeedService> { }
}
