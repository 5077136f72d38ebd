/*
 * Builds the launcher's Studio and Publishing pages and the text of its download banner. The
 * Studio page collects a publisher name, a template and a mod name, and hands them to
 * CreateStudioMod or SavePublisher. The Publishing page fetches the signed-in publisher's uploads
 * 24 at a time and shows a card for each. A card can download an upload into the Mods folder, with
 * the earlier copy kept aside until the install succeeds, register it as a library project and
 * select it, or ask the service to delist it. DownloadState and DownloadHelp turn the shared
 * download fields into the banner's two lines, and RefreshDownloadBanner writes them out.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Management;
using System.Net;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;
using System.IO.Compression;
using Microsoft.Win32;
using Microsoft.VisualBasic;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;


namespace BRIROREL.Distribution
{
    sealed partial class MachineLibrary : Form
    {
        /// <summary>
        /// Without publisher access the page offers only a recheck button; otherwise it shows the
        /// workspace button, the publisher name editor and the new-mod form, each placed in its own
        /// row in display order.
        /// </summary>
        void StudioSetup()
        {
            if (!PublisherEnabled)
            {
                Clear("Studio", "An administrator must enable publisher access on your account before you can use Studio.");
                // SyncAccess forces a fresh read of access, and reopening the current page then
                // rebuilds it, so the full form appears once access has been granted.
                Row(58).Controls.Add(Button("Check publisher access", async delegate { await SyncAccess(); Open(page); }, 240, false));
                Fit();
                return;
            }
            Clear("Studio", "Chat about your mod, preview ideas in the engine, and build assets in Art Studio.");
            Row(58).Controls.Add(Button("Open Studio workspace", delegate { OpenStudioAgent(); }, 280, true));
            body.Controls.Add(Label("PUBLISHER NAME", 900, 26, 11, Muted));
            var publisher = new TextBox { Text = publisherName, MaxLength = 64, Width = 480, BackColor = PanelColor, ForeColor = Color.White, BorderStyle = BorderStyle.FixedSingle, Font = new Font("Segoe UI", 14) };
            Row(50).Controls.Add(publisher);
            Row(58).Controls.Add(Button("Save Studio info", delegate
            {
                // A blank or all-space name is refused before anything is saved.
                var n = publisher.Text.Trim();
                if (n.Length == 0) { MessageBox.Show("Choose a publisher name.", "Studio", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
                // The name is saved to the library settings (SavePublisher).
                SavePublisher(publisher);
            }, 210, false));
            body.Controls.Add(Label("TEMPLATE", 900, 26, 11, Muted));
            var template = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 480, BackColor = PanelColor, ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 14) };
            // Index 0 is BRIROREL, which matches the default mod name given to the name box below.
            template.Items.AddRange(new[] { "BRIROREL", "Tanks", "Buggy Racer", "blank" });
            template.SelectedIndex = 0;
            Row(50).Controls.Add(template);
            var preview = new PictureBox { Image = cover, Width = 480, Height = 180, SizeMode = PictureBoxSizeMode.Zoom };
            Row(190).Controls.Add(preview);
            body.Controls.Add(Label("MOD NAME", 900, 26, 11, Muted));
            // The starting name is the BRIROREL default because that template is selected first.
            // The template handler compares against this same value to decide whether the name was
            // typed.
            var name = new TextBox { Text = MachineStudio.DefaultName("BRIROREL"), MaxLength = 48, Width = 480, BackColor = PanelColor, ForeColor = Color.White, BorderStyle = BorderStyle.FixedSingle, Font = new Font("Segoe UI", 14) };
            Row(50).Controls.Add(name);
            // Only names still equal to a template default are replaced, so a typed name survives
            // a template switch.
            template.SelectedIndexChanged += delegate { var typed = name.Text; TemplateChanged(template, name, preview); if (!(typed == "Vehicle Mod" || typed == "New Mod" || typed == MachineStudio.DefaultName("BRIROREL") || typed == MachineStudio.DefaultName("Tanks") || typed == MachineStudio.DefaultName("Buggy Racer"))) name.Text = typed; };
            body.Controls.Add(Label("Only your changes live in the new folder. BRIROREL provides the base game.\nTanks and Buggy Racer require their parent mod to be installed.", 900, 65, 12, Muted));
            // The trimmed name must be non-empty. Any exception from creating the mod is shown as
            // a warning rather than escaping the click handler.
            Row(58).Controls.Add(Button("Create new mod", delegate
            {
                var nm = name.Text.Trim();
                if (nm.Length == 0) { MessageBox.Show("Give your mod a name.", "Studio", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
                try
                {
                    CreateStudioMod(publisher, name, template);
                }
                catch (Exception ex) { MessageBox.Show(ex.Message, "Studio", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            }, 230, true));
            Fit();
        }

        /// <summary>
        /// The form is not disposed when stale results come in; instead they are dropped. Each call
        /// shows the empty-state text first and fetches one page of uploads, 24 at most, starting
        /// at cursor (null means the first page). After the await, cards are added only if the
        /// window still exists, the Publishing page is still shown and the empty label is still in
        /// the body. A page rebuilt or left in the meantime makes the late response do nothing.
        /// </summary>
        async void Publishing(string cursor = null)
        {
            Clear("Publishing requests", "Track uploads and serious issues. Accepted mods appear in Discover for every user.");
            // Refresh reopens the page with no cursor, so it always starts again from the first
            // page.
            Row(58).Controls.Add(Button("Refresh", delegate { Open("Publishing"); }, 135));
            if (!PublisherEnabled) { body.Controls.Add(Label("You're not in the publisher role. Get in touch if you'd like to upload a mod.", 900, 70, 13, Muted)); Fit(); return; }
            // This label serves three purposes: it is the empty-state message, it is the place
            // where a load error is written, and it marks whether this call's page is still the
            // one shown.
            var emptyLabel = MachineUi.WrapLabel("You haven't published anything yet. Upload a mod from the Studio page.", 900, 8f, 12f, Muted, 28);
            body.Controls.Add(emptyLabel);
            Fit();
            try
            {
                var endpoint = Catalog.Endpoint("publish.json");
                // A trailing slash is trimmed from the endpoint so the route never doubles it. A
                // cursor abc gives the query ?limit=24&cursor=abc, with the cursor escaped. The
                // JSON comes back as nested dictionaries and arrays.
                var root = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(await Http.DownloadStringTaskAsync(new Uri(endpoint.AbsoluteUri.TrimEnd('/') + "/api/mods?limit=24" + (string.IsNullOrEmpty(cursor) ? "" : "&cursor=" + Uri.EscapeDataString(cursor)))));
                // This check runs after the await, so it catches navigation that happened while
                // the request was in flight.
                if (IsDisposed || page != "Publishing" || emptyLabel.Parent != body) return;
                // JSON arrays come out of JavaScriptSerializer as ArrayList. A "mods" value that
                // is not an array becomes null, and the empty text stays. A missing "mods" key
                // throws, and the catch below reports it.
                var mods = (root["mods"] as System.Collections.ArrayList)?.ToArray();
                if (mods == null || mods.Length == 0) return;
                // Once the label leaves the body, a later failure in this call re-adds it with the
                // error text.
                body.Controls.Remove(emptyLabel);
                body.Controls.Add(Label("Uploaded mods", 900, 36, 22, Color.White));
                foreach (var value in mods)
                {
                    // Entries that are not JSON objects are skipped without a card.
                    var item = value as Dictionary<string, object>;
                    if (item == null) continue;
                    // The cleaned title is used both for display and, in the download handler, to
                    // name the install folder.
                    var title = MachineUi.Public(Convert.ToString(item["displayName"]));
                    var card = new Panel { Width = 900, Height = 82, BackColor = PanelColor, Margin = new Padding(0, 0, 0, 10) };
                    MachineUi.TrackHover(card, card);
                    // The trim removes a dangling separator when a part is empty. For example,
                    // title "Foo" with an empty version gives "Foo  ·  ", which becomes "Foo".
                    card.Controls.Add(Label((title + "  ·  " + Convert.ToString(item["version"])).Trim(' ', '·'), 620, 32, 16, Color.White, new Point(16, 12)));
                    card.Controls.Add(Label(PublisherStatus(Convert.ToString(item["status"])), 300, 24, 13, StatusColor(Convert.ToString(item["status"])), new Point(16, 50)));
                    // Only pending and accepted uploads get a Download action. The button variable
                    // is declared as null first so the handler can refer to its own button.
                    if (Convert.ToString(item["status"]) == "pending" || Convert.ToString(item["status"]) == "accepted") { Control download = null; download = Button("Download", "download-" + Convert.ToString(item["id"]), async delegate
                    {
                        var button = download as Button;
                        // The button is disabled while the download and install run, and the
                        // finally block enables it again if it still exists.
                        if (button != null) button.Enabled = false;
                        try
                        {
                            // Each download gets its own folder under .cache, named by a 32-digit
                            // GUID, so two downloads never share a file.
                            var storage = Launcher.StorageRoot();
                            Directory.CreateDirectory(storage);
                            var temp = Path.Combine(storage, ".cache", "publish-" + Guid.NewGuid().ToString("N"));
                            var file = Path.Combine(temp, Convert.ToString(item["id"]) + ".mod.zip");
                            Directory.CreateDirectory(temp);
                            // The upload is fetched with the publisher's bearer token into the
                            // temporary zip.
                            await Http.DownloadFileTaskAsync(endpoint.AbsoluteUri.TrimEnd('/') + "/api/mods/" + Convert.ToString(item["id"]) + "/download", file);
                            // The install folder is named from the display title run through
                            // SafeFolder, not from the service id. The manifest is still stored
                            // under that same folder name.
                            var id = MachineStudio.SafeFolder(title);
                            var destination = Path.Combine(storage, "Mods", id);
                            // A backup name carries a 14-digit UTC timestamp, so repeated installs
                            // of one title get different backup folders.
                            var backup = Path.Combine(storage, "Mods", id + ".backup-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
                            Directory.CreateDirectory(Path.Combine(storage, "Mods"));
                            // Moving the old folder aside keeps it restorable until the new copy
                            // is fully installed.
                            if (Directory.Exists(destination)) Directory.Move(destination, backup);
                            // This flag is set only after the backup is deleted. After that point,
                            // a failure while saving settings or refreshing the list leaves the
                            // new install in place and only reports the error.
                            bool installed = false;
                            // ExtractToDirectory throws if the target folder exists, so any
                            // earlier copy is moved aside first. On a failure before the backup is
                            // deleted the partial folder is deleted and the earlier copy is moved
                            // back; either way the error is rethrown to the outer handler.
                            try { ZipFile.ExtractToDirectory(file, destination); AddDownloadedMod(destination, title); AtomicWrite(Path.Combine(storage, "Manifests", id + ".json"), Convert.ToString(item["manifest"])); File.Delete(file); Directory.Delete(temp, true); if (Directory.Exists(backup)) Directory.Delete(backup, true); installed = true; selectedModId = "mod:" + id; CommitState(); RefreshInstall(); Notify("Downloaded to My Mods."); if (IsAncestorOrSelf(button)) Open("My Mods"); else if (button != null) { button.Text = "Downloaded"; button.Enabled = false; } }
                            catch { if (!installed) { if (Directory.Exists(destination)) Directory.Delete(destination, true); if (Directory.Exists(backup)) Directory.Move(backup, destination); } throw; }
                        }
                        catch (Exception ex) { MessageBox.Show(ex.Message, "Mod Machine", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
                        finally { if (button != null && !button.IsDisposed) button.Enabled = true; }
                    }); card.Controls.Add(download); card.BringToFront(); }
                    // Accepted and withdrawn uploads get a red "Remove from Discover" action
                    // docked to the card's right edge. The confirmation text differs by status.
                    if (Convert.ToString(item["status"]) == "accepted" || Convert.ToString(item["status"]) == "withdrawn") { var unlist = Button("Remove from Discover", true, true, async delegate
                    {
                        var message = Convert.ToString(item["status"]) == "withdrawn" ? "Withdraw this upload again?" : "Remove this upload from Discover?";
                        if (MessageBox.Show(message, "Uploaded mods", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
                        // The token is read on a worker thread. The empty, non-null body makes
                        // PublisherRequest send a POST, since it chooses GET only when the body is
                        // null. The page reopens afterwards to show the new status.
                        try { PublisherRequest(endpoint, "/api/mods/" + Convert.ToString(item["id"]) + "/delist", await System.Threading.Tasks.Task.Run(() => account.Token()), new byte[0]); Open("Publishing"); }
                        catch (Exception ex) { MessageBox.Show(ex.Message, "Mod Machine", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
                    }); card.Controls.Add(unlist); card.BringToFront(); }
                    // Each card is added in the order the service returned the uploads.
                    body.Controls.Add(card);
                }
                // Convert.ToString turns a null nextCursor into an empty string, so a final page
                // shows no More button. A response without the key throws, and the catch reports
                // it. Clicking More runs Publishing with the service's cursor.
                if (!string.IsNullOrEmpty(Convert.ToString(root["nextCursor"]))) body.Controls.Add(Button("More", "page-" + cursor, delegate { Publishing(Convert.ToString(root["nextCursor"])); }));
            }
            // A failed request says so in place of the empty-state text, unless the page was left.
            catch (Exception error) { if (!IsDisposed && !emptyLabel.IsDisposed) { emptyLabel.Text = "Could not load your uploads: " + error.Message; if (emptyLabel.Parent != body) body.Controls.Add(emptyLabel); MachineUi.AnnounceForAccessibility(emptyLabel.Text, this); } }
            // Skipped when the window has closed during the request; the early returns above rely
            // on the Fit already done before the fetch.
            if (!IsDisposed) Fit();
        }

        /// <summary>
        /// Store artwork is checked before publishing, and the first problem found is thrown as an
        /// IOException with a message the user can act on. Each image is checked in this order: it
        /// exists, it is at most 8 MiB (8,388,608 bytes), and its decoded format is PNG at exactly
        /// the listed size.
        /// </summary>
        internal static void ValidateStoreArtwork(string folder)
        {
            // Each entry holds the file name, the required width and the required height.
            var required = new[] { Tuple.Create("library-small.png", 462, 174), Tuple.Create("discover-main.png", 1232, 706) };
            foreach (var expected in required)
            {
                var path = Path.Combine(folder, "overrides", "assets", "branding", expected.Item1);
                if (!File.Exists(path)) throw new IOException("Add " + expected.Item1 + " (" + expected.Item2 + "x" + expected.Item3 + " PNG) before publishing.");
                // The size is checked before decoding, so an oversized file is rejected without
                // being loaded.
                if (new FileInfo(path).Length > 8L * 1024 * 1024) throw new IOException(expected.Item1 + " must be at most 8 MiB.");
                // RawFormat reflects the decoded content, so a renamed JPEG fails even with a .png
                // name. The using block releases the file once it has been checked.
                using (var image = Image.FromFile(path))
                    if (!image.RawFormat.Equals(ImageFormat.Png) || image.Width != expected.Item2 || image.Height != expected.Item3)
                        throw new IOException(expected.Item1 + " must be a " + expected.Item2 + "x" + expected.Item3 + " PNG.");
            }
        }
        /// <summary>
        /// Known service statuses map to user wording; any other status is shown exactly as
        /// received.
        /// </summary>
        static string PublisherStatus(string status)
        {
            return status == "accepted" ? "Published to everyone" : status == "pending" ? "Pending review" : status == "rejected" ? "Changes requested" : status == "withdrawn" ? "Taken down" : status == "publishing" ? "Publishing" : status;
        }
        /// <summary>
        /// A null body sends a GET. A body with no manifest is posted as JSON. A body with a
        /// manifest is posted as a zip, with the manifest carried Base64-encoded in a header. The
        /// reply text is returned on success. An error reply whose body is JSON with an "error"
        /// field becomes an IOException with that message. A missing reply, or one that is not
        /// JSON, becomes a generic unavailability message.
        /// </summary>
        static string PublisherRequest(Uri endpoint, string route, string token, byte[] bytes = null, byte[] manifest = null)
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(endpoint.AbsoluteUri.TrimEnd('/') + route);
                request.Method = bytes == null ? "GET" : "POST";
                // Both timeouts are 120000 ms, two minutes, for connecting and for each read or
                // write.
                request.Timeout = 120000;
                request.ReadWriteTimeout = 120000;
                // Redirects are not followed, so the Authorization header goes only to the
                // service's own address.
                request.AllowAutoRedirect = false;
                request.Headers["Authorization"] = "Bearer " + token;
                if (bytes != null)
                {
                    request.ContentType = manifest == null ? "application/json" : "application/zip";
                    request.ContentLength = bytes.Length;
                    if (manifest != null) request.Headers["X-Studio-Manifest"] = Convert.ToBase64String(manifest);
                    using (var stream = request.GetRequestStream()) stream.Write(bytes, 0, bytes.Length);
                }
                using (var response = request.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream())) return reader.ReadToEnd();
            }
            catch (WebException ex)
            {
                // An error status still carries a response, whose body holds the service's
                // explanation.
                if (ex.Response != null) using (var response = ex.Response)
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    var text = reader.ReadToEnd();
                    // JavaScriptSerializer throws ArgumentException on text that is not JSON, and
                    // only that case is swallowed. The IOException thrown here is not an
                    // ArgumentException, so it propagates to the caller.
                    try { var body = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(text); throw new IOException(Convert.ToString(body["error"])); }
                    catch (ArgumentException) { }
                }
                // Reached when there was no response or its body was not JSON. Exceptions other
                // than WebException pass through unchanged.
                throw new IOException("Publishing service unavailable. Retry after checking your connection and sign-in.");
            }
        }

        /// <summary>
        /// Starts tracking a new item: the phase and outcome are cleared, all four percentages
        /// return to 0, and a null version is stored as an empty string.
        /// </summary>
        void SetDownloadItem(string kind, string title, string version, string id = null, string requiredFor = null)
        {
            downloadItemKind = kind; downloadItemTitle = title; downloadItemVersion = version ?? ""; downloadItemId = id; downloadRequiredFor = requiredFor; downloadPhase = downloadOutcome = ""; verifyPercent = downloadPercent = unpackPercent = transferPercent = 0;
        }

        /// <summary>
        /// Builds the banner and hands back its state and help labels through out parameters for
        /// later updates. Its Resize handler lays out the children: the artwork is 88×88 at (16,
        /// 22), and the text column starts at x = 128 with a width of banner width minus 150, never
        /// below 180. A 900-pixel banner gives a 750-pixel column.
        /// </summary>
        Panel DownloadBanner(string title, string category, string version, Image artwork, string state, string help, out Label stateLabel, out Label helpLabel)
        {
            var banner = new Panel { Width = 900, Height = 180, BackColor = PanelColor, Margin = new Padding(0, 8, 0, 20), Tag = "download-banner" };
            var picture = new PictureBox { Image = artwork ?? cover, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Ink };
            var type = Label(category + (string.IsNullOrWhiteSpace(version) ? "" : "  ·  " + version), 600, 26, 13, Muted);
            var heading = Label(title, 600, 42, 26, Color.White); heading.AutoEllipsis = true;
            stateLabel = Label(state, 600, 38, 21, Accent);
            helpLabel = Label(help, 600, 76, 15, Color.White);
            // Out parameters cannot be used inside an anonymous method, so local copies are
            // captured by the Resize handler instead.
            var status = stateLabel; var explanation = helpLabel;
            banner.Controls.AddRange(new Control[] { picture, type, heading, status, explanation });
            banner.Resize += delegate
            {
                var d = 128;
                picture.SetBounds(16, 22, 88, 88);
                var w = Math.Max(180, banner.Width - d - 22);
                type.SetBounds(d, 12, w, 24); heading.SetBounds(d, 38, w, 38); status.SetBounds(d, 80, w, 34); explanation.SetBounds(d, 119, w, 54);
            };
            return banner;
        }

        /// <summary>
        /// The first matching case wins. A finished outcome comes first, then an active transfer by
        /// phase (with removal ahead of phases), then the update check, the item kind, a pending
        /// launcher update, game access, and installed state. accountOwnsGame being null counts as
        /// no access.
        /// </summary>
        string DownloadState()
        {
            if (downloadOutcome == "failed") return "Needs your attention";
            if (downloadOutcome == "paused") return "Paused";
            if (downloadOutcome == "complete") return "Ready to play";
            if (transferring)
            {
                if (uninstalling) return "Removing game";
                if (downloadPhase == "verify") return "Checking installed files · " + verifyPercent + "%";
                if (downloadPhase == "unpack") return "Installing · " + unpackPercent + "%";
                if (downloadPhase == "download") return "Downloading · " + downloadPercent + "%";
                return "Preparing your download";
            }
            if (checkingUpdates) return "Checking for updates";
            if (downloadItemKind == "MOD") return "Ready to update";
            if (platformUpdate != null) return "Action needed · update Mod Machine";
            if (accountOwnsGame != true) return "Action needed · game access";
            if (!HasGameUpdate) return Runtime() == null ? "Ready to install" : "Installed · ready to play";
            return "Update ready to download";
        }
        /// <summary>
        /// Follows the same case order as DownloadState, so the help line always explains the state
        /// line shown above it.
        /// </summary>
        string DownloadHelp()
        {
            if (downloadOutcome == "failed") return transferStatus + "\nUse Retry below after resolving the problem.";
            if (downloadOutcome == "paused") return "Your installed content is safe. Choose Resume to continue.";
            if (downloadOutcome == "complete") return downloadItemTitle + " is installed. Choose Play below.";
            // The "Required for …" prefix appears only when the item was queued for another item.
            // During unpack the user is asked to keep the launcher open. A launcher (APP) item
            // warns about the restart.
            if (transferring) return (downloadRequiredFor == null ? "" : "Required for " + downloadRequiredFor + ". ") + (downloadPhase == "unpack" ? "Download finished. Keep Mod Machine open while installation completes." : downloadItemKind == "APP" ? "Mod Machine will restart when its update is ready. Return here afterward to install your game." : "Working automatically. No action needed. You can browse while this finishes.");
            if (checkingUpdates) return "Finding the latest available version. No action needed.";
            if (downloadItemKind == "MOD") return "Choose Update to download this release. Required game content is checked first.";
            if (platformUpdate != null) return "Update the launcher first. After it restarts, return to Downloads to continue with BRIROREL.";
            if (accountOwnsGame != true) return "Sign in with BRIROREL access or redeem a game code before installing.";
            if (!HasGameUpdate) return Runtime() == null ? "Choose Install below to download DC Aftermath." : "You can play now. Check for updates when you want a newer version.";
            return "Choose Update below. Your saves and settings will be kept.";
        }
        /// <summary>
        /// Does nothing when no banner label exists or it has been disposed. On the App updates
        /// page, launcher status replaces download text unless a transfer is running or one failed
        /// or paused. Failed and paused states are drawn in orange.
        /// </summary>
        void RefreshDownloadBanner()
        {
            if (transferBannerState == null || transferBannerState.IsDisposed) return;
            if (page == "App updates" && !transferring && downloadOutcome != "failed" && downloadOutcome != "paused")
            {
                transferBannerState.Text = checkingUpdates ? "Checking for updates" : platformUpdate != null ? "Update ready" : "Launcher update status";
                transferBannerHelp.Text = platformUpdate != null ? "Choose Update & restart below. Your games and saves stay installed." : platformStatus;
                return;
            }
            transferBannerState.Text = DownloadState();
            transferBannerState.ForeColor = downloadOutcome == "failed" || downloadOutcome == "paused" ? Color.FromArgb(255, 185, 90) : Accent;
            transferBannerHelp.Text = DownloadHelp();
            if (transferSummaryBar != null && !transferSummaryBar.IsDisposed)
            {
                // The bar shows the percentage of the current phase. Any phase other than verify
                // or unpack, including none, shows the download percentage.
                transferSummaryBar.Value = downloadPhase == "verify" ? verifyPercent : downloadPhase == "unpack" ? unpackPercent : downloadPercent;
                transferSummaryBar.FillColor = Accent;
            }
        }

        /// <summary>
        /// Every in-page navigation goes through ShowPage with true as its second argument.
        /// </summary>
        void Open(string target) { ShowPage(target, true); }
        /// <summary>
        /// Reads publisher access again from the account service, skipping the 30 s reuse window.
        /// </summary>
        System.Threading.Tasks.Task SyncAccess() { return RefreshAccountAccess(true); }
        /// <summary>
        /// The colour of a publishing status: accepted in the accent colour, work in progress in
        /// orange, changes requested in the warning colour, anything else muted.
        /// </summary>
        static Color StatusColor(string status)
        {
            return status == "accepted" ? Accent : status == "pending" || status == "publishing" ? UpdateOrange : status == "rejected" ? Color.FromArgb(255, 185, 90) : Muted;
        }
        /// <summary>
        /// Same as the basic label helper, with a fixed position for placing labels inside a card.
        /// </summary>
        static Label Label(string text, int width, int height, float size, Color color, Point location)
        {
            var label = Label(text, width, height, size, color); label.Location = location; return label;
        }
        /// <summary>
        /// A named action button that docks to the right edge of the card it is added to, so
        /// several actions line up side by side; added to the page itself (the paging "More") it
        /// flows in the page like its other rows.
        /// </summary>
        Button Button(string text, string name, Action action)
        {
            var button = Button(text, action, 180, false); button.Name = name;
            // Dock is set again on every parent change, so the button is right-docked in a card
            // but flows normally when added to a flow layout.
            button.ParentChanged += delegate { button.Dock = button.Parent is FlowLayoutPanel ? DockStyle.None : DockStyle.Right; };
            return button;
        }
        /// <summary>
        /// A card action: danger draws it in the red of the other destructive buttons, dockRight
        /// docks it to the card's right edge.
        /// </summary>
        Button Button(string text, bool danger, bool dockRight, Action action)
        {
            var button = Button(text, action, 180, false);
            // The danger colours replace the default colours of the shared button helper.
            if (danger) { button.BackColor = Color.FromArgb(155, 48, 62); button.ForeColor = Color.White; }
            if (dockRight) button.Dock = DockStyle.Right;
            return button;
        }
        /// <summary>
        /// Writes through a temporary file that is then swapped in, so the file is either old or
        /// new, never partial. File.Replace needs an existing target, hence Move on the first write.
        /// </summary>
        static void AtomicWrite(string path, string text)
        {
            // The folder is created first so the first write into a new Manifests folder works. A
            // .tmp file left by an earlier failed write is simply overwritten.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var temp = path + ".tmp"; File.WriteAllText(temp, text);
            if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
        }
        /// <summary>
        /// A downloaded upload to select, as "mod:" plus its folder under Launcher.StorageRoot()'s Mods,
        /// once the library list holds it.
        /// </summary>
        string selectedModId;
        /// <summary>
        /// Settings are saved before RefreshInstall reloads the list, so the saved library state
        /// includes the newly registered mod.
        /// </summary>
        void CommitState() { SaveLibrarySettings(); }
        /// <summary>
        /// Reloads the library list and selects the mod named by selectedModId when it is listed.
        /// </summary>
        void RefreshInstall()
        {
            // The list is reloaded first so a just-registered folder can be found.
            ReloadProjects();
            if (selectedModId == null) return;
            // Stripping "mod:" from "mod:Foo" gives the folder Mods\Foo under storage. A project
            // whose file sits directly in that folder, such as Mods\Foo\project.json, matches
            // regardless of case. If none matches, selectedModId is kept for a later reload.
            string folder = Path.GetFullPath(Path.Combine(Launcher.StorageRoot(), "Mods", selectedModId.Substring("mod:".Length)));
            foreach (var project in projects)
                if (string.Equals(Path.GetDirectoryName(Path.GetFullPath(project)), folder, StringComparison.OrdinalIgnoreCase)) { selected = project; selectedModId = null; break; }
        }
        /// <summary>
        /// Makes a downloaded upload a project the Library reads: the signed-in publisher's own
        /// mod (the Publishing list holds only their uploads), its Mods folder registered as a
        /// local library. Being user-created outside the primary library, it is the copy listed.
        /// </summary>
        void AddDownloadedMod(string folder, string title)
        {
            // The package manifest supplies the name, map and publisher. The project.json written
            // here replaces any that came in the archive, marks the mod as user-created, and
            // records the current account as owner.
            ModPackage package = MachineMods.Read(folder);
            File.WriteAllText(Path.Combine(folder, "project.json"), new JavaScriptSerializer().Serialize(new MachineProject { name = package.name, kind = "Mod", map = package.map, package = "mod-package.json", publisher = package.publisher, userCreated = true, ownerUserId = account.UserId }));
            MachineProjects.RegisterProjectLibrary(libraryRoot, folder, title);
        }
        /// <summary>
        /// Notices replace each other; only the latest text is shown.
        /// </summary>
        void Notify(string text) { notice.Text = text; }
        /// <summary>
        /// True when the control is this window or still sits inside it, i.e. the page that made it
        /// is still shown.
        /// </summary>
        bool IsAncestorOrSelf(Control control) { return control != null && !control.IsDisposed && (control == this || Contains(control)); }

        /// <summary>
        /// Static helpers for labels, hover feedback, screen-reader announcements and cleaning
        /// service text.
        /// </summary>
        static class MachineUi
        {
            /// <summary>
            /// A label that wraps its text within width and grows to fit it, never below
            /// minHeight; spacing is the gap kept below it.
            /// </summary>
            public static Label WrapLabel(string text, int width, float spacing, float size, Color color, int minHeight)
            {
                var label = Label(text, width, minHeight, size, color);
                label.AutoEllipsis = false; label.Margin = new Padding(0, 0, 0, (int)spacing);
                // The height comes from measuring the text with word wrapping at the given width.
                // Text that measures 52 pixels high with a minimum of 28 gets a 52-pixel label.
                label.Height = Math.Max(minHeight, TextRenderer.MeasureText(text, label.Font, new Size(width, int.MaxValue), TextFormatFlags.WordBreak).Height);
                return label;
            }
            /// <summary>
            /// Text from the service made safe to show: control characters become spaces, runs of
            /// white space collapse, and at most 48 characters (the catalog's name limit) remain.
            /// </summary>
            public static string Public(string text)
            {
                // \p{Cc} matches control characters and \s matches white space, and each run of
                // either becomes one space. For example, "A\t\nB" becomes "A B".
                var clean = System.Text.RegularExpressions.Regex.Replace(text ?? "", @"[\p{Cc}\s]+", " ").Trim();
                // A 60-character title keeps its first 48 characters, minus any trailing spaces
                // left by the cut.
                return clean.Length > 48 ? clean.Substring(0, 48).TrimEnd() : clean;
            }
            /// <summary>
            /// Lightens target while the pointer is over area or any of its children, and restores
            /// its colour when the pointer leaves.
            /// </summary>
            public static void TrackHover(Control area, Control target)
            {
                var normal = target.BackColor;
                // Each channel rises by 14, capped at 255. For example, (30, 30, 40) becomes (44,
                // 44, 54).
                var hover = Color.FromArgb(Math.Min(255, normal.R + 14), Math.Min(255, normal.G + 14), Math.Min(255, normal.B + 14));
                EventHandler enter = delegate { target.BackColor = hover; };
                // Moving from the card onto one of its labels raises MouseLeave on the card. The
                // colour is kept while the pointer is still inside the target, so hover does not
                // flicker across children.
                EventHandler leave = delegate { if (!target.IsDisposed && !target.ClientRectangle.Contains(target.PointToClient(Cursor.Position))) target.BackColor = normal; };
                area.MouseEnter += enter; area.MouseLeave += leave;
                // Children added later, like the labels added to a card right after this call, get
                // the same handlers as those already present.
                area.ControlAdded += delegate (object sender, ControlEventArgs e) { e.Control.MouseEnter += enter; e.Control.MouseLeave += leave; };
                foreach (Control child in area.Controls) { child.MouseEnter += enter; child.MouseLeave += leave; }
            }
            /// <summary>
            /// Gives the text to assistive technology as the control's description and raises a
            /// description change for it.
            /// </summary>
            public static void AnnounceForAccessibility(string text, Control control)
            {
                control.AccessibleDescription = text;
                var library = control as MachineLibrary;
                // AccessibilityNotifyClients is protected, but this nested class may call it
                // through a MachineLibrary reference. -1 refers to the control itself rather than
                // a child.
                if (library != null) library.AccessibilityNotifyClients(AccessibleEvents.DescriptionChange, -1);
            }
        }

        /// <summary>
        /// Downloads for the publishing pages, made as the signed-in account (its bearer token, read
        /// off the UI thread): the service lists and serves a publisher's own uploads. Each call uses
        /// its own WebClient, because one WebClient cannot run two requests at once.
        /// </summary>
        PublishingHttp Http { get { return new PublishingHttp(account); } }
        /// <summary>
        /// Wraps WebClient so each request carries the account's bearer token. Every call creates a
        /// fresh client, awaits the request and disposes the client when the request ends.
        /// </summary>
        sealed class PublishingHttp
        {
            readonly MachineAccount account;
            public PublishingHttp(MachineAccount account) { this.account = account; }
            async System.Threading.Tasks.Task<WebClient> Client()
            {
                // Reading the token may block, so it runs on a worker thread and the UI thread
                // stays free.
                string token = await System.Threading.Tasks.Task.Run(() => account.Token());
                var client = new WebClient { Encoding = System.Text.Encoding.UTF8 };
                client.Headers[HttpRequestHeader.Authorization] = "Bearer " + token;
                return client;
            }
            public async System.Threading.Tasks.Task<string> DownloadStringTaskAsync(Uri address)
            {
                // The client is disposed only after the awaited download completes, since the
                // using block spans the await.
                using (var client = await Client()) return await client.DownloadStringTaskAsync(address);
            }
            public async System.Threading.Tasks.Task DownloadFileTaskAsync(string address, string file)
            {
                // On failure the exception propagates to the caller, and the file at the path may
                // be left partly written.
                using (var client = await Client()) await client.DownloadFileTaskAsync(new Uri(address), file);
            }
        }
    }
}
