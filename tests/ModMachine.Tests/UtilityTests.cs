/*
 * Drives the Utilities and Engine pages of a signed-in main window against a FeedService, calling
 * the window's private utility methods by reflection and reading each utility entry's private
 * fields. The constructor points engine installs under a per-test root, removes any server folder
 * left beside the executable, and signs in a new verified account under XDG_DATA_HOME. Window
 * shows the requested page, waits until no entry is busy with its first check, then passes the
 * body the "mme" and "brirorel-server" entries. Tests await the Tasks that StartUtilityAction or
 * UtilityAction return, or run messages until an entry's busy flag clears after a click.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using BRIROREL.Distribution;
using Xunit;

using static ModMachine.Tests.Ui;

namespace ModMachine.Tests
{
    /// <summary>
    /// The Utilities and Engine pages (MachineLibrary.Utilities.cs UtilitiesPage, .UtilityActions.cs StartUtilityAction,
    /// .BackgroundRefresh.cs UtilityAction) with the engine "mme" and the server utility, signed in, against the feed
    /// stand-in; engine-previous and server-previous are its utility feeds one release behind.
    /// </summary>
    [Collection("Account service")]
    public class UtilityTests : IDisposable
    {
        /// <summary>
        /// One feed serves every test of the class and is built on first use.
        /// </summary>
        static readonly Lazy<FeedService> Feed = new Lazy<FeedService>(() => new FeedService());
        const BindingFlags Flags = BindingFlags.NonPublic | BindingFlags.Instance;
        // Utilities other than the engine live beside the executable when there is no workspace.
        static readonly string ServerFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Utilities", "brirorel-server");
        /// <summary>
        /// Each test instance gets a fresh root from a new Guid, so installs never carry over
        /// between tests.
        /// </summary>
        readonly string root = Path.Combine(Path.GetTempPath(), "mm-utility-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        readonly Config config;

        public UtilityTests(AccountService service)
        {
            // Engines install under root/engines, so each test starts without an engine. The
            // server folder is shared by all tests, so it is deleted here so that the server also
            // starts uninstalled.
            config = Feed.Value.Config(Path.Combine(root, "engines"));
            if (Directory.Exists(ServerFolder)) Directory.Delete(ServerFolder, true);
            string data = Path.Combine(root, "data"), email = "utility-" + Guid.NewGuid().ToString("N").Substring(0, 10) + "@example.test";
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
            var account = new MachineAccount(Path.Combine(data, "ModMachine"));
            account.CreateAccount(email, "correct horse battery 1", "Utility", "Tester");
            account.VerifyCode(email, service.Code(email));
        }

        public void Dispose()
        {
            // Both deletion failures are swallowed, so a folder that cannot be removed never fails
            // a test during cleanup.
            foreach (string folder in new[] { root, ServerFolder }) try { Directory.Delete(folder, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }

        /// <summary>The signed-in main window on page, on its own thread; body gets it and its utility entries.</summary>
        void Window(string page, Action<MachineLibrary, object, object> body)
        {
            StartTests.OnWindowThread(delegate
            {
                using (var window = new MachineLibrary(config, null, "Library"))
                {
                    window.Show(); Application.DoEvents();
                    Show(window, page);
                    // The entries are read as plain objects, and their state is reached by field
                    // name.
                    var utilities = ((IEnumerable)Field(window, "utilities")).Cast<object>().ToArray();
                    // If the wait fails, the second lambda gives every entry's id and status as
                    // the message.
                    Pump(() => !utilities.Any(u => (bool)Field(u, "busy")), () => string.Join(" | ", utilities.Select(u => Field(u, "id") + ": " + Field(u, "status"))));   // the page's first check of its utility
                    // Single fails unless exactly one entry carries each id.
                    body(window, utilities.Single(u => (string)Field(u, "id") == "mme"), utilities.Single(u => (string)Field(u, "id") == "brirorel-server"));
                }
            });
        }

        static void Show(MachineLibrary window, string page) { typeof(MachineLibrary).GetMethod("ShowPage", Flags).Invoke(window, new object[] { page, true }); Application.DoEvents(); }
        /// <summary>
        /// UtilityAction takes an action name and a force flag, which defaults to false here. Both
        /// helpers return the window's Task for the tests to await.
        /// </summary>
        static Task Action(MachineLibrary window, object entry, string action, bool force = false) { return (Task)typeof(MachineLibrary).GetMethod("UtilityAction", Flags).Invoke(window, new object[] { entry, action, force }); }
        static Task Start(MachineLibrary window, object entry, string action) { return (Task)typeof(MachineLibrary).GetMethod("StartUtilityAction", Flags).Invoke(window, new object[] { entry, action }); }
        static string[] Texts(MachineLibrary window) { return All(window).Select(c => c.Text).ToArray(); }
        /// <summary>
        /// Only a visible button with exactly this text counts, and two matches make
        /// SingleOrDefault throw. When none match, the assertion lists every button, marking hidden
        /// ones.
        /// </summary>
        static void Click(MachineLibrary window, string text) { Control button = All(window).SingleOrDefault(c => c is Button && c.Text == text && c.Visible); Assert.True(button != null, text + " not in: " + string.Join(", ", All(window).OfType<Button>().Select(c => c.Text + (c.Visible ? "" : "(hidden)")))); ((Button)button).PerformClick(); Application.DoEvents(); }
        /// <summary>A utility card's click (SelectUtility; its page checks it once), then the hero's Manage button.</summary>
        static void Manage(MachineLibrary window, object entry) { typeof(MachineLibrary).GetMethod("SelectUtility", Flags).Invoke(window, new[] { entry, false }); Pump(() => !(bool)Field(entry, "busy")); Click(window, "Manage"); }
        /// <summary>
        /// An install leaves exactly one folder under releases, and Single fails otherwise.
        /// </summary>
        static string Release(string folder) { return Directory.GetDirectories(Path.Combine(folder, "releases")).Single(); }

        [Fact]
        public void TheEnginePageShowsTheEngineAloneTheUtilitiesPageTheServerAndTheFilterAndManageViewWork()
        {
            Window("Engine", delegate(MachineLibrary window, object engine, object server)
            {
                // On the Engine page only the engine shows: its header reads Not installed, the
                // server's name is absent and the card strip is hidden.
                Assert.Contains("UTILITY · ENGINE · Not installed", Texts(window));
                Assert.DoesNotContain("BRIROREL Server", Texts(window));
                Assert.False(All(window).Single(c => c.Name == "utility-cards").Visible);
                Click(window, "Manage");
                Assert.Contains("Manage Mod Machine Engine", Texts(window));
                Assert.Contains("Install utility", Texts(window));
                // Another page leaves the manage view: the Utilities page shows the server's hero and card.
                Show(window, "Utilities");
                Pump(() => !(bool)Field(server, "busy"));   // its first check
                Control cards = All(window).Single(c => c.Name == "utility-cards");
                Assert.True(cards.Visible);
                // Only the server has a card, because the engine does not appear on this page.
                Assert.Equal(new[] { "utility-card-brirorel-server" }, cards.Controls.Cast<Control>().Select(c => c.Name));
                // Nothing is installed yet, so the Installed filter leaves no cards and the page
                // shows its empty-filter text instead.
                Click(window, "Installed");
                Assert.Empty(All(window).Single(c => c.Name == "utility-cards").Controls);
                Assert.Contains("No utilities installed yet. Choose All to browse tools.", Texts(window));
                Click(window, "All");
                Click(window, "Manage");
                Assert.Contains("Manage BRIROREL Server", Texts(window));
            });
        }

        [Fact]
        public void CheckShowsTheInstalledAndTheAvailableVersionOfEachUtility()
        {
            Window("Utilities", delegate(MachineLibrary window, object engine, object server)
            {
                // Each entry is paired with the release its current feed offers.
                foreach (var pair in new[] { Tuple.Create(engine, "mme-v2"), Tuple.Create(server, "brirorel-server-v447") })
                {
                    Manage(window, pair.Item1);
                    Click(window, "Check updates");
                    Pump(() => !(bool)Field(pair.Item1, "busy"));
                    // Checking only reads the feed and installs nothing.
                    Assert.Equal("Not installed", Field(pair.Item1, "installed"));
                    Assert.Contains("Installed: Not installed · Available: " + pair.Item2, Texts(window));
                }
            });
        }

        [Fact]
        public void EachUtilityInstallsWithProgressAndLanesThenUpdates()
        {
            // The previous feeds are installed first so that an update is available afterwards.
            // The edits to config at the start of the body show that the window reads its fields
            // after it is built.
            config.engineFeedBaseUrl = "https://localhost:8443/engine-previous";
            config.serverFeedBaseUrl = "https://localhost:8443/server-previous";
            Window("Engine", delegate(MachineLibrary window, object engine, object server)
            {
                Await(Start(window, engine, "install"));
                Await(Start(window, server, "install"));
                Assert.Equal("mme-v1", Field(engine, "installed"));
                Assert.Equal("brirorel-server-v446", Field(server, "installed"));
                foreach (object entry in new[] { engine, server })
                {
                    // After a complete install both progress values read 100, and at least one
                    // lane reports Complete.
                    Assert.Equal(100, Field(entry, "download"));
                    Assert.Equal(100, Field(entry, "unpack"));
                    Assert.Contains("Complete", (string[])Field(Field(entry, "lanes"), "status"));
                }
                // On the current feeds, v2 and v447 become the available releases.
                config.engineFeedBaseUrl = "https://localhost:8443/engine";
                config.serverFeedBaseUrl = "https://localhost:8443/server";
                Manage(window, engine);
                Click(window, "Check updates");
                Pump(() => !(bool)Field(engine, "busy"));
                Assert.Contains("Installed: mme-v1 · Available: mme-v2", Texts(window));
                Click(window, "Update utility");
                Pump(() => !(bool)Field(engine, "busy"));
                // The server is checked directly, without opening its manage view, and must report
                // an update.
                Await(Action(window, server, "check"));
                Assert.True((bool)Field(server, "HasUpdate"));
                // The card's New Update opens the server's manage view.
                Show(window, "Utilities");
                ((Button)All(All(window).Single(c => c.Name == "utility-card-brirorel-server")).Single(c => c.Text == "New Update")).PerformClick();
                Application.DoEvents();
                Assert.Contains("Manage BRIROREL Server", Texts(window));
                Await(Start(window, server, "install"));
                Assert.Equal("mme-v2", Field(engine, "installed"));
                Assert.Equal("brirorel-server-v447", Field(server, "installed"));
                Assert.Equal("Utility is up to date.", Field(server, "status"));
            });
        }

        [Fact]
        public void CancelStopsARunningInstallAndALaterInstallStillWorks()
        {
            Window("Engine", delegate(MachineLibrary window, object engine, object server)
            {
                Task install = Start(window, engine, "install");
                Click(window, "Cancel");
                Await(install);
                // Cancel right after starting leaves the outcome "paused", and the entry's status
                // serves as the failure message.
                Assert.True("paused" == (string)Field(engine, "outcome"), (string)Field(engine, "status"));
                Assert.Equal("Not installed", Field(engine, "installed"));
                Assert.Contains("Paused. Downloaded data is kept for retry.", Texts(window));

                // A later install clears the outcome to empty and completes at the current
                // release.
                Await(Start(window, engine, "install"));
                Assert.Equal("", Field(engine, "outcome"));
                Assert.Equal("mme-v2", Field(engine, "installed"));
            });
        }

        [Fact]
        public void VerifyFindsADamagedFileOfEachUtilityAndRestoresIt()
        {
            Window("Engine", delegate(MachineLibrary window, object engine, object server)
            {
                Await(Start(window, engine, "install"));
                Await(Start(window, server, "install"));
                string mme = Path.Combine(Release(Path.Combine(root, "engines", "v2")), "MME.exe"), host = Path.Combine(Release(ServerFolder), "ModMachineServer.exe");
                foreach (var pair in new[] { Tuple.Create(engine, mme), Tuple.Create(server, host) })
                {
                    byte[] original = File.ReadAllBytes(pair.Item2), damaged = (byte[])original.Clone();
                    // XOR with 0xFF inverts every bit of the middle byte. In a 1000-byte file,
                    // byte 500 changes, so the size stays the same while the content differs.
                    damaged[damaged.Length / 2] ^= 0xFF;
                    File.WriteAllBytes(pair.Item2, damaged);
                    Manage(window, pair.Item1);
                    Click(window, "Verify / repair");
                    Pump(() => !(bool)Field(pair.Item1, "busy"));
                    // Repair ends with an empty outcome and the file restored byte for byte.
                    Assert.Equal("", Field(pair.Item1, "outcome"));
                    Assert.Equal(original, File.ReadAllBytes(pair.Item2));
                }
            });
        }

        [Fact]
        public void OpenStartsTheEngineAndTheServerWithTheirArgumentsAndSeedsTheServerConfigOnce()
        {
            Window("Engine", delegate(MachineLibrary window, object engine, object server)
            {
                Await(Action(window, engine, "open"));
                // Opening before any install ends with this status rather than an exception.
                Assert.Equal("Utility: Install Mod Machine Engine first.", Field(engine, "status"));

                Await(Start(window, engine, "install"));
                Await(Start(window, engine, "open"));
                string runtime = Release(Path.Combine(root, "engines", "v2"));
                // Polls until the run log exists and contains a line starting with "end" before
                // the log is read.
                Pump(() => File.Exists(Path.Combine(runtime, "MME.run.log")) && File.ReadAllText(Path.Combine(runtime, "MME.run.log")).Contains("\nend"));
                // The engine is started with --game-directory pointing at mods/showcase inside its
                // release folder.
                Assert.Contains("arg --game-directory=" + Path.Combine(runtime, "mods", "showcase"), File.ReadAllText(Path.Combine(runtime, "MME.run.log")));

                Await(Start(window, server, "install"));
                string settings = Path.Combine(ServerFolder, "userdata", "server.json"), release = Release(ServerFolder), log = Path.Combine(release, "ModMachineServer.run.log");
                for (int run = 0; run < 2; run++)
                {
                    // Deleting the previous log makes the wait below see only this run's log.
                    if (File.Exists(log)) File.Delete(log);
                    Await(Start(window, server, "open"));
                    Assert.Equal("Utility opened.", Field(server, "status"));
                    Pump(() => File.Exists(log) && File.ReadAllText(log).Contains("\nend"));
                    // The server receives its release folder after --root and the settings file
                    // under userdata after --config.
                    Assert.Contains("arg --root\narg " + release + "\narg --config\narg " + settings + "\n", File.ReadAllText(log));
                    // The engine's release folder reaches the server through
                    // MOD_MACHINE_ENGINE_RUNTIME.
                    Assert.Contains("env MOD_MACHINE_ENGINE_RUNTIME=" + runtime, File.ReadAllText(log));
                    // The first open seeds the server's settings from its release; later opens keep the owner's edits.
                    if (run == 0) { Assert.Equal(File.ReadAllText(Path.Combine(release, "server.json")), File.ReadAllText(settings)); File.WriteAllText(settings, "{\"name\":\"Edited\"}"); }
                    else Assert.Equal("{\"name\":\"Edited\"}", File.ReadAllText(settings));
                }
            });
        }
    }
}
