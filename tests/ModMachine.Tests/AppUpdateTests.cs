using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using BRIROREL.Distribution;
using Xunit;

namespace ModMachine.Tests
{
    /// <summary>
    /// The opt-in launcher update feed (build_feed.py --launcher-update): this program rebuilt at 1.0.1.0
    /// and listed in its feed, plus the launcher-bad-hash and launcher-bad-version listings, served on a
    /// free port of its own so the shared feed keeps the listing at this build's version.
    /// </summary>
    public sealed class LauncherUpdateFeed : IDisposable
    {
        public const string Version = "1.0.1.0";
        public readonly FeedService Feed = new FeedService();
        public string Repository { get { return Feed.Repository; } }
        readonly Process server;
        readonly int port;

        public LauncherUpdateFeed()
        {
            string root = Path.Combine(Repository, "stubs", ".build", "launcher-update"), cert = Path.Combine(Repository, "stubs", ".build", "cert");
            Run("python3", "stubs/feed/build_feed.py --launcher-update " + Version + " --update-out " + root);
            var free = new TcpListener(IPAddress.Loopback, 0); free.Start(); port = ((IPEndPoint)free.LocalEndpoint).Port; free.Stop();
            server = Process.Start(new ProcessStartInfo("python3", "stubs/feed/serve.py --root " + root + " --port " + port + " --cert " + cert + "/localhost.crt --key " + cert + "/localhost.key")
                { WorkingDirectory = Repository, UseShellExecute = false, RedirectStandardOutput = true });
            server.BeginOutputReadLine();
            for (int i = 0; i < 100; i++) { try { new WebClient().DownloadData(Url("feed") + "/channels/stable.json"); return; } catch (WebException) { Thread.Sleep(100); } }
            throw new InvalidOperationException("the launcher update feed did not start");
        }

        public string Url(string feed) { return "https://localhost:" + port + "/" + feed; }

        public string Run(string program, string arguments)
        {
            var start = new ProcessStartInfo(program, arguments) { WorkingDirectory = Repository, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (var process = Process.Start(start))
            {
                var error = process.StandardError.ReadToEndAsync(); string output = process.StandardOutput.ReadToEnd();
                if (!process.WaitForExit(600000) || process.ExitCode != 0) throw new InvalidOperationException(program + " " + arguments + " failed:\n" + output + error.Result);
                return output;
            }
        }

        public void Dispose() { try { server.Kill(); } catch (InvalidOperationException) { } server.Dispose(); }
    }

    /// <summary>
    /// The launcher updating itself (MachineLibrary.DownloadsPage.cs App updates, .GameUpdates.cs CheckGameUpdates, Updater's
    /// CheckLauncher, DownloadLauncher and ReplaceLauncher) and the Downloads window of Launcher.cs. In the
    /// account collection, as the other main-window tests that set XDG_DATA_HOME, so they take turns.
    /// </summary>
    [Collection("Account service")]
    public class AppUpdateTests : IClassFixture<LauncherUpdateFeed>, IDisposable
    {
        const BindingFlags Flags = BindingFlags.NonPublic | BindingFlags.Instance;
        readonly LauncherUpdateFeed update;
        readonly FeedService feed;
        readonly string root = Path.Combine(Path.GetTempPath(), "mm-app-" + Guid.NewGuid().ToString("N").Substring(0, 8));

        public AppUpdateTests(LauncherUpdateFeed update) { feed = update.Feed; this.update = update; Directory.CreateDirectory(root); }
        public void Dispose() { try { Directory.Delete(root, true); } catch (IOException) { } }

        Updater Updater(string variant) { return new Updater(feed.Config(Path.Combine(root, "engines")).With(update.Url(variant)), Path.Combine(root, "game"), CancellationToken.None, null); }

        [Fact]
        public void TheAppUpdatesPageShowsTheNewerModMachineWithItsNotesAndOffersUpdateAndRestart()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(root, "data"));
            StartTests.OnWindowThread(delegate
            {
                using (var window = new MachineLibrary(feed.Config(Path.Combine(root, "engines")).With(update.Url("feed")), null, "Library"))
                {
                    window.Show(); Application.DoEvents();
                    // As StartupMaintenance: the page shows before sign-in while the launcher is checked.
                    typeof(MachineLibrary).GetField("startupMaintenance", Flags).SetValue(window, true);
                    typeof(MachineLibrary).GetMethod("ShowPage", Flags).Invoke(window, new object[] { "App updates", true });
                    var check = (Task)typeof(MachineLibrary).GetMethod("CheckGameUpdates", Flags, null, new[] { typeof(bool), typeof(bool) }, null).Invoke(window, new object[] { true, false });
                    for (var until = DateTime.UtcNow.AddSeconds(60); !check.IsCompleted && DateTime.UtcNow < until; Thread.Sleep(10)) Application.DoEvents();
                    Application.DoEvents();
                    var listed = (LauncherRelease)typeof(MachineLibrary).GetField("platformUpdate", Flags).GetValue(window);
                    Assert.Equal(LauncherUpdateFeed.Version, listed.version);
                    var texts = Descendants((Control)typeof(MachineLibrary).GetField("body", Flags).GetValue(window)).Select(c => c.Text).ToArray();
                    Assert.Contains(listed.notes, texts);
                    Assert.Contains("Update ready", texts);
                    Assert.True(Descendants(window).OfType<Button>().Single(b => b.Text == "Update & restart").Enabled);
                    Assert.Equal("Updates · New", ((System.Collections.Generic.Dictionary<string, Button>)typeof(MachineLibrary).GetField("navigation", Flags).GetValue(window))["Downloads"].Text);
                    // A check records the listing and takes nothing over: this process still runs, nothing was staged.
                    Assert.False(Directory.Exists(Path.Combine(root, "data", "ModMachine", "updater")));
                }
            });
        }

        static Control[] Descendants(Control parent) { return parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Descendants(c))).ToArray(); }

        [Fact]
        public void TheDownloadIsStagedOnlyWhenItsHashAndVersionMatchTheSignedListing()
        {
            string cache = Path.Combine(root, "updater");
            using (var updater = Updater("launcher-bad-hash"))
                Assert.Equal("Updater download integrity check failed. Your existing updater is unchanged.", Assert.Throws<IOException>(() => updater.DownloadLauncher(cache)).Message);
            using (var updater = Updater("launcher-bad-version"))
                Assert.Equal("Updater executable version does not match its signed listing.", Assert.Throws<IOException>(() => updater.DownloadLauncher(cache)).Message);
            using (var updater = Updater("feed"))
            {
                string staged = updater.DownloadLauncher(cache);
                Assert.Equal(new Version(LauncherUpdateFeed.Version), AssemblyName.GetAssemblyName(staged).Version);
                Assert.Equal(updater.CheckLauncher().sha256, Path.GetFileName(Path.GetDirectoryName(staged)));
                Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(staged), "release.json")));
            }
        }

        [Fact]
        public void TheReplacementWaitsForTheOldProcessThenSwapsTheExecutableAndRestartsIt()
        {
            string target = Path.Combine(root, "app", "ModMachine.exe"), restarted = null;
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(typeof(Updater).Assembly.Location, target);
            string oldHash = BRIROREL.Distribution.Updater.Hash(File.ReadAllBytes(target));
            using (var updater = Updater("feed"))
            {
                string staged = updater.DownloadLauncher(Path.Combine(root, "updater"));
                // The old launcher: not a child of the process that replaces it, and it reads its own
                // start time in its process, as StartLauncherReplacement does.
                int pid;
                using (var shell = Process.Start(new ProcessStartInfo("bash", "-c \"sleep 2 >/dev/null 2>&1 & echo $!\"") { UseShellExecute = false, RedirectStandardOutput = true })) pid = int.Parse(shell.StandardOutput.ReadLine());
                var parent = Process.GetProcessById(pid);
                File.WriteAllText(Path.Combine(root, "start.cs"), "class S { static void Main(string[] a) { System.Console.Write(System.Diagnostics.Process.GetProcessById(int.Parse(a[0])).StartTime.ToUniversalTime().Ticks); } }");
                update.Run("mcs", "-out:" + root + "/start.exe " + root + "/start.cs");
                long started = long.Parse(update.Run("mono", root + "/start.exe " + parent.Id));
                // What `ModMachine.exe --replace-updater PID TICKS TARGET DIR SHA` does in the staged copy.
                updater.ReplaceLauncher(staged, target, oldHash, parent.Id, started, path => restarted = path);
                Assert.True(parent.HasExited);
                Assert.Equal(target, restarted);
                Assert.Equal(new Version(LauncherUpdateFeed.Version), AssemblyName.GetAssemblyName(target).Version);
                Assert.Equal(oldHash, BRIROREL.Distribution.Updater.Hash(File.ReadAllBytes(target + ".previous")));
                // The executable in place is no longer the one the request named.
                Assert.Equal("The installed updater changed or is already newer. No replacement was made.",
                    Assert.Throws<IOException>(() => updater.ReplaceLauncher(staged, target, oldHash, parent.Id, 0, path => { })).Message);
            }
        }

        /// <summary>
        /// Launcher.cs opens as `--update` starts it from an install folder: its executable beside the
        /// .brirorel-install marker (elsewhere its constructor reads Environment.SystemDirectory, which is
        /// empty under Mono), with the native stand-in and its dll map beside it as the README places them
        /// for the game folder's copy. So the window runs in a small program compiled into such a folder,
        /// named ModMachine.Tests for the program's internals. After the check Shown runs against the
        /// shipped config's feed, the feed is the one given, and each step is a folder to choose or the
        /// button to click; it prints the window's texts after the first check and after each click.
        /// </summary>
        string[] DownloadsWindow(string feedUrl, params string[] steps)
        {
            string folder = Path.Combine(root, "install"), bin = Path.GetDirectoryName(typeof(Updater).Assembly.Location);
            Directory.CreateDirectory(folder);
            File.Copy(Path.Combine(bin, "ModMachine.exe"), Path.Combine(folder, "ModMachine.exe"));
            File.Copy(Path.Combine(bin, "libwindows-api.so"), Path.Combine(folder, "libwindows-api.so"));
            File.Copy(Path.Combine(feed.Repository, "stubs", "native", "app.config"), Path.Combine(folder, "ModMachine.exe.config"));
            File.WriteAllText(Path.Combine(folder, ".brirorel-install"), BRIROREL.Distribution.Updater.Marker);
            File.WriteAllText(Path.Combine(folder, "window.cs"), @"using System; using System.IO; using System.Net; using System.Threading; using System.Windows.Forms; using System.Web.Script.Serialization; using BRIROREL.Distribution;
static class Window {
    static T Field<T>(Launcher w, string name) { return (T)typeof(Launcher).GetField(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(w); }
    static void Show(Launcher w, string before) {
        for (var until = DateTime.UtcNow.AddSeconds(60); (Field<bool>(w, ""busy"") || Field<Label>(w, ""status"").Text == before) && DateTime.UtcNow < until; Thread.Sleep(10)) Application.DoEvents();
        Console.WriteLine(w.InstallDirectory + ""|"" + Field<Button>(w, ""install"").Text + ""|"" + Field<Label>(w, ""status"").Text + ""|"" + Field<TextBox>(w, ""notes"").Text.Replace(""\r\n"", "" ""));
    }
    [STAThread] static void Main(string[] args) {
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        Config config; using (var reader = new StreamReader(typeof(Launcher).Assembly.GetManifestResourceStream(""installer-config.json""))) config = new JavaScriptSerializer().Deserialize<Config>(reader.ReadToEnd());
        var window = new Launcher(config, null, true); string status = Field<Label>(window, ""status"").Text; window.Show(); Show(window, status);
        config.feedBaseUrl = args[0];
        for (int i = 1; i < args.Length; i++)
            if (Path.IsPathRooted(args[i])) Field<TextBox>(window, ""folder"").Text = args[i];
            else { status = Field<Label>(window, ""status"").Text; Field<Button>(window, args[i]).PerformClick(); Show(window, status); }
    } }");
            update.Run("mcs", "-out:" + folder + "/ModMachine.Tests.exe -r:" + folder + "/ModMachine.exe -r:System.Windows.Forms -r:System.Web.Extensions -r:System.Drawing " + folder + "/window.cs");
            return update.Run("mono", folder + "/ModMachine.Tests.exe " + feedUrl + " " + string.Join(" ", steps)).Trim().Split('\n');
        }

        [Fact]
        public void TheDownloadsWindowChecksTheFeedAndPutsANewerUpdaterFirst()
        {
            string[] lines = DownloadsWindow(update.Url("feed"), "check");
            string folder = Path.Combine(root, "install");
            Assert.StartsWith(folder + "|Install|Ready to install brirorel-v447.|BRIROREL v447 (stand-in)", lines[0]);
            Assert.StartsWith(folder + "|Update updater|A newer updater is available. Update updater, then continue with game updates.|Updater " + LauncherUpdateFeed.Version, lines[1]);
        }

        /// <summary>
        /// Install / Repair, Previous and Play write through the Updater (MoveFileEx, hard links and file
        /// identities: the native stand-in under Mono): an older install is updated, goes back to its
        /// previous release and plays it, and an empty folder gets the game.
        /// </summary>
        [Fact]
        public void TheDownloadsWindowUpdatesGoesBackToThePreviousReleasePlaysAndInstallsIntoAnEmptyFolder()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(root, "data"));
            string older = Path.Combine(root, "older"), empty = Path.Combine(root, "empty");
            Directory.CreateDirectory(empty);
            using (var updater = new Updater(feed.Config(Path.Combine(root, "data", "ModMachine", "engines")), older, CancellationToken.None, null) { TargetRelease = "brirorel-v446" }) updater.Update();
            string[] lines = DownloadsWindow(feed.Config(null).feedBaseUrl, older, "install", "rollback", "play", empty, "install");
            Assert.StartsWith(older + "|Repair|Your game is up to date.|BRIROREL v447", lines[1]);
            Assert.StartsWith(older + "|Update to latest|Update directly to brirorel-v447. Unchanged content is reused.|", lines[2]);
            Assert.StartsWith(older + "|Update to latest|DC Aftermath is starting.|", lines[3]);
            Assert.StartsWith(empty + "|Repair|Your game is up to date.|BRIROREL v447", lines[4]);
            string log = Path.Combine(older, "releases", new JavaScriptSerializer().Deserialize<Installed>(File.ReadAllText(Path.Combine(older, "current.json"))).current, "BRIROREL.run.log");
            Ui.Pump(() => File.Exists(log) && File.ReadAllText(log).Contains("\nend"));
            Assert.Contains("module BrirorelGame.dll build 446", File.ReadAllText(log));
        }
    }

    static class ConfigVariant
    {
        /// <summary>The config with its release feed at feedBaseUrl.</summary>
        public static Config With(this Config config, string feedBaseUrl) { config.feedBaseUrl = feedBaseUrl; return config; }
    }
}
