using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Security;
using Microsoft.VisualBasic;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Management;
namespace BRIROREL.Distribution {
internal sealed partial class MachineLibrary : Form {
    /// <summary>
    /// Fonts are replaced only when the unit or size differs, so controls that already match keep
    /// their Font. The method recurses into every child, including normalized ones.
    /// </summary>
    void NormalizeDesignInputs(Control root) { foreach (Control child in root.Controls) { if ((child is TextBox || child is ComboBox) && (child.Font.Unit != GraphicsUnit.Pixel || child.Font.Size != 14f)) child.Font = new Font("Segoe UI", 14, FontStyle.Regular, GraphicsUnit.Pixel); NormalizeDesignInputs(child); } }
    /// <summary>
    /// The menu is disposed with the form, and it unhooks that handler when it goes first so the
    /// form no longer holds it. On close, disposal is posted with BeginInvoke so it runs after the
    /// Closed handlers return. BeginInvoke needs a live handle, so it is skipped once the form is
    /// disposed, which the form's own handler covers.
    /// </summary>
    void DisposeMenuAfterClose(ContextMenuStrip menu) { EventHandler ownerDisposed = delegate { menu.Dispose(); }; Disposed += ownerDisposed; menu.Disposed += delegate { Disposed -= ownerDisposed; }; menu.Closed += delegate { if (IsHandleCreated && !IsDisposed) BeginInvoke((Action)delegate { if (!menu.IsDisposed) menu.Dispose(); }); }; }
    /// <summary>
    /// A path with no mod update is shown as the game. Its version is "" when no game update is
    /// known.
    /// </summary>
    void ReviewTitleUpdate(string path) { selected = path; var update = AvailableModUpdate(path); downloadsDetail = true; SetDownloadItem(update == null ? "GAME" : "MOD", update == null ? "DC Aftermath" : update.name, update == null ? gameUpdate == null ? "" : gameUpdate.available : update.version, update == null ? null : update.id, null); ShowPage("Downloads", true); }
    static void AttachModBadge(PictureBox picture) {
        // The badge is 54×24 px and sits 10 px from the top and right edges. For example, at a
        // width of 300 it spans x 236–290. Widths under 64 clamp it to x 0.
        picture.Paint += delegate(object sender, PaintEventArgs args) { var badge = new Rectangle(Math.Max(0, picture.ClientSize.Width - 64), 10, 54, 24); using (var brush = new SolidBrush(Color.FromArgb(230, 18, 25, 29))) args.Graphics.FillRectangle(brush, badge); using (var typeface = new Font("Segoe UI", 12, FontStyle.Bold, GraphicsUnit.Pixel)) TextRenderer.DrawText(args.Graphics, "MOD", typeface, badge, Color.FromArgb(193, 245, 106), TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding); };
        picture.AccessibleDescription = "Mod artwork";
    }
    void DownloadsPage(bool appOnly = false) {
        Clear(appOnly ? "Mod Machine update" : (transferring || downloadOutcome != "") ? "Updates" : "Update details", "Games, engine and launcher. One place.");
        // A running transfer keeps its outcome, and only an idle page clears it.
        Row(48).Controls.Add(Button("All updates", delegate { downloadsDetail = false; if (!transferring) downloadOutcome = ""; UpdatesHome(); }, 145, false));
        bool modItem = downloadItemKind == "MOD";
        // During a transfer the page always shows the transferring item, never the launcher-only
        // view.
        if (transferring) appOnly = false;
        // App versions fall back to the running launcher version in three parts. Other items fall
        // back from the item's version to gameUpdate.available, then to displayedVersion.
        string title = appOnly ? "Mod Machine" : downloadItemTitle, kind = appOnly ? "APP / LAUNCHER" : downloadItemKind + (modItem ? " FOR BRIROREL AFTERMATH" : ""), version = appOnly ? platformUpdate == null ? Updater.LauncherVersion.ToString(3) : platformUpdate.version : string.IsNullOrEmpty(downloadItemVersion) ? gameUpdate == null ? displayedVersion : gameUpdate.available : downloadItemVersion; Image art = appOnly || downloadItemKind == "APP" ? logo : modItem ? ModArtwork(downloadItemId, downloadItemVersion) : cover;
        var headline = DownloadBanner(title, kind, version, art, DownloadState(), DownloadHelp(), out transferBannerState, out transferBannerHelp);
        body.Controls.Add(headline);
        transferSummaryBar = new MachineProgress { Dock = DockStyle.Bottom, Height = 8, Visible = transferring || downloadOutcome != "" }; headline.Controls.Add(transferSummaryBar);
        if (!transferring && appOnly) {
            transferBannerState.Text = checkingUpdates ? "Checking for updates" : platformUpdate != null ? "Update ready" : "Launcher update status";
            transferBannerHelp.Text = platformUpdate != null ? "Choose Update & restart below. Your games and saves stay installed." : platformStatus; }
        var buttons = Row(58);
        if (transferring) {
            // Pausing cancels the token and marks the outcome "paused" before refreshing. It is
            // disabled while uninstalling.
            string pauseLabel = downloadItemKind == "APP" ? "Cancel update" : "Pause download"; var pause = Button(pauseLabel, delegate { if (transferCancellation != null) { transferCancellation.Cancel(); downloadOutcome = "paused"; RefreshTransfer(); } }, 210, false); pause.Enabled = !uninstalling; buttons.Controls.Add(pause); buttons.Controls.Add(Button("Browse library", delegate { ShowPage("Library", true); }, 180, false));
        } else if (appOnly) { var use = Button("Update & restart", async delegate {
                var current = Updater.LauncherVersion.ToString(3);
                // A launcher update that is already known is wrapped directly, with no second
                // check. A fresh check that returns null means there is no update.
                var check = platformUpdate == null ? await CheckLauncherUpdate() : new UpdateCheck { available = true, current = current, version = platformUpdate.version, notes = platformUpdate.notes, manifestUrl = LauncherListingUrl(), launcher = platformUpdate };
                if (check == null) { platformStatus = "Mod Machine is up to date. Next action: update the report from a screen with updates visible."; platformUpdate = null; RefreshTransfer(); Fit(); return; }
                // Validation, the report and ApplyLauncher run off the UI thread. The report is
                // written before the staged file is applied, and Application.Exit runs only if all
                // three finish without throwing. On failure platformUpdate is cleared, which
                // disables Update & restart until Check updates lists a launcher update again.
                try { await Task.Factory.StartNew(delegate { var staged = StageLauncher(check); UpdateReport.Write(Path.Combine(InstallReportFolder(), "latest-app-update-report.json"), new UpdateReport { reportKind="app.update", toolkitVersion=current, launcherVersion=current, selectedVersion="Mod Machine " + check.version, source=check.manifestUrl, commitBefore=null, commitAfter=null, ok=true, message="Downloaded and started the staged Mod Machine file. Mod Machine will confirm the running version after restart.", completedAtUtc=DateTime.UtcNow }); ApplyLauncher(staged); }); Application.Exit(); } catch (Exception ex) { platformStatus = "Launcher update failed: " + ex.Message + ". Next action: choose Update & restart again."; platformUpdate = null; RefreshTransfer(); Fit(); Alert("Mod Machine did not update correctly. " + ex.Message); } }, 230, true);
            use.Enabled = platformUpdate != null && checkingUpdates == false; buttons.Controls.Add(use);
            // The id is copied now, so the buttons act on the mod shown even if downloadItemId
            // changes later. The action button is hidden once the outcome is "complete", and Play
            // replaces it.
            var recheck = Button("Check updates", async delegate { await CheckSelectedUpdates(); platformStatus = platformUpdate == null ? "No newer Mod Machine update is listed."  : "Mod Machine " + platformUpdate.version + " is ready to choose. It is not taking over this screen until you choose Update & restart."; Fit(); }, 190, false); recheck.Enabled = !checkingUpdates; buttons.Controls.Add(recheck); } else if (modItem) { var id = downloadItemId; if (downloadOutcome != "complete") buttons.Controls.Add(Button(downloadOutcome == "paused" ? "Resume " + title : downloadOutcome == "failed" ? "Retry " + title : "Update " + title, delegate { InstallMod(id); }, 250, true)); buttons.Controls.Add(Button("Open in library", delegate { ShowPage("Library", true); }, 200, false));
            // Both steps go through setupOperation, and a busy reservation ends the click without
            // any action. The launch guard is skipped only on the detail view when the download is
            // not being resumed or retried. Every other case is evaluated before anything installs
            // or launches.
            if (downloadOutcome == "complete") buttons.Controls.Add(Button("Play", delegate { PlayMod(id); }, 130, true)); buttons.Controls.Add(Button("Game downloads", delegate { SetDownloadItem("GAME", "DC Aftermath", "", null, null); ShowPage("Downloads", true); }, 190, false)); } else { var install = Button(platformUpdate != null ? "Update Mod Machine first" : downloadOutcome == "paused" ? "Resume download" : downloadOutcome == "failed" ? "Retry download" : HasGameUpdate ? "Update DC Aftermath" : Runtime() == null ? "Install DC Aftermath" : "Play DC Aftermath", async delegate { var check = await setupOperation.Reserve(delegate { return CheckSelectedUpdates(); }); if (check.busy) return; var enforcement = downloadsDetail && downloadOutcome != "paused" && downloadOutcome != "failed" ? null : await setupOperation.Reserve(delegate { return EvaluateLaunch(); }); if (enforcement != null) {
 if (enforcement.busy) return; if (!enforcement.result.Allowed) { Alert("DC Aftermath cannot launch until " + enforcement.result.Item + " is repaired or removed."); return; }
 // A root change reported by the guard is prepared before the page is rebuilt. The action order is
 // update first, then install when no runtime exists, then launch. Launch is skipped once the
 // outcome is "complete".
 if (enforcement.result.RootsChanged) ReloadProjects(); } DownloadsPage(); if (HasGameUpdate) InstallSelectedUpdate(); else if (Runtime() == null) InstallWithBackup(); else if (downloadOutcome != "complete") LaunchSelected(); }, 270, true); install.Enabled = !checkingUpdates; buttons.Controls.Add(install); var recheck = Button("Check updates", async delegate { await CheckSelectedUpdates(); }, 170, false); recheck.Enabled = !checkingUpdates; buttons.Controls.Add(recheck); }
        // The game banner waits here while a launcher update is running or pending.
        if (transferring && downloadItemKind == "APP" || !transferring && !appOnly && platformUpdate != null) body.Controls.Add(DownloadBanner("DC Aftermath", "GAME · NEXT STEP", gameUpdate == null ? "" : gameUpdate.available, cover, "Waiting for launcher update", "After Mod Machine restarts, return here and choose Install / Update. This game download has not started.", out _, out _));
        if (pendingDownloadMod != null && downloadItemKind == "GAME") body.Controls.Add(DownloadBanner(pendingDownloadMod.name, "MOD FOR BRIROREL AFTERMATH", pendingDownloadMod.version, ModArtwork(pendingDownloadMod.id, pendingDownloadMod.version), "Waiting for BRIROREL", "BRIROREL is being updated first. This mod starts automatically when its required game version is installed.", out _, out _));
        if (transferring || downloadOutcome != "") {
            // The progress bars are recreated on every build, hidden when idle, so later refreshes
            // use this page's instances.
            verifyLabel = Label("", 900, 32, 11, Muted); verifyLabel.Visible = false; verifyProgress = new MachineProgress { Visible = false }; downloadProgress = new MachineProgress { Visible = false }; unpackProgress = new MachineProgress { Visible = false }; body.Controls.AddRange(new Control[] { verifyLabel, verifyProgress, downloadProgress, unpackProgress });
            downloadSpeed = Label(transferSpeed, 900, 38, 15, Muted); body.Controls.Add(downloadSpeed);
            // Toggling rebuilds the whole page so the details and lanes change visibility
            // together.
            downloadStatus = Label(transferStatus, 900, 48, 11, Muted); downloadStatus.Visible = showConnectionDetails; body.Controls.Add(downloadStatus); Row(58).Controls.Add(Button(showConnectionDetails ? "Hide technical details" : "Technical details", delegate { showConnectionDetails = !showConnectionDetails; ShowPage(page, true); }, 260, false));
            downloadLanePanel = CreateDownloadLanes(downloadLanes); downloadLanePanel.Visible = showConnectionDetails; body.Controls.Add(downloadLanePanel);
        } else { verifyProgress = new MachineProgress { Visible = false }; downloadProgress = new MachineProgress { Visible = false }; unpackProgress = new MachineProgress { Visible = false }; body.Controls.AddRange(new Control[] { verifyProgress, downloadProgress, unpackProgress }); }
        foreach (var busyUtility in utilities.Where(delegate(UtilityEntry u) { return u.busy; })) { body.Controls.Add(DownloadBanner(busyUtility.name, "UTILITY · " + busyUtility.category, busyUtility.update == null ? "" : busyUtility.update.available, busyUtility.artwork ?? cover, "Utility download in progress", busyUtility.status + "\nOpen Utilities to view progress or pause.", out _, out _)); Row(58).Controls.Add(Button("View utility download", delegate { ShowPage("Utilities", true); }, 230, false)); }
        if (!appOnly && !modItem && !transferring) Row(48).Controls.Add(Button(showDownloadManagement ? "Hide installation tools" : "Installation & versions", delegate { showDownloadManagement = !showDownloadManagement; DownloadsPage(false); }, 240, false));
        if (!appOnly && !modItem && !transferring && showDownloadManagement) {
            // Index 0 means latest and stores null, and the releases are listed in reverse of
            // gameUpdate.versions. A remembered release missing from the list is appended and
            // selected so the choice stays visible. Repair and uninstall treat a null reservation
            // as busy. Uninstall needs the .brirorel-install marker. Moving the folder is refused while
            // current.json exists, and afterwards the cached state is reset so the page reads the
            // new library.
            body.Controls.Add(Label("Versions & game management", 900, 40, 19, Color.White)); var versions = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 460, Font = new Font("Segoe UI",13), BackColor=PanelColor,ForeColor=Color.White }; versions.Items.Add("Latest version (recommended)"); if (gameUpdate != null && gameUpdate.versions != null) foreach (var versionEntry in Enumerable.Reverse(gameUpdate.versions)) versions.Items.Add(versionEntry.release); versions.SelectedIndex = selectedRelease == null ? 0 : versions.Items.IndexOf(selectedRelease); if (versions.SelectedIndex < 0) { versions.Items.Add(selectedRelease); versions.SelectedIndex = versions.Items.Count - 1; } versions.SelectedIndexChanged += delegate { selectedRelease = versions.SelectedIndex <= 0 ? null : versions.SelectedItem.ToString(); }; Row(52).Controls.Add(versions); var management = Row(112); var repair = Button("Repair game", async delegate { if ((await setupOperation.Reserve(delegate { return Repair(null); })).busy) { platformStatus = "DC Aftermath is busy with another setup action. Please wait for it to finish."; RefreshTransfer(); Fit(); } }, 170, false); repair.Enabled = Runtime() != null && !checkingUpdates && workspace == null; management.Controls.Add(repair); var uninstall = Button("Uninstall game", async delegate { if ((await setupOperation.Reserve(delegate { return UninstallGame(); })).busy) { platformStatus = "DC Aftermath is busy with another setup action. Please wait for it to finish."; RefreshTransfer(); Fit(); } }, 180, false); uninstall.Enabled = workspace == null && !checkingUpdates && File.Exists(Path.Combine(installFolder, ".brirorel-install")); management.Controls.Add(uninstall); var relocate = Button("Change install folder", async delegate { if (!installOperation.TryBegin()) { platformStatus = "DC Aftermath is busy with another setup action. Please wait for it to finish."; RefreshTransfer(); Fit(); return; } try { await ChangeGameInstallFolder(); } finally { installOperation.Finish(); } }, 220, false); relocate.Enabled = workspace == null && !checkingUpdates && !File.Exists(Path.Combine(installFolder, "current.json")); management.Controls.Add(relocate); body.Controls.Add(Label("Install location: " + installFolder, 900, 60, 13, Muted)); }
        // The game check's status, and why a change of install folder was refused.
        if (!appOnly && !modItem && !transferring && showDownloadManagement && updateStatus != null) body.Controls.Add(Label(updateStatus, 900, 40, 13, Muted));
        if (gameUpdate != null && !appOnly && !modItem) Row(48).Controls.Add(Button(showDownloadNotes ? "Hide release notes" : "Release notes", delegate { showDownloadNotes = !showDownloadNotes; DownloadsPage(false); }, 180, false));
        if (gameUpdate != null && !appOnly && !modItem && showDownloadNotes) { body.Controls.Add(Label("Download size: " + DownloadBytes(gameUpdate.downloadBytes) + " · Installed size: " + DownloadBytes(gameUpdate.installedBytes), 900, 44, 15, Muted)); body.Controls.Add(Label("What's new", 900, 40, 19, Color.White)); body.Controls.Add(new TextBox { Text = gameUpdate.notes ?? "", Width = 900, Height = 160, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BackColor=PanelColor,ForeColor=Color.White,Font=new Font("Segoe UI",12),BorderStyle=BorderStyle.None }); }
        if (gameUpdate != null && !appOnly && !modItem && showDownloadNotes) { if (gameUpdate.history != null) foreach (var release in gameUpdate.history) { body.Controls.Add(Label(release.release, 900, 38, 18, Accent)); body.Controls.Add(new TextBox { Text = release.notes ?? "", Width = 900, Height = 150, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BackColor=PanelColor,ForeColor=Color.White,Font=new Font("Segoe UI",12),BorderStyle=BorderStyle.None }); }
            var more = Button("Load earlier release notes", async delegate { var request = await setupOperation.Reserve(delegate { return EarlierReleaseNotes(); }); if (request.busy) { Alert("Please wait for the current update check to finish before asking for more notes."); return; } var older = request.value; if (older.available) { body.Controls.Add(Label("Version " + older.update.available, 900, 38, 18, Accent)); body.Controls.Add(new TextBox { Text = older.update.notes ?? "", Width = 900, Height = 180, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BackColor=PanelColor,ForeColor=Color.White,Font=new Font("Segoe UI",12),BorderStyle=BorderStyle.None }); } else Alert("This server has no earlier non-culled release notes to show."); }, 270, false); more.Enabled = !transferring && !checkingUpdates; Row(58).Controls.Add(more); }
        if (appOnly && platformUpdate != null) body.Controls.Add(Label(platformUpdate.notes, 900, 200, 15, Muted));
        RefreshTransfer(); Fit(); }
    /// <summary>
    /// Only one entry is kept per key and owner, with the newest at the front. The cap of 12 counts
    /// every owner together. For example, a 13th insert drops the last and oldest entry.
    /// </summary>
    void RememberCompletedUpdate(string key, string title, string version) { recentUpdates.RemoveAll(delegate(CompletedUpdate item) { return item.key == key && item.owner == account.UserId; }); recentUpdates.Insert(0, new CompletedUpdate { key = key, owner = account.UserId, title = title, version = version, time = DateTime.Now }); if (recentUpdates.Count > 12) recentUpdates.RemoveAt(recentUpdates.Count - 1); }
    /// <summary>
    /// Only the signed-in user's entries are listed, with local times such as "3:07 PM".
    /// </summary>
    void RecentUpdatesSection() { var mine = recentUpdates.Where(delegate(CompletedUpdate item) { return item.owner == account.UserId; }).ToArray(); if (mine.Length == 0) return; body.Controls.Add(Label("Recently updated", 900, 38, 18, Color.White)); body.Controls.Add(Label("Completed in this session", 900, 28, 10, Muted)); foreach (var item in mine) body.Controls.Add(Label(item.title + " · " + item.version + " · Completed " + item.time.ToString("h:mm tt"), 900, 38, 12, Muted)); }
    /// <summary>
    /// A null mod opens the game page under the id "brirorel".
    /// </summary>
    void OpenDiscoverProduct(CloudMod mod) { discoverProduct = mod; discoverProductId = mod == null ? "brirorel" : mod.id; ShowPage("Discover", false); }
    void BackToDiscover() { discoverProductId = null; discoverProduct = null; ShowPage("Discover", false); }
    /// <summary>
    /// The catalog entry wins over the remembered product, and with neither the page returns to
    /// Discover. A mod counts as installed only when both project.json and mod-package.json exist.
    /// Unowned products show the image returned by Grey, and that image is disposed with the
    /// gallery. Owned artwork is not disposed here.
    /// </summary>
    void StoreProductPage() { var game = discoverProductId == "brirorel"; var mod = !game ? (discoverCatalog == null ? null : discoverCatalog.mods.FirstOrDefault(delegate(CloudMod m) { return m.id == discoverProductId; })) ?? discoverProduct : null; if (!game && mod == null) { BackToDiscover(); return; } var project = game ? null : Path.Combine(MachineMods.Inside(libraryRoot, mod.id), "project.json"); var installed = game ? Runtime() != null : File.Exists(project) && File.Exists(Path.Combine(Path.GetDirectoryName(project),"mod-package.json")); var owned = accountOwnsGame == true; Clear(game ? "DC Aftermath" : mod.name, game ? "Mod Machine Games · Game" : mod.PublisherLabel + " · Mod for DC Aftermath"); Row(48).Controls.Add(Button("Back to Discover", BackToDiscover, 180, false)); var artwork = game ? banner : CloudArtwork(mod, true); var gallery = new MachineBanner { Artwork = owned ? artwork : Grey(artwork), Height = 706, FitArtwork = true, Tag="store-main-artwork", Margin=new Padding(0,0,0,12) }; if (!owned) { var greyArtwork = gallery.Artwork; gallery.Disposed += delegate { if (greyArtwork != null) greyArtwork.Dispose(); }; } body.Controls.Add(gallery); body.Controls.Add(Label(game ? "Combined-arms sandbox. Vehicles, infantry and your battlefield." : mod.description ?? "", 900, 68, 14, Color.White)); body.Controls.Add(Label(game ? "Windows x64 · DC Aftermath" : "Requires DC Aftermath · Build " + mod.minimumBuild + " or newer", 900, 32, 11, Muted)); body.Controls.Add(Label(owned ? installed ? "Installed on this PC" : "Not installed on this PC" : "BRIROREL access is required to install and play.", 900, 32, 12, Muted)); var actions = Row(58);
        // accountOwnsGame has three states: false offers Redeem code and null offers Check access.
        // After a refresh, an owned title already present opens the library, an owned title
        // missing starts the unlock, and a still-unknown state raises an alert. A mod's New Update
        // also appears when only the game has an update.
        if (!owned) { var command = Button(accountOwnsGame == false ? "Redeem code" : "Check access", async delegate { var access = await setupOperation.Reserve(delegate { return RefreshOwnership(true); }); if (access.busy) return; if (accountOwnsGame == true && installed) { OpenInLibrary(); return; } if (accountOwnsGame == true) { StartUpdateUnlock(); return; } if (accountOwnsGame == null) Alert("Mod Machine could not check account access. Please try again."); }, 170, true); command.Enabled = account.SignedIn && !refreshingAccess; actions.Controls.Add(command); } else if (installed) { actions.Controls.Add(Button("Open in Library", OpenInLibrary, 180, true)); if (game ? HasGameUpdate : AvailableModUpdate(project) != null || HasGameUpdate) actions.Controls.Add(Button("New Update", UpdateInstalledProduct, 140, false)); }
        else { var acquisition = Button("Install", async delegate { var request = await setupOperation.Reserve(delegate { return Task.Run(() => account.HasGame(MachineAccount.GameKey)); }); if (request.busy) return; if (!request.value) { if (accountOwnsGame == true) Alert("Your saved BRIROREL verification receipt is missing or damaged. Please check for Mod Machine updates or contact support."); else if (Runtime() != null) Alert("The protected BRIROREL payload was found without an active account receipt. Sign in to that account and verify ownership."); ShowPage("Shop", true); return; } if (transferring || checkingUpdates || utilities.Any(delegate(UtilityEntry u) { return u.busy; })) return; if (game) { showDownloadNotes = false; InstallWithBackup(); } else { InstallModFlow(mod); } }, 150, true); acquisition.Enabled = !transferring && !checkingUpdates && !utilities.Any(delegate(UtilityEntry u) { return u.busy; }); actions.Controls.Add(acquisition); }
        // The mod button gets the project path only when the mod is installed.
        actions.Controls.Add(ModThisButton(installed ? project : null, 150, game ? null : mod)); if (!game) { body.Controls.Add(Label("Version " + mod.version, 900, 30, 11, Muted)); } else if (gameUpdate != null) body.Controls.Add(Label("Download: " + DownloadBytes(gameUpdate.downloadBytes) + " · " + gameUpdate.available, 900, 30, 11, Muted)); Fit(); }
    /// <summary>
    /// One setup action at a time on the Downloads and store pages. Repair, uninstall, the install
    /// folder change, update checks, the launch check and access checks all share this gate.
    /// </summary>
    readonly OperationGate setupOperation = new OperationGate();
    OperationGate installOperation { get { return setupOperation; } }
    /// <summary>
    /// Shows a warning in the notice line and in a message box.
    /// </summary>
    void Alert(string message) { notice.Text = message; MessageBox.Show(this, message, "Mod Machine", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    /// <summary>
    /// Install and update reports are kept beside the projects library, for example
    /// %LocalAppData%\ModMachine\install-reports.
    /// </summary>
    string InstallReportFolder() { return Path.Combine(Path.GetDirectoryName(libraryRoot), "install-reports"); }
    /// <summary>
    /// The App updates page checks only the launcher; the game pages check the launcher and the
    /// selected game release, with the notes of every release in between.
    /// </summary>
    Task CheckSelectedUpdates() { bool appOnly = page == "App updates"; return CheckGameUpdates(appOnly, !appOnly); }
    async void InstallMod(string id) { await InstallCloudMod(id); }
    async void InstallModFlow(CloudMod mod) { await InstallCloudMod(mod.id); }
    void PlayMod(string id) { Play(Path.Combine(MachineMods.Inside(libraryRoot, id), "project.json")); }
    /// <summary>
    /// Both install the game release chosen under Installation &amp; versions (the latest when none
    /// is chosen). The updater keeps a repair backup of replaced files until the swap completes.
    /// </summary>
    async void InstallSelectedUpdate() { await InstallGame(false, false); }
    async void InstallWithBackup() { await InstallGame(false, false); }
    void LaunchSelected() { Play(null); }
    /// <summary>
    /// The store page's product as a library path: null for the game, else the mod's project.json.
    /// </summary>
    string StoreProductProject() { return discoverProductId == null || discoverProductId == "brirorel" ? null : Path.Combine(MachineMods.Inside(libraryRoot, discoverProductId), "project.json"); }
    void OpenInLibrary() { selected = StoreProductProject(); ShowPage("Library", true); }
    void UpdateInstalledProduct() { ReviewTitleUpdate(StoreProductProject()); }
    /// <summary>
    /// Access was just confirmed for a product that is not on this PC yet, so its install starts.
    /// </summary>
    void StartUpdateUnlock() { if (discoverProductId == "brirorel") { showDownloadNotes = false; InstallWithBackup(); return; } var mod = (discoverCatalog == null ? null : discoverCatalog.mods.FirstOrDefault(delegate(CloudMod m) { return m.id == discoverProductId; })) ?? discoverProduct; if (mod != null) InstallModFlow(mod); }
    /// <summary>
    /// Address of the signed launcher listing, recorded as the source of an app update report.
    /// </summary>
    string LauncherListingUrl() { return (config.feedBaseUrl ?? "").TrimEnd('/') + "/channels/launcher-" + config.channel + ".json"; }
    static string LauncherCache() { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ModMachine", "updater"); }
    /// <summary>
    /// A fresh launcher check off the UI thread; null when no newer launcher is listed.
    /// </summary>
    Task<UpdateCheck> CheckLauncherUpdate() {
        string directory = installFolder, listing = LauncherListingUrl();
        return Task.Run(delegate {
            using (var updater = new Updater(config, directory, updateCancellation.Token, null)) {
                var listed = updater.CheckLauncher();
                return listed == null ? null : new UpdateCheck { available = true, current = Updater.LauncherVersion.ToString(3), version = listed.version, notes = listed.notes, manifestUrl = listing, launcher = listed };
            }
        });
    }
    /// <summary>
    /// Downloads the listed launcher into the updater cache and verifies it against its signed
    /// listing. If the listing moved to another version since the check, nothing is applied.
    /// </summary>
    string StageLauncher(UpdateCheck check) {
        using (var updater = new Updater(config, installFolder, updateCancellation.Token, null)) {
            string staged = updater.DownloadLauncher(LauncherCache());
            if (System.Reflection.AssemblyName.GetAssemblyName(staged).Version != new Version(check.version)) throw new IOException("The listed Mod Machine update changed since it was checked. Choose Check updates again.");
            return staged;
        }
    }
    /// <summary>
    /// Starts the replacement process for a staged launcher. It waits for this process to exit,
    /// replaces the running executable and restarts it for the same install folder.
    /// </summary>
    void ApplyLauncher(string staged) {
        using (var updater = new Updater(config, installFolder, updateCancellation.Token, null)) updater.StartLauncherReplacement(staged, Application.ExecutablePath, installFolder);
    }
    /// <summary>
    /// Mod policy check before the game is installed, updated or started. Every installed (not
    /// user-created) mod package in the loaded library must still pass package validation; the
    /// first one that does not is named and nothing starts. A loaded project that vanished from
    /// disk means the library changed, so the caller reloads the projects.
    /// </summary>
    Task<LaunchCheck> EvaluateLaunch() {
        var loaded = projects.ToArray();
        return Task.Run(delegate {
            var check = new LaunchCheck { Allowed = true };
            foreach (var path in loaded) {
                if (!File.Exists(path)) { check.RootsChanged = true; continue; }
                string name = Path.GetFileName(Path.GetDirectoryName(path));
                try {
                    var project = MachineProjects.ReadForDisplay(path); name = project.name ?? name;
                    if (project.package != null && !project.userCreated) MachineMods.Read(Path.GetDirectoryName(path));
                } catch (Exception) { check.Allowed = false; check.Item = name; break; }
            }
            return check;
        });
    }
    UpdateInfo earlierNotesInfo; int earlierNotesBefore;
    /// <summary>
    /// Notes of the next published release older than every release whose notes the page shows.
    /// Each call goes one release further back; a new update check starts again from its own
    /// history.
    /// </summary>
    async Task<EarlierNotes> EarlierReleaseNotes() {
        var info = gameUpdate;
        if (info == null || info.versions == null) return new EarlierNotes();
        if (earlierNotesInfo != info) {
            earlierNotesInfo = info;
            var shown = (info.history ?? new PendingRelease[0]).Select(delegate(PendingRelease h) { return h.sequence; }).Concat(info.versions.Where(delegate(ReleaseRef v) { return v.release == info.available; }).Select(delegate(ReleaseRef v) { return v.sequence; })).ToArray();
            earlierNotesBefore = shown.Length == 0 ? int.MaxValue : shown.Min();
        }
        var older = info.versions.Where(delegate(ReleaseRef v) { return v.sequence < earlierNotesBefore; }).OrderByDescending(delegate(ReleaseRef v) { return v.sequence; }).FirstOrDefault();
        if (older == null) return new EarlierNotes();
        string directory = installFolder;
        string notes = await Task.Run(delegate { using (var updater = new Updater(config, directory, updateCancellation.Token, null)) return updater.ReleaseNotes(older); });
        if (earlierNotesInfo == info) earlierNotesBefore = older.sequence;
        return new EarlierNotes { available = true, update = new UpdateInfo { available = older.release, notes = notes } };
    }
    sealed class LaunchCheck { public bool Allowed; public string Item; public bool RootsChanged; }
    /// <summary>
    /// One older release for "Load earlier release notes": update.available names it and
    /// update.notes holds its notes. available is false when no older release is listed.
    /// </summary>
    sealed class EarlierNotes { public bool available; public UpdateInfo update; }
    /// <summary>
    /// Runs setup actions one at a time. Reserve runs the action only when the gate is free and
    /// answers busy, without running it, when another action holds the gate. The gate is used
    /// from the UI thread only.
    /// </summary>
    sealed class OperationGate {
        bool running;
        public bool TryBegin() { if (running) return false; running = true; return true; }
        public void Finish() { running = false; }
        public async Task<Reservation> Reserve(Func<Task> action) {
            if (!TryBegin()) return new Reservation { busy = true };
            try { await action(); } finally { Finish(); }
            return new Reservation();
        }
        public async Task<Reservation<T>> Reserve<T>(Func<Task<T>> action) {
            if (!TryBegin()) return new Reservation<T> { busy = true };
            try { return new Reservation<T> { value = await action() }; } finally { Finish(); }
        }
    }
    sealed class Reservation { public bool busy; }
    sealed class Reservation<T> { public bool busy; public T value; public T result { get { return value; } } }
}
/// <summary>
/// A launcher update offered on the App updates page: the running and listed versions, the
/// listing's notes and address, and the signed listing itself.
/// </summary>
sealed class UpdateCheck {
    public bool available;
    public string current, version, notes, manifestUrl;
    public LauncherRelease launcher;
}
/// <summary>
/// Outcome of an app update, written as JSON so support can read what was installed from where.
/// </summary>
sealed class UpdateReport {
    public string reportKind, toolkitVersion, launcherVersion, selectedVersion, source, commitBefore, commitAfter;
    public bool ok;
    public string message;
    public DateTime completedAtUtc;
    /// <summary>
    /// Writes a uniquely named temp file first, then replaces or moves it, so a reader sees the
    /// old report or the new one but never a partial write.
    /// </summary>
    public static void Write(string path, UpdateReport report) {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllText(temp, new JavaScriptSerializer().Serialize(report));
        if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
    }
}
}
