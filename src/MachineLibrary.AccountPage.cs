/*
 * Builds the account, report and profile pages of the launcher form, along with small handlers for
 * window chrome, transfers, utilities and the embedded Studio web view. Each page clears the
 * shared body panel, appends labels, fields and button rows, then calls Fit. Slow work such as
 * listing or submitting reports, saving the profile and the admin actions runs on Task.Run against
 * the account object, and the awaits resume on the UI thread. Generation counters, page checks or
 * IsDisposed checks drop results that arrive after the user has moved on. AccountPage redraws
 * itself after every toggle or action, and accountBusy and accountMessage carry the busy state and
 * the last result between redraws. Two helper classes turn HTML-bearing text into plain label text
 * and find the installed Studio components.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.VisualBasic;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace BRIROREL.Distribution {
    sealed partial class MachineLibrary : Form {
        /// <summary>
        /// Shows a loading label, then fetches the report list in the background. The generation
        /// taken here is compared after the await. For example, if this load takes generation 5 and
        /// the user opens New report (which bumps it to 6) before the list returns, 5 no longer
        /// matches and nothing is drawn over the newer page.
        /// </summary>
        async void RecentReportsPage() {
            Clear("Your reports", "");
            body.Controls.Add(Label("Loading your reports…", 900, 80, 12f, Muted));
            var generation = ++reportsGeneration;
            // Read before the await, so the image requests below use the account that was signed
            // in when the page was built.
            var email = account.Email;
            string json;
            try { json = await Task.Run(() => account.ListReports()); }
            catch (Exception error) {
                // The error path applies the same staleness test, so a late failure cannot replace
                // a page the user has already left.
                if (IsDisposed || generation != reportsGeneration || page != "Reports") return;
                Clear("Your reports", "");
                body.Controls.Add(Label("Could not load reports: " + StudioHtml.PlainText(error.Message), 900, 80, 12f, Accent));
                return;
            }
            if (IsDisposed || generation != reportsGeneration || page != "Reports") return;
            Clear("Your reports", "Your last 20 reports from the past 30 days.");
            // A JSON array comes back from JavaScriptSerializer as object[]. Any other shape fails
            // the cast and gives null, which is shown as an empty list.
            var rows = new JavaScriptSerializer().DeserializeObject(json) as object[];
            if (rows == null || rows.Length == 0) { body.Controls.Add(Label("You have not reported anything yet.", 900, 48, 12f, Muted)); Fit(); return; }
            // Each row must deserialize to a JSON object holding kind, id, status, created_at,
            // text and has_image. A missing key throws here.
            foreach (System.Collections.Generic.Dictionary<string, object> item in rows) {
                string kind = Convert.ToString(item["kind"]), id = Convert.ToString(item["id"]);
                // RoundtripKind keeps a trailing Z or offset in created_at as UTC. ToLocalTime
                // then shifts it to this PC's zone, and "g" prints the culture's short date and
                // short time.
                body.Controls.Add(Label(kind + " · " + Convert.ToString(item["status"]) + " · " + DateTime.Parse(Convert.ToString(item["created_at"]), null, System.Globalization.DateTimeStyles.RoundtripKind).ToLocalTime().ToString("g"), 900, 32, 13f, Accent));
                body.Controls.Add(Label(Convert.ToString(item["text"]), 900, 60, 11f, System.Drawing.Color.White));
                var divider = new Panel { Width = 900, Height = 1, Margin = new System.Windows.Forms.Padding(0, 8, 0, 8), BackColor = BorderColor };
                body.Controls.Add(divider);
                // Convert.ToBoolean takes a JSON true/false or a "true"/"false" string, and a null
                // value reads as false, so such rows get no picture box.
                if (Convert.ToBoolean(item["has_image"])) {
                    var picture = new PictureBox { Width = 420, Height = 236, MaximumSize = new System.Drawing.Size(640, 360), SizeMode = PictureBoxSizeMode.Zoom, BackColor = PanelColor, Cursor = Cursors.Hand };
                    // A click fetches and decodes the full image again instead of reusing the
                    // thumbnail. A failed fetch is ignored, and BeginInvoke moves the preview back
                    // to the UI thread, which disposes the decoded copy once the viewer closes.
                    EventHandler open = (s, a) => Task.Run(() => account.ReportImage(email, id)).ContinueWith(task => {
                        // A failed fetch simply leaves the thumbnail in place, with no message
                        // shown.
                        if (task.IsFaulted) return;
                        var image = DecodeReportImage(task.Result);
                        // The continuation runs off the UI thread. The decoded image is handed to
                        // the form's thread, and the using releases it once the modal viewer
                        // returns.
                        BeginInvoke(new System.Action(() => { using (image) PreviewReportImage(image); }));
                    });
                    picture.Click += open;
                    body.Controls.Add(picture);
                    // Receives the same email and generation as the page, so the thumbnail is tied
                    // to this particular build of the list.
                    LoadReportImage(picture, id, email, generation);
                    body.Controls.Add(Label("Select image to enlarge.", 900, 24, 10f, Muted));
                }
                // An empty 18-pixel panel that spaces one report from the next.
                body.Controls.Add(new Panel { Width = 900, Height = 18 });
            }
            Fit();
        }

        /// <summary>
        /// GDI+ needs the source stream for as long as an Image made by FromStream is alive.
        /// Copying it into a new Bitmap lets both the stream and the first image be disposed on
        /// return. Input that is not valid base64 throws FormatException before any decoding
        /// happens.
        /// </summary>
        static System.Drawing.Image DecodeReportImage(string encoded) {
            byte[] data = Convert.FromBase64String(encoded);
            using (var stream = new MemoryStream(data)) using (var image = System.Drawing.Image.FromStream(stream)) return new Bitmap(image);
        }
        /// <summary>
        /// The viewer is modal over this form. Disposing the viewer does not free the image, which
        /// stays owned by the caller.
        /// </summary>
        void PreviewReportImage(System.Drawing.Image image) {
            using (var viewer = new Form { Text="Report image", Size=new Size(1100,750), StartPosition=FormStartPosition.CenterParent, BackColor=BackColor })
            { viewer.Controls.Add(new PictureBox { Dock = DockStyle.Fill, Image = image, SizeMode = PictureBoxSizeMode.Zoom }); viewer.ShowDialog(this); }
        }

        /// <summary>
        /// Bumping reportsGeneration makes any RecentReportsPage load still in flight discard its
        /// result. clientId is made once per page build, so every submit attempt from this page,
        /// including a retry after a failure, carries the same id.
        /// </summary>
        void NewReportPage() {
            reportsGeneration++;
            Clear("New report", "Report a BRIROREL bug or request a feature. Attach an image to show the problem.");
            var email = account.Email;
            var clientId = "launcher-" + Guid.NewGuid().ToString("N");
            body.Controls.Add(Label("Type", 900, 26, 11f, Muted));
            var kind = new System.Windows.Forms.ComboBox { Width = 280, DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList };
            kind.Items.AddRange(new object[]{"Bug","Feature request"}); kind.SelectedIndex=0; body.Controls.Add(kind);
            var mod = AccountField("Game / mod ID", "brirorel", 100);
            body.Controls.Add(Label("What happened? What did you expect?", 900, 30, 11f, Muted));
            // MaxLength caps what can be typed or pasted at 4096 characters, and that capped text
            // is what gets sent.
            var text = new TextBox { Width = 900, Height = 160, MaxLength = 4096, Multiline = true, BorderStyle = BorderStyle.None, ScrollBars = ScrollBars.None, BackColor = PanelColor, ForeColor = Color.White };
            body.Controls.Add(text);
            var picture = new PictureBox { Width = 420, Height = 236, MaximumSize = new System.Drawing.Size(640, 360), SizeMode = PictureBoxSizeMode.Zoom, BackColor = PanelColor, Visible = false };
            // Frees the preview bitmap when the picture box itself is disposed, so clearing the
            // page does not leave a GDI+ image behind.
            body.Controls.Add(picture); picture.Disposed += (s,a)=>picture.Image?.Dispose();
            // Base64 of the attached file's raw bytes, shared by the attach, remove and submit
            // closures. An empty string means no image is attached.
            string encoded = "";
            var status = Label("Optional image: PNG, JPEG or BMP (up to 20 MB).", 900, 44, 11f, Muted); body.Controls.Add(status);
            var row = Row(58);
            row.Controls.Add(Button("Attach image", () => {
                using (var dialog = new OpenFileDialog { Filter = "Images|*.png;*.jpg;*.jpeg;*.bmp", Title="Attach report image" }) {
                    if (dialog.ShowDialog(this)!=DialogResult.OK) return;
                    // 20 × 1,048,576 = 20,971,520 bytes. A larger file is rejected from its size
                    // alone, before any of it is read.
                    if (new FileInfo(dialog.FileName).Length>20*1048576) { notice.Text="Image may not exceed 20 MiB."; return; }
                    byte[] data = File.ReadAllBytes(dialog.FileName);
                    // Decoding the file confirms it is an image. The old preview is disposed
                    // before it is replaced, and encoded below is set only after this line
                    // completes.
                    using (var stream = new MemoryStream(data)) using (var loaded = System.Drawing.Image.FromStream(stream)) { picture.Image?.Dispose(); picture.Image=new Bitmap(loaded); }
                    // The original file bytes are sent, not the re-encoded preview bitmap.
                    encoded=Convert.ToBase64String(data); picture.Visible=true; status.Text=Path.GetFileName(dialog.FileName); Fit();
                }
            }, 170, false));
            row.Controls.Add(Button("Remove image", () => { picture.Image?.Dispose(); picture.Image=null; picture.Visible=false; encoded=""; Fit(); }, 170, false));
            var submitRow = Row(58);
            // Declared as null first so the click lambda can refer to its own button to disable
            // and re-enable it.
            Button submit = null;
            submit = Button("Submit report", async () => {
                // Disabled for the length of the request, which blocks a second submit while the
                // first is awaited.
                submit.Enabled=false; notice.Text="Submitting report…";
                try {
                    // Index 0 of the type box ("Bug") is sent as "bug", and every other selection
                    // as "feature".
                    string result = await Task.Run(() => account.SubmitReport(email, kind.SelectedIndex==0 ? "bug" : "feature", mod.Text, text.Text, encoded, clientId));
                    var response = new JavaScriptSerializer().DeserializeObject(result) as System.Collections.Generic.Dictionary<string,object>;
                    // The reply must be a JSON object holding a duplicate key, otherwise an
                    // exception lands in the catch below. A true value changes only the wording of
                    // the dialog that follows.
                    bool duplicate=Convert.ToBoolean(response["duplicate"]);
                    // The fields are cleared only after a successful reply. A failure keeps the
                    // text and image so the user can retry.
                    text.Text=""; picture.Image?.Dispose(); picture.Image=null; picture.Visible=false; encoded="";
                    MessageBox.Show(this, duplicate ? "That report has already been submitted." : "Thank you. Your report was submitted.", "Report submitted", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    ReportsPage();
                } catch(Exception error) { Log("Report failed: " + error.Message); notice.Text=error.Message; submit.Enabled=true; }
            }, 190, true);
            // Cancel leaves without sending and discards any typed text or image.
            submitRow.Controls.Add(submit); submitRow.Controls.Add(Button("Cancel", () => ReportsPage(), 140, false));
            Fit();
        }
        /// <summary>
        /// AccountField with password masking.
        /// </summary>
        TextBox AccountField(string label, string value, int max, bool password) { var box = AccountField(label, value, max); box.UseSystemPasswordChar = password; return box; }
        /// <summary>
        /// The Publishing entry of the side navigation.
        /// </summary>
        Control publishTab { get { return navigation["Publishing"]; } }
        /// <summary>
        /// The divider colour, as the header's rule.
        /// </summary>
        static readonly Color BorderColor = Color.FromArgb(39, 49, 56);
        /// <summary>
        /// Appends a timestamped line to mod-machine.log in the working directory. A failed write
        /// is ignored, so logging never breaks the page that logs.
        /// </summary>
        void Log(string message) {
            // Each line is a yyyy-MM-dd HH:mm:ss local timestamp, two spaces, then the message.
            // The file sits in the parent folder of libraryRoot.
            try { File.AppendAllText(Path.Combine(Path.GetDirectoryName(libraryRoot), "mod-machine.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + message + Environment.NewLine); }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
        /// <summary>
        /// Adds a muted label to the body and the box to a new row, then returns the box so callers
        /// can read its Text later. max defaults to 256 characters.
        /// </summary>
        TextBox AccountField(string label, string value, int max = 256) {
            body.Controls.Add(Label(label, 900, 24, 11f, Muted));
            var box = new TextBox { Text = value, MaxLength = max, Width = 520, Height = 32, BackColor = PanelColor, ForeColor = Color.White, BorderStyle = BorderStyle.FixedSingle, AccessibleName = label };
            Row(48).Controls.Add(box); return box;
        }
        /// <summary>
        /// Renders the optional publisher block inside AccountPage. The saved profile is read
        /// synchronously on the UI thread to prefill the company name and show the current upload.
        /// </summary>
        async void PublishingProfileFields() {
            var current = account.ReadProfile();
            body.Controls.Add(Label("Publisher display details", 900, 34, 17f, Color.White));
            var company = AccountField("Company", current.company, 120);
            body.Controls.Add(Label("Publisher profile picture (optional square PNG)", 900, 24, 11f, Muted));
            var picturePath = new TextBox { ReadOnly = true, Width = 620, Height = 32, BackColor = PanelColor, ForeColor = Color.White, BorderStyle = BorderStyle.FixedSingle, AccessibleName = "Publisher profile picture path" };
            // The chosen path is only recorded here. It is read and validated when the profile is
            // saved.
            var pictureRow = Row(48); pictureRow.Controls.Add(picturePath); pictureRow.Controls.Add(Button("Choose PNG…", () => { using (var dialog = new OpenFileDialog { Filter = "PNG files|*.png|Images|*.png;*.jpg;*.jpeg;*.bmp", Title="Choose profile picture" }) if (dialog.ShowDialog(this)==DialogResult.OK) { picturePath.Text=dialog.FileName; notice.Text="Selected "+Path.GetFileName(dialog.FileName)+"."; } }, 160, false));
            if (!String.IsNullOrEmpty(current.picture)) body.Controls.Add(Label("Current upload: " + current.picture, 900, 24, 10f, Muted));
            var row = Row(58);
            row.Controls.Add(Button("Save publisher profile", async () => {
                // Sets busy and redraws first, so every body control is disabled while the picture
                // is checked and the profile is saved.
                accountBusy = true; AccountPage();
                string message; byte[] picture = null; string name = current.picture;
                // The picture is opened on a worker thread and must be square, with a side from
                // 128 to 4096 pixels. For example, 512×512 passes, while 512×500 and 100×100
                // throw. Without a chosen path, picture stays null and the current name is sent
                // unchanged.
                try { if (!String.IsNullOrWhiteSpace(picturePath.Text)) { picture = await Task.Run(() => { using (var image = System.Drawing.Image.FromFile(picturePath.Text)) { if (image.Width!=image.Height||image.Width<128||image.Width>4096) throw new InvalidOperationException("Profile picture must be a square between 128 and 4,096 pixels."); return File.ReadAllBytes(picturePath.Text); } }); name = Path.GetFileNameWithoutExtension(picturePath.Text)+".png"; }
                    // SaveProfile runs after the await, back on the UI thread. Any exception from
                    // the check or the save becomes the message shown.
                    account.SaveProfile(company.Text, name, picture); message = "Your account details were saved."; }
                catch (Exception error) { message = error.Message; }
                // A form closed during the save gets no redraw. Otherwise the busy flag is cleared
                // and the page is rebuilt with the result.
                if (IsDisposed) return; accountBusy=false; accountMessage=message; AccountPage();
            }, 230, true)); row.Controls.Add(Button("Cancel", () => AccountPage(), 140, false));
        }
        /// <summary>
        /// Adds a read-only, selectable path box with Open and Copy buttons for one folder.
        /// </summary>
        void ProfileFolder(string title, string path) {
            body.Controls.Add(Label(title, 900, 26, 12f, Color.White));
            var box = new TextBox { Text = path, ReadOnly = true, Width = 900, Height = 32, BackColor = PanelColor, ForeColor = Color.White, BorderStyle = BorderStyle.FixedSingle, AccessibleName = title };
            body.Controls.Add(box);
            var row = Row(58);
            // Enabled is set from whether the folder exists when the page is built, and the shell
            // opens the path with its default handler.
            var open = Button("Open folder", () => { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); }, 150, false); open.Enabled = Directory.Exists(path); row.Controls.Add(open);
            row.Controls.Add(Button("Copy path", () => Clipboard.SetText(path), 140, false));
        }
        /// <summary>
        /// Rebuilds the whole account page from the sign-in state and the show… toggles. Every
        /// button that changes state ends by calling it again.
        /// </summary>
        void AccountPage() {
            Clear(account.SignedIn ? "Your profile" : "Sign in", account.SignedIn ? account.Email : "Your Mod Machine account");
            RefreshProfile();
            if (account.SignedIn) {
                // The date shown is the saved sign-in expiry, converted from UTC to this PC's time
                // zone.
                body.Controls.Add(Label("Signed in · " + (accountAdmin ? "Administrator" : "Player") + " · Sign in again by " + account.SignInExpiresUtc.ToLocalTime().ToString("MMM d, yyyy"), 900, 36, 12f, Muted));
                Row(54).Controls.Add(Button("Log out", async () => await AccountAction(() => {
                    // A failed server logout still yields a message, since the catch turns the
                    // error into "signed out locally" text.
                    try { account.Logout(); return "Signed out."; }
                    catch(Exception error) { return "Signed out locally; " + error.Message; }
                }), 120, false));
            }
            // Signed out, the message always shows. Signed in, it shows unless it is blank or one
            // of the two routine sign-in messages.
            if (!account.SignedIn || (!String.IsNullOrWhiteSpace(accountMessage) && accountMessage != "Sign in with your email and password." && accountMessage != "Signed in.")) body.Controls.Add(Label(accountMessage, 900, 48, 12f, Accent));
            if (!account.SignedIn) {
                // authMode has no initial value; the signed-out page opens on sign-in.
                if (authMode == null) authMode = "login";
                AuthPanel();
                body.Controls.Add(Label("Sign-in stays saved for 90 days. Passwords are never saved on this PC. Email verification is used for new accounts and password recovery.", 900, 60, 11f, Muted));
            }
            else {
                body.Controls.Add(Label("Publishing", 900, 38, 18f, Color.White));
                body.Controls.Add(Label(PublisherEnabled ? "Studio access enabled" : "Studio access requires administrator approval", 900, 30, 12f, Muted));
                var profileRow = Row(54);
                profileRow.Controls.Add(Button(showPublishingProfile ? "Hide publishing details" : "Company & publisher", () => { showPublishingProfile = !showPublishingProfile; AccountPage(); }, 230, false));
                profileRow.Controls.Add(Button("Refresh access", async () => {
                    notice.Text="Refreshing Studio access…";
                    // After the access refresh, the cached admin and publisher flags are copied
                    // from the account, the account is saved, and the Publishing navigation entry
                    // is shown or hidden. If Publishing is the current page, it is re-rendered
                    // too. Any failure only sets the notice, and the page is redrawn either way.
                    try { await Task.Run(() => account.RefreshAccess()); accountAdmin=account.IsAdministrator; accountPublisher=account.PublisherReady; publisherAccessEmail=account.PublisherAccessEmail; account.Save(); publishTab.Visible=PublisherEnabled; if (PublisherEnabled && page=="Publishing") Publishing(null); notice.Text="Studio access refreshed."; } catch(Exception error) { notice.Text=error.Message; }
                    AccountPage();
                }, 160, false));
                if (showPublishingProfile) PublishingProfileFields();
                body.Controls.Add(Label("On this computer", 900, 38, 18f, Color.White));
                var folderRow = Row(48);
                folderRow.Controls.Add(Button(showProfileFolders ? "Hide local folders" : "Local folders", () => { showProfileFolders=!showProfileFolders; AccountPage(); }, 190, false));
                // All three folder blocks are always built. The loop below hides everything added
                // since this count when the toggle is off.
                int profileFolderStart=body.Controls.Count;
                ProfileFolder("Working directory", Path.GetDirectoryName(libraryRoot));
                ProfileFolder("Games directory", installFolder);
                ProfileFolder("Mods and projects", libraryRoot);
                // The range covers every control the three ProfileFolder calls appended, however
                // many that is, so the toggle never has to track them one by one.
                for (int i=profileFolderStart;i<body.Controls.Count;i++) body.Controls[i].Visible=showProfileFolders;
                var supportRow=Row(48);
                supportRow.Controls.Add(Button(showProfileSupport ? "Hide reporting details" : "Privacy & diagnostics", () => { showProfileSupport=!showProfileSupport; AccountPage(); }, 230, false));
                if (showProfileSupport) {
                    body.Controls.Add(Label("Mod Machine reports installations, game launches, session length, average gameplay FPS and earned career points to administrators. Raw logs stay local.", 900, 60, 12f, Muted));
                    body.Controls.Add(Label("Optional PC report: share CPU, GPUs and drivers, RAM and Windows version with administrators. No serial numbers or computer name. Replaces your previous PC report.", 900, 64, 12f, Muted));
                    Row(58).Controls.Add(Button("Share PC specifications", async () => {
                        // The busy redraw shows the progress message and disables the page while
                        // hardware details are collected and sent in the background.
                        accountBusy=true; accountMessage="Collecting PC details…"; AccountPage();
                        string message;
                        try { await Task.Run(() => account.ReportHardware(HardwareReport.Collect())); message="Your PC specifications were shared."; }
                        catch(Exception error) { message=error.Message; }
                        if (IsDisposed) return; accountBusy=false; accountMessage=message; AccountPage();
                    }, 240, false));
                }
                if (accountAdmin) {
                    var adminRow=Row(58);
                    adminRow.Controls.Add(Button(showProfileAdmin ? "Hide administration" : "Administration", () => { showProfileAdmin=!showProfileAdmin; AccountPage(); }, 210, false));
                }
                if (accountAdmin && showProfileAdmin) {
                    body.Controls.Add(Label("Administration · DC Aftermath", 900, 36, 17f, Color.White));
                    // These boxes only cap typing at 5 and 3 characters. The ranges in the labels
                    // are not checked here, and the raw text is passed on.
                    var uses = AccountField("Maximum redemptions (1–10000)", "1", 5);
                    var days = AccountField("Code expires after days (1–365)", "30", 3);
                    Row(58).Controls.Add(Button("Create activation code", async () => {
                        accountBusy=true; accountMessage="Creating code…"; AccountPage();
                        // The reply must be a JSON object with activation_code and id. Both values
                        // are put into the message, which the read-only box below shows so they
                        // can be copied.
                        string message; try { var result=await Task.Run(() => account.CreateActivation(uses.Text, days.Text)); var js=new JavaScriptSerializer().DeserializeObject(result) as Dictionary<string,object>; message="Released "+Convert.ToString(js["activation_code"])+" (one use); this is your last chance to copy it. ID: "+Convert.ToString(js["id"])+"."; } catch(Exception error) { message=error.Message; }
                        accountBusy=false; accountMessage=message; AccountPage();
                    }, 220, true));
                    // A read-only multiline echo of accountMessage, so codes and IDs from admin
                    // actions can be selected and copied.
                    body.Controls.Add(new TextBox { Text=accountMessage, ReadOnly=true, Multiline=true, Width=900, Height=80, BackColor=PanelColor, ForeColor=Color.White, ScrollBars=ScrollBars.Vertical });
                    var uid = AccountField("Player account UUID (from Supabase Users)", "", 36);
                    var adminActions = Row(58);
                    // Each iteration's lambda captures its own remove value, so one loop yields a
                    // Grant button (false) and a Revoke button (true).
                    foreach (bool remove in new[] { false, true }) {
                        adminActions.Controls.Add(Button(remove ? "Revoke access" : "Grant access", async () => {
                            accountBusy=true; accountMessage=(remove?"Revoking ":"Granting ")+"Dark Color access…"; AccountPage();
                            string result; try { result=await Task.Run(() => account.SetAccess(uid.Text, "brirorel", remove)); } catch(Exception error) { result=error.Message; }
                            accountBusy=false; accountMessage=result; AccountPage();
                        }, 160, false));
                    }
                    var cid = AccountField("Activation code ID to disable", "", 36);
                    Row(58).Controls.Add(Button("Disable code", async () => {
                        accountBusy=true; accountMessage="Disabling code…"; AccountPage();
                        string result; try { result=await Task.Run(() => account.DisableActivation(cid.Text)); } catch(Exception error) { result=error.Message; }
                        accountBusy=false; accountMessage=result; AccountPage();
                    }, 160, false));
                }
            }
            // Setting Enabled on the top-level body controls also disables the controls inside
            // each row. While an action or a transfer runs, the whole page takes no clicks.
            foreach (Control control in body.Controls) control.Enabled=!accountBusy && !transferring;
            Fit();
        }
        /// <summary>
        /// A health request with no token, returning the raw reply text.
        /// </summary>
        string VerifyStudio() { return StudioRequest("/api/health", null, null); }
        string DownloadStudioPackage() {
            // Each progress text is sent to the notice label on the UI thread, and skipped once
            // the form is disposed.
            return StudioPackage.Ensure(text => { if (!IsDisposed) BeginInvoke(new System.Action(() => notice.Text = text)); });
        }
        static bool EditorEntry(UtilityEntry entry) { return entry.id == "mme"; }

        string ValidateStudioEndpoint() {
            return StudioRequest("/api/health", null, null);
        }

        /// <summary>
        /// Unlike the health checks, the access request carries the account's token.
        /// </summary>
        string RefreshStudioAccess() { return StudioRequest("/api/access", account.Token(), null); }
        static void UpdateWindows() { Process.Start(new ProcessStartInfo("ms-settings:windowsupdate") { UseShellExecute = true }); }
        static void WindowsDetails() { Process.Start(new ProcessStartInfo("winver.exe") { UseShellExecute = true }); }
        void ResetStudio() { OpenStudioAgent(); }
        void ShowStudioSetup() { StudioSetup(); }
        void OpenStudioUrl() { OpenStudioAgent(); }
        void StudioNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs args) {
            Uri uri;
            if (!Uri.TryCreate(args.Uri, UriKind.Absolute, out uri) || uri.GetLeftPart(UriPartial.Authority) != studioEndpoint) args.Cancel = true;
        }
        /// <summary>
        /// Marking the request handled with no new window set means the pop-up is never opened.
        /// </summary>
        static void StudioNewWindow(object sender, CoreWebView2NewWindowRequestedEventArgs args) { args.Handled = true; }
        /// <summary>
        /// Every permission the page asks for is refused.
        /// </summary>
        static void StudioPermission(object sender, CoreWebView2PermissionRequestedEventArgs args) { args.State = CoreWebView2PermissionState.Deny; }
        void ShowStatus() { Publishing(null); }
        static bool ActionBusy(UtilityEntry entry) { return entry.busy; }
        static bool UpdateBusy(UtilityEntry entry) { return entry.busy; }
        /// <summary>
        /// Does nothing while utilities are unavailable, a download phase is set, or update names
        /// are queued. Each run takes a new generation, and a later run makes an earlier one drop
        /// its render.
        /// </summary>
        async Task RefreshUtilities() {
            if (!CanUseUtilities || downloadPhase != "" || queuedUpdateNames.Count != 0) return;
            var generation = ++utilityGeneration;
            // Entries matched by EditorEntry are left out of the snapshot before any checks are
            // made.
            var snapshot = utilityShelf.DiscoverInstalled().Where(entry => !EditorEntry(entry)).ToArray();
            if (snapshot.Length == 0) { notice.Text = "No Mod Machine tools found. Install & Launch downloads them on first use."; return; }
            await Task.Run(() => {
                // Release checks run one entry after another on a single worker thread, and the UI
                // is touched only after they finish.
                foreach (var entry in snapshot) CheckUtilityRelease(entry);
            });
            if (IsDisposed || generation != utilityGeneration) return;
            RenderUtilities();
        }
        static bool HasUpdate(UtilityEntry entry) { return entry.HasUpdate; }
        static string QueuedText(Tuple<string,Func<Task>> task) { return task.Item1; }
        bool CompletedUpdateStillStaged() { return !IsDisposed && downloadOutcome == "complete"; }
        /// <summary>
        /// Drops the first queued name and clears the outcome, so CompletedUpdateStillStaged turns
        /// false.
        /// </summary>
        void ForgetCompletedUpdate(string name) { queuedUpdateNames.RemoveAt(0); downloadOutcome = ""; }
        static bool ActionBusy2(UtilityEntry entry) { return entry.busy; }
        bool HasDarkColorAccess() { return account.HasGame("brirorel"); }

        static void OpenEngine(Updater u) { u.OpenStandaloneEngine(); }
        static void OpenHost(Updater u) { u.OpenServer(); }
        static void OpenServer(Updater u) { u.OpenServer(); }
        static bool MmeCandidate(UtilityEntry entry) { return entry.id == "mme"; }
        static bool ServerCandidate(UtilityEntry entry) { return entry.id == "brirorel-server"; }

        /// <summary>
        /// Only a left-button press releases mouse capture and sends the native message to this
        /// form's own handle.
        /// </summary>
        void Drag(object s, MouseEventArgs e) { if (e.Button == MouseButtons.Left) { ReleaseCapture(); SendMessage(Handle, 0xA1, (IntPtr)0x2, IntPtr.Zero); } }
        void OpenAccount() { ShowPage("Account", true); }
        void MinimizeWindow() { WindowState = FormWindowState.Minimized; }
        void ToggleMaximize() { WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized; }
        /// <summary>
        /// The action button is pinned 174 px from the strip's right edge, and the text gets the
        /// rest minus 200, with a floor of 120. For an 800 px strip the button sits at x = 626 and
        /// the text is 600 wide. At 250 px the text keeps 120.
        /// </summary>
        void UpdateStripResized(object s, EventArgs e) { updateStripAction.Location = new Point(updateStrip.Width - 174, 8); updateStripText.Width = Math.Max(120, updateStrip.Width - 200); }
        void BodyResized(object s, EventArgs e) { Fit(); }
        void CheckSignIn(object s, EventArgs e) {
            // A lapsed sign-in leads to the account page, except during startup maintenance,
            // during a transfer, or while already on Account or Library.
            if (!account.SignedIn && !startupMaintenance && !transferring && page != "Account" && page != "Library") {
                accountMessage = "Please sign in again. Saved sign-in lasts 90 days.";
                ShowPage("Account", true);
            }
        }
        void LibraryClosing(object s, FormClosingEventArgs e) {
            if (transferring) {
                // The close is vetoed and the transfer is asked to cancel. closeAfterTransfer
                // records that the user wanted to close.
                e.Cancel = true; closeAfterTransfer = true; transferCancellation.Cancel();
                transferStatus = "Stopping safely before closing…"; RefreshTransfer();
            }
        }
        /// <summary>
        /// libraryRoot is added to the shared libraries only when a workspace is set, and discovery
        /// progress messages are discarded.
        /// </summary>
        List<string> DiscoverProjects() { var shared = MachineProjects.SharedLibraries; if (workspace != null) MachineProjects.RegisterLibrary(shared, libraryRoot); return MachineProjects.Discover(libraryRoot, shared, m => {}); }
        bool ProjectsSupported() { return account.HasGame("brirorel"); }
        static bool HasPackage(string x) { return MachineProjects.Read(x).package != null; }
        void ShowTransfer(Tuple<string,int> p) { transferStatus = p.Item1; transferPercent = p.Item2; RefreshTransfer(); }
        /// <summary>
        /// A fresh Updater is built for each check, with no cancellation, and disposed once
        /// CheckMods returns.
        /// </summary>
        CloudMods CheckMods() { using (var u = new Updater(config, installFolder, CancellationToken.None, null, null)) return u.CheckMods(); }
        static bool IsPackage(string x) { return MachineProjects.Read(x).package != null; }
        static bool ActionBusy3(UtilityEntry entry) { return entry.busy; }
        bool DarkColorAccess() { return account.HasGame("brirorel"); }
        void ShowTransfer2(Tuple<string,int> p) { transferStatus = p.Item1; transferPercent = p.Item2; RefreshTransfer(); }
        void ShowTransferSpeed(string p) { transferSpeed = p; RefreshTransfer(); }
        void RefreshDownloadLaneUi() { RefreshDownloadLanes(downloadLanePanel, downloadLanes); }
        /// <summary>
        /// The phase name chooses which percent field receives the value. For example, ("download",
        /// 40) sets downloadPercent to 40, while an unknown phase only replaces downloadPhase.
        /// </summary>
        void ShowPhaseProgress(Tuple<string,int> p) { downloadPhase=p.Item1; if(p.Item1=="verify")verifyPercent=p.Item2; else if(p.Item1=="download") downloadPercent=p.Item2; else if(p.Item1=="unpack") unpackPercent=p.Item2; RefreshTransfer(); }
    }
    /// <summary>
    /// Text that may carry HTML (a service's error page, markup in a message) made plain for a
    /// Label: scripts, styles and tags dropped, entities decoded, whitespace runs collapsed.
    /// </summary>
    internal static class StudioHtml {
        /// <summary>
        /// Null or empty input gives "". Script and style blocks go first, then every other tag,
        /// and entities are decoded only after the tags are gone. Decoding late keeps an encoded
        /// "&amp;lt;b&amp;gt;" as visible text instead of stripping it. For example, "&lt;p&gt;Bad
        /// &amp;amp; &lt;b&gt;gateway&lt;/b&gt;&lt;/p&gt;" becomes "Bad &amp; gateway".
        /// </summary>
        public static string PlainText(string text) {
            if (string.IsNullOrEmpty(text)) return "";
            // \1 makes the closing tag match the opening name, .*? stops at the first such close,
            // and Singleline lets the match cross line breaks.
            string plain = System.Text.RegularExpressions.Regex.Replace(text, "<(script|style)\\b[^>]*>.*?</\\1\\s*>", " ", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Singleline);
            plain = System.Text.RegularExpressions.Regex.Replace(plain, "<[^>]*>", " ");
            plain = System.Net.WebUtility.HtmlDecode(plain);
            // The space-replaced tags and any line breaks collapse to single spaces, and the ends
            // are trimmed.
            return System.Text.RegularExpressions.Regex.Replace(plain, "\\s+", " ").Trim();
        }
    }
    /// <summary>
    /// The Studio agent components (runtime\node.exe and server.mjs) come with the Studio-enabled
    /// launcher package under %LOCALAPPDATA%\ModMachine\StudioComponents\&lt;version&gt;. Ensure finds
    /// the installed set: the component version this launcher expects first, else the newest
    /// complete one. No download source for them exists, so a missing set is an error.
    /// </summary>
    internal static class StudioPackage {
        /// <summary>
        /// Compared exactly with the component folder names when choosing a set.
        /// </summary>
        public const string ComponentVersion = "1.5.65";
        /// <summary>
        /// Only complete sets are considered. Ordering by the boolean name test puts an exact
        /// ComponentVersion folder first, and newer LastWriteTimeUtc breaks the remaining ties. For
        /// example, if the matching folder lacks server.mjs, the newest complete folder is used. A
        /// missing root gives an empty array and the IOException below.
        /// </summary>
        public static string Ensure(Action<string> progress) {
            progress("Checking Studio components…");
            string components = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ModMachine", "StudioComponents");
            DirectoryInfo[] sets = Directory.Exists(components) ? new DirectoryInfo(components).GetDirectories() : new DirectoryInfo[0];
            DirectoryInfo found = sets.Where(Complete).OrderByDescending(set => set.Name == ComponentVersion).ThenByDescending(set => set.LastWriteTimeUtc).FirstOrDefault();
            if (found == null) throw new IOException("Studio agent components are not installed. Install the Studio-enabled launcher package.");
            // Progress is reported on the calling thread, so the caller's callback has to move the
            // text to the UI.
            progress("Studio components " + found.Name + " ready.");
            return found.FullName;
        }
        /// <summary>
        /// Both files must be present, and a folder missing either is skipped.
        /// </summary>
        static bool Complete(DirectoryInfo set) { return File.Exists(Path.Combine(set.FullName, "runtime", "node.exe")) && File.Exists(Path.Combine(set.FullName, "server.mjs")); }
    }
}
