/*
 * Drives the main library window through reflection to check catalogue mods from end to end. It
 * covers listing mods on Discover, installing them with parent checks, updating, uninstalling,
 * repairing and launching, plus the Library filters, importing local projects, and creating,
 * renaming or deleting user mods. Each test gets its own data root through XDG_DATA_HOME, a newly
 * created and verified account that owns the game, and a game the constructor installs with
 * Updater. OnWindow opens the window on the UI thread, starts the catalogue load and waits for the
 * update and access checks to settle. Run, Until, Cards, Page and Find then call private members
 * and read controls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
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
    /// Discover, installing, updating, removing and playing catalogue mods through the main window, signed
    /// in with the game owned (account stand-in) and installed from the release feed stand-in, whose mod
    /// catalogue lists Planes and its child Planes: Aces (stubs/content/mods; feed variants mods-update,
    /// mods-bad).
    /// </summary>
    [Collection("Account service")]
    public class ModTests : IDisposable
    {
        /// <summary>
        /// Private instance members of MachineLibrary, which Run looks up by reflection.
        /// </summary>
        const BindingFlags Flags = BindingFlags.NonPublic | BindingFlags.Instance;
        /// <summary>
        /// One FeedService is shared by all tests and created on first use; its repository also
        /// supplies package files.
        /// </summary>
        static readonly Lazy<FeedService> feed = new Lazy<FeedService>(() => new FeedService());
        /// <summary>
        /// Eight hex characters of a GUID keep each test's data root apart.
        /// </summary>
        readonly string data = Path.Combine(Path.GetTempPath(), "mm-mods-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        readonly string library, game;
        readonly MachineAccount account;
        readonly AccountService service;
        readonly string email;

        public ModTests(AccountService service)
        {
            this.service = service;
            // The program's data goes under data, so library and the account folder below are
            // built on it; OnWindow sets the variable again on entry.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
            library = Path.Combine(data, "ModMachine", "projects");
            game = Path.Combine(data, "game");
            // A unique address per test, so the shared account service never sees the same sign-up
            // twice.
            email = "mods-" + Guid.NewGuid().ToString("N").Substring(0, 10) + "@example.test";
            account = new MachineAccount(Path.Combine(data, "ModMachine"));
            account.CreateAccount(email, "correct horse battery 1", "Mod", "Player");
            // Verification uses the code the account service issued for this address, and Grant
            // then gives the account the game before anything is installed.
            account.VerifyCode(email, service.Code(email));
            service.Grant(email, "brirorel");
            Directory.CreateDirectory(library);
            // The settings file points the game folder at game, so the window finds the install
            // made on the next line.
            File.WriteAllText(Path.Combine(data, "ModMachine", "library-settings.json"), new JavaScriptSerializer().Serialize(new { gameFolderOverride = game }));
            // Installs the game from the unaltered feed with the new account's token, so every
            // test starts with a runtime recorded in current.json.
            using (var updater = new Updater(Config(null), game, CancellationToken.None, null) { GameAccessToken = account.Token }) updater.Update();
        }

        public void Dispose() { try { Directory.Delete(data, true); } catch (IOException) { } }

        /// <summary>
        /// A null variant keeps the feed's base URL; otherwise the variant becomes a path, e.g.
        /// mods-update serves the newer catalogue and mods-bad the unreadable one.
        /// </summary>
        static Config Config(string feedVariant) { var config = feed.Value.Config(""); if (feedVariant != null) config.feedBaseUrl = "https://localhost:8443/" + feedVariant; return config; }
        /// <summary>
        /// Reads the current release name from current.json and returns its folder under releases,
        /// which is the runtime InstallCloudMod installs against.
        /// </summary>
        string Runtime() { return Path.Combine(game, "releases", new JavaScriptSerializer().Deserialize<Installed>(File.ReadAllText(Path.Combine(game, "current.json"))).current); }
        string Project(string id) { return Path.Combine(library, id, "project.json"); }

        /// <summary>Installs catalogue mods with the Updater call InstallCloudMod makes.</summary>
        void Install(params string[] ids)
        {
            // Each id gets a new Updater, and the installed folders are listed again for each id,
            // so a child sees the parent installed just before it; ownership is checked against
            // the account.
            foreach (string id in ids)
                using (var updater = new Updater(Config(null), game, CancellationToken.None, null) { GameAccessToken = account.Token })
                    updater.InstallCloudMod(id, library, Runtime(), Directory.GetDirectories(library).ToArray(), key => account.HasGame(key));
        }

        void OnWindow(string feedVariant, Action<MachineLibrary> body)
        {
            // Set again because other tests in the collection may have changed this process-wide
            // variable since the constructor ran.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
            StartTests.OnWindowThread(delegate
            {
                // BrowseCloudMods starts the catalogue load. The wait needs the update check done,
                // ownership confirmed, and an access refresh that has run at least once and is no
                // longer running.
                using (var window = new MachineLibrary(Config(feedVariant), null, "Library")) { window.Show(); Application.DoEvents(); Run(window, "BrowseCloudMods");
                    Until(window, () => !Field<bool>(window, "checkingUpdates") && Field<bool?>(window, "accountOwnsGame") == true
                        && Field<DateTime>(window, "accessRefreshedAt") != DateTime.MinValue && !Field<bool>(window, "refreshingAccess"), "the update and access checks and their redraw"); body(window); }
            });
        }

        /// <summary>Calls a window method; a Task it returns is run to its end on the window thread.</summary>
        static void Run(MachineLibrary window, string method, params object[] arguments)
        {
            // Takes the first method of this name whose parameters past the given arguments are
            // all optional, so callers may leave out trailing defaults.
            MethodInfo info = typeof(MachineLibrary).GetMethods(Flags).First(m => m.Name == method && m.GetParameters().Length >= arguments.Length && m.GetParameters().Skip(arguments.Length).All(p => p.IsOptional));
            // Missing trailing arguments are filled with their declared defaults; a result that
            // isn't a Task counts as finished at once.
            var task = info.Invoke(window, arguments.Concat(info.GetParameters().Skip(arguments.Length).Select(p => p.DefaultValue)).ToArray()) as Task;
            if (task != null) Until(window, () => task.IsCompleted, method);
        }
        static void Until(MachineLibrary window, Func<bool> done, string what)
        {
            // The timeout text carries the notice label and the transfer status, which show where
            // the window stopped.
            Pump(done, () => what + "; notice: " + Field<Label>(window, "notice").Text + "; status: " + Field<string>(window, "transferStatus"));
        }
        static IEnumerable<Control> Page(MachineLibrary window) { return All(Field<Control>(window, "body")); }
        static Button Find(IEnumerable<Control> controls, string text) { return controls.OfType<Button>().FirstOrDefault(b => b.Text == text); }
        /// <summary>The titles of the cards in the body row with this name or tag.</summary>
        static string[] Cards(MachineLibrary window, string row)
        {
            // A row may be matched by its Name or its Tag. A missing or hidden row counts as
            // having no cards, and each card's title is its first Label.
            Control found = Field<Control>(window, "body").Controls.Cast<Control>().FirstOrDefault(c => c.Name == row || (string)c.Tag == row);
            return found == null || !found.Visible ? new string[0] : found.Controls.Cast<Control>().Select(card => card.Controls.OfType<Label>().Select(l => l.Text).FirstOrDefault()).ToArray();
        }

        [Fact]
        public void DiscoverListsTheCatalogueModsAndAProductPageOpensAndGoesBack()
        {
            OnWindow(null, window =>
            {
                Run(window, "ShowPage", "Discover", true);
                Assert.Equal(new[] { "Planes", "Planes: Aces" }, Cards(window, "discover-community-mods"));
                Assert.Contains(Page(window).OfType<Label>(), l => l.Text == "Community mod · 1.0.0");
                // The window's own catalogue supplies the mod object the product page is opened
                // with.
                CloudMod aces = Field<CloudMods>(window, "discoverCatalog").mods.Single(m => m.id == "planes-aces");
                Run(window, "OpenDiscoverProduct", aces);
                Assert.Contains(Page(window).OfType<Label>(), l => l.Text == aces.description);
                Assert.Contains(Page(window), c => (string)c.Tag == "store-main-artwork");
                Find(Page(window), "Back to Discover").PerformClick(); Application.DoEvents();
                // Going back clears the product id and draws both catalogue cards again.
                Assert.Null(Field<string>(window, "discoverProductId"));
                Assert.Equal(2, Cards(window, "discover-community-mods").Length);
            });
        }

        [Fact]
        public void AnUnreadableCatalogueShowsTheCodesMessage()
        {
            OnWindow("mods-bad", window =>
            {
                Run(window, "ShowPage", "Discover", true);
                // The mods-bad catalogue fails its signature check, so the page shows this message
                // with the retry hint and no cards.
                Assert.Contains(Page(window).OfType<Label>(), l => l.Text == "Could not load mods: The release signature is invalid. No update was installed. · Select Refresh to retry.");
                Assert.Empty(Cards(window, "discover-community-mods"));
            });
        }

        [Fact]
        public void AModWhoseParentIsMissingIsRefusedAndTheParentInstallsFromAvailableToInstall()
        {
            OnWindow(null, window =>
            {
                // Planes: Aces requires brirorel-planes, so installing it first fails and leaves
                // no folder behind.
                Run(window, "InstallCloudMod", "planes-aces");
                Assert.Equal("Mod installation failed: Install required parent mod: brirorel-planes", Field<string>(window, "transferStatus"));
                Assert.False(Directory.Exists(Path.Combine(library, "planes-aces")));

                Run(window, "ShowPage", "Library", true);
                // With the parent not installed, the Library lists it in the discover-cards row,
                // and its first card is the one the wait below expects to install brirorel-planes.
                Control card = Field<Control>(window, "body").Controls.Cast<Control>().Single(c => (string)c.Tag == "discover-cards").Controls[0];
                Assert.Null(Find(All(card), "Play") ?? Find(All(card), "Install game"));   // only the mod's own action
                Find(All(card), "Install").PerformClick();
                // The click starts an asynchronous install, so the wait needs both the project
                // file and the end of the transfer.
                Until(window, () => File.Exists(Project("brirorel-planes")) && !Field<bool>(window, "transferring"), "Planes installed");
                Run(window, "InstallCloudMod", "planes-aces");
                Assert.Equal("1.0.0", MachineMods.Read(Path.Combine(library, "planes-aces")).version);
                Assert.Equal("brirorel-planes", MachineMods.Read(Path.Combine(library, "planes-aces")).requires.id);
            });
        }

        [Fact]
        public void ANewerCatalogueVersionShowsNewUpdateAndUpdatingKeepsTheUserdata()
        {
            // Installed from the base catalogue at 1.0.0 before the window opens on the
            // mods-update catalogue.
            Install("brirorel-planes", "planes-aces");
            string save = Path.Combine(library, "planes-aces", "userdata", "career.json");
            // A save under userdata, which the update must carry over.
            Directory.CreateDirectory(Path.GetDirectoryName(save)); File.WriteAllText(save, "{\"kills\":7}");
            OnWindow("mods-update", window =>
            {
                Run(window, "ShowPage", "Library", true);
                Control card = Field<Control>(window, "body").Controls.Cast<Control>().Single(c => c.Name == "community-cards").Controls[0];
                // New Update opens the mod's page, whose Update button starts the download; the
                // wait ends when downloadOutcome reads complete.
                Find(All(card), "New Update").PerformClick(); Application.DoEvents();
                Find(Page(window), "Update Planes: Aces").PerformClick();
                Until(window, () => Field<string>(window, "downloadOutcome") == "complete", "the update");
            });
            // 1.1.0 is the version in the mods-update catalogue.
            Assert.Equal("1.1.0", MachineMods.Read(Path.Combine(library, "planes-aces")).version);
            Assert.Equal("{\"kills\":7}", File.ReadAllText(save));
        }

        [Fact]
        public void UninstallKeepsTheUserdataForReinstallAndRepairRestoresTheMod()
        {
            Install("brirorel-planes", "planes-aces");
            // Modes.json comes from the mod's package and is overwritten later to check that
            // Repair restores it.
            string save = Path.Combine(library, "planes-aces", "userdata", "career.json"), modes = Path.Combine(library, "planes-aces", "overrides", "definitions", "Gameplay", "Modes.json");
            Directory.CreateDirectory(Path.GetDirectoryName(save)); File.WriteAllText(save, "{\"kills\":7}");
            OnWindow(null, window =>
            {
                // Each Yes answers a confirmation dialog; removing the parent is refused while
                // Planes: Aces depends on it.
                AnswerNextDialog("Yes"); Run(window, "Uninstall", Project("brirorel-planes"));
                Assert.Equal("Could not uninstall mod: Uninstall dependent mod first: Planes: Aces", Field<Label>(window, "notice").Text);
                AnswerNextDialog("Yes"); Run(window, "Uninstall", Project("planes-aces"));
                Assert.False(Directory.Exists(Path.Combine(library, "planes-aces")));
                // Uninstalling moves userdata into mod-saves under the mod id, and reinstalling
                // brings it back.
                Assert.True(File.Exists(Path.Combine(data, "ModMachine", "mod-saves", "planes-aces", "userdata", "career.json")));

                Run(window, "InstallCloudMod", "planes-aces");
                Assert.Equal("{\"kills\":7}", File.ReadAllText(save));
                string original = File.ReadAllText(modes); File.WriteAllText(modes, "{}");
                // Repair restores the package content, undoing the edited Modes.json while the
                // save is kept.
                AnswerNextDialog("Yes"); Run(window, "Repair", Project("planes-aces"));
                Assert.Equal(original, File.ReadAllText(modes));
            });
            Assert.Equal("{\"kills\":7}", File.ReadAllText(save));
        }

        [Fact]
        public void PlayingAModStartsTheGameWithTheModIdAndThePreparedMount()
        {
            Install("brirorel-planes", "planes-aces");
            string text = null;
            // The launch details come back from PlayRun as text, which the assertions search for
            // the argument, environment and mount lines.
            OnWindow(null, window => text = PlayRun(window, Project("planes-aces")));
            Assert.Contains("arg --mod=planes-aces", text);
            Assert.Contains("env MOD_MACHINE_RUNTIME_ROOT=" + Path.Combine(library, "planes-aces"), text);
            // The mount layers the parent's folder and then the child's, in that order, on the
            // desert-shield map.
            Assert.Contains("mount planes-aces 1.0.0 map desert-shield layers " + Path.Combine(library, "brirorel-planes") + " | " + Path.Combine(library, "planes-aces"), text);
        }

        [Fact]
        public void LibraryFilterChipsCardsAndTitleDetails()
        {
            Install("brirorel-planes", "planes-aces");
            OnWindow(null, window =>
            {
                Run(window, "ShowPage", "Library", true);
                // For each filter chip, the expected titles of the main cards row and of the
                // community-cards row. The game appears only under All, Installed and Games, and
                // the catalogue child only in the community row.
                var expected = new Dictionary<string, string[][]> {
                    { "All", new[] { new[] { "DC Aftermath", "Planes" }, new[] { "Planes: Aces" } } },
                    { "Installed", new[] { new[] { "DC Aftermath", "Planes" }, new[] { "Planes: Aces" } } },
                    { "Games", new[] { new[] { "DC Aftermath" }, new string[0] } },
                    { "Mods & modes", new[] { new[] { "Planes" }, new[] { "Planes: Aces" } } },
                    { "Community", new[] { new string[0], new[] { "Planes: Aces" } } } };
                foreach (var chip in expected)
                {
                    Find(Page(window), chip.Key).PerformClick(); Application.DoEvents();
                    // Clicking a chip sets the filter field to the chip's text.
                    Assert.Equal(chip.Key, Field<string>(window, "filter"));
                    Assert.Equal(chip.Value[0], Cards(window, "cards"));
                    Assert.Equal(chip.Value[1], Cards(window, "community-cards"));
                }
                // The title page replaces the Library rows, so community-cards stays empty until
                // Back to Library.
                Run(window, "ShowTitleDetails", Project("planes-aces"));
                Assert.Empty(Cards(window, "community-cards"));
                foreach (string button in new[] { "Play", "Files", "Mod this!", "Repair", "Uninstall mod", "Back to Library", "Back to Discover" }) Assert.NotNull(Find(Page(window), button));
                Find(Page(window), "Back to Library").PerformClick(); Application.DoEvents();
                Assert.Equal(new[] { "Planes: Aces" }, Cards(window, "community-cards"));
            });
        }

        [Fact]
        public void TheCatalogueAndTheChainRulesRefuse()
        {
            // Only the parent is installed, so each refusal below is judged against it, and the
            // final check shows that none of them left a folder.
            Install("brirorel-planes");
            var planes = Path.Combine(library, "brirorel-planes");
            using (var updater = new Updater(Config(null), game, CancellationToken.None, null) { GameAccessToken = account.Token })
                Assert.Equal("BRIROREL access is required to install this mod.", Assert.Throws<IOException>(() => updater.InstallCloudMod("planes-aces", library, Runtime(), new[] { planes }, key => false)).Message);
            // Resolve is told the installed build is 445 while the mod needs 446, so the build
            // rule refuses.
            Assert.Equal("This mod needs BRIROREL v446 or newer; installed build is 445.", Assert.Throws<IOException>(() => MachineMods.Resolve(planes, new string[0], 445, key => true)).Message);
            CloudMod aces = new Updater(Config(null), game, CancellationToken.None, null).CheckMods().mods.Single(m => m.id == "planes-aces");
            // Packs are stored under their SHA-256. This is the Planes: Aces pack, and
            // InstallArchive is told to expect version 1.1.0, which doesn't match the signed
            // catalogue.
            string package = Path.Combine(feed.Value.Repository, "stubs", ".build", "feed", "feed", "packs", aces.sha256 + ".bin");
            Assert.Equal("Downloaded package does not match the signed catalog.", Assert.Throws<IOException>(() => MachineMods.InstallArchive(package, library, Runtime(), new[] { planes }, key => true, true, "planes-aces", "1.1.0")).Message);
            string unsafeArchive = Path.Combine(data, "unsafe.mmmod.zip");
            // A zip entry whose name climbs out of the target with ../ must be rejected.
            using (var zip = ZipFile.Open(unsafeArchive, ZipArchiveMode.Create)) using (var writer = new StreamWriter(zip.CreateEntry("../escape.json").Open())) writer.Write("{}");
            Assert.Equal("Unsafe package path.", Assert.Throws<IOException>(() => MachineMods.InstallArchive(unsafeArchive, library, Runtime(), new[] { planes }, key => true)).Message);
            // None of the refused installs left a folder, so only the parent remains.
            Assert.Equal(new[] { "brirorel-planes" }, Directory.GetDirectories(library).Select(Path.GetFileName));
        }

        [Fact]
        public void RepairingFromAChosenPackageWhenTheCatalogueIsUnreadableShowsWhyItFailed()
        {
            Install("brirorel-planes");
            string bad = Path.Combine(data, "bad.mmmod.zip");
            // A package whose manifest has no mod id or version.
            using (var zip = ZipFile.Open(bad, ZipArchiveMode.Create)) using (var writer = new StreamWriter(zip.CreateEntry("mod-package.json").Open())) writer.Write("{\"hello\":1}");
            OnWindow("mods-bad", window =>
            {
                // With the catalogue unreadable, Repair is confirmed and then asks for a package
                // file; the chosen bad one is refused and the notice gives the reason.
                AnswerNextDialog("Yes"); AnswerNextDialog("Open", bad); Run(window, "Repair", Project("brirorel-planes"));
                Assert.Equal("Repair failed: Invalid mod identity/version.", Field<Label>(window, "notice").Text);
            });
        }

        [Fact]
        public void AddLocalProjectImportsAPackageAModFolderAndAProjectIntoTheLibrary()
        {
            // Three import sources: a mod folder's manifest from the repository, a project file
            // with its own userdata, and a manifest that isn't a mod.
            string mods = Path.Combine(feed.Value.Repository, "stubs", "content", "mods"), sandbox = Path.Combine(data, "sandbox", "project.json"), notMod = Path.Combine(data, "not-a-mod", "mod-package.json");
            Directory.CreateDirectory(Path.Combine(data, "sandbox", "userdata")); File.WriteAllText(Path.Combine(data, "sandbox", "userdata", "notes.txt"), "notes");
            File.WriteAllText(sandbox, "{\"schema\":1,\"name\":\"Desert Sandbox\",\"kind\":\"Mode\",\"map\":\"desert-shield\",\"template\":\"brirorel-combined-arms\",\"dependency\":\"brirorel\"}");
            Directory.CreateDirectory(Path.GetDirectoryName(notMod)); File.WriteAllText(notMod, "{\"hello\":1}");
            OnWindow(null, window =>
            {
                Run(window, "ShowPage", "Library", true);
                // The dialog's answer is queued before the click, because the click opens the
                // dialog modally.
                Action<string> import = file => { AnswerNextDialog("Open", file); Find(Page(window), "+ Add local project").PerformClick(); };
                import(Path.Combine(mods, "brirorel-planes", "mod-package.json"));
                // Importing a mod folder selects its new project in the library.
                Until(window, () => Field<string>(window, "selected") == Project("brirorel-planes"), "the mod folder's import");
                string archive = Path.Combine(data, "planes-aces.mmmod.zip");
                // The Planes: Aces pack is copied out of the feed build under a .mmmod.zip name,
                // so it is imported as a package.
                File.Copy(Path.Combine(feed.Value.Repository, "stubs", ".build", "feed", "feed", "packs", Field<CloudMods>(window, "discoverCatalog").mods.Single(m => m.id == "planes-aces").sha256 + ".bin"), archive);
                import(archive);
                Until(window, () => Field<string>(window, "selected") == Project("planes-aces"), "the package's import");
                import(sandbox);
                Until(window, () => Cards(window, "cards").Contains("Desert Sandbox"), "the project's import");
                Assert.Equal(new[] { "DC Aftermath", "Desert Sandbox", "Planes" }, Cards(window, "cards"));
                Assert.Equal(new[] { "Planes: Aces" }, Cards(window, "community-cards"));
                // The imported project, now selected, kept the sandbox's userdata.
                Assert.Equal("notes", File.ReadAllText(Path.Combine(Path.GetDirectoryName(Field<string>(window, "selected")), "userdata", "notes.txt")));
                import(notMod);
                Until(window, () => Field<Label>(window, "notice").Text.StartsWith("Mod installation failed"), "the refusal");
                Assert.Equal("Mod installation failed: Invalid mod identity/version.", Field<Label>(window, "notice").Text);
            });
        }

        [Fact]
        public void ModThisMakesANewModFromTheGameOrAnInstalledModUnderUserCreated()
        {
            Install("brirorel-planes");
            OnWindow(null, window =>
            {
                // Without publisher access the command is refused with a notice. Role then grants
                // publisher access, and the access refresh and redraw make the Mod this! buttons
                // usable.
                Run(window, "ModThis", null, null);
                Assert.Equal("An administrator must enable publisher access before you can mod this title.", Field<Label>(window, "notice").Text);
                service.Role(email, false, true); Run(window, "RefreshAccountAccess", true); Run(window, "ShowPage", "Library", true);
                // Finds a card by its first label in the main cards row, skipping
                // user-created-cards, which also carries the cards tag.
                Func<string, Control> card = title => Field<Control>(window, "body").Controls.Cast<Control>().First(c => c.Name != "user-created-cards" && (string)c.Tag == "cards").Controls.Cast<Control>().Single(c => c.Controls.OfType<Label>().First().Text == title);
                // The answers fill the Mod this! dialog with a name and a publisher; the game's
                // dialog is accepted as is and yields My Mod of DC Aftermath.
                AnswerNextDialog("Mod this!", "Sky Racers", "H8 Studio"); Find(All(card("Planes")), "Mod this!").PerformClick();
                Until(window, () => !Field<bool>(window, "creatingStudioMod"), "Mod this! of Planes");
                Assert.Equal("Created Sky Racers in User Created.", Field<Label>(window, "notice").Text);
                AnswerNextDialog("Mod this!"); Find(All(card("DC Aftermath")), "Mod this!").PerformClick();
                Until(window, () => !Field<bool>(window, "creatingStudioMod"), "Mod this! of the game");
                Assert.Equal(new[] { "My Mod of DC Aftermath", "Sky Racers" }, Cards(window, "user-created-cards"));
                Assert.True(Find(Page(window), "Delete mod").Enabled);
            });
            ModPackage sky = MachineMods.Read(Path.Combine(library, "Sky Racers")), own = MachineMods.Read(Path.Combine(library, "My Mod of DC Aftermath"));
            // The mod made from Planes requires Planes at its installed version, and the one made
            // from the game requires the game; both carry the same publisher.
            Assert.Equal(new[] { "brirorel-planes", "1.0.0", "H8 Studio", "brirorel", "H8 Studio" }, new[] { sky.requires.id, sky.requires.version, sky.publisher, own.requires.id, own.publisher });
            // The new project records the signed-in account as its owner.
            Assert.Equal(account.UserId, MachineProjects.Read(Path.Combine(library, "Sky Racers", "project.json")).ownerUserId);
        }

        [Fact]
        public void TheUsersOwnModIsRenamedAndDeletedButNotWhileAnotherModNeedsIt()
        {
            // A user mod and a child made from it are created directly, outside the window; the
            // child's id is kept to show that a rename doesn't change it.
            string parent = MachineStudio.Create(library, "Sky Racers", "H8 Studio", "BRIROREL", new string[0], account.UserId);
            string child = MachineStudio.CreateFrom(library, "Sky Racers Night", "H8 Studio", parent, new[] { Path.GetDirectoryName(parent) }, account.UserId);
            string id = MachineMods.Read(Path.GetDirectoryName(child)).id;
            OnWindow(null, window =>
            {
                // Opens the project's page, confirms Delete mod and waits for the transfer flag to
                // clear.
                Action<string> delete = project => { Run(window, "ShowTitleDetails", project); AnswerNextDialog("Yes"); Find(Page(window), "Delete mod").PerformClick(); Until(window, () => !Field<bool>(window, "transferring"), "the delete"); };
                delete(parent);
                Assert.Equal("Could not finish deleting the mod: Delete dependent mod first: Sky Racers Night", Field<Label>(window, "notice").Text);
                Run(window, "ShowTitleDetails", child); AnswerNextDialog("Rename mod", "Jet Racers"); Find(Page(window), "Rename mod").PerformClick();
                Assert.Equal("Renamed to Jet Racers.", Field<Label>(window, "notice").Text);
                string renamed = Path.Combine(library, "Jet Racers");
                // Renaming moves the folder and updates the project and package names, but keeps
                // the id.
                Assert.Equal(new[] { "Jet Racers", "Jet Racers", id }, new[] { MachineProjects.Read(Path.Combine(renamed, "project.json")).name, MachineMods.Read(renamed).name, MachineMods.Read(renamed).id });
                delete(Path.Combine(renamed, "project.json"));
                Assert.Equal("Deleted Jet Racers permanently.", Field<Label>(window, "notice").Text);
                Assert.Equal(new[] { "Sky Racers" }, Cards(window, "user-created-cards"));
            });
            // Once the child is deleted, only the parent remains on disk.
            Assert.Equal(new[] { "Sky Racers" }, Directory.GetDirectories(library).Select(Path.GetFileName));
        }
    }
}
