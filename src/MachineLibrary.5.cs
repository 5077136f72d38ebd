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
            // The Bitmap copy lets the using block release the file, which FromFile holds open.
            using(Image live=Image.FromFile(art)){if(live.RawFormat.Guid!=System.Drawing.Imaging.ImageFormat.Png.Guid||live.Width!=(discover?1232:462)||live.Height!=(discover?706:174))return null;
                Image image=new Bitmap(live);projectArtworkCache.Add(key,image);return image;}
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
            // "buggyracer-server".
            utilities.Find(u => u.id=="mme").artwork = LoadImage("mod-machine-engine-cover.png");
            blankCover = LoadImage("blank-cover.png");
            buggyCover = LoadImage("buggyracer-cover.png");
            utilities.Find(u => u.id=="buggyracer-server").artwork = buggyCover;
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
                if(hasBuild){if(hasBuild)MachineTelemetry.Update(account,discoverProduct!=null?discoverProduct.projectName:studioHome.name,"Started update check");await ImportSelectedUpdate(canPlay);}else ShowPage((discoverProductId??"").StartsWith("utility:",StringComparison.Ordinal)?"Utilities":"Downloads");
            },160,true);
            updateStrip.Controls.Add(updateStripText);updateStrip.Controls.Add(updateStripAction);updateStrip.Resize+=delegate{updateStripAction.Location=new Point(updateStrip.Width-174,8);updateStripText.Width=Math.Max(120,updateStrip.Width-200);};
            content.Controls.Add(body); content.Controls.Add(updateStrip);
            // Docked controls are laid out from the last added, so the header and notice span the
            // full width and the side bar sits between them.
            Controls.Add(content); Controls.Add(side); Controls.Add(notice); Controls.Add(header); body.SizeChanged += delegate{Fit();}; ShowPage(initialPage, true); RefreshProjectsAsync();
            // Both tick handlers share one timer; this one leaves the Account and Library pages
            // and active transfers alone.
            sessionClock.Tick+=delegate{if(!account.SignedIn&&!startupMaintenance&&!transferring&&page!="Account"&&page!="Library"){accountMessage="Please sign in again. Saved sign-in lasts 90 days."; ShowPage("Account", true);}};
            // Errors are shown in the notice, because an exception thrown from an async void
            // handler would bring the process down.
            sessionClock.Start();sessionClock.Tick+=async delegate{if(account.SignedIn&&!transferring){notice.Text="Checking for changes…";try{var result=await Task.Run(()=>new Catalog(catalogUrl).Changes());if(result.Changed)await RefreshProductsAsync();else notice.Text="Up to date · "+result.Revision;}catch(Exception error){notice.Text="Live service unavailable · "+error.Message;}}};
            FormClosing += delegate(object s, FormClosingEventArgs e)
            {if(transferring){e.Cancel=true;closeAfterTransfer=true;transferCancellation.Cancel();transferStatus="Stopping safely before closing…";RefreshTransfer();}};
            // During startup maintenance the updater check is skipped; otherwise it runs after a 1
            // s delay, with errors ignored.
            Shown += async delegate { if (startupMaintenance) return; if (studioUrl.StartsWith("http://127.0.0.1:")) notice.Text = "Receiving release and catalogue updates…"; await System.Threading.Tasks.Task.Delay(1000);
                try { await EnsureGameUpdater(); } catch { } };
            Activated += async delegate { try { if (await EnsureGameUpdater()) ShowPage(page, false); } catch { } };
        }
        static Image LoadImage(string name)
        {
            // Copying into a Bitmap lets the resource stream be disposed, which GDI+ needs alive
            // for FromStream images.
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
            using (Image image = Image.FromStream(stream))
                return new Bitmap(image);
        }
    }
}
