/*
 * Builds and lays out the launcher window's pages, and drives the jobs those pages start. Page
 * content goes through UpdatePage and ShowPage. Clear, Label, Button and Row add controls to body,
 * and Fit then sizes them to the window. Project discovery, game update checks, launching the
 * game, changing the install folder, download progress and mod reinstall or uninstall all share
 * the same form state: body, notice, page, selected, projects, gameUpdate and the transfer flags.
 * Background work runs through Task.Run. Results come back to the UI thread either by await or by
 * BeginInvoke. ReloadProjects and RefreshProjectsAsync share projectGeneration, so only the latest
 * discovery fills projects.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace BRIROREL.Distribution {
internal sealed partial class MachineLibrary : Form {
    /// <summary>
    /// Sizes every control on body for the current page and client width. The fitting flag stops
    /// re-entry while layout runs. Fit returns at once while UpdatePage is rendering
    /// (pageUpdateDepth above zero), because UpdatePage calls Fit itself once the render is done.
    /// AutoScrollPosition.Y is negative when scrolled, so it is negated here to keep the offset to
    /// restore afterwards.
    /// </summary>
    void Fit() {
        if (fitting || pageUpdateDepth > 0) return;
        fitting=true; int scroll=-body.AutoScrollPosition.Y;
        // Autoscroll is off while sizing, so scrollbars cannot come and go mid-pass and change
        // ClientSize under the width rules. The finally block turns it back on.
        body.SuspendLayout(); body.AutoScroll=false;
        NormalizeDesignInputs(body);
        body.Padding=Padding.Empty;
        bool discoverDetail = page=="Discover" && !String.IsNullOrEmpty(discoverProductId);
        try {
        foreach(Control c in body.Controls) {
            // With a client width of 1400, Studio controls get 1372, Reports controls other than
            // the report board get 1040 (clamped to 620..1040), and all others get 1372. At a
            // client width of 500, every non-Studio control still gets 620, so the page scrolls
            // sideways.
            c.Width = page=="Studio" ? Math.Max(1, body.ClientSize.Width - 28) : page=="Reports" && (string)c.Tag != "report-board" ? Math.Min(1040, Math.Max(620, body.ClientSize.Width - 28)) : Math.Max(620, body.ClientSize.Width - 28);
            // A product detail view on Discover caps each control at 1232, the width the artwork
            // ratio below is based on.
            if(discoverDetail) c.Width = Math.Min(1232, c.Width);
            // Keeps the artwork at 1232:706. A width of 1232 gives 706, and a width of 616 gives
            // round(353.0) = 353.
            if(Object.Equals(c.Tag, "store-main-artwork")) c.Height = (int)Math.Round(c.Width * 706.0 / 1232.0);
            if((string)c.Tag=="cards"||(string)c.Tag=="discover-cards") {
                // The default grid fits one card per 286 pixels. A width of 1000 gives 3 columns,
                // and anything under 286 still gives 1.
                int columns=Math.Max(1,c.Width/286);
                // The wider store layout applies only when every child is a store card. A mixed or
                // empty grid keeps the 286-pixel rule.
                if(page=="Discover" && c.Controls.Count>0 && c.Controls.Cast<Control>().All(x=>Object.Equals(x.Tag,"store-card"))) {
                    columns=Math.Max(1,c.Width/360);
                    // At a width of 1000 there are 2 columns and each card gets min(616,
                    // (1000-32)/2) = 484. At 1500 there are 4 columns and each card gets
                    // (1500-64)/4 = 359.
                    int aspectWidth=Math.Min(616,(c.Width-columns*16)/columns);
                    foreach(Control card in c.Controls) card.Width=aspectWidth;
                    // Recounts columns from the real card width plus its 16-pixel gap. For 484
                    // that is 1000/500 = 2, which the height below uses.
                    columns=Math.Max(1,c.Width/(aspectWidth+16));
                }
                // Height is the tallest card plus its margins, times the number of rows, rounded
                // up. Seven cards in 3 columns make (7+2)/3 = 3 rows. An empty grid counts one row
                // of 282.
                c.Height = c.Controls.Cast<Control>().Select(x=>x.Height+x.Margin.Vertical).DefaultIfEmpty(282).Max()*
                    Math.Max(1,(c.Controls.Count+columns-1)/columns);
            }
        }
        } finally {
        // This runs in finally, so the studio viewport is still sized even if the width pass
        // throws.
        var studioViewport=body.Controls.Cast<Control>().FirstOrDefault(c=>Object.Equals(c.Tag,"studio-viewport"));
        if(studioViewport!=null) {
            // Counts every other visible control with its margins. The studio viewport then takes
            // whatever height is left.
            int fixedHeight=body.Padding.Vertical+body.Controls.Cast<Control>().Where(c=>c!=studioViewport&&c.Visible).Sum(c=>c.Height+c.Margin.Vertical);
            // With a client height of 800, 200 pixels of other controls and a 6-pixel viewport
            // margin, the viewport gets 594. It never goes below 1.
            studioViewport.Height=Math.Max(1,body.ClientSize.Height-fixedHeight-studioViewport.Margin.Vertical);
        }
        // A page with a studio viewport fills the window and does not scroll. Any other page gets
        // autoscroll back.
        body.AutoScroll=studioViewport==null;
        body.ResumeLayout(true); body.PerformLayout();
        // The earlier offset is restored only for scrolling pages. The studio page is pinned to
        // the top.
        body.AutoScrollPosition=new Point(0,studioViewport==null?scroll:0);
        fitting=false;
        }
    }

    /// <summary>
    /// Turns a nominal size into a fixed pixel font by thresholds. Sizes 10, 12, 13, 18 and 21 give
    /// 12, 14, 16, 18 and 20 pixels, and anything above 22 gives 30. Every label ellipsizes text
    /// that does not fit and has a 10-pixel bottom margin.
    /// </summary>
    static Label Label(string text,int width,int height,float size,Color color){
        return new Label{Text=text,AutoEllipsis=true,Width=width,Height=height,ForeColor=color,
            Font=new Font("Segoe UI",size<=10?12:size<=12?14:size<=15?16:size<=18?18:size<=22?20:30,FontStyle.Regular,GraphicsUnit.Pixel),Margin=new Padding(0,0,0,10)};
    }
    /// <summary>
    /// Makes a 38-pixel-high flat button. Primary buttons use the accent colour, and a few exact
    /// captions override it. "Install" (any case) and "New Update" are orange, and "Mod this!" is
    /// purple. The click runs through Guard.
    /// </summary>
    Button Button(string text,Action action,int width=180,bool primary=false){
        var button=new MachineButton{Font=new Font("Segoe UI",14,FontStyle.Regular,GraphicsUnit.Pixel),Text=text,Width=width,Height=38,FlatStyle=FlatStyle.Flat,BackColor=primary?Accent:PanelColor,ForeColor=primary?Ink:Color.White,Margin=new Padding(0,0,10,10),Cursor=Cursors.Hand};
        if(String.Equals(text,"Install",StringComparison.OrdinalIgnoreCase)||text=="New Update") {
            button.BackColor=Color.FromArgb(255,125,20);
            button.ForeColor=Ink;
        }
        if(String.Equals(text,"Mod this!",StringComparison.OrdinalIgnoreCase)){
            button.BackColor=Color.FromArgb(126,63,205);
            button.ForeColor=Color.White;
        }
        button.FlatAppearance.BorderColor=Color.FromArgb(52,58,62);
        button.Click+=delegate{Guard(action);};
        return button;
    }
    /// <summary>
    /// Exceptions thrown while the action runs appear both in the notice bar and in a warning box,
    /// so a failing button leaves the window usable.
    /// </summary>
    void Guard(Action action) {
        try { action(); } catch(Exception e) { notice.Text=e.Message; MessageBox.Show(this,e.Message,"Mod Machine",MessageBoxButtons.OK,MessageBoxIcon.Warning); }
    }
    /// <summary>
    /// Starts a fresh page. The controls are disposed, not only removed, since clearing the
    /// collection alone would not free them. A copy of the list is walked because each Dispose
    /// takes its control out of body.Controls.
    /// </summary>
    void Clear(string title,string subtitle){
        RefreshUpdateStrip();
        foreach(Control c in body.Controls.Cast<Control>().ToArray()) c.Dispose();
        body.Controls.Clear();
        // Title and subtitle are the first two children of every page built with Clear. Fit later
        // widens them like any other control.
        body.Controls.Add(Label(title,900,36,21,Color.White));
        body.Controls.Add(Label(subtitle,900,28,10,Muted));
    }
    /// <summary>
    /// Recomputes the update strip's text and action state and the Updates navigation badge. A mod
    /// update is looked up only when signed in, and only for the selected project.
    /// </summary>
    void RefreshUpdateStrip() {
        var modUpdate=account.SignedIn?AvailableModUpdate(selected):null;
        updateStrip.Visible=false;
        // The selected mod's update takes precedence over the game's. The game line falls back to
        // an empty version when no check has run yet.
        updateStripText.Text=modUpdate!=null?modUpdate.name+" update available · "+modUpdate.version:
            "DC Aftermath update available · "+(gameUpdate==null?"":gameUpdate.available);
        // Caption precedence: a running transfer, then a pending launcher update, then the plain
        // action.
        updateStripAction.Text=transferring?"Downloading…":platformUpdate!=null?"Update launcher first":"Update now";
        // accountOwnsGame is compared with true, so a still-unknown ownership (null) keeps the
        // button disabled. A workspace session also disables it.
        updateStripAction.Enabled=!transferring&&!checkingUpdates&&accountOwnsGame==true&&workspace==null;
        if(navigation.ContainsKey("Downloads")) {
            // The badge lights for a game update, the selected mod, any project file still on disk
            // with a mod update, a launcher update, or any utility with an update.
            bool light=HasGameUpdate||modUpdate!=null||projects.Where(File.Exists).Any(p=>AvailableModUpdate(p)!=null)||
                platformUpdate!=null||utilities.Any(u=>u.HasUpdate);
            navigation["Downloads"].Text=light?"Updates · New":"Updates";
        }
    }
    async Task UpdateGameLatest() {
        // Does nothing unless signed in with ownership confirmed. Clearing selectedRelease before
        // InstallGame makes the install target the checked head rather than a release picked
        // earlier.
        if(account.SignedIn&&accountOwnsGame==true)
            // Every caller (Update all's "DC Aftermath" task, "Install Updates", the latest-game action)
            // means the game should end on the latest release: the feed's head is checked, and a
            // release newer than the install, or a first install, is installed at once.
            {gameUpdate=await CheckLatestRelease();if(gameUpdate!=null&&(gameUpdate.updateAvailable||gameUpdate.installed==null)){selectedRelease=null;await InstallGame(false,false);}}
    }
    /// <summary>
    /// Result of the last check of the game's latest release. ok is false when that check failed;
    /// source is the update info it was taken from.
    /// </summary>
    sealed class LatestRelease { public bool ok; public string release; public string notes; public PendingRelease[] history; public UpdateInfo source; }
    /// <summary>
    /// Backing store for latestRelease, written by CheckLatestRelease directly or rebuilt by the
    /// getter from gameUpdate.
    /// </summary>
    LatestRelease latestReleaseCheck;
    /// <summary>
    /// The newest game release the last check found, or null before any check. A check elsewhere
    /// (CheckGameUpdates) that set a new gameUpdate since is taken over here, so the value follows
    /// whichever check ran last. It stays after an install clears gameUpdate.
    /// </summary>
    LatestRelease latestRelease {
        get {
            // The check is by reference. A new gameUpdate object replaces the cached entry, while
            // the same object keeps it, so repeated reads allocate nothing.
            if(gameUpdate!=null&&(latestReleaseCheck==null||latestReleaseCheck.source!=gameUpdate))
                latestReleaseCheck=new LatestRelease{ok=true,release=gameUpdate.available,notes=gameUpdate.notes,history=gameUpdate.history,source=gameUpdate};
            return latestReleaseCheck;
        }
        set { latestReleaseCheck=value; }
    }
    /// <summary>
    /// Reads the game's latest release from the configured release feed (the signed channel head of
    /// config.feedBaseUrl for config.channel, as every other game check does) and records it in
    /// latestRelease. A failed check is recorded as not ok, shown in the notice, and gives null.
    /// </summary>
    async Task<UpdateInfo> CheckLatestRelease() {
        try {
            // The updater is built and disposed on a worker thread with the account's token. The
            // await brings the result back to the UI thread before latestRelease is written.
            var info=await Task.Run(()=>{using(var updater=new Updater(config,installFolder,CancellationToken.None,null)){updater.GameAccessToken=account.Token;return updater.CheckUpdates(false);}});
            // The source is stored so the latestRelease getter does not rebuild the entry from a
            // gameUpdate it already matches.
            latestRelease=new LatestRelease{ok=true,release=info.available,notes=info.notes,history=info.history,source=info};
            return info;
        } catch(Exception e) {
            latestRelease=new LatestRelease{ok=false};
            // The form may have closed during the await, so the notice is touched only while it
            // still exists.
            if(!IsDisposed) notice.Text="Update check unavailable: "+e.Message;
            return null;
        }
    }
    /// <summary>
    /// Patch notes of the latest release found by the last check: every pending release with its
    /// notes when the check listed them, else the latest release's own notes.
    /// </summary>
    void ShowPatchNotes() {
        // Read once, because each read of latestRelease may rebuild the entry from gameUpdate.
        var latest=latestRelease;
        bool known=latest!=null&&latest.release!=null;
        // Three subtitles cover these cases: no release known yet, the last check succeeded, or a
        // failed check recorded as ok = false with no release.
        Clear("Patch Notes",!known?"Check for updates to load the notes of the latest release.":latest.ok?"Latest release · "+DisplayUpdateVersion(latest.release):"The last update check failed. Check again for current notes.");
        if(known) {
            // Without a release history, a single entry is built from the latest release's own
            // name and notes, so the loop below always has something to show.
            var releases=latest.history!=null&&latest.history.Length>0?latest.history:new[]{new PendingRelease{release=latest.release,notes=latest.notes}};
            foreach(var release in releases) {
                body.Controls.Add(Label(release.release,900,38,18,Accent));
                body.Controls.Add(new TextBox{Text=release.notes??"",Width=900,Height=150,Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Vertical,BackColor=PanelColor,ForeColor=Color.White,Font=new Font("Segoe UI",12),BorderStyle=BorderStyle.None});
            }
        }
        Row().Controls.Add(Button("Back to Updates",ManageUpdates,190,true));
        Fit();
    }
    /// <summary>
    /// A release name as the updates table shows it: its build token ("v446" from
    /// "brirorel-v446-win64", the same rule GameVersion uses for local builds), else the whole name.
    /// </summary>
    static string DisplayUpdateVersion(string release) {
        // Null or empty gives "Unknown".
        if(String.IsNullOrEmpty(release)) return "Unknown";
        // The token must stand alone between hyphens or string ends. "brirorel-v446-win64" and
        // "v12" match, giving "v446" and "v12". "build-v3beta" does not match, so the whole name
        // is returned.
        var build=Regex.Match(release,@"(?:^|-)(v[0-9]+)(?:-|$)");
        return build.Success?build.Groups[1].Value:release;
    }
    /// <summary>
    /// Fills a catalogue mod's library state: the version of the library project with its id
    /// (installed, null when none) and status "update" when the catalogue's version is newer, else
    /// "installed" ("available" when the library does not hold it).
    /// </summary>
    void ReadModState(CloudMod mod) {
        // version stays null unless a project's package id equals the catalogue id. The first
        // match found ends the search.
        string version=null;
        foreach(var path in projects.Where(File.Exists)) {
            // Project files that have no package section are skipped before the package folder's
            // metadata is read.
            var project=MachineProjects.ReadForDisplay(path);
            if(project.package==null) continue;
            var package=MachineMods.ReadMetadata(Path.GetDirectoryName(path));
            if(package.id==mod.id){version=package.version;break;}
        }
        mod.installed=version;
        // For example, installed 1.2 against catalogue 1.3 is marked "update" when ModAction
        // returns "Update" for that pair. No match at all gives "available".
        mod.status=version==null?"available":ModAction(version,mod.version)=="Update"?"update":"installed";
    }
    FlowLayoutPanel Row(int height=58) {
        // The row is added to body at once and is as wide as Fit's default rule, at least 620.
        // Callers only fill it.
        var r=new FlowLayoutPanel{Width=Math.Max(620,body.ClientSize.Width-28),Height=height,WrapContents=true};body.Controls.Add(r);return r;
    }
    /// <summary>
    /// Shows one page of cards and, when there is more than one page, a pager row. The offset for
    /// each key survives re-renders in cardOffsets.
    /// </summary>
    IEnumerable<T> CardPage<T>(string key,IEnumerable<T> source,Action refresh){
        T[] items=source.ToArray();
        int offset; if(!cardOffsets.TryGetValue(key,out offset)) offset=0;
        // Clamps a stored offset to the start of the last page, so a shrinking list never shows an
        // empty page. With 30 items and a page size of 12, the last start is (29/12)*12 = 24. With
        // no items, (-1)/12 truncates to 0.
        offset=Math.Min(offset,Math.Max(0,((items.Length-1)/CardsPerPage)*CardsPerPage));
        cardOffsets[key]=offset;
        if(items.Length>CardsPerPage){
            var pager=Row(48); pager.Tag="card-pager";
            // The lambdas capture the clamped offset, so paging moves from what is shown. refresh
            // then re-renders the page, which reads the new offset back through this method.
            var previous=Button("Previous",()=>{cardOffsets[key]=Math.Max(0,offset-CardsPerPage);refresh();},110);
            previous.Enabled=offset>0; pager.Controls.Add(previous);
            pager.Controls.Add(Label((offset+1)+"–"+Math.Min(items.Length,offset+CardsPerPage)+" of "+items.Length,200,34,12,Muted));
            // Next can push the stored offset past the end, but the clamp above pulls it back on
            // the next render.
            var next=Button("Next",()=>{cardOffsets[key]=offset+CardsPerPage;refresh();},110);
            next.Enabled=offset+CardsPerPage<items.Length; pager.Controls.Add(next);
        }
        return items.Skip(offset).Take(CardsPerPage);
    }
    void ReloadProjects() {
        // Raising the generation makes any RefreshProjectsAsync still in flight drop its result,
        // so it cannot overwrite this list.
        projectGeneration++;
        projects.Clear(); string shared=MachineProjects.SharedLibraries;
        if(workspace!=null) {
            // The shared library is registered only in a workspace session. A failure there is
            // only reported, and discovery still runs.
            try { MachineProjects.RegisterLibrary(shared,libraryRoot); }
            catch(Exception e) { notice.Text=e.Message; }
        }
        // Discovery runs on the calling thread, so this blocks the UI while folders are read. Skip
        // messages go straight to the notice.
        projects.AddRange(MachineProjects.Discover(libraryRoot,shared,message=>notice.Text=message));
        // A selection whose project vanished is dropped, so later steps never act on a missing
        // path.
        if(selected!=null && !projects.Contains(selected)) selected=null;
    }
    async Task RefreshProjectsAsync() {
        // This call's generation is kept. If ReloadProjects or another refresh runs during the
        // await, the numbers differ and this result is thrown away.
        int generation=++projectGeneration; string sharedLibraries=MachineProjects.SharedLibraries;
        var skipped=new List<string>();
        // Skip messages are gathered on the worker thread and shown only after the await. The
        // notice is never touched off the UI thread.
        var found=await Task.Run(()=>MachineProjects.Discover(libraryRoot,sharedLibraries,skipped.Add));
        if(generation!=projectGeneration) return;
        projects.Clear(); projects.AddRange(found.Where(File.Exists));
        if(selected!=null && !projects.Contains(selected)) selected=null;
        // Only the first skip message is shown. With none, the notice keeps its current text.
        notice.Text=skipped.FirstOrDefault()??notice.Text;
    }
    string Runtime() {
        if(workspace!=null){
            // In a workspace, a missing pointer file throws here and does not fall back to the
            // installed release.
            string pointer=File.ReadAllText(Path.Combine(workspace,"build","playtest-current.txt")).Trim();
            // The pointer becomes a folder name, so it is limited to 80 letters, digits and
            // hyphens. That keeps separators and dots from reaching Path.Combine.
            if(pointer.Length>80||pointer.Any(c=>!Char.IsLetterOrDigit(c)&&c!='-')) throw new IOException("Invalid local build pointer.");
            string local=Path.Combine(workspace,"build","playtests",pointer,"BRIROREL.exe");
            // When the pointed-to build has no executable, the installed release below is tried
            // instead.
            if(File.Exists(local)) return local;
        }
        string current=Path.Combine(installFolder,"current.json");
        if(File.Exists(current)){
            var release=new JavaScriptSerializer().Deserialize<Installed>(File.ReadAllText(current));
            // The same letters, digits and hyphens rule applies to the installed release name,
            // here with a 128-character limit.
            if(release.current!=null&&release.current.Length<=128&&release.current.All(c=>Char.IsLetterOrDigit(c)||c=='-')){
                string brirorel=Path.Combine(installFolder,"releases",release.current,"BRIROREL.exe");
                if(File.Exists(brirorel)) return brirorel;
            }
        }
        // null means nothing is playable. Launch turns that into a message, and GameVersion into
        // "Not installed".
        return null;
    }
    /// <summary>
    /// Prepares the mods, starts a renamed copy of the game executable, then hands the window off.
    /// Every failure ends in the notice and a warning box, since an async void method has no caller
    /// to report to.
    /// </summary>
    async void Launch() {
        string folder=null;
        try {
            string executable=Runtime(); if(executable==null) throw new FileNotFoundException("Install or choose a version before you play.");
            if(workspace!=null){
                string pointer=Path.Combine(workspace,"build","playtest-current.txt");
                // Takes a hash of the pointer text before the relink, to tell later whether the
                // relink produced a new build.
                int before=File.Exists(pointer)?File.ReadAllText(pointer).GetHashCode():0;
                // In a workspace every package id is allowed. Otherwise only ids the signed-in
                // account owns pass. The returned folder is what WatchModEdits captures after the
                // game exits.
                folder=await Task.Run(()=>MachineMods.PrepareForStart(libraryRoot,selected,Runtime(),id=>workspace!=null||account.HasGame(id)));
                if(MachineInstallation.HasNativeGameplay(libraryRoot)){
                    notice.Text="Relinking your editor build…";
                    await Task.Run(()=>MachineInstallation.TryRunPowerShell(Path.Combine(workspace,"scripts","release-windows.ps1"),"-Platform","windows-x64","-NoTags"));
                    // The prepared folder is restored after the relink. If the pointer moved to a
                    // new build, the mods are synced and prepared again against that build's
                    // runtime.
                    await Task.Run(()=>MachineMods.Restore(folder));
                    if(File.Exists(pointer)&&File.ReadAllText(pointer).GetHashCode()!=before){
                        MachineMods.Sync(workspace,libraryRoot);
                        folder=await Task.Run(()=>MachineMods.PrepareForStart(libraryRoot,selected,Runtime(),id=>workspace!=null||account.HasGame(id)));
                    }
                    // Re-read because the relink can change which executable the pointer names.
                    executable=Runtime();
                }
            } else {
                // Outside a workspace only a sync runs, folder stays null, and no edit capture
                // follows the game.
                await Task.Run(()=>MachineMods.Sync(null,libraryRoot));
            }
            var arguments=new List<string>();
            if(config.playerName!=null)arguments.Add("--player="+config.playerName);
            if(workspace!=null)arguments.AddRange(new[]{"--brirorel-dev","--log","--log-level=warning"});
            // The process id plus UTC ticks gives each launch its own copy next to the real
            // executable. Copy overwrites a leftover file of the same name.
            string launched=Path.Combine(Path.GetDirectoryName(executable),"BRIROREL-MachineBoot-"+Process.GetCurrentProcess().Id+"-"+DateTime.UtcNow.Ticks+".exe");
            File.Copy(executable,launched,true);
            var start=new ProcessStartInfo(launched);
            if(arguments.Count>0) start.Arguments=String.Join(" ",arguments.Select(MachineInstallation.Quote));
            // Working-directory failures are ignored. The game still starts from its full path.
            try{Directory.SetCurrentDirectory(Path.GetDirectoryName(launched));}catch{}
            var game=Process.Start(start); notice.Text="DC Aftermath is running.";
            // The first open launcher window is looked up. In a workspace it is minimised, hidden
            // from the taskbar and marked DevEditMode, and this window hides. Otherwise the
            // launcher closes.
            var launcher=Application.OpenForms.OfType<MachineLibrary>().FirstOrDefault();
            if(launcher!=null&&workspace!=null){launcher.DevEditMode=true;launcher.WindowState=FormWindowState.Minimized;launcher.ShowInTaskbar=false;Hide();}
            else if(launcher!=null) launcher.Close(); else Close();
            // Both watchers are static background tasks that take only the process and paths, so
            // they keep running after the window closes.
            WaitForStart(game,Path.Combine(installFolder,"last-launch.log"));
            WatchModEdits(game,folder);
        } catch(Exception e){notice.Text=e.Message;MessageBox.Show(this,e.Message,"Could not launch",MessageBoxButtons.OK,MessageBoxIcon.Warning);}
    }
    /// <summary>
    /// Waits on a worker thread for the game to exit, then captures the mod folder. A capture
    /// failure is written as editor-save-error.txt inside that folder.
    /// </summary>
    static void WatchModEdits(Process process,string folder) {
        if(process==null||folder==null) return;
        Task.Run(delegate {
            process.WaitForExit();
            try{MachineMods.Capture(folder);}catch(Exception e){File.WriteAllText(Path.Combine(folder,"editor-save-error.txt"),e.Message);}
        });
    }
    /// <summary>
    /// True once Launch has hidden this window for a workspace editor session (the launcher stays
    /// alive, minimised and out of the taskbar, while the editor build runs).
    /// </summary>
    internal bool DevEditMode { get; set; }
    /// <summary>
    /// Waits in the background until the started game is up (its first input-idle, at most 30 s) or
    /// has already ended, and writes the outcome to logPath. The launcher may close meanwhile, so
    /// nothing here touches the window.
    /// </summary>
    static void WaitForStart(Process game,string logPath) {
        // Process.Start can return null. In that case nothing is logged.
        if(game==null) return;
        var started=DateTime.Now;
        Task.Run(delegate {
            string outcome;
            try {
                bool idle=false;
                // A process without a window (or one that already ended) cannot report input-idle.
                try { idle=game.WaitForInputIdle(30000); } catch(InvalidOperationException) {}
                // An early exit is reported first, even if input-idle was reached. Otherwise a
                // 30-second timeout reads as "still starting".
                outcome=game.HasExited?"BRIROREL exited during start with code "+game.ExitCode+".":
                    idle?"BRIROREL started (process "+game.Id+").":"BRIROREL was still starting after 30 s (process "+game.Id+").";
            } catch(Exception e) { outcome="Launch state unavailable: "+e.Message; }
            // Each launch overwrites the log with one line stamped in local time. Only I/O and
            // access errors are ignored.
            try { File.WriteAllText(logPath,started.ToString("yyyy-MM-dd HH:mm:ss")+" "+outcome+Environment.NewLine); }
            catch(IOException) {} catch(UnauthorizedAccessException) {}
        });
    }
    /// <summary>
    /// Describes the playable version for display. Any error, including a bad workspace pointer,
    /// becomes "Version unavailable".
    /// </summary>
    string GameVersion(){
        try{
            string r=Runtime(); if(r==null)return "Not installed";
            if(workspace!=null){
                // The build folder's name is reduced by DisplayUpdateVersion's rule, so
                // "brirorel-v446-win64" shows as "v446 (local)".
                string build=Path.GetFileName(Path.GetDirectoryName(r));
                var local=Regex.Match(build,@"(?:^|-)(v[0-9]+)(?:-|$)");
                return (local.Success?local.Groups[1].Value:build)+" (local)";
            }
            using(var updater=new Updater(config,installFolder,CancellationToken.None,null))return updater.Describe();
        }
        catch(Exception){return "Version unavailable";}
    }
    /// <summary>
    /// Returns a cached version read, starting a new one only when the runtime looks different.
    /// Repeated callers share the same task.
    /// </summary>
    Task<string> GameVersionAsync() {
        string pointer=workspace!=null?Path.Combine(workspace,"build","playtest-current.txt"):Path.Combine(installFolder,"current.json");
        string identity;
        try{
            string executable=Runtime();
            string installRecord=executable==null?null:Path.Combine(Path.GetDirectoryName(executable),".brirorel-release.json");
            FileInfo pointerInfo=new FileInfo(pointer), installInfo=installRecord==null?null:new FileInfo(installRecord);
            // The identity joins the pointer path, its write time and length (or "missing"), the
            // executable path, and the release record's time and length. A rewritten pointer or
            // reinstall changes it.
            identity=pointer+"|"+(pointerInfo.Exists?pointerInfo.LastWriteTimeUtc.Ticks+":"+pointerInfo.Length:"missing")+"|"+
                executable+"|"+(installInfo!=null&&installInfo.Exists?installInfo.LastWriteTimeUtc.Ticks+":"+installInfo.Length:"missing");
        } catch(Exception) { identity=pointer+"|unavailable"; }
        if(versionRead==null||identity!=versionIdentity){
            versionIdentity=identity; versionRead=Task.Run(()=>GameVersion());
        }
        return versionRead;
    }
    async Task StartupUpdate() {
        // Only the idle text is replaced, so a message set by an earlier step stays visible.
        if(notice.Text=="Ready") notice.Text="Checking for updates…";
        try { await CheckGameUpdates(false,false); notice.Text=gameUpdate.available!=null?gameUpdate.available+" is available.":gameUpdate.installed+" is installed."; }
        catch(Exception e) { notice.Text="Update check unavailable: "+e.Message; }
        // Projects refresh after the update check. The Mods page is redrawn only if it is still
        // the one showing.
        await RefreshProjectsAsync(); if(page=="Mods") ShowPage("Mods");
    }
    async void ManageUpdates() {
        // Rechecks the game, utilities and mods, then replaces the current page with an Updates
        // table. Each row is an object array holding an item label, a version label, and a button
        // or status label.
        notice.Text="Reviewing everything we offer…";
        // The local copy keeps the page the user came from, since the Updates page is drawn
        // through Clear and the failure path returns to the original page.
        string page=this.page; ReloadProjects();
        try {
            await CheckGameUpdates(false,true);
            // readInstallation is cleared first, so each utility's install state is read from disk
            // again.
            foreach(var utility in utilities){utility.readInstallation=false;ReadUtilityInstallation(utility);}
            ShowPage(page);
            var updates=new List<object[]>();
            if(HasGameUpdate) updates.Add(new object[]{Label("Full game",360,30,13,Muted),Label(DisplayUpdateVersion(gameUpdate.available??gameUpdate.installed),260,30,13,Accent),Button("New Update",delegate{Guard(delegate{InstallGame(false,false);});},170,true)});
            else if(gameUpdate!=null&&gameUpdate.installed!=null) updates.Add(new object[]{Label("Full game",360,30,13,Muted),Label(DisplayUpdateVersion(gameUpdate.installed),260,30,13,Accent),Label("Installed",170,30,13,Muted)});
            foreach(var mod in projects.Where(p=>File.Exists(p)).Select(AvailableModUpdate).Where(m=>m!=null)) {
                ReadModState(mod);
                // Each install button reloads projects and redraws the saved page, so its row
                // disappears once the mod is current.
                if(mod.status=="update") updates.Add(new object[]{Label(mod.name,360,30,13,Muted),Label(mod.version,260,30,13,Accent),Button("New Version",delegate{Guard(delegate{InstallCloudMod(mod.id,false);RefreshUpdateStrip();ReloadProjects();ShowPage(page);});},170,true)});
                else if(mod.installed!=null) updates.Add(new object[]{Label(mod.name,360,30,13,Muted),Label(mod.installed,260,30,13,Accent),Label(String.Equals(mod.status,"archived",StringComparison.OrdinalIgnoreCase)?(String.Equals(mod.installed,mod.version,StringComparison.OrdinalIgnoreCase)?"Installed":"Older"):(MachineUpdater.HasNewerVersion(mod)?"New version pushed":String.Equals(mod.installed,mod.version,StringComparison.OrdinalIgnoreCase)?"Installed":"Older"),170,30,13,Muted)});
            }
            if(platformUpdate!=null) updates.Add(new object[]{Label("Mod Machine",360,30,13,Muted),Label(platformUpdate.version,260,30,13,Accent),Button("Re-Pull",delegate{Guard(()=>InstallGame(true,false));},170,true)});
            foreach(var utility in utilities) if(utility.HasUpdate) updates.Add(new object[]{Label(utility.name,360,30,13,Muted),Label(utility.update.available,260,30,13,Accent),Button("New Version",delegate{Guard(delegate{UtilityAction(utility,"install",false);RefreshUpdateStrip();ReloadProjects();ShowPage(page);});},170,true)});
            // Before any release check the button reads "View". Afterwards it reads "New Update",
            // which Button also colours orange, and is primary.
            updates.Add(new object[]{Label("Patch Notes",360,30,13,Muted),Label(DateTime.Now.ToString("h:mm tt"),260,30,13,Muted),Button(latestRelease==null?"View":"New Update",()=>ShowPatchNotes(),170,latestRelease!=null)});
            // A single actionable row puts its version in the subtitle. Otherwise a generic line
            // is used.
            Clear("Updates",updates.Count==0?"Everything is current.":updates.Count==1&&updates[0][2] is Button?((Label)updates[0][1]).Text:"Live updates are available.");
            var table=new FlowLayoutPanel{Width=900,Height=34,Margin=new Padding(0,16,0,0)};
            foreach(var heading in new[]{"Item","Version","Status"}) table.Controls.Add(new Label{Text=heading,Width=heading=="Item"?360:heading=="Version"?260:170,Height=30,Font=new Font("Segoe UI",8,FontStyle.Bold,GraphicsUnit.Pixel),ForeColor=Muted});
            body.Controls.Add(table);
            foreach(var update in updates) {
                var row=Row(48);
                // Items go in the fixed order of the table headings: item, version, status.
                row.Controls.Add((Label)update[0]); row.Controls.Add((Label)update[1]); row.Controls.Add((Control)update[2]);
            }
            if(updates.Count==0){var quiet=Label("There are no unread updates.",900,40,12,Muted);quiet.Margin=new Padding(0,10,0,0);body.Controls.Add(quiet);}
            Fit();
        } catch(Exception e) {
            // A failure returns to the original page, so no half-built table stays on screen.
            notice.Text=e.Message; ShowPage(page);
            MessageBox.Show(this,"One or more updates could not be checked. The affected item remains active until you retry.\n\n"+e.Message,"Mod Machine",MessageBoxButtons.OK,MessageBoxIcon.Warning);
        }
    }
    void SaveLibrarySettings() {
        // Keys written: installFolder, publisher, and gameFolderOverride only when an override is
        // set.
        var values=new Dictionary<string,string>{{"installFolder",installFolder}};
        values["publisher"]=publisherName;
        if(gameFolderOverride!=null) values["gameFolderOverride"]=gameFolderOverride;
        // Writing a temporary file and then replacing or moving it means an interrupted write
        // leaves the previous settings file whole.
        string temp=settingsPath+".tmp"; File.WriteAllText(temp,new JavaScriptSerializer().Serialize(values));
        if(File.Exists(settingsPath)) File.Replace(temp,settingsPath,null); else File.Move(temp,settingsPath);
    }
    void SetGameFolder(string path) {
        // The folder is validated before anything changes. An existing release record in the
        // current folder blocks the move, since installed files are not carried along.
        string root=MachineInstallation.ValidateGameFolder(path);
        if(File.Exists(Path.Combine(installFolder,"current.json")))
            throw new IOException("A game is already installed here. Uninstall it before choosing a different install folder; this action does not move installed games.");
        string oldFolder=installFolder,oldOverride=gameFolderOverride;
        installFolder=root; gameFolderOverride=root;
        // The settings are saved before anything else changes. If saving fails, both fields return
        // to their old values, so memory matches the file on disk.
        try {SaveLibrarySettings();}
        catch {installFolder=oldFolder;gameFolderOverride=oldOverride;throw;}
        // Clears the cached update result and version read, so GameVersionAsync and the pages read
        // the new folder fresh.
        gameUpdate=null;versionRead=null;versionIdentity=null;displayedVersion="Not installed";
        verifyPercent=downloadPercent=unpackPercent=transferPercent=0;transferStatus="Install folder changed. Ready to check the release.";transferSpeed="";
    }
    async Task ChangeGameFolder() {
        // Folder changes wait for any transfer, since the transfer writes into the current install
        // folder.
        if(transferring){MessageBox.Show(this,"Wait for the current transfer to finish.","Mod Machine",MessageBoxButtons.OK,MessageBoxIcon.Information);return;}
        using(var dialog=new FolderBrowserDialog()) {
            dialog.Description="Choose the folder where BRIROREL.exe should be installed.";
            dialog.ShowNewFolderButton=true;
            // The dialog opens on the current folder only when that folder still validates.
            // Otherwise it opens at its default.
            try{dialog.SelectedPath=MachineInstallation.ValidateGameFolder(installFolder);}catch{}
            if(dialog.ShowDialog(this)!=DialogResult.OK||dialog.SelectedPath==installFolder)return;
            try{SetGameFolder(dialog.SelectedPath);}
            catch(Exception e){notice.Text=e.Message;MessageBox.Show(this,e.Message,"Could Not Change Install Folder",MessageBoxButtons.OK,MessageBoxIcon.Warning);return;}
            ShowPage(page,false);
            await CheckGameUpdates(false);
            // A failed or skipped check leaves gameUpdate null, and no install is offered.
            if(gameUpdate==null)return;
            ShowPage(page,false);
            var result=MessageBox.Show(this,"The game was not installed in the previous folder. Install the current game release in this folder now? Progress is saved if you cancel.","Install Game Here?",MessageBoxButtons.YesNo,MessageBoxIcon.Question);
            if(result==DialogResult.Yes)await InstallGame(false,false);
        }
    }
    Panel CreateDownloadLanes(DownloadLaneState state) {
        // Height 184 fits four lanes 44 pixels apart plus an 8-pixel bar: 3*44 + 27 + 8 = 170,
        // leaving a small margin.
        var panel=new Panel{Width=900,Height=184,Margin=new Padding(0,0,0,14),Tag="download-lanes"};
        for(int i=0;i<4;i++){
            // Children go in label-then-bar order, so lane i's label sits at index 2i and its bar
            // at 2i+1. RefreshDownloadLanes relies on this.
            var label=Label("",860,20,13,Muted); label.Top=i*44; panel.Controls.Add(label);
            var bar=new MachineProgress{Left=0,Top=i*44+27,Width=860,Height=8}; panel.Controls.Add(bar);
        }
        panel.Resize+=delegate{foreach(Control child in panel.Controls)child.Width=panel.Width;};
        RefreshDownloadLanes(panel,state);
        return panel;
    }
    void RefreshDownloadLanes(Panel panel,DownloadLaneState state) {
        // The panel may be null or disposed once its page has been replaced. Then there is nothing
        // to update.
        if(panel==null||panel.IsDisposed)return;
        for(int i=0;i<4;i++){
            // The math is in long, so multi-gigabyte sizes do not overflow. 3 GB received of 6 GB
            // gives 50. An unknown total (0) gives 0 and no byte counts.
            int percent=state.total[i]>0?(int)Math.Min(100,100L*state.received[i]/state.total[i]):0;
            ((Label)panel.Controls[i*2]).Text="Connection "+(i+1)+" · "+(state.status[i]=="Waiting"?"Idle — no action needed":state.status[i])+
                (state.total[i]>0?" · "+percent+"% · "+DownloadBytes(state.received[i])+" / "+DownloadBytes(state.total[i]):"");
            ((MachineProgress)panel.Controls[i*2+1]).Value=percent;
        }
    }
    /// <summary>
    /// Progress captures the synchronisation context it is created on, so reports from download
    /// threads run on the UI thread. Slots outside 0..3 are ignored.
    /// </summary>
    Action<int,long,long,string> ObserveDownloadLanes(DownloadLaneState state,Action refresh) {
        var observer=new Progress<Tuple<int,long,long,string>>(value=>{
            if(IsDisposed||value.Item1<0||value.Item1>=4)return;
            state.received[value.Item1]=value.Item2;state.total[value.Item1]=value.Item3;state.status[value.Item1]=value.Item4;
            refresh();
        });
        // Wraps the observer in a plain delegate, so download code needs no IProgress type.
        return (slot,received,total,status)=>((IProgress<Tuple<int,long,long,string>>)observer).Report(Tuple.Create(slot,received,total,status));
    }
    static string DownloadBytes(long bytes) {
        // Thresholds are binary: 1,572,864 bytes gives "1.5 MB" and 512 gives "0.5 KB". Text
        // follows the current culture.
        if(bytes>=1L<<30) return (bytes/1073741824.0).ToString("0.00")+" GB";
        if(bytes>=1L<<20) return (bytes/1048576.0).ToString("0.0")+" MB";
        return (bytes/1024.0).ToString("0.0")+" KB";
    }
    void RefreshTransfer() {
        // Each control is checked because the page hosting it may already be gone while the
        // transfer continues.
        RefreshDownloadBanner();
        RefreshDownloadLanes(downloadLanePanel,downloadLanes);
        if(downloadStatus!=null&&!downloadStatus.IsDisposed)downloadStatus.Text=transferStatus;
        if(downloadSpeed!=null&&!downloadSpeed.IsDisposed)downloadSpeed.Text=transferSpeed;
        if(downloadProgress!=null&&!downloadProgress.IsDisposed)
            downloadProgress.Value=Math.Max(0,Math.Min(100,uninstalling?transferPercent:downloadPercent));
        if(verifyProgress!=null&&!verifyProgress.IsDisposed)verifyProgress.Value=verifyPercent;
        if(verifyLabel!=null&&!verifyLabel.IsDisposed)verifyLabel.Text="1. Verify existing files · "+verifyPercent+"%";
        if(unpackProgress!=null&&!unpackProgress.IsDisposed)unpackProgress.Value=Math.Max(0,Math.Min(100,unpackPercent));
        if(transferring) notice.Text=downloadItemTitle+" · "+DownloadState();
    }
    async Task RepairTitle(string project) {
        // Runs only for the selected project and only with no other transfer, so a stale button
        // from an old page does nothing.
        if(transferring||selected!=project){notice.Text="Select this mod again before reinstalling.";return;}
        if(!ConfirmMachineWork("Reinstall Title","Reinstall this installed mod from its local package?",project))return;
        bool disposeBeforeCommit=project==selected;
        // Releases the selection and its cached artwork before the files are rebuilt.
        if(disposeBeforeCommit) ReleaseActiveProject();
        // Cancels any earlier transfer, marks this one running, and shows the Updates page with
        // the download card.
        CancelTransfer(); transferring=true;downloadActive=true;ShowPage("Updates");RefreshDownloadCard();
        try {
            var scope=await Task.Run(()=>{
                // On the worker thread, the cancellation source is created, the files are
                // verified, settings are saved and the mod scope is scanned. UI updates go through
                // BeginInvoke.
                transferCancellation=new CancellationTokenSource();MachineInstallation.VerifyWithProgress(project,transferCancellation.Token,VerifyObserver,message=>BeginInvoke((Action)(()=>notice.Text=message)));SaveOptionalSettings();BeginInvoke((Action)RefreshTransfer);return MachineMods.Scan(project);
            });
            if(!scope.Ok) throw new IOException("Fix the mod scope before reinstalling.");
            // The display name is read from the "name" key of Packaging/Package.json. A missing
            // key throws and lands in the general catch.
            var packageFile=Path.Combine(project,"Packaging","Package.json");string name;using(var r=File.OpenText(packageFile))name=(string)new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(r.ReadToEnd())["name"];
            MachineProjects.RegisterProjectLibrary(libraryRoot,project,name);ReloadProjects();
            // Reselects the project after registration and reload, then shows the Mods page.
            selected=project;notice.Text=name+" reinstalled.";ClearTransferProgress();ShowPage("Mods",!disposeBeforeCommit);
        } catch(OperationCanceledException){ClearTransferProgress();notice.Text="Reinstall cancelled.";ShowPage(page);}
        catch(Exception e){ ClearTransferProgress();notice.Text=e.Message;MessageBox.Show(this,e.Message,"Could not Reinstall",MessageBoxButtons.OK,MessageBoxIcon.Warning);}
        finally{transferring=false;downloadActive=false;transferCancellation=null;RefreshDownloadBanner();}
    }
    async Task UninstallMod(string project) {
        // Ignored while a transfer runs. Nothing changes unless the user confirms.
        if(transferring)return; if(!ConfirmMachineWork("Uninstall Mod","Remove this mod from your library? Installed files and registry entries will be removed. Saves are kept.",project))return;
        // The name is read while the package file still exists, for the final notice.
        var name=MachineProjects.Name(project, Path.Combine(project,"Packaging","Package.json"));
        // A project at the imported library's own path goes through MachineMods.Uninstall. Any
        // other project counts as external and is deleted outright.
        var folder=Path.GetFileName(project); string external=Path.GetFullPath(project)==Path.GetFullPath(MachineProjects.ImportedLibrary)?"":"External\\";
        EnterMachineBusy(BusyJob.UninstallMod);
        // The selection is dropped and projects reloaded first, so no page keeps rendering the
        // project being removed.
        transferring=true; selected=null;
        ReloadProjects();
        ShowPage("Updates");
        try{
            var scope=await Task.Run(()=>{var package=MachineMods.Read(project);if(external=="")MachineMods.Uninstall(MachineProjects.ImportedLibrary,project);return new{packageId=package.id};});
            // External projects lose their cached artwork, then the whole folder is removed
            // recursively.
            if(external!=""){ForgetArtwork(project);Directory.Delete(project,true);}
            ReloadProjects(); await RefreshProjectsAsync();
            // With no package id the target names the engine core, which never matches a catalogue
            // mod below.
            var target=scope.packageId==null?"engine/core":"mod/"+scope.packageId;
            // Once the folder is gone, a matching catalogue entry opens its store page so the mod
            // can be installed again.
            if(!Directory.Exists(project))
                foreach(var mod in discoverCatalog?.mods??new CloudMod[0])if("mod/"+mod.id==target){ShowUninstalledMod(new ModPackage{id=mod.id,name=mod.name});break;}
            notice.Text=name+" uninstalled. Drag the folder in to install again.";
        }catch(Exception e){notice.Text=e.Message;MessageBox.Show(this,"Uninstall failed. The installed mod was left active.\n\n"+e.Message,"Uninstall Mod",MessageBoxButtons.OK,MessageBoxIcon.Warning);}
        finally { transferring=false; ReleaseMachineBusy(); RefreshUpdateStrip(); }
    }
    /// <summary>
    /// Asks before a reinstall or uninstall. No is the default, since both replace or remove files.
    /// </summary>
    bool ConfirmMachineWork(string title,string text,string project=null) {
        // The project path is appended below the question so the user sees which folder is
        // affected.
        return MessageBox.Show(this,text+(project==null?"":"\n\n"+project),title,MessageBoxButtons.YesNo,MessageBoxIcon.Warning,MessageBoxDefaultButton.Button2)==DialogResult.Yes;
    }
    /// <summary>
    /// Lets go of the selected project before its files are rebuilt: its cached artwork is dropped
    /// and it is no longer selected, so nothing renders or starts from it meanwhile.
    /// </summary>
    void ReleaseActiveProject() {
        if(selected==null) return;
        // selected may be a project file or a folder. An existing file is turned into its folder
        // before matching artwork.
        ForgetArtwork(File.Exists(selected)?Path.GetDirectoryName(selected):selected);
        selected=null;
    }
    /// <summary>
    /// Drops the cached artwork read from under a project folder. The images are not disposed:
    /// controls of the page still showing may paint them until the next render.
    /// </summary>
    void ForgetArtwork(string folder) {
        if(String.IsNullOrEmpty(folder)) return;
        // The trailing separator stops a folder like "Mods\A" from also matching "Mods\AB".
        string prefix=Path.GetFullPath(folder).TrimEnd('\\','/')+Path.DirectorySeparatorChar;
        // Cache keys start with the image path before '|'. The matches are copied out before
        // removal, since the dictionary cannot change while it is enumerated.
        foreach(var key in projectArtworkCache.Keys.Where(k=>Path.GetFullPath(k.Split('|')[0]).StartsWith(prefix,StringComparison.OrdinalIgnoreCase)).ToArray())
            projectArtworkCache.Remove(key);
    }
    /// <summary>
    /// Stops a transfer still running, through its cancellation source.
    /// </summary>
    void CancelTransfer() {
        // Does nothing when no source exists or it was already cancelled.
        if(transferCancellation!=null&&!transferCancellation.IsCancellationRequested) transferCancellation.Cancel();
    }
    /// <summary>
    /// True while a reinstall drives the download card.
    /// </summary>
    bool downloadActive;
    /// <summary>
    /// Brings the download card (banner, lanes, bars) up to date with the transfer state.
    /// </summary>
    void RefreshDownloadCard() { RefreshTransfer(); }
    /// <summary>
    /// Resets the transfer progress shown on the download card once a job has ended.
    /// </summary>
    void ClearTransferProgress() {
        transferPercent=downloadPercent=unpackPercent=verifyPercent=0; transferStatus=""; transferSpeed="";
        // A fresh lane state drops the previous job's byte counts and statuses.
        downloadLanes=new DownloadLaneState();
        RefreshDownloadBanner(); RefreshDownloadLanes(downloadLanePanel,downloadLanes);
    }
    /// <summary>
    /// Saves the library settings when it can. Optional: a failed save does not stop the job that
    /// asked for it, and the previous settings file stays in place.
    /// </summary>
    void SaveOptionalSettings() {
        // Only I/O and access errors are swallowed. Any other exception still reaches the caller.
        try { SaveLibrarySettings(); } catch(IOException) {} catch(UnauthorizedAccessException) {}
    }
    /// <summary>
    /// Takes verification progress (0-100) for the download card's verify bar.
    /// </summary>
    void VerifyObserver(int percent) { verifyPercent=Math.Max(0,Math.Min(100,percent)); }
    /// <summary>
    /// Long jobs that hold the window busy, each with its own notice.
    /// </summary>
    enum BusyJob { UninstallMod }
    /// <summary>
    /// null while no long job holds the window.
    /// </summary>
    BusyJob? machineBusy;
    /// <summary>
    /// Marks the window busy for a long job: wait cursor and the job's notice, until
    /// ReleaseMachineBusy.
    /// </summary>
    void EnterMachineBusy(BusyJob job) {
        // The wait cursor stays on until ReleaseMachineBusy.
        machineBusy=job; UseWaitCursor=true;
        if(job==BusyJob.UninstallMod) notice.Text="Uninstalling mod…";
    }
    void ReleaseMachineBusy() {
        // Returns when nothing is marked busy, so a finally block can call it without a matching
        // enter.
        if(machineBusy==null) return;
        machineBusy=null; UseWaitCursor=false;
    }
    void ShowUninstalledMod(ModPackage package) {
        // The Discover page is drawn first. A catalogue match then replaces it with the mod's
        // detail view.
        selected=null; ReloadProjects(); ShowPage("Discover",true);
        var target=discoverCatalog==null?null:discoverCatalog.mods.FirstOrDefault(m=>m.id==package.id);
        if(target!=null) ShowModDetails(target);
        else {
            // Without a catalogue entry, a fallback page is drawn and offers a package import
            // instead.
            Clear(package.name,"Uninstalled - saves preserved");
            body.Controls.Add(Label("This mod is no longer installed. Choose its original package to install it again.",900,60,12,Muted));
            Row().Controls.Add(Button("Install from package",ImportProject,210,true));
            Row().Controls.Add(Button("Back to Discover",()=>ShowPage("Discover",true)));
            Fit();
        }
        notice.Text=package.name+" uninstalled. Saves preserved.";
    }
    /// <summary>
    /// Runs one page render with redraw paused and layout suspended, then fits and restores the
    /// scroll. Nested calls only run their render, so the outermost call does the fit and redraw
    /// once.
    /// </summary>
    void UpdatePage(Action render) {
        if(pageUpdateDepth++>0) {
            try { render(); } finally { pageUpdateDepth--; }
            return;
        }
        int scroll=-body.AutoScrollPosition.Y; string shown=page;
        bool redraw=body.IsHandleCreated&&body.Visible;
        // The redraw messages are sent only when the body's window handle exists and the body is
        // visible.
        if(redraw) SendMessage(body.Handle,11,IntPtr.Zero,IntPtr.Zero);
        body.SuspendLayout();
        try { render(); }
        finally {
            try { body.ResumeLayout(true); }
            finally {
                // The depth drops back to zero before Fit, because Fit returns early while a
                // render is open.
                pageUpdateDepth--;
                try {
                    Fit();
                    // Scroll is kept only when the render left the same page showing. A page
                    // change starts at the top.
                    body.AutoScrollPosition=new Point(0,page==shown?scroll:0);
                } finally {
                    // Drawing is turned back on and the whole body repainted even if Fit or the
                    // scroll restore threw.
                    if(redraw) { SendMessage(body.Handle,11,(IntPtr)1,IntPtr.Zero); body.Invalidate(true); }
                }
            }
        }
    }
    void ShowPage(string target,bool rediscover=true) {
        // titleDetails survives only when the Library page is redrawn without rediscovery.
        if(target!="Library"||rediscover) titleDetails=false;
        UpdatePage(()=>RenderPage(target,rediscover));
    }
}
/// <summary>
/// Version rules for the updates table.
/// </summary>
static class MachineUpdater {
    /// <summary>
    /// True when the library holds the mod at a valid installed version and the catalogue has since
    /// pushed a newer one. Both versions compare numerically, so 1.10 is newer than 1.9.
    /// </summary>
    public static bool HasNewerVersion(CloudMod mod) {
        // Versions compare field by field, so "1.10" is newer than "1.9". A null mod, or a version
        // Version.TryParse rejects such as "v2", gives false.
        Version installed, available;
        return mod!=null&&Version.TryParse(mod.installed,out installed)&&Version.TryParse(mod.version,out available)&&available>installed;
    }
}
}
