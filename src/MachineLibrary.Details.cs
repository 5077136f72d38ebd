/*
 * Builds the detail header for a library title and the action-button sets offered for titles,
 * studio projects and cloud mods. DetailProjects turns each listed project file into a
 * MachineProject with header state filled in, and RenderDetailHeader looks the given path up among
 * them, then clears the hero panel, fills it with art, labels and buttons, and lays everything out
 * again on every hero resize. All header buttons come from PrimaryButton, GhostButton or
 * HeroDangerButton and are sized by FitHeroButton. Images handed to a control are disposed when
 * that control is disposed, and the resize handler is detached when the header's art is disposed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BRIROREL.Distribution {
    internal sealed partial class MachineLibrary : Form {
        private void OfferModUpdate(List<Button> actions, string path) {
            // If a game update is pending it takes precedence over a mod update; with neither, the
            // button falls back to UpdateGameLatest.
            actions.Add(GhostButton("Title Details", delegate { ShowTitleDetails(path); }, true));
            actions.Add(PrimaryButton("Install Updates", async delegate {
                selected = path;
                CloudMod mod = AvailableModUpdate(path);
                if (platformUpdate != null) await InstallGame(true, false);
                else if (mod != null) await InstallCloudMod(mod.id, false);
                else await UpdateGameLatest();
            }));
        }

        /// <summary>
        /// Unlike OfferModUpdate, this leaves selected untouched and the button does nothing when
        /// no mod update is found.
        /// </summary>
        private void OfferCloudModUpdate(List<Button> actions, string path) {
            actions.Add(GhostButton("Title Details", delegate { ShowTitleDetails(path); }, true));
            actions.Add(PrimaryButton("Install Updates", async delegate {
                CloudMod mod = AvailableModUpdate(path);
                if (mod != null) await InstallCloudMod(mod.id, false);
            }));
        }

        private async void InstallLatestGame() {
            await UpdateGameLatest();
        }

        private void OfferStudioActions(List<Button> actions, string path) {
            // Without an installed runtime the button opens update management instead of starting
            // the game.
            actions.Add(PrimaryButton("Start Modded Game", delegate { selected = path; if (Runtime() == null) ManageUpdates(); else Play(); }));
            // Publishing is given the folder that holds the project file, not the file itself.
            actions.Add(GhostButton("Publish", async delegate { await PublishStudioMod(Path.GetDirectoryName(path)); }, true));
        }

        private void RenderDetailHeader(Panel hero, string path) {
            // The previous header's controls are disposed; its art takes its layout off hero.
            while (hero.Controls.Count > 0) hero.Controls[0].Dispose();
            MachineProject p = null;
            // Paths match case-insensitively; a null path or one not among the listed projects
            // leaves p null, and the header then shows the base game with its "Available" badge
            // and file-name title.
            foreach (MachineProject candidate in DetailProjects())
                if (String.Equals(candidate.path, path, StringComparison.OrdinalIgnoreCase)) { p = candidate; break; }
            MachineBanner art = new MachineBanner(p == null ? null : p.banner);
            if (art.Image != null) {
                // The image is captured in a local so the art's Disposed handler frees exactly the
                // image shown.
                Image ownedImage = art.Image;
                art.Disposed += delegate(object s, EventArgs e) { ownedImage.Dispose(); };
            }
            Label badge = new Label { Text = p == null ? "Available" : p.status + " · " + p.kind };
            Label title = new Label { Text = p == null ? Path.GetFileNameWithoutExtension(path) : p.title, Font = new Font(UiFontName, 27, FontStyle.Bold), AutoEllipsis = true };
            Label info = new Label { Text = p == null ? "Combined-arms sandbox" : "Mod for DC Aftermath · Requires the base game" };
            // Access is required unless ownership is confirmed: accountOwnsGame null gives "Sign
            // in to access" and a click refreshes ownership, while false gives "Add Steam key" and
            // a click opens the Redeem code page.
            bool needsAccess = p != null && p.needsAccess && accountOwnsGame != true;
            bool hasUpdate = path != null && AvailableModUpdate(path) != null;
            List<Button> actions = new List<Button>();
            actions.Add(PrimaryButton(needsAccess ? (accountOwnsGame == null ? "Sign in to access" : "Add Steam key") : Runtime() == null ? "Install game" : "Start Modded Game", async delegate {
                selected = path;
                if (needsAccess) {
                    if (accountOwnsGame == false) ShowPage("Redeem code", true);
                    else await RefreshOwnership(true);
                } else if (Runtime() == null) ManageUpdates();
                else Play();
            }));
            // For the base game (null path) this checks for updates; for a project it opens the
            // project's folder in Explorer, quoting the path.
            actions.Add(GhostButton(path == null ? "Check for Updates" : "Open", delegate {
                if (path == null) { ManageUpdates(); return; }
                System.Diagnostics.Process.Start("explorer.exe", Updater.Quote(Path.GetDirectoryName(path)));
            }));
            if (hasUpdate) actions.Add(GhostButton("Install Updates", delegate { ReviewTitleUpdate(path); }, true));
            // A project always gets Repair and Uninstall; the base game gets them only once a
            // runtime is installed.
            if (path != null || Runtime() != null) {
                actions.Add(GhostButton("Repair", async delegate { await Repair(path); }));
                actions.Add(HeroDangerButton("Uninstall", async delegate {
                    if (path == null) await UninstallGame();
                    else await Uninstall(path);
                }));
            }
            Panel updateBanner = null;
            if (hasUpdate) {
                updateBanner = new Panel();
                Label message = new Label { Text = "An update is available for this title." };
                updateBanner.Controls.Add(message);
                // The message keeps 20 px margins and never narrows below 100 px.
                updateBanner.Resize += delegate(object s, EventArgs e) { message.SetBounds(20, 8, Math.Max(100, updateBanner.Width - 40), 30); };
            }
            hero.Controls.Add(art); hero.Controls.Add(badge); hero.Controls.Add(title); hero.Controls.Add(info);
            for (int i = 0; i < actions.Count; i++) hero.Controls.Add(actions[i]);
            if (updateBanner != null) hero.Controls.Add(updateBanner);
            EventHandler layout = delegate(object s, EventArgs e) {
                // The art takes 55% of the hero width, clamped to 300..620 px, at the 1232:706
                // ratio; for a 1000 px hero that is 550 wide and round(550 × 706 / 1232) = 315
                // high, leaving text at x = 574 with 406 px width.
                int width = Math.Max(300, Math.Min(620, (int)(hero.Width * .55))), height = (int)Math.Round(width * 706.0 / 1232.0);
                art.SetBounds(0, 0, width, height);
                int textLeft = width + 24, textWidth = hero.Width - textLeft - 20;
                badge.SetBounds(textLeft, 24, textWidth, 42); badge.ForeColor = Muted;
                title.SetBounds(textLeft, 72, textWidth, 44);
                info.Text = p == null ? "Combined-arms sandbox" : "Mod for DC Aftermath · Requires the base game";
                info.SetBounds(textLeft, 126, textWidth, 60);
                // Buttons start below whichever is taller, the art or the 204 px text block, plus
                // 18 px; for the 315 px art above, actionY is 333.
                int cursor = 20, actionY = Math.Max(204, height) + 18;
                foreach (Button button in actions) {
                    // Buttons flow left to right with 10 px gaps, and one that would pass 20 px
                    // from the right edge starts a new row 50 px lower, unless it is already first
                    // in its row.
                    if (cursor > 20 && cursor + button.Width > hero.Width - 20) { cursor = 20; actionY += 50; }
                    button.SetBounds(cursor, actionY, button.Width, 40);
                    cursor += button.Width + 10;
                }
                int bannerTop = actionY + 52;
                if (updateBanner != null) updateBanner.SetBounds(0, bannerTop, hero.Width, 40);
                // The hero height covers the buttons plus 48 px for the update banner or 8 px
                // without one.
                int total = bannerTop + (hasUpdate ? 48 : 8);
                // Height is set only when it changes, because setting it raises Resize and reruns
                // this handler, which then finds the same total and stops.
                if (hero.Height != total) hero.Height = total;
            };
            hero.Resize += layout;
            // When the next render disposes this art, the handler is unhooked so the old header's
            // controls are no longer laid out.
            art.Disposed += delegate { hero.Resize -= layout; };
            layout(hero, EventArgs.Empty);
        }

        private Button InstallModButton(CloudMod mod, Image thumbnail) {
            // The button does nothing unless ownership of the game is confirmed.
            Button install = PrimaryButton("Install mod", async delegate { if (accountOwnsGame == true) await InstallCloudMod(mod.id, false); });
            if (thumbnail != null) {
                Image ownedImage = thumbnail;
                install.Image = ownedImage;
                // The button takes ownership of the thumbnail and frees it when disposed.
                install.Disposed += delegate(object s, EventArgs e) { ownedImage.Dispose(); };
            }
            return install;
        }

        private List<Button> OpenMod(CloudMod mod) {
            string root = MachineMods.Inside(libraryRoot, mod.id);
            // A mod counts as installed only when the runtime exists and both project.json and
            // mod-package.json are in its folder.
            bool installed = Runtime() != null && File.Exists(Path.Combine(root, "project.json")) && File.Exists(Path.Combine(root, "mod-package.json"));
            string action = Runtime() == null ? "Install game" : installed ? "Play" : "Install mod";
            List<Button> actions = new List<Button>();
            actions.Add(PrimaryButton(action, async delegate {
                // The action is fixed when the buttons are built, so the click branches on that
                // captured label.
                if (action == "Install game") { selected = null; ManageUpdates(); return; }
                if (action == "Play") {
                    // The files are checked again at click time; if either is gone, the list is
                    // reloaded and the details page rebuilt instead of playing.
                    if (!File.Exists(Path.Combine(root, "project.json")) || !File.Exists(Path.Combine(root, "mod-package.json"))) { selected = null; ReloadProjects(); ShowModDetails(mod); return; }
                    selected = Path.Combine(root, "project.json");
                    Play(); return;
                }
                // Without confirmed ownership the user is sent to the Redeem code page with a
                // notice explaining why.
                if (accountOwnsGame != true) { ShowPage("Redeem code", true); notice.Text = "This mod requires BRIROREL game access."; return; }
                await InstallCloudMod(mod.id, false);
            }));
            actions.Add(GhostButton("Details", delegate { ShowModDetails(mod); }));
            return actions;
        }

        private async void RefreshOnlineLibrary() {
            // Browsing cloud mods and checking game updates run together, and this finishes when
            // both have.
            await Task.WhenAll(new Task[] { BrowseCloudMods(), CheckGameUpdates(false, false) });
        }

        // The font family every page uses for its text.
        private const string UiFontName = "Segoe UI";

        /// <summary>
        /// The listed projects with their detail-header state filled in. Unreadable projects are
        /// skipped. The banner is the project's own branding\discover-main.png (the 1232:706 art
        /// the header lays out), and every project runs on BRIROREL, so outside a development
        /// workspace it needs game access, as the Library hero also decides.
        /// </summary>
        private IEnumerable<MachineProject> DetailProjects() {
            // Iterates an array snapshot of projects, and project files that cannot be read as
            // display projects are skipped.
            foreach (string file in projects.ToArray()) {
                MachineProject project = DisplayProjectOrNull(file);
                if (project == null) continue;
                // The path is stored so RenderDetailHeader can match the project against the
                // header's path.
                project.path = file;
                project.title = project.name;
                project.status = project.userCreated ? "Local project" : "Installed";
                project.banner = Path.Combine(Path.GetDirectoryName(file), "overrides", "assets", "branding", "discover-main.png");
                // Access is required only outside a development workspace and only for projects
                // depending on "brirorel".
                project.needsAccess = workspace == null && project.dependency == "brirorel";
                yield return project;
            }
        }

        /// <summary>
        /// The main action of a header: the accent-filled button.
        /// </summary>
        private Button PrimaryButton(string text, Action action) { return FitHeroButton(Button(text, action, 180, true)); }

        /// <summary>
        /// A secondary action drawn as an outline on the page background. An accent button gets
        /// accent text and outline so it stands out from the plain secondary actions.
        /// </summary>
        private Button GhostButton(string text, Action action, bool accent = false) {
            Button button = Button(text, action, 180, false);
            // Ghost buttons share the page's Ink background; a non-accent one gets a dark grey
            // outline.
            button.BackColor = Ink; button.ForeColor = accent ? Accent : Color.White;
            button.FlatAppearance.BorderColor = accent ? Accent : Color.FromArgb(52, 58, 62);
            return FitHeroButton(button);
        }

        /// <summary>
        /// A destructive action, in the same red as the Library's "Delete mod" button.
        /// </summary>
        private Button HeroDangerButton(string text, Action action) {
            Button button = Button(text, action, 180, false);
            // Only the colours differ from a plain button; sizing follows the same FitHeroButton
            // rule.
            button.BackColor = Color.FromArgb(155, 48, 62); button.ForeColor = Color.White;
            return FitHeroButton(button);
        }

        /// <summary>
        /// Sizes a header button to its text with 20 px either side, and never below 120 px.
        /// </summary>
        private static Button FitHeroButton(Button button) { button.Width = Math.Max(120, TextRenderer.MeasureText(button.Text, button.Font).Width + 40); return button; }
    }
}
