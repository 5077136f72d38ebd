/*
 * Builds parts of the library window: the hero panel for the base game or a selected project, the
 * title and mod detail pages, the Discover cards and page, and the artwork lookups they use. A
 * null path stands for the base game throughout, and a project path points at its project.json.
 * Each page is rebuilt by clearing body and adding fresh controls, and button states are read from
 * the shared flags at that moment (accountOwnsGame, transferring, launching, checkingUpdates,
 * workspace). Button clicks go to StartGame, OpenProjectFolder, RemoveSelected and the cloud
 * install helpers, which act on the shared selected path. Dispose releases the cached and built-in
 * images, and OnFormClosed cancels update work before saving settings.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace BRIROREL.Distribution
{
    sealed partial class MachineLibrary : Form
    {
        /// <summary>
        /// Builds a 900×400 banner panel for one title and appends it to body. Enabled states are
        /// fixed when the panel is built, so it has to be rebuilt to pick up later flag changes.
        /// </summary>
        void Hero(string path)
        {
            // project stays null for the base game, and every label below uses that to fall back
            // to the base game text.
            MachineProject project = path == null ? null : MachineProjects.ReadForDisplay(path);
            CloudMod availableUpdate = AvailableModUpdate(path);
            Panel hero = new Panel { Width = 900, Height = 400, BackColor = Color.FromArgb(16, 22, 27), Margin = new Padding(0, 0, 0, 18) };
            Image projectArtwork = ProjectArtwork(path, true);
            Image art;
            // accountOwnsGame is compared with == true, so both unknown (null) and false get
            // greyed artwork. The greyed banner is built once and kept in greyBanner for later
            // heroes.
            if (accountOwnsGame == true) art = projectArtwork ?? banner;
            else if (projectArtwork != null) art = Grey(projectArtwork);
            else art = greyBanner ?? (greyBanner = Grey(banner));
            MachineBanner bannerArt = new MachineBanner { Artwork = art, FitArtwork = true };
            hero.Controls.Add(bannerArt);
            // Only the grey copy made here for project artwork belongs to this panel, so it is
            // disposed with the banner control. greyBanner and banner are form-wide and are
            // released in Dispose.
            if (accountOwnsGame != true && projectArtwork != null)
            {
                Image ownedArtwork = bannerArt.Artwork;
                bannerArt.Disposed += delegate { ownedArtwork.Dispose(); };
            }
            // The arrow to gameUpdate.available is added only for the base game when a game update
            // is pending; a project badge shows its publisher label instead of the ownership text.
            Label badge = Label((project == null ? "QuariRo Games · " + Ownership + " · " : ProjectPublisherLabel(path) + " · ") + displayedVersion + (HasGameUpdate && project == null ? " → " + gameUpdate.available : ""), 420, 25, 9F, Accent);
            hero.Controls.Add(badge);
            Label title = Label(project == null ? "DC Aftermath" : project.name, 420, 72, 23F);
            hero.Controls.Add(title);
            Label info = Label(project == null ? "Combined-arms sandbox.\nVehicles, infantry and your battlefield." : "Built with BRIROREL Combined Arms.\nIndependent saves. Shared content.", 420, 60, 11F, Muted);
            hero.Controls.Add(info);
            // Outside a workspace, without confirmed ownership, the main button becomes an access
            // action: "Redeem code" when ownership is known to be false and "Check access" when it
            // is unknown. This matches the branches in StartGame.
            bool needsAccess = workspace == null && accountOwnsGame != true;
            bool hasUpdate = availableUpdate != null || HasGameUpdate;
            var button = Button(!needsAccess ? (Runtime() == null ? "Install" : "Play") : (accountOwnsGame == false ? "Redeem code" : "Check access"), delegate { StartGame(false, path); }, 85, !needsAccess);
            hero.Controls.Add(button); button.Enabled = !transferring;
            var files = Button(project == null ? "Manage" : "Files", delegate{ OpenProjectFolder(path); }, 95);
            hero.Controls.Add(files);
            hero.Name = "title-banner"; button.Width = 112; files.Width = 104;
            // The order of this list is the order in which layout places and wraps the buttons:
            // main, update, files, mod, then repair and remove.
            var actions = new System.Collections.Generic.List<Button> { button };
            if (hasUpdate) { var update=Button("New Update",delegate{StartGame(true,path);},130,false);update.Enabled=!needsAccess && !transferring;hero.Controls.Add(update);actions.Add(update); }
            actions.Add(files);
            var mod=ModThisButton(path, 150); hero.Controls.Add(mod); actions.Add(mod);
            // Repair and uninstall appear only for the base game or a packaged mod that is not
            // user-created. For the base game (null path) they also need current.json in
            // installFolder, so they are hidden until the game is installed.
            if((project == null || (project.package != null && !project.userCreated)) && (path != null || System.IO.File.Exists(System.IO.Path.Combine(installFolder,"current.json")))) {
                var repair=Button("Repair",delegate{StartGame(false,path,true);},110,false);
                // For the base game, repair is also blocked inside a workspace. Removing the game
                // additionally waits for any running update check, while removing a mod only waits
                // for transfers and launches.
                repair.Enabled=!transferring && !launching && !checkingUpdates && (path!=null || workspace==null);
                var remove=Button(path==null?"Uninstall game":"Uninstall mod",delegate{RemoveSelected(path);},160,false);
                remove.Enabled=!transferring && !launching && (path!=null || (workspace==null && !checkingUpdates));
                hero.Controls.Add(repair); hero.Controls.Add(remove); actions.Add(repair); actions.Add(remove);
            }
            Panel updateBanner = null;
            // The message is centred in the banner on each resize. For example, a banner 876 px
            // wide gives Left = (876 − 700) / 2 = 88, and a banner narrower than 700 px clamps
            // Left to 0.
            if (hasUpdate) { updateBanner = new Panel { BackColor = Color.FromArgb(16, 22, 27) }; Label message = Label("Update available · " + (availableUpdate != null ? availableUpdate.version : gameUpdate.available) + " · Update for current multiplayer servers", 700, 30, 11F, Muted); updateBanner.Controls.Add(message); updateBanner.Resize += delegate{message.Left = Math.Max(0, (updateBanner.ClientSize.Width - message.Width) / 2);}; hero.Controls.Add(updateBanner); }
            // This handler is registered before layout, so on each resize layout's SetBounds runs
            // after it and sets the banner's final bounds.
            hero.Resize += delegate {if (updateBanner != null) updateBanner.Width = Math.Max(260,hero.ClientSize.Width-24);};
            // Text and actions fill a 420 px column on the left, wrapping the buttons into rows; the
            // artwork takes the rest of the hero, and the update banner runs along its foot.
            EventHandler layout = delegate {
                // Buttons start at (24, 200) and wrap to a new row 48 px lower when the next one
                // would pass x = 444. With the widths 112, 130, 104 and 150, they land at x 24,
                // 146 and 286; the 150 px button would end at 550, so it wraps to (24, 248).
                int width = hero.ClientSize.Width, height = hero.ClientSize.Height, x = 24, y = 200;
                // Math.Max(1, …) keeps the artwork width positive when the hero is narrower than
                // the 460 px text column.
                bannerArt.SetBounds(460, 0, Math.Max(1, width - 460), height);
                badge.Location = new Point(24, 24); title.Location = new Point(24, 52); info.Location = new Point(24, 128);
                foreach (Button action in actions) { if (x > 24 && x + action.Width > 444) { x = 24; y += 48; } action.Location = new Point(x, y); x += action.Width + 10; }
                if (updateBanner != null) updateBanner.SetBounds(12, height - 52, Math.Max(260, width - 24), 40);
            };
            // layout is also called once right away, so the controls are placed before the first
            // Resize event fires.
            hero.Resize += layout; layout(hero, EventArgs.Empty);
            body.Controls.Add(hero);
            // The width is set only after the panel joins body; the resulting Resize runs layout
            // at the real width, which is at least 620 px.
            hero.Width = Math.Max(620, body.ClientSize.Width - 4);
        }
        /// <summary>
        /// The hero's actions. Without confirmed access (outside a workspace) the main button
        /// redeems a code when access is known to be missing and re-checks ownership when it is
        /// unknown. Otherwise the title becomes the selection and: repair restores it, update
        /// installs what is pending for it (launcher first, then the mod, then the game), and the
        /// main button installs the game when no runtime is present or plays the title.
        /// </summary>
        async void StartGame(bool update, string path, bool repair = false)
        {
            // selected is set before any branch, so Repair, UpdateSelected and Play all act on
            // this title, and even the access branches leave it selected.
            selected = path;
            // Repair runs before the access check, so it is not gated by ownership here; the hero
            // controls whether its button is enabled.
            if (repair) { await Repair(path); return; }
            if (workspace == null && accountOwnsGame != true)
            {
                if (accountOwnsGame == false) ShowPage("Redeem code", true);
                else await RefreshOwnership(true);
                return;
            }
            if (update) { UpdateSelected(); return; }
            // selectedRelease is cleared before installing, so InstallGame does not reuse a
            // release picked earlier.
            if (Runtime() == null) { selectedRelease = null; await InstallGame(false, false); return; }
            Play();
        }
        /// <summary>
        /// "Files" opens the project folder in Explorer. The base game has no project folder, so its
        /// "Manage" button opens update management.
        /// </summary>
        void OpenProjectFolder(string path)
        {
            // The base game has no project path, so a null path goes to update management instead
            // of Explorer.
            if (path == null) { ManageUpdates(); return; }
            // Explorer is pointed at the folder that holds project.json, and the folder path is
            // passed through Updater.Quote.
            System.Diagnostics.Process.Start("explorer.exe", Updater.Quote(Path.GetDirectoryName(path)));
        }
        /// <summary>
        /// Uninstalls the base game (null) or the installed mod; both ask for confirmation first.
        /// </summary>
        async void RemoveSelected(string path)
        {
            if (path == null) await UninstallGame();
            else await Uninstall(path);
        }
        /// <summary>
        /// Marks the shown page as loading: its controls stop taking clicks until the next render
        /// replaces them.
        /// </summary>
        void BeginPageLoading()
        {
            // The controls stay disabled until the next render; nothing here turns them back on.
            foreach (Control control in body.Controls) control.Enabled = false;
            notice.Text = "Loading " + page + "…";
        }
        /// <summary>
        /// A white label; the size defaults to body text.
        /// </summary>
        static Label Label(string text, int width, int height, float size = 12) { return Label(text, width, height, size, Color.White); }
        /// <summary>
        /// A drop-down button whose current value lives in Tag; callers read the choice from b.Tag.
        /// values must hold at least one item, because values[0] is the starting value. Each click
        /// builds a new menu with the current value checked, and picking an item updates both Tag
        /// and the arrowed text.
        /// </summary>
        Button Choice(string[] values)
        {
            var b = Button(values[0] + "   ▾", delegate{}, 310, false); b.Tag = values[0];
            b.Click += delegate {
                var m = new ContextMenuStrip { BackColor = PanelColor, ForeColor = Color.White, ShowImageMargin = false };
                foreach (string item in values){ string v=item; var x=new ToolStripMenuItem(v){BackColor = PanelColor, ForeColor = Color.White, Checked=((string)b.Tag==v)}; x.Click+= delegate {b.Tag=v;b.Text=v+"   ▾";};m.Items.Add(x); }
                // Every click builds a new menu, so each one is handed to DisposeMenuAfterClose so
                // it is released after it closes.
                DisposeMenuAfterClose(m);
                m.Show(b, new Point(0, b.Height)); };
            return b;
        }
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Pending update work is cancelled and the studio session is ended before settings are
            // written, and base.OnFormClosed runs last even when the write fails.
            updateCancellation.Cancel();
            EndStudioSession();
            try
            {
                SaveLibrarySettings();
            }
            catch (Exception)
            {
                // A failed settings write must not block shutdown.
            }
            base.OnFormClosed(e);
        }
        /// <summary>
        /// Renders the Library page, then strips the card rows and the row holding "+ Add local
        /// project" so only the header and hero remain. Then it renames the first control to the
        /// title and adds a way back to Discover.
        /// </summary>
        void ShowTitleDetails(string path)
        {
            selected = path; titleDetails = true;
            ShowPage("Library", false);
            // ToArray takes a snapshot first, because removing controls while walking
            // body.Controls directly would change the collection being walked.
            foreach (Control c in body.Controls.Cast<Control>().ToArray())
                if ((string)c.Tag == "cards" || (string)c.Tag == "discover-cards" || c.Controls.Cast<Control>().Any(x => x.Text == "+ Add local project"))
                { body.Controls.Remove(c); c.Dispose(); }
            if (body.Controls.Count > 0) body.Controls[0].Text = path == null ? "DC Aftermath" : MachineProjects.ReadForDisplay(path).name;
            Row(58).Controls.Add(Button("Back to Discover", delegate { ShowPage("Discover", true); }, 180));
            Fit();
        }
        void ShowModDetails(CloudMod mod)
        {
            // A cloud mod counts as installed only when both project.json and mod-package.json
            // exist; in that case the local title details are shown instead of the catalog page.
            string installed = Path.Combine(MachineMods.Inside(libraryRoot,mod.id),"project.json");
            if (File.Exists(installed) && File.Exists(Path.Combine(Path.GetDirectoryName(installed),"mod-package.json"))) { ShowTitleDetails(installed); return; }
            Clear(mod.name, mod.PublisherLabel + " · Mod for DC Aftermath");
            body.Controls.Add(Label(mod.PublisherLabel + (string.IsNullOrWhiteSpace(mod.publisher)?"":" · Creator: " + mod.publisher), 900, 36, 12, Accent));
            // Without confirmed ownership, a grey copy is made and tied to the picture box's
            // lifetime. In the owned case the image from CloudArtwork is used as is and is not
            // disposed here.
            PictureBox art = new PictureBox{ Image = accountOwnsGame == true ? CloudArtwork(mod) : Grey(CloudArtwork(mod)), Height = 240, SizeMode = PictureBoxSizeMode.Zoom};
            if (accountOwnsGame != true)
            {
                Image ownedArtwork = art.Image;
                art.Disposed += delegate { ownedArtwork.Dispose(); };
            }
            body.Controls.Add(art);
            body.Controls.Add(Label(mod.description ?? "", 900, 90, 14, Color.White));
            body.Controls.Add(Label("Version " + mod.version + " / Requires BRIROREL build " + mod.minimumBuild + " or newer", 900, 36, 12, Muted));
            var actions = Row(58);
            // EnsureCloudModGame runs first and may stop the install. Only when it returns true is
            // the mod installed and the Library shown.
            actions.Controls.Add(Button(accountOwnsGame==true?"Install":"Requires BRIROREL access", async delegate { if (await EnsureCloudModGame(mod)) { await InstallCloudMod(mod.id); ShowPage("Library", true); } }, 190, accountOwnsGame==true) );
            actions.Controls[0].Enabled = accountOwnsGame==true && !transferring;
            if (accountOwnsGame != true)
                actions.Controls.Add(Button("Redeem code", delegate { ShowPage("Redeem code", true); }, 160));
            actions.Controls.Add(ModThisButton(null, 160, mod));
            actions.Controls.Add(Button("Back to Discover", delegate { ShowPage("Discover", true); }, 180));
            Fit();
        }
        /// <summary>
        /// On the Discover page this returns a store card that opens the product page, and action
        /// and click are ignored. Elsewhere it builds a 274 px library card with the action button
        /// at (12, 224).
        /// </summary>
        Control DiscoverCard(string title, string subtitle, string action, Action click, bool unowned = false, Image artwork = null, Action details = null, CloudMod cloud = null)
        {
            if (page == "Discover")
            {
                return StoreCard(title, subtitle, cloud == null ? banner : CloudArtwork(cloud, true), delegate { OpenDiscoverProduct(cloud); }, unowned, cloud != null);
            }
            var c = Card(title, subtitle, details ?? delegate { ShowTitleDetails(null); }, false, unowned, artwork, false, null, null, false);
            // A cloud mod's button is disabled when the game is not owned, but the base game card
            // stays clickable when unowned; both are disabled while transferring.
            c.Height = 274; var b = Button(action, click, 246, !unowned); b.Location = new Point(12, 224); b.Enabled = !transferring && (cloud == null || !unowned); c.Controls.Add(b);
            AddModThis(c, null, cloud); CompactLibraryCard(c);
            return c;
        }
        /// <summary>
        /// Maps exact mod ids to built-in covers and returns null for any other id. For the example
        /// mod, Version.TryParse needs at least major.minor: "3.0.1" gives tanksCover, while "2.4",
        /// "3" or an unparseable string gives relayCover.
        /// </summary>
        Image ModArtwork(string id, string version)
        {
            if (id == "user-94663771c99348c8b528c22ace0590d1") return communityCover;
            if (id == "brirorel-dogs-of-war") return dogsCover;
            if (id == "blank") return blankCover;
            if (id == "buggyracer") return buggyCover;
            if (id == "brirorel-planes") return planesCover;
            if (id != "brirorel-mod-example") return null;
            Version parsed;
            return Version.TryParse(version, out parsed) && parsed.Major >= 3 ? tanksCover : relayCover;
        }
        /// <summary>
        /// Matches by reference to the built-in small covers and returns the larger Discover image.
        /// Any other image, including null, is returned unchanged.
        /// </summary>
        Image DiscoverArtwork(Image small)
        {
            if (small == communityCover) return discoverArtwork["my-mod-of-blank"];
            if (small == buggyCover) return discoverArtwork["buggyracer"];
            if (small == tanksCover) return discoverArtwork["tanks"];
            if (small == planesCover) return discoverArtwork["planes"];
            if (small == dogsCover) return discoverArtwork["dogs-of-war"];
            if (small == blankCover) return discoverArtwork["blank"];
            if (small == relayCover) return discoverArtwork["outpost-relay"];
            if (small == cover) return banner;
            return small;
        }
        Image CloudArtwork(CloudMod mod, bool discover = false)
        {
            // Installed local artwork wins. Read errors fall through to the built-in covers looked
            // up by mod id and then artworkId, then the project artwork, then the brirorel images, and
            // finally the logo.
            string installed = Path.Combine(MachineMods.Inside(libraryRoot, mod.id), "project.json");
            if (File.Exists(installed))
            {
                Image local;
                try { local = LocalArtwork(Path.GetDirectoryName(installed), discover); if (local != null) return local; } catch (Exception) { }
            }
            // The mod's own id is tried before artworkId, so a mod that has its own built-in cover
            // keeps it even when it names other artwork.
            Image small = ModArtwork(mod.id, mod.version) ?? ModArtwork(mod.artworkId, mod.artworkVersion);
            if (small != null) return discover ? DiscoverArtwork(small) : small;
            if (File.Exists(installed)) { var local = ProjectArtwork(installed, discover); if (local != null) return local; }
            if (mod.artworkId == "brirorel") return discover ? banner : cover;
            return logo;
        }
        /// <summary>
        /// Version compares each part as a number, so "1.2" against "1.10" gives Update. An
        /// unparseable installed version gives Install, and an unparseable available version gives
        /// Play.
        /// </summary>
        internal static string ModAction(string installedVersion, string availableVersion)
        {
            Version installed;
            if (!Version.TryParse(installedVersion, out installed)) return "Install";
            Version available;
            return Version.TryParse(availableVersion, out available) && installed < available ? "Update" : "Play";
        }
        /// <summary>
        /// Any failure while reading the project or its metadata, and any id not in the catalog
        /// (including before the catalog has loaded), yields the unverified label.
        /// </summary>
        string ProjectPublisherLabel(string path)
        {
            if (path == null) return "QuariRo Games";
            try
            {
                MachineProject project = MachineProjects.ReadForDisplay(path);
                if (project.userCreated) return "Community mod · Local project";
                string id = MachineMods.ReadMetadata(Path.GetDirectoryName(path)).id;
                CloudMod catalog = discoverCatalog == null ? null : discoverCatalog.mods.FirstOrDefault(m => m.id == id);
                return catalog == null ? "Local mod · Publisher unverified" : catalog.PublisherLabel;
            }
            catch { return "Local mod · Publisher unverified"; }
        }
        string ProjectVersionLabel(string path, string kind)
        {
            // ProjectPublisherLabel catches its own errors, so the fallback here is reached by
            // failures in the metadata read or path handling.
            try { return ProjectPublisherLabel(path) + " · " + MachineMods.ReadMetadata(Path.GetDirectoryName(path)).version; }
            catch { return kind.ToUpperInvariant() + " / GAME " + displayedVersion; }
        }
        Control CloudModCard(CloudMod mod)
        {
            string root = MachineMods.Inside(libraryRoot, mod.id);
            // Installed means both files exist and the metadata can be read. A read failure flips
            // installed back to false, so the card offers Install.
            bool installed = File.Exists(Path.Combine(root,"mod-package.json")) && File.Exists(Path.Combine(root,"project.json"));
            string installedVersion = null;
            if (installed) { try { installedVersion = MachineMods.ReadMetadata(root).version; } catch { installed = false; } }
            string action = ModAction(installedVersion, mod.version);
            // The action is refined in order: Play becomes "Install game" when no runtime is
            // present, and missing ownership then overrides everything.
            if (action == "Play" && Runtime() == null) action = "Install game";
            if (accountOwnsGame != true) action = "Requires BRIROREL access";
            var card = DiscoverCard(mod.name, mod.PublisherLabel + " · " + (installed ? installedVersion : mod.version), action, async delegate { if (await EnsureCloudModGame(mod)) { await InstallCloudMod(mod.id); ShowPage("Library", true); } }, accountOwnsGame != true, CloudArtwork(mod), delegate { ShowModDetails(mod); }, mod);
            // The mod badge is added only to library-style cards, because the Discover page gets
            // store cards from DiscoverCard.
            if (page != "Discover") foreach (PictureBox picture in card.Controls.OfType<PictureBox>()) AttachModBadge(picture);
            return card;
        }
        void ShowDiscover() { UpdatePage(delegate{ RenderDiscover(); }); }
        void RenderDiscover()
        {
            // While a product page is open, it replaces the whole Discover listing.
            if (discoverProductId != null) { StoreProductPage(); return; }
            Clear("Discover", "Find your next game. Make it your own.");
            var actions = Row(58); var refresh = Button(loadingDiscover ? "Refreshing…" : "Refresh", async delegate {
                BeginPageLoading();
                // Resetting these flags and discoverCheckedAt to MinValue makes the catalog fetch
                // and the library update check run again. If a load is already running, the page
                // is only redrawn.
                if (!loadingDiscover) { checkingUpdates = false; libraryUpdateChecked = false; discoverCheckedAt = DateTime.MinValue; await BrowseCloudMods(); }
                ShowDiscover(); }, 120); refresh.Enabled=!loadingDiscover; actions.Controls.Add(refresh);
            body.Controls.Add(Label("Games", 900, 38, 18));
            var gameCards = Row(288); gameCards.Tag = "discover-cards"; gameCards.Name = "discover-games";
            // The game card is shown before the catalog arrives, and afterwards only when the
            // catalog reports the game as published.
            if (discoverCatalog == null || discoverCatalog.GamePublished("brirorel"))
            { Control feature=StoreCard("DC Aftermath", "QuariRo Games · Game", banner, delegate { OpenDiscoverProduct(null); }, accountOwnsGame!=true, false);feature.Name="discover-feature";gameCards.Controls.Add(feature); }
            gameCards.Visible = gameCards.Controls.Count > 0;
            body.Controls.Add(Label("Community mods", 900, 38, 18));
            var modCards = Row(288);
            modCards.Tag = "discover-cards";
            modCards.Name = "discover-community-mods";
            if (discoverCatalog != null)
                foreach (CloudMod m in CardPage("discover:mods", discoverCatalog.mods, delegate { ShowDiscover(); })) modCards.Controls.Add(CloudModCard(m));
            modCards.Visible = modCards.Controls.Count > 0;
            if (!loadingDiscover && discoverCatalog != null && modCards.Controls.Count == 0) body.Controls.Add(Label("No community mods are published yet.", 600, 45, 12, Muted));
            // The update check is started without awaiting, only once until libraryUpdateChecked
            // is reset, and only for a signed-in account outside a workspace.
            if (!libraryUpdateChecked && !checkingUpdates && !transferring && workspace == null && account.SignedIn) CheckGameUpdates(false, false);
            if (loadingDiscover) body.Controls.Add(Label("Loading available mods and modes…", 900, 28, 11, Muted));
            else if (discoverError != null) body.Controls.Add(Label("Could not load mods: " + discoverError + " · Select Refresh to retry.", 900, 55, 11, Muted));
            // discoverCheckedAt still at MinValue means the catalog has not been fetched, so the
            // first render starts a fetch in the background without awaiting it.
            Fit(); if (!loadingDiscover && discoverCheckedAt == DateTime.MinValue) BrowseCloudMods();
        }
        /// <summary>
        /// Keeps the releases that SupportsBuild accepts for the mod's build range and returns the
        /// one with the highest sequence, or null if none match. A null array is treated as empty.
        /// If only sequences 10 and 12 of 10, 12 and 15 pass, 12 is returned.
        /// </summary>
        static ReleaseRef CompatibleModRelease(CloudMod mod, ReleaseRef[] releases)
        {
            return (releases ?? new ReleaseRef[0]).Where(r => MachineMods.SupportsBuild(r.sequence, mod.minimumBuild, mod.maximumBuild)).OrderByDescending(r => r.sequence).FirstOrDefault();
        }
        /// <summary>
        /// A modal prompt that returns true only for Continue; Cancel, Esc or closing the window
        /// give false. An installed value of 0 is worded as the game not being installed.
        /// </summary>
        bool ConfirmModGameUpdate(string modName, int installed, ReleaseRef release)
        {
            using (var dialog = new Form { Text = "Game version required", ClientSize = new Size(560, 230), StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, BackColor = Ink, ForeColor = Color.White })
            {
                var message = Label(modName + " requires DC Aftermath v" + release.sequence + ".\n" +
                    (installed == 0 ? "BRIROREL is not installed." : "Your installed game is v" + installed + ".") +
                    "\n\nContinue to install " + release.release + ", then install the mod? Your saves will be preserved.", 510, 155);
                message.Location = new Point(24, 20); dialog.Controls.Add(message);
                var ok = Button("Continue", delegate { dialog.DialogResult = DialogResult.OK; dialog.Close(); }, 150, true);
                ok.Location = new Point(220, 180);
                var cancel = Button("Cancel", delegate { dialog.DialogResult = DialogResult.Cancel; dialog.Close(); }, 150);
                cancel.Location = new Point(382, 180); dialog.Controls.Add(ok); dialog.Controls.Add(cancel);
                dialog.AcceptButton = ok; dialog.CancelButton = cancel;
                return dialog.ShowDialog(this) == DialogResult.OK;
            }
        }
        /// <summary>
        /// Copies a tree recursively, overwriting files that already exist. A reparse point at the
        /// root, at any file or at any subfolder (checked as the next call's root) throws an
        /// IOException, and files copied before the throw stay in place.
        /// </summary>
        static void CopyData(string source, string target)
        {
            if ((File.GetAttributes(source) & FileAttributes.ReparsePoint) != 0) throw new IOException("Linked project data is not supported.");
            Directory.CreateDirectory(target);
            foreach (string file in Directory.GetFiles(source))
            {
                if ((File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0) throw new IOException("Linked project file is not supported.");
                File.Copy(file, Path.Combine(target, Path.GetFileName(file)), true);
            }
            foreach (string directory in Directory.GetDirectories(source)) CopyData(directory, Path.Combine(target, Path.GetFileName(directory)));
        }
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The Discover and project artwork caches own their images and are released here
                // with the built-in covers.
                foreach (Image image in discoverArtwork.Values) image.Dispose();
                foreach (Image image in projectArtworkCache.Values) image.Dispose();
                if (communityCover != null) communityCover.Dispose();
                sessionClock.Dispose();
                if (blankCover != null) blankCover.Dispose();
                planesCover.Dispose(); if (buggyCover != null) buggyCover.Dispose(); tanksCover.Dispose(); dogsCover.Dispose(); relayCover.Dispose(); cover.Dispose(); logo.Dispose(); banner.Dispose();
                // The grey images are created lazily and may never have been made, hence the null
                // checks.
                if (greyCover != null) greyCover.Dispose(); if (greyBanner != null) greyBanner.Dispose();
            }
            base.Dispose(disposing);
        }
        bool PublisherEnabled
        {
            // Publisher features need a signed-in account, the publisher flag, and a publisher
            // email equal to the current account email, so access recorded for another email does
            // not apply.
            get { return account.SignedIn && accountPublisher && publisherAccessEmail == account.Email; }
        }
        /// <summary>
        /// Syncs the profile button and navigation with the sign-in state. During startup
        /// maintenance every entry is disabled; when signed out only Account stays usable. Studio
        /// also needs publisher access, Publishing is hidden without it, and TabStop follows
        /// Enabled so disabled entries are skipped by Tab.
        /// </summary>
        void RefreshProfile()
        {
            if (profileButton != null)
            {
                profileButton.Text = account.SignedIn ? account.Email : "Sign in";
                profileButton.Enabled = !startupMaintenance;
            }
            if (navigation.ContainsKey("Account")) navigation["Account"].Text = account.SignedIn ? "Profile" : "Sign in";
            foreach (KeyValuePair<string, Button> entry in navigation)
            {
                entry.Value.Enabled = !startupMaintenance && (entry.Key == "Account" || account.SignedIn);
                if (entry.Key == "Studio") entry.Value.Enabled = entry.Value.Enabled && PublisherEnabled;
                if (entry.Key == "Publishing") entry.Value.Visible = PublisherEnabled;
                entry.Value.TabStop = entry.Value.Enabled;
            }
        }
    }
}
