using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Collections.Concurrent;
using System.Reflection;
using System.Net;
using System.Security.Cryptography;

namespace BRIROREL.Distribution
{
    sealed partial class MachineLibrary : Form
    {
        /// <summary>
        /// The dark frame attribute belongs to the native window, so it is set again whenever the
        /// handle is recreated.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); int dark = 1; DwmSetWindowAttribute(Handle, 20, ref dark, 4); }
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            Rectangle work = Screen.FromPoint(Cursor.Position).WorkingArea;
            // For example, a 1920×1040 work area gives a 1804×977 window, centred below.
            int width = Math.Max(1, (int)(work.Width * 0.94)), height = Math.Max(1, (int)(work.Height * 0.94));
            // The minimum is capped by the 94% size, so small screens still fit: a 1280×720 work
            // area gives 1203×676 and a minimum of 1100×676.
            MinimumSize = new Size(Math.Min(1100, width), Math.Min(700, height));
            // Without a caption, a maximized form would cover the taskbar unless it is bounded to
            // the work area.
            MaximizedBounds = work;
            Bounds = new Rectangle(work.Left + (work.Width - width) / 2, work.Top + (work.Height - height) / 2, width, height);
        }
        protected override void OnLocationChanged(EventArgs e)
        {
            base.OnLocationChanged(e);
            // Moving to another monitor re-targets maximize to that monitor's work area.
            if (IsHandleCreated && WindowState == FormWindowState.Normal)
                MaximizedBounds = Screen.FromControl(this).WorkingArea;
        }
        protected override void WndProc(ref Message m)
        {
            // The default hit-test runs first and is overridden only inside the edge band;
            // elsewhere Windows' answer stands.
            base.WndProc(ref m);
            const int HTLEFT = 10, HTRIGHT = 11, HTTOP = 12, HTTOPLEFT = 13, HTTOPRIGHT = 14, HTBOTTOM = 15, HTBOTTOMLEFT = 16, HTBOTTOMRIGHT = 17;
            // Edge resizing is offered only in the Normal state; a maximized window keeps its
            // default hit-test.
            if (m.Msg == 0x84 && WindowState == FormWindowState.Normal)
            {
                long lp = m.LParam.ToInt64();
                // lParam carries screen coordinates as two signed 16-bit words; the short casts
                // keep negative positions on monitors left of or above the primary one.
                Point p = PointToClient(new Point((short)(lp & 0xffff), (short)((lp >> 16) & 0xffff)));
                // The 7-pixel band matches the form's Padding(7), so the resize edge is the strip
                // left uncovered by docked children.
                bool left = p.X < 7, right = p.X >= Width - 7, top = p.Y < 7, bottom = p.Y >= Height - 7;
                // Top and bottom are tested first, so a point in a 7×7 corner resolves to the
                // diagonal corner code.
                if (left || right || top || bottom) m.Result = (IntPtr)(top ? (left ? HTTOPLEFT : right ? HTTOPRIGHT : HTTOP) : bottom ? (left ? HTBOTTOMLEFT : right ? HTBOTTOMRIGHT : HTBOTTOM) : (left ? HTLEFT : HTRIGHT));
            }
        }
        public void ConnectGame(int pid, string userdata, string mod){ MachineTelemetry.Connect(account, pid, userdata, mod); }
        bool HasGameUpdate { get { return gameUpdate!=null && gameUpdate.updateAvailable; } }
        /// <summary>
        /// Returns null when the PNG is missing, over 8 MB, not PNG, or not exactly 1232×706
        /// (discover) or 462×174 (library). The key holds the write time, so an edited file is
        /// loaded again under a new key.
        /// </summary>
        Image LocalArtwork(string root, bool discover)
        {
            string art=Path.Combine(root,"overrides","assets","branding",discover?"discover-main.png":"library-small.png");
            if(!File.Exists(art))return null;
            string key=art+"|"+File.GetLastWriteTimeUtc(art).Ticks;Image cached;
            if(projectArtworkCache.TryGetValue(key,out cached))return cached;
            if(new FileInfo(art).Length>8*1024*1024)return null;
            // The Bitmap copy lets the using block release the file, which FromFile holds open. A
            // file that is not an image at all is refused like any other non-PNG.
            try{using(Image live=Image.FromFile(art)){if(live.RawFormat.Guid!=System.Drawing.Imaging.ImageFormat.Png.Guid||live.Width!=(discover?1232:462)||live.Height!=(discover?706:174))return null;
                Image image=new Bitmap(live);projectArtworkCache.Add(key,image);return image;}}catch(OutOfMemoryException){return null;}
        }
        /// <summary>
        /// Signed in with a null answer means a check is running, or ownership could not be found.
        /// </summary>
        string Ownership { get { return accountOwnsGame==true&&accountOwnsGame!=null?"Owned":account.SignedIn?(accountOwnsGame!=null?"Not owned":refreshingAccess?"Checking ownership":"Ownership unavailable"):"Not owned · Sign in"; } }
        /// <summary>
        /// Weights sum to 0.70, so greys come out darker: white becomes 70% grey. Alpha is kept;
        /// the caller owns the result.
        /// </summary>
        static Image Grey(Image source)
        {
            Bitmap result=new Bitmap(source.Width,source.Height);
            using(Graphics g=Graphics.FromImage(result))using(System.Drawing.Imaging.ImageAttributes attributes=new System.Drawing.Imaging.ImageAttributes())
            {
                attributes.SetColorMatrix(new System.Drawing.Imaging.ColorMatrix(new float[][]{
                    new float[]{.21f,.21f,.21f,0,0},new float[]{.42f,.42f,.42f,0,0},new float[]{.07f,.07f,.07f,0,0},
                    new float[]{0,0,0,1,0},new float[]{0,0,0,0,1}}));
                g.DrawImage(source,new Rectangle(0,0,result.Width,result.Height),0,0,source.Width,source.Height,GraphicsUnit.Pixel,attributes);
            }
            return result;
        }
        public MachineLibrary(Config config, string installFolder = null, string initialPage = "Discover")
        {
            this.config = config;
            // The window's own state comes first: the settings read below can already write to
            // the notice bar, and the artwork loads fill the utilities and discoverArtwork.
            recentUpdates = new List<CompletedUpdate>();
            queuedUpdateNames = new List<string>();
            updateCancellation = new System.Threading.CancellationTokenSource();
            content = new Panel();
            updateStrip = new Panel { Dock = DockStyle.Top, Height = 54, BackColor = PanelColor, Visible = false };
            body = new FlowLayoutPanel();
            projects = new List<string>();
            notice = new Label();
            navigation = new Dictionary<string, Button>();
            discoverArtwork = new Dictionary<string, Image>();
            projectArtworkCache = new Dictionary<string, Image>();
            cardOffsets = new Dictionary<string, int>();
            // Both tick handlers below (sign-in and catalogue changes) run every five minutes.
            sessionClock = new System.Windows.Forms.Timer { Interval = 5 * 60 * 1000 };
            // The catalogue watched for changes is the signed mod catalogue the Discover page
            // loads (Updater.CheckMods).
            catalogUrl = (config.feedBaseUrl ?? "").TrimEnd('/') + "/channels/mods-" + config.channel + ".json";
            // The utilities this launcher offers. "mme" is the standalone Mod Machine Engine (the
            // Engine page); its catalogue channel must be engine-stable, the channel the engine
            // installs use. The server follows the game's channel, because players must run the
            // same BRIROREL build as the server. Their artwork is loaded below.
            utilities = new List<UtilityEntry>
            {
                new UtilityEntry { id = "mme", name = "Mod Machine Engine", category = "Engine", description = "Standalone runtime with a playable showcase.", requirements = "Runs on its own · no game installation needed", folderName = "engine", channel = "engine-stable", feedPath = "engine", open = u => u.OpenStandaloneEngine() },
                new UtilityEntry { id = "brirorel-server", name = "BRIROREL Server", category = "Hosting", description = "Dedicated server for hosting BRIROREL multiplayer matches.", requirements = "Same BRIROREL build as the players", folderName = "brirorel-server", channel = config.channel, feedPath = "server", open = u => u.OpenServer() },
            };
            // The nearest ancestor with both CMakeLists.txt and a mods folder is taken as the
            // workspace.
            for (DirectoryInfo d = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); d != null; d = d.Parent)
                if (File.Exists(Path.Combine(d.FullName, "CMakeLists.txt")) && Directory.Exists(Path.Combine(d.FullName, "mods"))) { workspace = d.FullName; break; }
            this.installFolder = installFolder ?? (File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".brirorel-install")) ? AppDomain.CurrentDomain.BaseDirectory : null);
            libraryRoot = workspace != null
                ? Path.Combine(workspace, "userdata", "mod-machine", "projects")
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ModMachine", "projects");
            Directory.CreateDirectory(libraryRoot);
            settingsPath = Path.Combine(Path.GetDirectoryName(libraryRoot), "library-settings.json");
            account=new MachineAccount(Path.GetDirectoryName(libraryRoot));
            if (File.Exists(settingsPath))
            {
                try
                {
                    Dictionary<string,string> settings = new JavaScriptSerializer().Deserialize<Dictionary<string,string>>(File.ReadAllText(settingsPath));
                    if (settings.ContainsKey("publisher")) publisherName = settings["publisher"];
                    // Rooted settings paths take precedence over the constructor argument; a read
                    // failure keeps values already set.
                    if (settings.ContainsKey("installFolder") && Path.IsPathRooted(settings["installFolder"])) this.installFolder = settings["installFolder"];

                    if (settings.ContainsKey("gameFolderOverride") && Path.IsPathRooted(settings["gameFolderOverride"]))
                        gameFolderOverride = Path.GetFullPath(settings["gameFolderOverride"]);
                }
                catch (Exception) { notice.Text = "Library preferences could not be read; using default installation location."; }
            }
            this.installFolder = MachineInstallation.GameDirectory(AppDomain.CurrentDomain.BaseDirectory, this.installFolder);
            // The game folder override wins over the resolved directory.
            if(gameFolderOverride!=null)this.installFolder=gameFolderOverride;
            // Find yields null for an absent id, so utilities must contain "mme" and
            // "brirorel-server".
            utilities.Find(u => u.id=="mme").artwork = LoadImage("mod-machine-engine-cover.png");
            blankCover = LoadImage("blank-cover.png");
            buggyCover = LoadImage("buggyracer-cover.png");
            utilities.Find(u => u.id=="brirorel-server").artwork = buggyCover;
            planesCover = LoadImage("planes-cover.png");
            tanksCover = LoadImage("tanks-cover.png");
            dogsCover = LoadImage("dogs-of-war-cover.png");
            relayCover = LoadImage("outpost-relay-cover.png");
            logo = LoadImage("mod-machine-logo.png");
            cover = LoadImage("brirorel-cover.png");
            banner = LoadImage("brirorel-banner.png"); string[] art={"outpost-relay","tanks","dogs-of-war","planes","blank","buggyracer","my-mod-of-blank"}; foreach(string k in art)discoverArtwork[k]=LoadImage(k+"-discover.png"); communityCover=LoadImage("my-mod-of-blank-cover.png");
            Text = "Mod Machine"; Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); AutoScaleMode = AutoScaleMode.Dpi;
            Font = new Font("Segoe UI", 14F, FontStyle.Regular, GraphicsUnit.Pixel); BackColor = Ink; ForeColor = Color.White; DoubleBuffered = true; Padding = new Padding(7);
            // ClientSize and MinimumSize here are replaced in OnLoad by values fitted to the
            // current screen.
            FormBorderStyle = FormBorderStyle.None; ClientSize=new Size(1280,860);MinimumSize=new Size(1100,700);StartPosition=FormStartPosition.Manual;MaximizedBounds=Screen.FromControl(this).WorkingArea;
            Panel header = new Panel{Dock=DockStyle.Top, Height=72, BackColor=Ink};
            header.MouseDown += (s,e)=>{if(e.Button==MouseButtons.Left){ReleaseCapture();SendMessage(Handle,0xa1,(IntPtr)2,IntPtr.Zero);}};
            header.Controls.Add(new MachineLogo{Artwork=logo, Bounds=new Rectangle(26,16,215,39)});
            var version=Label("v"+Updater.LauncherVersion.ToString(3),120,26,11,Muted);version.Location=new Point(258,26);version.AccessibleName="Running Mod Machine version";header.Controls.Add(version);
            profileButton=Button("Sign in",()=>ShowPage("Account", true),275,false);
            profileButton.AccessibleName="Your profile";
            header.Controls.Add(profileButton);
            Button minimize = Button("—", () => WindowState = FormWindowState.Minimized, 36, false);
            Button maximize = Button("□", () => WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized, 36, false);
            Button close = Button("×", Close, 36, false);
            minimize.AccessibleName="Minimize"; maximize.AccessibleName="Maximize or restore"; close.AccessibleName="Close Mod Machine";
            header.Controls.AddRange(new Control[]{minimize,maximize,close});
            header.Resize += delegate { profileButton.SetBounds(header.Width - 440,18,275,36);minimize.Location = new Point(header.Width-150,18); maximize.Location = new Point(header.Width-106,18); close.Location = new Point(header.Width-62,18); };
            header.Paint += delegate(object s, PaintEventArgs e){ using(Pen p=new Pen(Color.FromArgb(39,49,56))) e.Graphics.DrawLine(p,26,69,header.Width-26,69); };
            FlowLayoutPanel side = new FlowLayoutPanel{Dock=DockStyle.Left, Width=184, FlowDirection=FlowDirection.TopDown, Padding=new Padding(24,20,14,0), BackColor=Ink};
            foreach(string item in new[]{"Discover","Library","Downloads","Studio","Publishing","Engine","Utilities","Reports","Redeem code","Account","App updates"})
            {Button b=Button(item=="Reports"?"Bug Reports":item=="Downloads"?"Updates":item=="Account"?"Your profile":item,()=>{if(item=="Discover"){discoverProductId=null;discoverProduct=null;}if(item=="Downloads")downloadsDetail=false;ShowPage(item,true);},145,false);b.TextAlign=ContentAlignment.MiddleLeft;b.Visible=item!="App updates";if(item=="Studio"||item=="Reports")b.Margin=new Padding(0,18,0,10);navigation[item]=b;side.Controls.Add(b);}
            side.AutoScroll=true;side.WrapContents=false;
            notice.Dock=DockStyle.Bottom; notice.Height=44; notice.Padding=new Padding(14,10,0,0); notice.ForeColor=Muted;
            content.Dock=DockStyle.Fill; content.Padding=new Padding(28,15,26,8);
            body.Dock=DockStyle.Fill; body.AutoScroll=true; body.FlowDirection=FlowDirection.TopDown; body.WrapContents=false;
            updateStripText=Label("",400,38,11F,Color.White);updateStripText.Location=new Point(14,12);
            updateStripAction=Button("Update now",async()=>{string id=discoverProductId??(discoverProduct!=null?discoverProduct.id:null);bool hasBuild=false,canPlay=false;if(id!=null){var stream=LocalClient.Stream(id);hasBuild=stream.releases.Length>0;canPlay=hasBuild||(stream.playable&&LocalClient.Play(id,false));}
                if(hasBuild){if(hasBuild)MachineTelemetry.Update(account,discoverProduct!=null?discoverProduct.name:studioHome.name,"Started update check");await ImportSelectedUpdate(canPlay);}else ShowPage((discoverProductId??"").StartsWith("utility:",StringComparison.Ordinal)?"Utilities":"Downloads");
            },160,true);
            updateStrip.Controls.Add(updateStripText);updateStrip.Controls.Add(updateStripAction);updateStrip.Resize+=delegate{updateStripAction.Location=new Point(updateStrip.Width-174,8);updateStripText.Width=Math.Max(120,updateStrip.Width-200);};
            content.Controls.Add(body); content.Controls.Add(updateStrip);
            // Docked controls are laid out from the last added, so the header and notice span the
            // full width and the side bar sits between them.
            Controls.Add(content); Controls.Add(side); Controls.Add(notice); Controls.Add(header); body.SizeChanged += delegate{Fit();}; ShowPage(initialPage, true); RefreshProjectsAsync();
            // Both tick handlers share one timer; this one leaves the Account and Library pages
            // and active transfers alone.
            sessionClock.Tick+=delegate{try{if(!account.SignedIn&&!startupMaintenance&&!transferring&&page!="Account"&&page!="Library"){accountMessage="Please sign in again. Saved sign-in lasts 90 days."; ShowPage("Account", true);}}catch(Exception error){notice.Text="Sign-in check failed · "+error.Message;}};
            // Errors are shown in the notice, because an exception thrown from an async void
            // handler would bring the process down.
            sessionClock.Start();sessionClock.Tick+=async delegate{if(account.SignedIn&&!transferring){notice.Text="Checking for changes…";try{var result=await Task.Run(()=>new Catalog(catalogUrl).Changes());if(result.Changed)await BrowseCloudMods();else notice.Text="Up to date · "+result.Revision;}catch(Exception error){notice.Text="Live service unavailable · "+error.Message;}}};
            FormClosing += delegate(object s, FormClosingEventArgs e)
            {if(transferring){e.Cancel=true;closeAfterTransfer=true;transferCancellation.Cancel();transferStatus="Stopping safely before closing…";RefreshTransfer();}};
            // During startup maintenance the updater check is skipped; otherwise it runs after a 1
            // s delay, with errors ignored.
            Shown += async delegate { if (startupMaintenance) return; if (studioEndpoint.StartsWith("http://127.0.0.1:")) notice.Text = "Receiving release and catalogue updates…"; await System.Threading.Tasks.Task.Delay(1000);
                try { await EnsureGameUpdater(); } catch { } };
            Activated += async delegate { try { if (await EnsureGameUpdater()) ShowPage(page, false); } catch { } };
            // The session's first ownership and publisher check: until it answers, a restored
            // sign-in shows the limited Library and a disabled Studio entry. Startup maintenance
            // runs its own check when it ends.
            Shown += delegate { if (!startupMaintenance) RefreshOwnershipInBackground(); };
        }
        static Image LoadImage(string name)
        {
            // Copying into a Bitmap lets the resource stream be disposed, which GDI+ needs alive
            // for FromStream images.
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
            using (Image image = Image.FromStream(stream))
                return new Bitmap(image);
        }
        /// <summary>
        /// The signed mod catalogue that the session clock watches (set in the constructor).
        /// </summary>
        private readonly string catalogUrl;
        /// <summary>
        /// The home product of this launcher, the base game. The update strip names it when no
        /// Discover mod is in view.
        /// </summary>
        private readonly CloudMod studioHome = new CloudMod { id = "brirorel", name = "DC Aftermath" };
        private bool ensuringGameUpdater;
        /// <summary>
        /// An installed game folder carries its own copy of this launcher, "BRIROREL Launcher.exe",
        /// with the Play and Update shortcuts (Updater.InstallLauncher, written when the game is
        /// installed). When that copy is missing or older than the running launcher, for example
        /// after the launcher updated itself, it is written again, and true asks the caller to
        /// re-render. Nothing is done (false) in a workspace, without an installed game, during a
        /// transfer, when the running launcher is that copy, or while a call is still running,
        /// since every Activated event asks again.
        /// </summary>
        private async Task<bool> EnsureGameUpdater()
        {
            if (ensuringGameUpdater || transferring || workspace != null || installFolder == null || Runtime() == null) return false;
            ensuringGameUpdater = true;
            try
            {
                string folder = installFolder, running = Application.ExecutablePath;
                System.Threading.CancellationToken token = updateCancellation.Token;
                return await Task.Run(() =>
                {
                    string copy = Path.Combine(folder, "BRIROREL Launcher.exe");
                    if (String.Equals(Path.GetFullPath(copy), Path.GetFullPath(running), StringComparison.OrdinalIgnoreCase)) return false;
                    if (File.Exists(copy))
                    {
                        // A copy that is not a readable assembly is replaced like an old one.
                        try { if (AssemblyName.GetAssemblyName(copy).Version >= Updater.LauncherVersion) return false; }
                        catch (BadImageFormatException) { }
                    }
                    using (Updater updater = new Updater(config, folder, token, null, null)) updater.InstallLauncher(running);
                    return true;
                });
            }
            finally { ensuringGameUpdater = false; }
        }
        /// <summary>
        /// What this PC holds of the Discover products, for the update strip.
        /// </summary>
        private LocalProducts LocalClient { get { return new LocalProducts(this); } }
        private sealed class LocalProducts
        {
            private readonly MachineLibrary library;
            public LocalProducts(MachineLibrary library) { this.library = library; }
            public sealed class ReleaseStream { public string[] releases; public bool playable; }
            /// <summary>
            /// The installed releases of one product and whether it can start here. The game
            /// ("brirorel") lists the release folders of its install folder; a "utility:&lt;id&gt;"
            /// lists its utility folder's releases; a mod lists the version installed in the
            /// library, which plays when the game itself is installed.
            /// </summary>
            public ReleaseStream Stream(string id)
            {
                if (id.StartsWith("utility:", StringComparison.Ordinal))
                {
                    UtilityEntry entry = library.utilities.Find(u => "utility:" + u.id == id);
                    if (entry == null) return new ReleaseStream { releases = new string[0] };
                    library.ReadUtilityInstallation(entry);
                    return new ReleaseStream { releases = Releases(Path.Combine(library.UtilityFolder(entry), "releases")), playable = entry.Installed };
                }
                bool gameInstalled = library.Runtime() != null;
                if (id == "brirorel")
                    return new ReleaseStream { releases = library.installFolder == null ? new string[0] : Releases(Path.Combine(library.installFolder, "releases")), playable = gameInstalled };
                string folder = MachineMods.Inside(library.libraryRoot, id);
                if (!File.Exists(Path.Combine(folder, "mod-package.json"))) return new ReleaseStream { releases = new string[0] };
                return new ReleaseStream { releases = new[] { MachineMods.ReadMetadata(folder).version }, playable = gameInstalled };
            }
            /// <summary>
            /// Whether the product can start from this PC: the game once installed, a mod once it
            /// and the game are installed. With start set it is also started, through the
            /// library's Play of that project (the base game for "brirorel").
            /// </summary>
            public bool Play(string id, bool start)
            {
                if (id.StartsWith("utility:", StringComparison.Ordinal) || library.Runtime() == null) return false;
                string project = id == "brirorel" ? null : Path.Combine(MachineMods.Inside(library.libraryRoot, id), "project.json");
                if (project != null && !File.Exists(project)) return false;
                if (start) library.Play(project);
                return true;
            }
            private static string[] Releases(string folder)
            {
                return Directory.Exists(folder) ? Directory.GetDirectories(folder).Select(Path.GetFileName).ToArray() : new string[0];
            }
        }
        /// <summary>
        /// "Update now" on the update strip, for the Discover product in view once a local build
        /// of it is known: a utility installs its update; otherwise a pending launcher update goes
        /// first, then the mod's catalogue update, else the game install or update. A product that
        /// can start from here then opens in the Library, selected and ready to play.
        /// </summary>
        private async Task ImportSelectedUpdate(bool canPlay)
        {
            string id = discoverProductId ?? (discoverProduct != null ? discoverProduct.id : null);
            UtilityEntry utility = id == null ? null : utilities.Find(u => "utility:" + u.id == id);
            if (utility != null) { await UtilityAction(utility, "install", false); return; }
            string project = id == null || id == "brirorel" ? null : Path.Combine(MachineMods.Inside(libraryRoot, id), "project.json");
            CloudMod update = project == null ? null : AvailableModUpdate(project);
            if (platformUpdate != null) await InstallGame(true, false);
            else if (update != null) await InstallCloudMod(update.id, false);
            else await InstallGame(false, false);
            if (IsDisposed || !canPlay || transferring) return;
            selected = project;
            ShowPage("Library", true);
        }
    }
    /// <summary>
    /// The live catalogue service. Changes() fetches one catalogue document and tells whether it
    /// differs from the copy seen at the previous poll of the same address; the revision is the
    /// start of the SHA-256 of its bytes. It only detects a change: the reload that follows goes
    /// through the Updater, which verifies the signature. Endpoint(name) is the base address of
    /// a catalogue service, read from the descriptor resource of that name, {"endpoint":"https://…"}.
    /// Both accept only HTTPS addresses without user info, query or fragment, as the release
    /// feed and the Studio service do.
    /// </summary>
    internal sealed class Catalog
    {
        private const int MaxDocument = 32 * 1024 * 1024;
        private static readonly ConcurrentDictionary<string, string> seen = new ConcurrentDictionary<string, string>();
        private readonly string url;
        public Catalog(string url) { this.url = url; }
        public sealed class Change { public bool Changed; public string Revision; }
        public Change Changes()
        {
            Uri address = Secure(url, "The catalogue service requires a secure HTTPS address.");
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(address);
            request.AllowAutoRedirect = false; request.Timeout = 30000; request.ReadWriteTimeout = 30000; request.UserAgent = "BRIROREL-Launcher/1";
            request.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
            byte[] document;
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (Stream stream = response.GetResponseStream())
            using (MemoryStream copy = new MemoryStream())
            {
                if (response.StatusCode != HttpStatusCode.OK) throw new IOException("The catalogue service answered " + (int)response.StatusCode + ".");
                byte[] buffer = new byte[81920]; int read;
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    if (copy.Length + read > MaxDocument) throw new IOException("The catalogue document is too large.");
                    copy.Write(buffer, 0, read);
                }
                document = copy.ToArray();
            }
            string revision;
            using (SHA256 sha = SHA256.Create()) revision = BitConverter.ToString(sha.ComputeHash(document)).Replace("-", "").Substring(0, 12).ToLowerInvariant();
            string previous = null;
            seen.AddOrUpdate(url, revision, (key, old) => { previous = old; return revision; });
            return new Change { Changed = previous != revision, Revision = revision };
        }
        /// <summary>
        /// The https address of the service a descriptor names, from the launcher's embedded
        /// installer-config.json (as Program.Main reads it): "publish.json", the publishing
        /// service, is its studioApiUrl.
        /// </summary>
        public static Uri Endpoint(string descriptor)
        {
            if (descriptor != "publish.json") throw new IOException("The catalogue service is not configured in this launcher build.");
            Config config;
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("installer-config.json"))
            using (StreamReader reader = new StreamReader(stream))
                config = new JavaScriptSerializer().Deserialize<Config>(reader.ReadToEnd());
            if (string.IsNullOrWhiteSpace(config.studioApiUrl)) throw new IOException("The publishing service is not configured in this launcher build.");
            return Secure(config.studioApiUrl, "Invalid publishing service configuration.");
        }
        private static Uri Secure(string value, string message)
        {
            Uri address;
            if (!Uri.TryCreate(value, UriKind.Absolute, out address) || address.Scheme != Uri.UriSchemeHttps || address.UserInfo != "" || address.Query != "" || address.Fragment != "") throw new IOException(message);
            return address;
        }
    }
}
