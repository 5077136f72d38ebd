/*
 * Checks the window's publishing features against a publishing service that is started once for
 * each account-service URL. It covers the publish dialog's submit, status refresh and take-down,
 * its artwork and size limits, the publisher-role gate, and the Publishing page's paged list,
 * removal and downloads. SignIn makes a fresh account with a publishing profile, and the first
 * call also installs the game for all tests. InWindow opens the window, answers every message box
 * with OK while recording its text in boxes, and waits for a new access refresh. Publish drives
 * the modal dialog from a timer through steps that are each retried until they return true, and
 * Upload posts snapshots directly with the window's own sender.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using BRIROREL.Distribution;
using Xunit;
using Timer = System.Windows.Forms.Timer;

using static ModMachine.Tests.Ui;

namespace ModMachine.Tests
{
    /// <summary>
    /// The publishing jobs of the main window, signed in as a publisher, against the publishing service
    /// stand-in (stubs/publishing, started here for the account stand-in of the collection): the publish
    /// dialog (PublishStudioMod, MachineLibrary.PublishingTools.cs) and the Publishing page (MachineLibrary.PublishingPage.cs).
    /// Message boxes are answered OK and their texts kept in boxes.
    /// </summary>
    [Collection("Account service")]
    public class PublishingTests : IDisposable
    {
        /// <summary>
        /// Broad flags, so reflection reaches the nested SignedPost type, its static Send and the
        /// message box's private field.
        /// </summary>
        const BindingFlags Flags = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static;
        /// <summary>
        /// Guards the one-time service start and the game install, which all instances share
        /// through the static fields.
        /// </summary>
        static readonly object gate = new object();
        /// <summary>
        /// startedFor holds the account-service URL the publishing service was started with; game
        /// is the shared game folder, set by the first SignIn.
        /// </summary>
        static string startedFor, game;
        static FeedService feed;
        readonly AccountService service;
        readonly string data = Path.Combine(Path.GetTempPath(), "mm-publish-" + Guid.NewGuid().ToString("N"));
        readonly List<string> boxes = new List<string>();
        MachineAccount account;

        public PublishingTests(AccountService service)
        {
            this.service = service;
            lock (gate)
                if (startedFor != service.Url)
                {
                    feed = feed ?? new FeedService();
                    // Runs the start script with bash from the repository root, passing the
                    // account-service URL. Standard output is read to the end before waiting, so a
                    // full pipe can't stall the script.
                    var start = Process.Start(new ProcessStartInfo("bash", "stubs/publishing/start.sh --account " + service.Url) { WorkingDirectory = feed.Repository, UseShellExecute = false, RedirectStandardOutput = true });
                    string output = start.StandardOutput.ReadToEnd(); start.WaitForExit();
                    // A failed start reports the script's output as the assertion message.
                    Assert.True(start.ExitCode == 0, output);
                    startedFor = service.Url;
                }
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        }

        public void Dispose() { try { Directory.Delete(data, true); } catch (IOException) { } }

        /// <summary>A new account signed in under data, owning the game, with its publishing profile.</summary>
        void SignIn(bool publisher = true)
        {
            string email = "pub-" + Guid.NewGuid().ToString("N").Substring(0, 10) + "@example.test";
            account = new MachineAccount(Path.Combine(data, "ModMachine"));
            account.CreateAccount(email, "correct horse battery 1", "Pat", "Publisher");
            account.VerifyCode(email, service.Code(email));
            service.Grant(email, "brirorel");
            // The publisher flag decides whether the account gets the publisher role.
            service.Role(email, false, publisher);
            // The saved profile supplies the publisher name that ProfileLoaded waits for in the
            // dialog.
            account.Rpc("mm_save_publishing_profile", new { p_company_name = "Pat Games Ltd", p_publisher_name = "Pat Studios" });
            lock (gate)
                if (game == null)
                {
                    string folder = Path.Combine(Path.GetTempPath(), "mm-publish-game-" + Guid.NewGuid().ToString("N"));
                    // The first signed-in account installs the game into a temporary folder kept
                    // for the whole run; both progress callbacks are ignored.
                    using (var updater = new Updater(feed.Config(Path.Combine(folder, "engines")), Path.Combine(folder, "game"), CancellationToken.None, (t, p) => { }, (b, s) => { }) { GameAccessToken = account.Token })
                        updater.Update();
                    game = Path.Combine(folder, "game");
                }
        }

        /// <summary>A user-created mod in the library with its store artwork (the small one width px wide).</summary>
        string Mod(string owner, int width = 462, string name = "Sky Mod")
        {
            // Create returns the project file, and its folder is the mod.
            string folder = Path.GetDirectoryName(MachineStudio.Create(Path.Combine(data, "ModMachine", "projects"), name, "Pat", "blank", new string[0], owner));
            Artwork(folder, width);
            return folder;
        }

        static void Artwork(string folder, int width)
        {
            string branding = Path.Combine(folder, "overrides", "assets", "branding");
            Directory.CreateDirectory(branding);
            // The small library image takes the given width at 174 high, so a wrong width can be
            // tested; the main artwork is 1232x706.
            foreach (var art in new[] { Tuple.Create("library-small.png", width, 174), Tuple.Create("discover-main.png", 1232, 706) })
                using (var image = new Bitmap(art.Item2, art.Item3)) image.Save(Path.Combine(branding, art.Item1), ImageFormat.Png);
        }

        /// <summary>Uploads the mod's snapshot as version with the program's own multipart post (SignedPost.Send); returns the answer.</summary>
        Dictionary<string, object> Upload(string folder, string version)
        {
            // Snapshot writes the archive beside its manifest in a staging folder, which is
            // deleted once the post ends.
            string archive = MachineStudio.Snapshot(folder), stage = Path.GetDirectoryName(archive);
            try
            {
                ModPackage package = MachineMods.Read(folder);
                var fields = new Dictionary<string, string> { { "modId", package.id }, { "version", version }, { "displayName", package.name } };
                var send = typeof(MachineLibrary).GetNestedType("SignedPost", Flags).GetMethod("Send");
                // Send gets the endpoint, the bearer token, the form fields, the archive as the
                // package part and the manifest as a JSON part. Unwrapping
                // TargetInvocationException lets callers catch the service's own IOException.
                try { return Json((string)send.Invoke(null, new object[] { Endpoint, account.Token(), fields, "package", "mod-package.zip", File.ReadAllBytes(archive), "manifest", "mod-package.json", "application/json", File.ReadAllBytes(Path.Combine(stage, "mod-package.json")) })); }
                catch (TargetInvocationException error) { throw error.InnerException; }
            }
            finally { Directory.Delete(stage, true); }
        }

        /// <summary>
        /// The studio API address from the same shipped configuration the window uses.
        /// </summary>
        static Uri Endpoint { get { return new Uri(StartTests.ShippedConfig().studioApiUrl); } }
        static Dictionary<string, object> Json(string text) { return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(text); }

        /// <summary>The stand-in's reviewer decision (its test route).</summary>
        static void Review(string id, string status)
        {
            // Posts a review decision for an upload id to the service's test route.
            using (var client = new WebClient()) client.UploadString(new Uri(Endpoint, "/__test/review"), new JavaScriptSerializer().Serialize(new { id, status }));
        }

        string Status(string modId, string version)
        {
            using (var client = new WebClient())
            {
                client.Headers[HttpRequestHeader.Authorization] = "Bearer " + account.Token();
                // Requests one version's status and returns the status field of its submission.
                return Convert.ToString(((Dictionary<string, object>)Json(client.DownloadString(new Uri(Endpoint, "/mods/" + modId + "/status?version=" + version)))["submission"])["status"]);
            }
        }

        /// <summary>Runs body with the main window open, signed in, its access read again as the window does.</summary>
        void InWindow(Action<MachineLibrary> body)
        {
            StartTests.OnWindowThread(delegate
            {
                using (var window = new MachineLibrary(StartTests.ShippedConfig(), game, "Library"))
                using (var answer = new Timer { Interval = 100 })
                {
                    // Each box is answered once, although the timer keeps seeing it until it
                    // closes.
                    var answered = new HashSet<Form>();
                    answer.Tick += delegate
                    {
                        foreach (Form box in Application.OpenForms.Cast<Form>().ToArray())
                            if (box.GetType().Name == "MessageBoxForm" && answered.Add(box))
                            {
                                boxes.Add((string)box.GetType().GetField("msgbox_text", Flags).GetValue(box));
                                var ok = box.Controls.OfType<Button>().First(b => b.Text == "OK");
                                // The OK click is posted rather than run, so the tick returns
                                // before the modal box closes.
                                box.BeginInvoke((Action)ok.PerformClick);
                            }
                    };
                    answer.Start();
                    window.Show(); Application.DoEvents();
                    // A refresh the window started itself may still run: wait for one to finish.
                    DateTime since = DateTime.UtcNow;
                    // since is taken before this refresh, so only a refresh that ends after it
                    // satisfies the wait.
                    var access = (Task)typeof(MachineLibrary).GetMethod("RefreshAccountAccess", Flags).Invoke(window, new object[] { true });
                    Until(() => access.IsCompleted && !Field<bool>(window, "refreshingAccess") && Field<DateTime>(window, "accessRefreshedAt") >= since);
                    body(window);
                }
            });
        }

        static void Until(Func<bool> done, Control shown = null)
        {
            // Pumps messages every 20 ms for up to 90 seconds; on timeout it lists the shown
            // control texts to show where the window stopped.
            for (var end = DateTime.Now.AddSeconds(90); !done(); Thread.Sleep(20))
            {
                if (DateTime.Now > end) throw new TimeoutException("The window did not get there in time" + (shown == null ? "." : ": " + string.Join(" | ", All(shown).Select(c => c.Text).Where(t => t != ""))));
                Application.DoEvents();
            }
        }


        // ---- the publish dialog: PublishStudioMod(folder) runs its modal dialog; the steps run in turn
        // from a timer inside it (each until it returns true), then the dialog is closed.
        static Label State(Form dialog) { return dialog.Controls.OfType<Label>().First(l => l.Location == new Point(25, 82)); }
        /// <summary>
        /// Clicks through BeginInvoke, so the click runs after the timer tick; this step always
        /// counts as done.
        /// </summary>
        static Func<Form, bool> Press(string text) { return d => { var b = d.Controls.OfType<Button>().First(x => x.Text == text); d.BeginInvoke((Action)b.PerformClick); return true; }; }
        /// <summary>
        /// The state label, found by its position in the dialog, must read exactly this text.
        /// </summary>
        static Func<Form, bool> Shows(string text) { return d => State(d).Text == text; }
        /// <summary>
        /// The profile has loaded once an enabled text box shows its publisher name.
        /// </summary>
        static readonly Func<Form, bool> ProfileLoaded = d => d.Controls.OfType<TextBox>().Any(t => t.Enabled && t.Text == "Pat Studios");

        static string Publish(MachineLibrary window, string folder, params Func<Form, bool>[] steps)
        {
            // next is the index of the step to run, and stuck keeps the state text if the 90
            // seconds pass.
            int next = 0; string stuck = null; DateTime end = DateTime.Now.AddSeconds(90);
            using (var timer = new Timer { Interval = 100 })
            {
                timer.Tick += delegate
                {
                    Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text.StartsWith("Publish and manage"));
                    if (dialog == null) return;
                    // On timeout the state is recorded and the remaining steps are skipped, so the
                    // dialog closes and the assertion below reports where it stopped.
                    if (DateTime.Now > end) { stuck = State(dialog).Text; next = steps.Length; }
                    if (next == steps.Length) { timer.Stop(); dialog.Close(); }
                    else if (steps[next](dialog)) next++;
                };
                timer.Start();
                // PublishStudioMod shows the dialog modally; the timer on the same thread drives
                // it while Until pumps until the task ends.
                var publishing = (Task)typeof(MachineLibrary).GetMethod("PublishStudioMod").Invoke(window, new object[] { folder });
                Until(() => publishing.IsCompleted);
            }
            Assert.True(stuck == null, "The dialog stopped at: " + stuck);
            Assert.Equal(steps.Length, next);
            // The window's notice once the dialog has closed.
            return Field<Label>(window, "notice").Text;
        }

        [Fact]
        public void PublishingAModUploadsItsSnapshotSavesTheReceiptAndTakeDownWithdrawsIt()
        {
            SignIn();
            string folder = Mod(account.UserId), id = MachineMods.Read(folder).id, receiptPath = Path.Combine(data, "ModMachine", "Publisher", account.UserId, id + ".json");
            // The release version and publisher name typed in the dialog; Refresh status asks the service, whose reviewer accepts meanwhile.
            Func<Form, bool> type = d => { d.Controls.OfType<TextBox>().Single(t => t.MaxLength == 28).Text = "1.2.0"; d.Controls.OfType<TextBox>().Single(t => t.MaxLength == 64).Text = "Pat Renamed"; return true; };
            // The steps wait for the profile, type, submit, refresh while the release is pending,
            // and accept it through the review route with the receipt's id. They then refresh to
            // see it published and take it down.
            InWindow(window => Assert.Equal("Public release removed. This package remains private to the creator.", Publish(window, folder,
                ProfileLoaded, type, Press("Publish to everyone / Update"), Shows("Pending review · v1.2.0\nReceipt saved. You can keep editing your local mod."),
                Press("Refresh status"), Shows("Not publicly listed.\nPending review · v1.2.0\n"),
                d => { Review(Convert.ToString(Json(File.ReadAllText(receiptPath))["id"]), "accepted"); return true; },
                Press("Refresh status"), Shows("Published to everyone · v1.2.0\nPublished to everyone · v1.2.0\n"),
                Press("Take down"), Shows("Public release removed. This package remains private to the creator."))));
            // The first box confirms the publication with title, version and the typed publisher;
            // the second asks to confirm the take-down.
            Assert.StartsWith("Sky Mod · v1.2.0\nCommunity mod by Pat Renamed\n", boxes[0]);
            Assert.Equal("Take down the approved release from Discover? Local game data and mod files will be kept.", boxes[1]);
            var receipt = Json(File.ReadAllText(receiptPath));
            // The receipt follows the submission to withdrawn.
            Assert.Equal(new object[] { id, "1.2.0", "withdrawn" }, new[] { receipt["modId"], receipt["version"], receipt["status"] });
            Assert.Equal("withdrawn", Status(id, "1.2.0"));
            // The name is saved to the publishing profile, and the uploaded snapshot carries the typed release.
            Assert.Equal("Pat Renamed", Json(account.Rpc("mm_get_publishing_profile", new { }))["publisherName"]);
            using (var client = new WebClient())
            {
                client.Headers[HttpRequestHeader.Authorization] = "Bearer " + account.Token();
                // The service's upload list, whose first entry is the upload the dialog made.
                var upload = (Dictionary<string, object>)((System.Collections.ArrayList)Json(client.DownloadString(new Uri(Endpoint, "/api/mods")))["mods"])[0];
                var manifest = Json(Convert.ToString(upload["manifest"]));
                Assert.Equal(new object[] { "1.2.0", "Pat Renamed" }, new[] { manifest["version"], manifest["publisher"] });
            }
            // A release sent without this dialog has no receipt here; its take-down succeeds all the same.
            File.Delete(receiptPath); Upload(folder, "1.3.0");
            InWindow(window => Publish(window, folder, Press("Take down"), Shows("Public release removed. This package remains private to the creator.")));
            Assert.Equal("withdrawn", Status(id, "1.3.0"));
        }

        [Fact]
        public void TheDialogRefusesArtworkOfTheWrongSizeAndAPackageOverTheLimit()
        {
            SignIn();
            // A 460-wide small image breaks the 462x174 rule. The next step fixes the artwork and
            // adds 33 MiB of random bytes, which can't compress under the 32 MiB limit.
            string folder = Mod(account.UserId, 460);
            InWindow(window => Publish(window, folder,
                ProfileLoaded, Press("Publish to everyone / Update"), Shows("Submission failed: library-small.png must be a 462x174 PNG."),
                d => { Artwork(folder, 462); var noise = new byte[33 * 1024 * 1024]; new Random(7).NextBytes(noise); File.WriteAllBytes(Path.Combine(folder, "overrides", "assets", "noise.wav"), noise); return true; },
                Press("Publish to everyone / Update"), Shows("Submission failed: Submissions support up to 32 MiB compressed.")));
            // Both failures show in the dialog, not in message boxes.
            Assert.Empty(boxes);
        }

        [Fact]
        public void OnlyTheSignedInCreatorCanPublishAndOnlyPublishersGetThePageAndTheService()
        {
            SignIn(false);
            InWindow(window =>
            {
                // A mod owned by another user id is refused. With no steps, the timer closes the
                // dialog at its first tick.
                Assert.Equal("Only the signed-in creator can publish this mod.", Publish(window, Mod("someone-else")));
                typeof(MachineLibrary).GetMethod("ShowPage", Flags).Invoke(window, new object[] { "Publishing", true });
                Assert.Contains(All(Field<Control>(window, "body")), c => c.Text == "You're not in the publisher role. Get in touch if you'd like to upload a mod.");
            });
            // The service itself also refuses an upload from an account without the publisher
            // role.
            var refused = Assert.Throws<IOException>(() => Upload(Mod(account.UserId, 462, "Own Mod"), "1.0.0"));
            Assert.Equal("This account is not a publisher. Ask an administrator for publisher access.", refused.Message);
        }

        /// <summary>Opens the Publishing page and waits for its list (a label with this text).</summary>
        static Control Page(MachineLibrary window, string shown)
        {
            // ShowPage is called directly, and Until pumps until the list shows this text, listing
            // the window's texts on timeout.
            typeof(MachineLibrary).GetMethod("ShowPage", Flags).Invoke(window, new object[] { "Publishing", true });
            Control body = Field<Control>(window, "body");
            Until(() => All(body).Any(c => c.Text == shown), window);
            return body;
        }

        [Fact]
        public void ThePublishingPageListsUploads24APageWithMoreAndRemovesAnAcceptedOneFromDiscover()
        {
            SignIn();
            string folder = Mod(account.UserId);
            // 25 uploads from 1.0.1 to 1.0.25, one more than a page holds; only the last is
            // accepted.
            var uploads = Enumerable.Range(1, 25).Select(i => Upload(folder, "1.0." + i)).ToList();
            Review(Convert.ToString(uploads[24]["id"]), "accepted");
            InWindow(window =>
            {
                Control body = Page(window, "Sky Mod  ·  1.0.25");
                // The first page holds 24 rows, with the accepted 1.0.25 first and 23 pending ones
                // after it.
                Assert.Equal(24, All(body).Count(c => c.Text.StartsWith("Sky Mod  ·  ")));
                Assert.Equal(new[] { "Published to everyone" }.Concat(Enumerable.Repeat("Pending review", 23)), All(body).Where(c => c.Text == "Published to everyone" || c.Text == "Pending review").Select(c => c.Text));
                // Only the accepted upload has Remove from Discover, and its confirmation is the
                // only box.
                All(body).OfType<Button>().Single(b => b.Text == "Remove from Discover").PerformClick();
                Until(() => All(body).Any(c => c.Text == "Taken down"));
                Assert.Equal("Remove this upload from Discover?", boxes.Single());
                All(body).OfType<Button>().Single(b => b.Text == "More").PerformClick();
                Until(() => All(body).Any(c => c.Text == "Sky Mod  ·  1.0.1"));
                // More shows the next page, which holds only 1.0.1.
                Assert.Equal(1, All(body).Count(c => c.Text.StartsWith("Sky Mod  ·  ")));
                // A list the service refuses says so, not that nothing was published.
                service.Role(account.Email, false, false);
                typeof(MachineLibrary).GetMethod("ShowPage", Flags).Invoke(window, new object[] { "Publishing", true });
                Until(() => All(body).Any(c => c.Text == "Could not load your uploads: The remote server returned an error: (403) Forbidden."), window);
                service.Role(account.Email, false, true);
            });
            // The removal withdrew 1.0.25 on the service.
            Assert.Equal("withdrawn", Status(Convert.ToString(uploads[24]["modId"]), "1.0.25"));
        }

        [Fact]
        public void DownloadedUploadsAreListedSelectedAndPlayAndTheNextDownloadOfATitleReplacesIt()
        {
            SignIn();
            // Downloads land under Mods in folders named after the title.
            string sky = Mod(account.UserId), sea = Mod(account.UserId, 462, "Sea Mod"), mods = Path.Combine(data, "ModMachine", "Mods");
            Upload(sky, "1.0.0"); Upload(sea, "1.0.0");
            InWindow(window =>
            {
                Func<string> selected = () => Field<string>(window, "selected");
                Action<string, string> download = (row, title) =>
                {
                    // A game check ending meanwhile would draw the page again, and the download would then stay there.
                    Until(() => !Field<bool>(window, "checkingUpdates"));
                    Control body = Page(window, row);
                    // Clicks the Download button in the row whose sibling control shows this title
                    // and version.
                    All(body).OfType<Button>().Single(b => b.Text == "Download" && b.Parent.Controls.Cast<Control>().Any(c => c.Text == row)).PerformClick();
                    // A download ends on the Library page with the new project selected.
                    Until(() => Field<string>(window, "page") == "Library" && selected() == Path.Combine(mods, title, "project.json"), window);
                };
                foreach (string title in new[] { "Sky Mod", "Sea Mod" })
                {
                    download(title + "  ·  1.0.0", title);
                    // The launch mounts the downloaded folder under the uploaded id and version on
                    // the blank-plane map.
                    Assert.Contains("mount " + MachineMods.Read(title == "Sky Mod" ? sky : sea).id + " 1.0.0 map blank-plane layers " + Path.Combine(mods, title), PlayRun(window, selected()));
                }
                // Both downloads are library projects.
                Assert.Equal(2, Field<List<string>>(window, "projects").Count(p => p.StartsWith(mods)));
                // The README marks the second upload, so its download can be told from the first.
                File.WriteAllText(Path.Combine(sky, "README.md"), "The second upload.");
                Upload(sky, "1.1.0");
                download("Sky Mod  ·  1.1.0", "Sky Mod");
            });
            // Downloading 1.1.0 replaced the Sky Mod folder in place: it kept its name and id, and
            // no third folder was added.
            Assert.Equal("The second upload.", File.ReadAllText(Path.Combine(mods, "Sky Mod", "README.md")));
            Assert.Equal(new[] { "Sea Mod", "Sky Mod" }, Directory.GetDirectories(mods).Select(Path.GetFileName).OrderBy(n => n));
            Assert.Equal(MachineMods.Read(sky).id, MachineMods.Read(Path.Combine(mods, "Sky Mod")).id);
            // A manifest file for each title is written under Manifests.
            Assert.True(File.Exists(Path.Combine(data, "ModMachine", "Manifests", "Sky Mod.json")));
            Assert.Empty(boxes);
        }
    }
}
