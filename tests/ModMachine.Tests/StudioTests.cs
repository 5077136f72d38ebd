/*
 * Covers mod creation at two levels. StudioTests calls MachineStudio, MachineProjects and
 * MachineMods directly in a temporary root, and StudioPageTests drives the Studio page of the
 * shown main window. The page tests sign in a new verified account under a fresh XDG_DATA_HOME,
 * optionally install the game from a FeedService and record its folder in library-settings.json,
 * then run their body on the window thread once the window's initial access check has ended.
 * Buttons start asynchronous handlers, so each outcome is awaited by running messages until the
 * notice label or a control reaches the expected state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using BRIROREL.Distribution;
using Xunit;

using static ModMachine.Tests.Ui;

namespace ModMachine.Tests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own root, created in the
    /// constructor and deleted in Dispose.
    /// </summary>
    public class StudioTests : IDisposable
    {
        readonly string root = Path.Combine(Path.GetTempPath(), "mm-studio-" + Guid.NewGuid().ToString("N"));

        public StudioTests() { Directory.CreateDirectory(root); }
        /// <summary>
        /// An IOException while deleting is swallowed, so cleanup never turns a passing test into a
        /// failure.
        /// </summary>
        public void Dispose() { try { Directory.Delete(root, true); } catch (IOException) { } }

        [Fact]
        public void CreatingAModFromTheBlankTemplateWritesAUserModWithItsAuthoringNotes()
        {
            // Create returns the path of the new project.json, and its last argument comes back
            // below as ownerUserId.
            string project = MachineStudio.Create(root, "Sky Mod", "Test Publisher", "blank", new string[0], "user-1");

            MachineProject read = MachineProjects.Read(project);
            Assert.True(read.userCreated);
            Assert.Equal("user-1", read.ownerUserId);
            // The package is read from the folder that holds project.json.
            ModPackage package = MachineMods.Read(Path.GetDirectoryName(project));
            Assert.Equal("Sky Mod", package.name);
            Assert.Equal("brirorel", package.requires.id);
            // A blank mod requires the game at build 437, whereas the Tanks template mod below
            // requires its parent mod by id and version.
            Assert.Equal(437, package.requires.minimumBuild);
            string skill = Path.Combine(Path.GetDirectoryName(project), ".agents", "skills", "mod-machine-authoring", "SKILL.md");
            Assert.Contains("Mod Machine mod authoring", File.ReadAllText(skill));
            // The index file passed here is never created, and the callback ignores its input. The
            // new project must still be listed.
            Assert.Contains(project, MachineProjects.Discover(root, Path.Combine(root, "no-index.json"), delegate { }));
        }

        [Fact]
        public void ATemplateWhoseParentModIsNotInstalledIsRefused()
        {
            // Tanks is not installed under this root, so Create throws before it writes anything,
            // and root stays without subfolders.
            IOException error = Assert.Throws<IOException>(() => MachineStudio.Create(root, "Tank Mod", "Test Publisher", "Tanks", new string[0]));
            Assert.Contains("Install Tanks from Discover", error.Message);
            Assert.Empty(Directory.GetDirectories(root));
        }

        [Fact]
        public void PackagePathsCannotLeaveTheirFolder()
        {
            // Inside refuses a parent step and also a "." segment, while a plain relative path
            // such as mods/x is joined onto root.
            Assert.Throws<IOException>(() => MachineMods.Inside(root, "../outside"));
            Assert.Throws<IOException>(() => MachineMods.Inside(root, "mods/./x"));
            Assert.Equal(Path.Combine(root, "mods", "x"), MachineMods.Inside(root, "mods/x"));
        }
    }

    /// <summary>
    /// The Studio setup page of the main window, signed in against the account service stand-in:
    /// its controls run the window's own handlers (SavePublisher, TemplateChanged, CreateStudioMod).
    /// </summary>
    [Collection("Account service")]
    public class StudioPageTests
    {
        const BindingFlags Flags = BindingFlags.NonPublic | BindingFlags.Instance;
        /// <summary>
        /// One FeedService serves the whole class and is built on first use. Lazy ensures it is
        /// built only once.
        /// </summary>
        static readonly Lazy<FeedService> feed = new Lazy<FeedService>(() => new FeedService());
        readonly AccountService service;
        public StudioPageTests(AccountService service) { this.service = service; }

        /// <summary>A new signed-in account with its settings under a private XDG_DATA_HOME; returns the library folder.</summary>
        string SignIn(bool publisher, out string email)
        {
            string data = Path.Combine(Path.GetTempPath(), "mm-studio-page-" + Guid.NewGuid().ToString("N"));
            // The variable is process-wide, so the window built later in the same test reads this
            // account's folder.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
            email = "studio-" + Guid.NewGuid().ToString("N").Substring(0, 10) + "@example.test";
            var account = new MachineAccount(Path.Combine(data, "ModMachine"));
            account.CreateAccount(email, "correct horse battery 1", "Studio", "Tester");
            account.VerifyCode(email, service.Code(email));
            // publisher decides whether the account gets publisher access, which the Studio page
            // and CreateStudioMod check.
            service.Role(email, false, publisher);
            // This projects folder is where the Studio page creates mods, as the paths asserted
            // later show.
            return Path.Combine(data, "ModMachine", "projects");
        }

        /// <summary>Grants the game and installs it from the feed stand-in beside library, as the window's game folder.</summary>
        void InstallGame(string email, string library)
        {
            // The game is granted before the download, which runs with this account's token.
            service.Grant(email, "brirorel");
            string data = Path.GetDirectoryName(library), game = Path.Combine(data, "game");
            // The Updater installs the feed's game into the game folder beside the library and is
            // disposed as soon as Update returns.
            using (var updater = new Updater(feed.Value.Config(""), game, CancellationToken.None, null) { GameAccessToken = new MachineAccount(data).Token }) updater.Update();
            // Serialize writes the path as a JSON string, escaping any backslash or quote, so the
            // override file stays valid for any temporary path.
            File.WriteAllText(Path.Combine(data, "library-settings.json"), "{\"gameFolderOverride\":" + new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(game) + "}");
        }
        /// <summary>
        /// Returns null when no live button carries the text, which lets tests assert that a button
        /// is absent. Disposed buttons left from an earlier page are skipped.
        /// </summary>
        static Button Find(MachineLibrary window, string text) { return All(window).OfType<Button>().FirstOrDefault(b => b.Text == text && !b.IsDisposed); }
        /// <summary>
        /// ShowPage is private and takes the page name and true; DoEvents then lets the new page
        /// lay itself out.
        /// </summary>
        static void ShowPage(MachineLibrary window, string page) { typeof(MachineLibrary).GetMethod("ShowPage", Flags).Invoke(window, new object[] { page, true }); Application.DoEvents(); }
        /// <summary>
        /// The main window on its own thread. As ReportTests does: Mono's WinForms context posts
        /// awaits to a control of the first window thread of the process; it is made again on this one.
        /// </summary>
        static void OnWindow(Action<MachineLibrary> body)
        {
            StartTests.OnWindowThread(delegate
            {
                using (var window = new MachineLibrary(StartTests.ShippedConfig(), null, "Library"))
                {
                    window.Show(); Application.DoEvents();
                    // The access check the window starts when it is shown ends first.
                    Await(() => !Field<bool>(window, "refreshingAccess"), () => "The start's access check did not end.");
                    body(window);
                }
            });
        }
        /// <summary>Runs the window's messages until done (the handlers are async).</summary>
        static void Await(Func<bool> done, Func<string> state)
        {
            Pump(done, state);
        }
        static void AwaitNotice(MachineLibrary window, Func<string, bool> expected)
        {
            Label notice = Field<Label>(window, "notice");
            // The label is fetched once, its Text is read on every pass, and the failure message
            // shows the last text seen.
            Await(() => expected(notice.Text), () => "Notice still reads: " + notice.Text);
        }

        [Fact]
        public void APublisherCreatesATemplateModFromTheStudioPageAndATakenNameIsRefused()
        {
            string email, library = SignIn(true, out email);
            InstallGame(email, library);
            // An installed Tanks, the parent the Tanks template builds on.
            string tanks = Path.Combine(library, "brirorel-mod-example"); Directory.CreateDirectory(tanks);
            // This package's id and its version 1.2.0 must come back as the requirement of the mod
            // built from the Tanks template.
            File.WriteAllText(Path.Combine(tanks, "mod-package.json"), "{\"schemaVersion\":2,\"id\":\"brirorel-mod-example\",\"name\":\"Tanks\",\"version\":\"1.2.0\",\"map\":\"demo-02\",\"requires\":{\"id\":\"brirorel\",\"minimumBuild\":431}}");
            File.WriteAllText(Path.Combine(tanks, "project.json"), "{\"schema\":1,\"name\":\"Tanks\",\"kind\":\"Mod\",\"map\":\"demo-02\",\"template\":\"brirorel-combined-arms\",\"dependency\":\"brirorel\",\"package\":\"mod-package.json\"}");
            OnWindow(window =>
            {
                ShowPage(window, "Studio");
                // The workspace (the window's own access check lets it through) asks for the request,
                // then meets the Windows-only Studio service, absent here, with the code's message.
                AnswerNextDialog(Field<MachineAccount>(window, "account").Windows == null ? "Create with agent" : "Enable Windows");
                Find(window, "Open Studio workspace").PerformClick();
                AwaitNotice(window, text => text.StartsWith("Studio could not open."));
                // The page's two text boxes are told apart by MaxLength: 64 for the publisher and
                // 48 for the mod name. Single fails if either match is not unique.
                TextBox publisher = All(window).OfType<TextBox>().Single(t => t.MaxLength == 64), name = All(window).OfType<TextBox>().Single(t => t.MaxLength == 48);
                ComboBox template = All(window).OfType<ComboBox>().Single();
                publisher.Text = "Test Publisher";
                Find(window, "Save Studio info").PerformClick();
                // Saving copies the publisher box into the window's publisherName field.
                Assert.Equal("Test Publisher", Field<string>(window, "publisherName"));

                // Choosing Tanks fills the name box with a suggested name and shows the window's
                // own Tanks cover, the very same Image object.
                template.SelectedItem = "Tanks";
                Assert.Equal("My Mod of Tanks", name.Text);
                Assert.Same(Field<System.Drawing.Image>(window, "tanksCover"), All(window).OfType<PictureBox>().Single().Image);
                Find(window, "Create new mod").PerformClick();
                AwaitNotice(window, text => text.StartsWith("Created "));

                // The mod's folder is named after the mod name and sits in the projects folder
                // that SignIn returned.
                string project = Path.Combine(library, "My Mod of Tanks", "project.json");
                MachineProject read = MachineProjects.Read(project);
                Assert.True(read.userCreated);
                Assert.Equal("Test Publisher", read.publisher);
                ModPackage package = MachineMods.Read(Path.GetDirectoryName(project));
                // A template mod requires its installed parent at the parent's version instead of
                // requiring the game.
                Assert.Equal("brirorel-mod-example", package.requires.id);
                Assert.Equal("1.2.0", package.requires.version);
                Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(project), ".agents", "skills", "mod-machine-authoring", "SKILL.md")));
                // Listed in the Library, where user-created mods are shown.
                Assert.Equal("Library", Field<string>(window, "page"));
                Assert.Contains(project, Field<List<string>>(window, "projects"));
                // And it plays: the game of the feed stand-in starts with the mod mounted over its parent.
                Assert.Contains("mount " + package.id + " 1.0.0 map demo-02 layers " + tanks + " | " + Path.GetDirectoryName(project), PlayRun(window, project));

                // A second click while the first creation runs starts no second one.
                ShowPage(window, "Studio");
                All(window).OfType<TextBox>().Single(t => t.MaxLength == 48).Text = "Twin Mod";
                // Two clicks in a row: the assertions below must still find a single creation.
                Find(window, "Create new mod").PerformClick(); Find(window, "Create new mod").PerformClick();
                AwaitNotice(window, text => text.StartsWith("Created "));
                // Runs messages for three more seconds, enough for a second creation to finish and
                // change the notice if one had started.
                for (var end = DateTime.Now.AddSeconds(3); DateTime.Now < end; Thread.Sleep(10)) Application.DoEvents();
                Assert.StartsWith("Created ", Field<Label>(window, "notice").Text);

                ShowPage(window, "Studio");
                // The lower-case form of an existing name is refused as taken, so names are
                // compared without regard to case.
                All(window).OfType<TextBox>().Single(t => t.MaxLength == 48).Text = "my mod of tanks";
                Find(window, "Create new mod").PerformClick();
                AwaitNotice(window, text => text.Contains("already exists"));
                // Three folders: the Tanks parent, My Mod of Tanks and Twin Mod. The double click
                // added one, and the refused name added none.
                Assert.Equal(3, Directory.GetDirectories(library).Length);
            });
        }

        [Fact]
        public void WithoutPublisherAccessOrWithAnEmptyNameNoModIsCreated()
        {
            string email, library = SignIn(false, out email);
            OnWindow(window =>
            {
                ShowPage(window, "Studio");
                // Without publisher access, the page offers the access check and no create button.
                Assert.NotNull(Find(window, "Check publisher access"));
                Assert.Null(Find(window, "Create new mod"));
                // CreateStudioMod takes a publisher box, a name box and a template box, so
                // separate controls are built here and passed to it directly.
                var template = new ComboBox(); template.Items.AddRange(new object[] { "BRIROREL", "Tanks", "Buggy Racer", "blank" }); template.SelectedItem = "blank";
                MethodInfo create = typeof(MachineLibrary).GetMethod("CreateStudioMod", Flags);
                // The handler asks the account service itself, whatever the page showed.
                create.Invoke(window, new object[] { new TextBox { Text = "Test Publisher" }, new TextBox { Text = "Sky Mod" }, template });
                AwaitNotice(window, text => text == "An administrator must enable publisher access first.");
                // Access granted meanwhile is read again when asked for; then the page offers creation.
                service.Role(email, false, true);
                Find(window, "Check publisher access").PerformClick();
                Await(() => Find(window, "Create new mod") != null, () => "No publisher access: " + Field<Label>(window, "notice").Text);
                // Access is now granted, so this call is refused for its empty name alone.
                create.Invoke(window, new object[] { new TextBox { Text = "Test Publisher" }, new TextBox { Text = "" }, template });
                AwaitNotice(window, text => text.StartsWith("Enter a mod name"));
                // The projects folder may not exist at all, and if it does it must hold no mod
                // folder.
                Assert.False(Directory.Exists(library) && Directory.GetDirectories(library).Length > 0);
            });
        }
    }
}
