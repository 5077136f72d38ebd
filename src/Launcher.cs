/*
 * A WinForms window that lets the user pick a game install folder, check a release service for
 * game and launcher builds, and run install, repair, play and rollback through an Updater. Every
 * operation goes through CheckUpdates or Work. Each one sets the shared busy flag, creates a fresh
 * CancellationTokenSource, builds an Updater on a background thread, and clears both in its
 * finally block before refreshing the buttons. Status and transfer callbacks from the worker are
 * marshalled back to the UI thread with BeginInvoke. Closing while busy is deferred: the close is
 * cancelled, the running work is cancelled, and the finally block closes the form once it ends.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace BRIROREL.Distribution
{
    internal sealed class Launcher : Form
    {
        /// <summary>
        /// Release settings; an empty feedBaseUrl disables Install and Check updates in
        /// RefreshButtons and picks the initial status text.
        /// </summary>
        private readonly Config config;
        /// <summary>
        /// When true, the folder box is read-only, Browse is hidden and disabled, and a successful
        /// install skips InstallLauncher.
        /// </summary>
        private readonly bool platformMode;
        private readonly TextBox folder;
        private readonly Label status, detected, size, speed;
        private readonly TextBox notes;
        private readonly Button install, play, rollback, check, stop, browse;
        private readonly ProgressBar progress;
        private readonly static Color accent=Color.FromArgb(193,245,106),ink=Color.FromArgb(9,12,14),white=Color.FromArgb(241,244,247);
        /// <summary>
        /// Result of the last game check; null means no check has succeeded for the current folder.
        /// It is cleared on folder change and on any failed check or work.
        /// </summary>
        private UpdateInfo available;
        /// <summary>
        /// Non-null only after a check found a newer launcher; while set, the main button reads
        /// "Update updater" and the game check is skipped.
        /// </summary>
        private LauncherRelease launcherUpdate;
        /// <summary>
        /// Exists only while busy is true, because both are set together on the UI thread; Cancel
        /// and FormClosing signal through it.
        /// </summary>
        private CancellationTokenSource cancellation;
        /// <summary>
        /// busy stops overlapping runs; closing records a close request that waits for the running
        /// work to finish.
        /// </summary>
        private bool busy, closing;
        public string InstallDirectory { get { return folder.Text; } }

        public Launcher(Config config, string selectedFolder=null, bool platformMode=false)
        {
            this.platformMode=platformMode;
            this.config = config;
            Text = "Mod Machine — Downloads " + Updater.LauncherVersion.ToString(3);
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(980, 720);
            Icon=Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            FormBorderStyle=FormBorderStyle.FixedSingle;MaximizeBox=false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor=ink;
            ForeColor=white;
            Font=new Font("Segoe UI",10);
            Controls.Add(new LauncherArtwork{Bounds=new Rectangle(0,0,310,720),Anchor=AnchorStyles.Top|AnchorStyles.Bottom|AnchorStyles.Left});
            LabelAt("DC Aftermath",338,20,615,65,22,white);
            LabelAt("Install once. Stay updated. Ready to play.",340,85,600,28,11,Color.Silver);
            LabelAt("INSTALL LOCATION",340,125,590,23,10,Color.Silver);
            folder = new TextBox { Bounds=new Rectangle(340, 155, 474, 30), BackColor=Color.FromArgb(45,47,46),ForeColor=white,BorderStyle=BorderStyle.FixedSingle };
            string app = Path.GetDirectoryName(Application.ExecutablePath);
            // A ".brirorel-install" marker next to the executable means it runs from an install, so
            // that folder is the default. Otherwise the default is Games\BRIROREL on the system drive.
            folder.Text = File.Exists(Path.Combine(app, ".brirorel-install")) ? app
                : Path.Combine(Path.GetPathRoot(Environment.SystemDirectory), "Games", "BRIROREL");
            // An explicit folder from the caller wins over both defaults.
            if (selectedFolder!=null) folder.Text=selectedFolder;
            // Widening to 604 makes the box end at 944, the same right edge as the hidden Browse
            // button (831 + 113).
            if(platformMode){folder.ReadOnly=true;folder.Width=604;}
            Style(browse=new MachineButton(), "Browse", 831, 153, 113);
            browse.Click += delegate
            {
                using (FolderBrowserDialog dialog = new FolderBrowserDialog { Description = "Choose an empty folder or your existing DC Aftermath installation", SelectedPath = folder.Text })
                    if (dialog.ShowDialog(this) == DialogResult.OK)
                        folder.Text = dialog.SelectedPath;
            };
            detected = new Label { Bounds=new Rectangle(340,200,610,52), ForeColor=Color.Silver };
            LabelAt("WHAT'S NEW",340,267,350,26,10,accent);
            Style(check = new MachineButton(), "Check updates", 752, 255, 192);
            check.Click += async delegate { await CheckUpdates(); };
            notes=new TextBox{Bounds=new Rectangle(340,305,604,133),Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Vertical,BackColor=Color.FromArgb(43,45,44),ForeColor=white,BorderStyle=BorderStyle.FixedSingle,Text="Check for updates to see the available build and its release notes."};
            size=new Label{Bounds=new Rectangle(340,440,604,24),Font=new Font("Segoe UI",9),ForeColor=Color.Silver,Text="Download size: check for updates"};
            speed=new Label{Bounds=new Rectangle(340,630,604,27),Font=new Font("Segoe UI",9),ForeColor=Color.Silver,Text="Download speed: waiting"};
            progress = new ProgressBar { Bounds=new Rectangle(340,465,604,12) };
            status = new Label { Bounds=new Rectangle(340,493,604,58), Text = string.IsNullOrEmpty(config.feedBaseUrl)
                ? "The release service has not been configured yet."
                : "Choose a folder, then Install / Repair.\nOnly missing or changed game data is downloaded." };
            Style(install = new MachineButton(), "Install / Repair", 340, 566, 191);
            install.BackColor=accent;install.ForeColor=ink;
            Style(play = new MachineButton(), "Play", 544, 566, 113);
            play.BackColor=accent;play.ForeColor=ink;
            Style(rollback = new MachineButton(), "Previous", 670, 566, 160);
            Style(stop = new MachineButton(), "Cancel", 843, 566, 101); stop.Enabled = false;
            // This only signals the token; the Updater must observe it, and Work then reports the
            // stopped state.
            stop.Click += delegate { if (cancellation != null) { cancellation.Cancel(); status.Text = "Stopping safely…"; } };
            install.Click += async delegate
            {
                // Set inside the background delegate and read on the UI thread after the await.
                bool restarting = false;
                // The folder is copied before the work starts, so later edits to the box do not
                // affect this run.
                string installDirectory = folder.Text;
                if (!await Work(delegate(Updater u)
                {
                    if (u.CheckLauncher() != null)
                    {
                        string downloaded = u.DownloadLauncher(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BRIROREL", "updater"));
                        u.StartLauncherReplacement(downloaded, Application.ExecutablePath, installDirectory);
                        restarting = true;
                        return;
                    }
                    u.Update();
                    if(!this.platformMode) u.InstallLauncher(Application.ExecutablePath);
                })) return;
                // After handing off to the replacement launcher the window closes. Otherwise a
                // fresh check shows the new installed version, unless a close is pending and
                // Work's finally block is closing the form.
                if (restarting) Close();
                else if (!closing) await CheckUpdates();
            };
            play.Click += async delegate
            {
                await Work(delegate(Updater u)
                {
                    u.Play();
                    // Safe to call from the worker because ShowStatus marshals itself to the UI
                    // thread.
                    ShowStatus("DC Aftermath is starting.", 100);
                });
            };
            rollback.Click += async delegate
            {
                // The versions are re-checked only when the rollback succeeded and no close is
                // pending.
                if (await Work(delegate(Updater u) { u.Rollback(); }) && !closing)
                    await CheckUpdates();
            };
            LabelAt(platformMode?"Games install separately. Return to Mod Machine to play or manage them.":"Creates Play and Update desktop icons. Your settings stay with you.",340,669,610,24,9,Color.Silver);
            Controls.AddRange(new Control[]{folder,detected,status,progress,install,play,rollback,stop,browse,notes,check,size,speed});
            if(platformMode)browse.Visible=false;
            // A new folder invalidates the previous check, so the button text falls back to
            // Install or Repair based on that folder's current.json.
            folder.TextChanged += delegate { available=null;size.Text="Download size: check for updates";notes.Text="Check for updates for this installation.";RefreshButtons(); };
            RefreshButtons();
            Shown += async delegate { await CheckUpdates(); };
            FormClosing += delegate(object s, FormClosingEventArgs e)
            {
                // When idle the close proceeds. When busy it is cancelled, and the finally block
                // in CheckUpdates or Work calls Close again once busy is false, which then passes.
                if (!busy) return;
                e.Cancel = true; closing = true; cancellation.Cancel();
                status.Text = "Finishing safely before closing…";
            };
        }

        /// <summary>
        /// Mod Machine's local storage root (%LocalAppData%\ModMachine). Studio downloads keep their
        /// Mods, Manifests and .cache folders under it, next to the projects library.
        /// </summary>
        public static string StorageRoot()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ModMachine");
        }
        /// <summary>
        /// Reads the signed launcher listing for the chosen install folder. The listing is returned
        /// only when it names a build newer than the running one; otherwise the result is null.
        /// </summary>
        public LauncherRelease CheckForPlatformUpdate(CancellationToken token)
        {
            // The Updater gets no status callback and is disposed as soon as the check returns.
            using (Updater u = new Updater(config, InstallDirectory, token, null)) return u.CheckLauncher();
        }
        private void LabelAt(string text,int x,int y,int width,int height,float size,Color color)
        {Controls.Add(new Label{Text=text,Bounds=new Rectangle(x,y,width,height),Font=new Font("Segoe UI",size),ForeColor=color});}
        /// <summary>
        /// Height is fixed at 43; callers override the colours afterwards for the accent buttons.
        /// </summary>
        private void Style(Button button,string text,int x,int y,int width)
        {
            button.Text=text;button.SetBounds(x,y,width,43);button.FlatStyle=FlatStyle.Flat;
            button.FlatAppearance.BorderColor=Color.FromArgb(95,96,91);
            button.BackColor=Color.FromArgb(43,45,44);button.ForeColor=white;
        }
        private void RefreshButtons()
        {
            // The folder counts as installed only when current.json exists in it, which gates Play
            // and Previous.
            bool installed=File.Exists(Path.Combine(folder.Text,"current.json"));
            install.Enabled = !busy && !string.IsNullOrEmpty(config.feedBaseUrl);
            play.Enabled = rollback.Enabled = !busy && installed;
            folder.Enabled = !busy; browse.Enabled=!busy&&!platformMode; check.Enabled = !busy && !string.IsNullOrEmpty(config.feedBaseUrl);
            stop.Enabled = busy;
            // Precedence is launcher update, then game update, then install state; for example, an
            // installed folder with no newer build shows "Repair".
            install.Text = launcherUpdate != null ? "Update updater"
                : available != null && available.updateAvailable ? "Update to latest"
                : installed ? "Repair" : "Install";
            detected.Text = available == null
                ? (installed ? "Installation found - check for newer builds." : "New installation - Play unlocks after verification.")
                : "Installed: " + (available.installed ?? "Not installed") + "\n" +
                  (available.updateAvailable ? "Latest: " : available.installed == null ? "Available: " : "Up to date: ") + available.available;
        }
        private void ShowStatus(string text,int percent)
        {
            // Worker threads re-post the call to the UI thread and return at once, so updates
            // arrive in order but asynchronously.
            if (InvokeRequired) { BeginInvoke((Action)delegate { ShowStatus(text, percent); }); return; }
            status.Text = text;
            // Clamped because ProgressBar.Value throws outside its default 0 to 100 range.
            progress.Value = Math.Max(0, Math.Min(100, percent));
        }
        private static string Bytes(double value)
        {
            // Anything under 1 GiB is shown in MiB: 1,610,612,736 gives "1.50 GiB", and 524,288
            // gives "0.50 MiB".
            return value >= 1024.0 * 1024.0 * 1024.0 ? (value / (1024.0 * 1024.0 * 1024.0)).ToString("0.00") + " GiB"
                : (value / (1024.0 * 1024.0)).ToString("0.00") + " MiB";
        }
        private void ShowTransfer(long bytes, double bytesPerSecond)
        {
            if (InvokeRequired) { BeginInvoke((Action)delegate { ShowTransfer(bytes, bytesPerSecond); }); return; }
            // A rate of zero or less is shown as a finished transfer rather than an average.
            speed.Text = "Received this run: " + Bytes(bytes) + (bytesPerSecond>0 ? "   |   Average: " + Bytes(bytesPerSecond) + "/s" : "   |   Download complete");
        }
        private async Task CheckUpdates()
        {
            // A second request, such as a click while the Shown check is still running, is
            // ignored.
            if (busy) return;
            // The folder is copied on the UI thread because the Task.Run delegate below must not
            // read the TextBox.
            string directory = folder.Text;
            busy = true; cancellation = new CancellationTokenSource();
            RefreshButtons(); ShowStatus("Checking for updates...", 0);
            try
            {
                // The launcher check runs first, and the game check only when there is no launcher
                // update, so available is null whenever launcherUpdate is set.
                available=await Task.Run(delegate {
                    using(Updater u=new Updater(config,directory,cancellation.Token,null))
                    {launcherUpdate=u.CheckLauncher();return launcherUpdate==null?u.CheckUpdates(false):null;}
                });
                if (launcherUpdate != null)
                {
                    notes.Text = "Updater " + launcherUpdate.version + "\r\n\r\n" + launcherUpdate.notes;
                    size.Text = "Updater download: " + Bytes(launcherUpdate.size);
                    ShowStatus("A newer updater is available. Update updater, then continue with game updates.", 0);
                }
                else DisplayUpdates();
            }
            catch (Exception ex) {
                available=null;
                launcherUpdate = null;
                notes.Text = "Release notes could not be loaded. Use Check updates to retry.";
                size.Text = "Download size unavailable. Retry Check updates.";
                ShowStatus("Could not check updates: " + ex.Message, 0);
            }
            finally { busy=false; cancellation.Dispose(); cancellation=null; RefreshButtons(); if (closing) Close(); }
        }
        private void DisplayUpdates()
        {
            // CRLF is first reduced to LF and every LF is then expanded, so "a\r\nb\nc" becomes
            // "a\r\nb\r\nc" and both styles break lines in the TextBox.
            notes.Text = available.notes.Replace("\r\n","\n").Replace("\n","\r\n");
            size.Text = "Estimated download: " + Bytes(available.downloadBytes) + "   |   Installed size: " + Bytes(available.installedBytes);
            // freshContent only changes the wording when an update exists; with no installed build
            // the text offers a first install instead.
            ShowStatus(available.updateAvailable
                ? (available.freshContent ? "Large update: install fresh latest content. Settings and saves are preserved." : "Update directly to " + available.available + ". Unchanged content is reused.")
                : (available.installed == null ? "Ready to install " + available.available + "." : "Your game is up to date."),0);
            RefreshButtons();
        }
        /// <summary>
        /// Returns true when the action completed and false on any exception, including
        /// cancellation, after showing why.
        /// </summary>
        private async Task<bool> Work(Action<Updater> action)
        {
            string directory = folder.Text; busy = true; cancellation = new CancellationTokenSource(); RefreshButtons();
            try
            {
                await Task.Run(delegate
                {
                    using (Updater u = new Updater(config, directory, cancellation.Token, ShowStatus, ShowTransfer))
                    {
                        // Recover runs before the requested action, but only for folders carrying
                        // the install marker.
                        if (File.Exists(Path.Combine(directory, ".brirorel-install"))) u.Recover();
                        action(u);
                    }
                });
                return true;
            }
            catch (Exception ex) { available=null;ShowStatus(cancellation.IsCancellationRequested ? "Stopped safely. Run Install / Repair again to resume." : ex.Message, 0); speed.Text="Transfer stopped. Saved downloads can be resumed."; return false; }
            finally
            {
                busy = false; cancellation.Dispose(); cancellation = null; RefreshButtons();
                if (closing) Close();
            }
        }
    }
}
