/*
 * Drives the main MachineLibrary window's game jobs through its private methods and fields by
 * reflection. The account comes from the AccountService fixture, and the release feed from one
 * FeedService shared by the class. The constructor points XDG_DATA_HOME at a per-test data folder
 * and writes a settings file naming root/game as the install folder. Window opens the window on
 * its own thread, waits for the start-up ownership and update checks to finish, then runs the test
 * body. The helpers install, do the Activated work and answer the next Yes prompt; State and
 * Release read current.json.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using BRIROREL.Distribution;
using Xunit;

using static ModMachine.Tests.Ui;

namespace ModMachine.Tests
{
    /// <summary>
    /// The game's jobs as the main window runs them (CheckGameUpdates in MachineLibrary.GameUpdates.cs,
    /// InstallGame and Repair in .GameInstall.cs, UninstallGame in .GameUpdates.cs, Play in .Play.cs, the Downloads
    /// page's release picker in .DownloadsPage.cs), signed in at the account stand-in, against the feed stand-in.
    /// </summary>
    [Collection("Account service")]
    public class GameTests : IDisposable
    {
        /// <summary>
        /// Lazy builds one FeedService on first use and shares it across all tests in the class.
        /// </summary>
        static readonly Lazy<FeedService> Feed = new Lazy<FeedService>(() => new FeedService());
        /// <summary>
        /// Private instance members, for reaching the window's internals.
        /// </summary>
        const BindingFlags Flags = BindingFlags.NonPublic | BindingFlags.Instance;
        readonly string root = Path.Combine(Path.GetTempPath(), "mm-game-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        /// <summary>
        /// xUnit builds a new instance for each test, so each test signs in a new email.
        /// </summary>
        readonly string game, email = "game-" + Guid.NewGuid().ToString("N").Substring(0, 10) + "@example.test";
        readonly AccountService service;
        readonly Config config;

        public GameTests(AccountService service)
        {
            this.service = service;
            config = Feed.Value.Config(Path.Combine(root, "engines"));
            game = Path.Combine(root, "game");
            string data = Path.Combine(root, "data");
            // Set before any window is built, so the window's data folder is data.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
            // The install folder the window uses, as "Change install folder" records it.
            Directory.CreateDirectory(Path.Combine(data, "ModMachine"));
            File.WriteAllText(Path.Combine(data, "ModMachine", "library-settings.json"), new JavaScriptSerializer().Serialize(new { gameFolderOverride = game }));
        }

        /// <summary>
        /// Either error is swallowed so clean-up never fails a test.
        /// </summary>
        public void Dispose() { try { Directory.Delete(root, true); } catch (IOException) { } catch (UnauthorizedAccessException) { } }

        void SignIn(bool owner)
        {
            // The same folder the window uses as its data folder, so the session saved here is the
            // window's sign-in.
            var account = new MachineAccount(Path.Combine(root, "data", "ModMachine"));
            account.CreateAccount(email, "correct horse battery 1", "Game", "Tester");
            account.VerifyCode(email, service.Code(email));
            // Owner accounts are granted the brirorel product; the others own nothing.
            if (owner) service.Grant(email, "brirorel");
        }

        /// <summary>The main window on the Library, on its own thread, once its start-up checks are done.</summary>
        void Window(Action<MachineLibrary> body)
        {
            StartTests.OnWindowThread(delegate
            {
                using (var window = new MachineLibrary(config, null, "Library"))
                {
                    window.Show(); Application.DoEvents();
                    // RefreshOwnership(true) is awaited, then the test waits for both flags to
                    // clear so it starts from a settled window.
                    Await(Call(window, "RefreshOwnership", true));
                    Pump(() => !(bool)Field(window, "checkingUpdates") && !(bool)Field(window, "refreshingAccess"));
                    body(window);
                }
            });
        }

        /// <summary>
        /// Picks the private method by name and argument count; Single throws if none matches or
        /// more than one does.
        /// </summary>
        static object Call(MachineLibrary window, string name, params object[] args) { return typeof(MachineLibrary).GetMethods(Flags).Single(m => m.Name == name && m.GetParameters().Length == args.Length).Invoke(window, args); }
        /// <summary>Installs the game, then lets the update check that the redrawn page starts end (it holds the game folder).</summary>
        static void Install(MachineLibrary window) { Await(Call(window, "InstallGame", false, false)); Pump(() => !(bool)Field(window, "checkingUpdates")); }
        /// <summary>
        /// The window's Activated handler: the game folder gets its launcher copy (its desktop
        /// shortcuts need COM, which Mono lacks; the handler ignores that), so it is not written
        /// while the next job holds the install folder.
        /// </summary>
        static void Activated(MachineLibrary window) { try { Await(Call(window, "EnsureGameUpdater")); } catch (NotImplementedException) { } }
        /// <summary>Answers Yes to the confirmation the next action asks for.</summary>
        static void AnswerYes()
        {
            // A WinForms timer ticks on the thread that created it, so it can click while the
            // prompt's modal loop runs.
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += delegate
            {
                // Every open form except the main window, copied with ToArray before any button is
                // clicked.
                foreach (Form form in Application.OpenForms.Cast<Form>().Where(f => !(f is MachineLibrary)).ToArray())
                    foreach (Button button in form.Controls.OfType<Button>().Where(b => b.Text.Replace("&", "") == "Yes")) { timer.Dispose(); button.PerformClick(); return; }
            };
            timer.Start();
        }
        string Release() { return Path.Combine(game, "releases", State().current); }
        Installed State() { return new JavaScriptSerializer().Deserialize<Installed>(File.ReadAllText(Path.Combine(game, "current.json"))); }

        [Fact]
        public void CheckingUpdatesShowsTheAvailableReleaseItsNotesAndTheVersions()
        {
            SignIn(true);
            Window(window =>
            {
                // Arguments false and true; the results are then read from gameUpdate and
                // updateStatus.
                Await(Call(window, "CheckGameUpdates", false, true));
                var info = (UpdateInfo)Field(window, "gameUpdate");
                Assert.Null(info.installed);
                Assert.Equal("brirorel-v447", info.available);
                Assert.Contains("v447", info.notes);
                Assert.Equal("Available: brirorel-v447", Field(window, "updateStatus"));
                Assert.Equal(new[] { "brirorel-v446", "brirorel-v447" }, info.versions.Select(v => v.release));
            });
        }

        [Fact]
        public void InstallingBringsTheEngineFirstMovesTheLanesAndRecordsTheUpdate()
        {
            SignIn(true);
            Window(window =>
            {
                Install(window);
                Assert.Equal("Installation complete · ready to play", Field(window, "transferStatus"));
                Assert.Equal(100, Field(window, "transferPercent"));
                // downloadLanes is itself read by reflection for its status array.
                Assert.Contains("Complete", (string[])Field(Field(window, "downloadLanes"), "status"));
                // The engine's marker file is present in engines/v2 after the install.
                Assert.True(File.Exists(Path.Combine(root, "engines", "v2", ".brirorel-install")));
                Assert.True(File.Exists(Path.Combine(Release(), "BRIROREL.exe")));
                // recentUpdates is a list whose first entry records this release.
                Assert.Equal("brirorel-v447", Field(((IList)Field(window, "recentUpdates"))[0], "version"));
            });
        }

        [Fact]
        public void TheOlderReleasePickedUnderVersionsInstallsThenUpdatesToTheNewer()
        {
            SignIn(true);
            string older = null;
            Window(window =>
            {
                // Setting showDownloadManagement makes ReviewTitleUpdate draw the release picker.
                typeof(MachineLibrary).GetField("showDownloadManagement", Flags).SetValue(window, true);
                // The null is wrapped in an array so Invoke receives one null argument, not a null
                // args array.
                Call(window, "ReviewTitleUpdate", new object[] { null });
                var picker = ((Control)Field(window, "body")).Controls.Cast<Control>().SelectMany(c => c.Controls.OfType<ComboBox>()).Single();
                // The picker lists the recommended option first, then releases newest first.
                Assert.Equal(new object[] { "Latest version (recommended)", "brirorel-v447", "brirorel-v446" }, picker.Items.Cast<object>());
                picker.SelectedItem = "brirorel-v446";
                Install(window);
                older = State().current;
                Assert.Equal("brirorel-v446", ((UpdateInfo)Field(window, "gameUpdate")).installed);
                // The older release brings engine v1, not v2.
                Assert.True(File.Exists(Path.Combine(root, "engines", "v1", ".brirorel-install")));
            });
            // The next session offers the newer release: the card's New Update, then Update DC Aftermath.
            Window(window =>
            {
                // In a new window, the start-up check has found the newer release.
                Assert.True((bool)Field(window, "HasGameUpdate"));
                Call(window, "ReviewTitleUpdate", new object[] { null });
                All(window).OfType<Button>().Single(b => b.Text == "Update DC Aftermath").PerformClick();
                // The click is not awaited, so the test waits until current changes and the
                // transfer and the check have both ended.
                Pump(() => State().current != older && !(bool)Field(window, "transferring") && !(bool)Field(window, "checkingUpdates"));
                Assert.Equal(older, State().previous);
                Assert.Equal("brirorel-v447", ((UpdateInfo)Field(window, "gameUpdate")).installed);
            });
        }

        [Fact]
        public void ChangeInstallFolderOffersADefaultRefusesAFileAndInstallsInTheTypedFolder()
        {
            SignIn(true);
            string moved = Path.Combine(root, "moved"), file = Path.Combine(root, "file.txt");
            File.WriteAllText(file, "");
            Window(window =>
            {
                typeof(MachineLibrary).GetField("showDownloadManagement", Flags).SetValue(window, true);
                // Answers the dialog with folder; returns the path it suggested.
                Func<string, string> change = folder =>
                {
                    Call(window, "ReviewTitleUpdate", new object[] { null });
                    Pump(() => !(bool)Field(window, "checkingUpdates"));
                    var shown = AnswerNextDialog("Use folder & retry", folder);
                    All(window).OfType<Button>().Single(b => b.Text == "Change install folder").PerformClick();
                    Pump(() => shown.Count > 0 && !(bool)Field(window, "checkingUpdates"));
                    return shown[0];
                };
                // The dialog suggested this default. The file is refused, and installFolder stays
                // game.
                Assert.Equal("/Games/ModMachine/Games/DC Aftermath", change(file));
                Assert.Contains(All(window), c => c.Text == "Choose a folder, not a file.");
                Assert.Equal(game, Field(window, "installFolder"));
                change(moved);
                // The typed folder is accepted, and the update check runs again for it.
                Assert.Equal(moved, Field(window, "installFolder"));
                Assert.Equal("Available: brirorel-v447", Field(window, "updateStatus"));
                Install(window);
                Assert.True(File.Exists(Path.Combine(moved, "current.json")));
            });
        }

        [Fact]
        public void RepairRestoresADamagedFile()
        {
            SignIn(true);
            Window(window =>
            {
                Install(window);
                Activated(window);
                string module = Path.Combine(Release(), "BrirorelGame.dll");
                byte[] original = File.ReadAllBytes(module);
                // Every byte is inverted, so the length stays the same.
                File.WriteAllBytes(module, original.Select(b => (byte)~b).ToArray());
                // The Yes answer is armed before Repair, because Repair asks for a confirmation.
                AnswerYes();
                Await(Call(window, "Repair", new object[] { null }));
                Assert.Equal("Installation complete · ready to play", Field(window, "transferStatus"));
                Assert.Equal(original, File.ReadAllBytes(Path.Combine(Release(), "BrirorelGame.dll")));
            });
        }

        [Fact]
        public void UninstallingInALaterSessionRemovesTheReleasesAndKeepsTheUserdata()
        {
            SignIn(true);
            // The first session installs; a save file is written in userdata between the two
            // sessions.
            Window(window => { Install(window); Activated(window); });
            File.WriteAllText(Path.Combine(game, "userdata", "save.txt"), "kept");
            Window(window =>
            {
                AnswerYes();
                Await(Call(window, "UninstallGame"));
                Assert.Equal("DC Aftermath uninstalled · saves and settings kept", Field(window, "transferStatus"));
                Assert.Equal("DC Aftermath", Field(window, "downloadItemTitle"));
                Assert.False((bool)Field(window, "transferring"));
                Assert.False(File.Exists(Path.Combine(game, "current.json")));
                Assert.False(Directory.Exists(Path.Combine(game, "releases")));
                Assert.Equal("kept", File.ReadAllText(Path.Combine(game, "userdata", "save.txt")));
                // Runtime returns null once nothing is installed.
                Assert.Null(Call(window, "Runtime"));
            });
        }

        [Fact]
        public void PlayStartsTheInstalledGameWithTheArgumentsAndEnvironmentTheCodeSets()
        {
            SignIn(true);
            Window(window =>
            {
                Install(window);
                Call(window, "Play");
                Pump(() => !(bool)Field(window, "launching"));
                Assert.Equal("Starting game…", ((Control)Field(window, "notice")).Text);
                string log = Path.Combine(Release(), "BRIROREL.run.log");
                // Waits for the end line so the whole log has been written.
                Pump(() => File.Exists(log) && File.ReadAllText(log).Contains("\nend"));
                string text = File.ReadAllText(log);
                Assert.Contains("arg --mod=brirorel", text);
                // Play passes the signed-in email in the environment.
                Assert.Contains("env MOD_MACHINE_REPORT_OWNER=" + email, text);
                Assert.Contains("env MOD_MACHINE_ENGINE_RUNTIME=" + Path.Combine(root, "engines", "v2"), text);
            });
        }

        [Fact]
        public void SignedOutInstallAndPlayAskForTheAccount()
        {
            Window(window =>
            {
                Install(window);
                // Installing while signed out moves the window to the Account page.
                Assert.Equal("Account", Field(window, "page"));
                Call(window, "Play");
                Pump(() => !(bool)Field(window, "launching"));
                Assert.Equal("Account", Field(window, "page"));
                // Neither install nor play downloaded any release.
                Assert.False(Directory.Exists(Path.Combine(game, "releases")));
            });
        }

        [Fact]
        public void WithoutTheGameInstallAndPlaySendToRedeemCode()
        {
            SignIn(false);
            Window(window =>
            {
                Install(window);
                // Without the game, installing leads to the Redeem code page with its message.
                Assert.Equal("Redeem code", Field(window, "page"));
                Assert.Equal("Redeem a DC Aftermath code to install this game.", Field(window, "redeemMessage"));
                Call(window, "Play");
                Pump(() => !(bool)Field(window, "launching"));
                Assert.Equal("Redeem code", Field(window, "page"));
                // Play leaves a different message from install.
                Assert.Equal("This account does not own DC Aftermath. Redeem a code or contact the administrator.", Field(window, "redeemMessage"));
                Assert.False(Directory.Exists(Path.Combine(game, "releases")));
            });
        }
    }
}
