/*
 * Runs the launcher's local Studio agent and the user-mod actions around it. EnsureStudioService
 * starts a PowerShell script that serves HTTP on loopback port 4183 and polls it until it reports
 * launcher access. RenewStudioSession then opens a session, and a 10-second timer keeps renewing
 * it. OpenStudioAgent takes the user from a request dialog through access checks, the cancelling
 * of any earlier job and a new start, then verifies the created mod with StudioModCheck before
 * Navigate shows the embedded view. The Mod this, rename and delete actions share guards on
 * ownership, running game processes and transfer state, and deleting a mod first ends the Studio
 * session.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Diagnostics;
using System.Globalization;
using System.Management;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Drawing.Drawing2D;
using System.IO.Compression;
using System.Media;
using System.Linq;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Resources;

namespace BRIROREL.Distribution {
	internal sealed partial class MachineLibrary : Form {
		private const int CardsPerPage = 24;
		/// <summary>
		/// studioSession is the id returned by /__studio/session/new and is sent back in the
		/// x-studio-session header. studioRenewing stops timer ticks from overlapping while a
		/// renewal is still awaited. studioSessionGeneration keeps the "generation" number from the
		/// same response. The endpoint's port is the one StopObsoleteStudio looks up in the TCP
		/// table.
		/// </summary>
		private string studioSession; private string studioOwner; private readonly string studioEndpoint = "http://127.0.0.1:4183"; private System.Windows.Forms.Timer studioAccessTimer; private bool studioRenewing; private int studioSessionGeneration;
		/// <summary>
		/// True from the moment OpenStudioAgent has confirmed access until its finally block runs.
		/// It makes a second open return at once, and ModThisButton creates disabled buttons while
		/// it is set.
		/// </summary>
		private bool creatingStudioMod;
		private string downloadItemTitle;
		private string downloadItemKind;
		private string downloadItemVersion;
		private string downloadItemId;
		private string downloadPhase = "";
		private string downloadOutcome = "";
		private string downloadRequiredFor;
		private CloudMod pendingDownloadMod;
		private bool showConnectionDetails;
		private bool showDownloadManagement;
		private bool showDownloadNotes;
		private Label transferBannerState;
		private Label transferBannerHelp;
		private MachineProgress transferSummaryBar;
		private bool updateQueueRunning;
		private bool downloadsDetail;
		private readonly List<CompletedUpdate> recentUpdates;
		private string discoverProductId;
		private CloudMod discoverProduct;
		private readonly List<string> queuedUpdateNames;
		private readonly List<UtilityEntry> utilities;
		private string selectedUtility;
		private string utilityFilter;
		private bool utilityManage;
		private Panel utilityLanePanel;
		private MachineProgress utilitySummaryBar;
		private Label utilityStatusLabel;
		private MachineProgress utilityDownloadBar;
		private MachineProgress utilityUnpackBar;
		private MachineProgress utilityVerifyBar;
		private Label utilityBannerState;
		private Label utilityBannerHelp;
		private readonly Config config;
		private readonly string workspace;
		private readonly string libraryRoot;
		private readonly string settingsPath;
		private string installFolder;
		private string selected;
		private string filter;
		private string page;
		private string displayedVersion;
		private string gameFolderOverride;
		/// <summary>
		/// Prefilled into the publisher box of ModThisDialog.
		/// </summary>
		private string publisherName;
		private UpdateInfo gameUpdate;
		private bool checkingUpdates;
		private string discoverFilter;
		private string discoverError;
		private CloudMods discoverCatalog;
		private bool loadingDiscover;
		private DateTime discoverCheckedAt;
		private string updateStatus;
		private bool libraryUpdateChecked;
		private DateTime gameCheckedAt;
		private readonly CancellationTokenSource updateCancellation;
		private LauncherRelease platformUpdate;
		private string platformStatus;
		private CancellationTokenSource transferCancellation;
		private bool transferring;
		private bool closeAfterTransfer;
		private bool uninstalling;
		private int transferPercent;
		private string transferStatus;
		private string transferSpeed;
		private Label downloadStatus;
		private Label downloadSpeed;
		private MachineProgress downloadProgress;
		private MachineProgress unpackProgress;
		private MachineProgress verifyProgress;
		private Label verifyLabel;
		private int downloadPercent;
		private int unpackPercent;
		private int verifyPercent;
		private string selectedRelease;
		private readonly Panel content;
		private readonly Panel updateStrip;
		private Label updateStripText;
		private Button updateStripAction;
		private readonly FlowLayoutPanel body;
		/// <summary>
		/// Paths of project files in the library; the mod folder of each is Path.GetDirectoryName
		/// of its entry.
		/// </summary>
		private readonly List<string> projects;
		/// <summary>
		/// Status line where every action in this part reports its outcome, including caught
		/// errors.
		/// </summary>
		private readonly Label notice;
		private Button profileButton;
		private bool startupMaintenance;
		private readonly System.Windows.Forms.Timer sessionClock;
		private readonly Dictionary<string, Button> navigation;
		private readonly Image cover;
		private readonly Image logo;
		private readonly Image banner;
		private readonly Image relayCover;
		private readonly Image tanksCover;
		private readonly Image dogsCover;
		private readonly Image planesCover;
		private readonly Image buggyCover;
		private readonly Image blankCover;
		private Image greyCover;
		private Image greyBanner;
		private Image communityCover;
		private readonly Dictionary<string, Image> discoverArtwork;
		/// <summary>
		/// Keyed by file path, so RemoveLaunchRecords can drop all entries under a deleted mod's
		/// folder by prefix.
		/// </summary>
		private readonly Dictionary<string, Image> projectArtworkCache;
		private bool refreshingAccess;
		private Task<string> versionRead;
		private string versionIdentity;
		private bool refreshingVersion;
		private bool launching;
		private bool fitting;
		private readonly Dictionary<string, int> cardOffsets;
		private int projectGeneration;
		private bool loadingProjects;
		private DateTime projectsCheckedAt;
		private DownloadLaneState downloadLanes = new DownloadLaneState();
		private Panel downloadLanePanel;
		private int pageUpdateDepth;
		private bool titleDetails;
		private readonly MachineAccount account;
		private bool accountBusy;
		private bool accountAdmin;
		private string installReportedEmail;
		/// <summary>
		/// Null and false are treated the same: ModThisUnavailable only passes when this is exactly
		/// true.
		/// </summary>
		private bool? accountOwnsGame;
		private bool accountPublisher;
		private string accountMessage;
		private string accountEmail;
		private string authMode;
		private string redeemMessage;
		private int reportsOffset;
		private int reportsGeneration;
		private bool reportsArchived;
		private bool showProfileFolders;
		private bool showPublishingProfile;
		private bool showProfileSupport;
		private bool showProfileAdmin;
		/// <summary>
		/// DwmSetWindowAttribute sets a desktop-window-manager attribute on a window handle.
		/// ReleaseCapture ends mouse capture. SendMessage delivers a window message and waits for
		/// it to be handled.
		/// </summary>
		[DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
		private static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int size);
		[DllImport("user32.dll", EntryPoint = "ReleaseCapture")]
		private static extern bool ReleaseCapture();
		[DllImport("user32.dll", EntryPoint = "SendMessage")]
		private static extern IntPtr SendMessage(IntPtr window, int message, IntPtr wp, IntPtr lp);
		/// <summary>
		/// Returns the whole response body as text. A call with neither bearer nor session is a
		/// GET. Either one turns it into a POST with an empty body. Redirects are not followed, so
		/// the request stays on the address it was sent to. Both timeouts are 40 s. GetResponse
		/// throws WebException for refused connections and error statuses, and EnsureStudioService
		/// relies on that to keep polling.
		/// </summary>
		private string StudioRequest(string route, string bearer = null, string session = null) {
			HttpWebRequest request = (HttpWebRequest)WebRequest.Create(studioEndpoint + route);
			request.AllowAutoRedirect = false; request.Timeout = 40000; request.ReadWriteTimeout = 40000;
			if (bearer != null || session != null) { request.Method = "POST"; request.ContentLength = 0; }
			if (bearer != null) request.Headers["Authorization"] = "Bearer " + bearer;
			if (session != null) request.Headers["x-studio-session"] = session;
			using (WebResponse response = request.GetResponse())
				using (StreamReader reader = new StreamReader(response.GetResponseStream())) return reader.ReadToEnd();
		}
		/// <summary>
		/// Clears the way for a newly installed Studio service by ending the one already listening,
		/// but only when it is provably the launcher's own and idle. Every refusal is an
		/// IOException whose message tells the user what to close. When nothing listens on the port
		/// it returns without acting.
		/// </summary>
		private void StopObsoleteStudio(string owner) {
			string components = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ModMachine", "StudioComponents") + Path.DirectorySeparatorChar;
			// Build ledger for this owner. Its "jobs" object maps ids to jobs that each carry a
			// "status".
			string builds = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ModMachine", "Studio", owner, "codex-builds.json");
			if (File.Exists(builds)) {
				Dictionary<string, object> ledger = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(builds));
				// JavaScriptSerializer turns nested JSON objects into Dictionary<string, object>.
				// A "jobs" value of any other shape is skipped, as are jobs without a status.
				object jobsValue; if (ledger.TryGetValue("jobs", out jobsValue) && jobsValue is Dictionary<string, object> jobs)
					foreach (object jobValue in jobs.Values) {
						Dictionary<string, object> job = jobValue as Dictionary<string, object>; object status;
						// Any job in one of these four states means the old service is mid-work,
						// so stopping it is refused rather than interrupting that job.
						if (job != null && job.TryGetValue("status", out status) && Array.IndexOf(new[] { "running", "starting", "waiting", "continuing" }, Convert.ToString(status)) >= 0)
							throw new IOException("Stop the current Studio work in the previous launcher, then reopen Studio to finish updating.");
					}
			}
			int processId = 0;
			// State=2 is the listening state of MSFT_NetTCPConnection. If several rows match, the
			// last one's process id is kept.
			using (ManagementObjectSearcher search = new ManagementObjectSearcher(@"root\StandardCimv2", "SELECT OwningProcess FROM MSFT_NetTCPConnection WHERE LocalPort=4183 AND State=2")) foreach (ManagementObject row in search.Get()) processId = Convert.ToInt32(row["OwningProcess"]);
			if (processId == 0) return;
			using (Process service = Process.GetProcessById(processId)) {
				string executable = service.MainModule.FileName;
				// The listener must be a node.exe under a runtime folder inside StudioComponents.
				// Anything else on the port is left running and reported.
				if (!executable.StartsWith(components, StringComparison.OrdinalIgnoreCase) || !executable.EndsWith(@"\runtime\node.exe", StringComparison.OrdinalIgnoreCase)) throw new IOException("Close the older local Studio service before opening the updated Studio.");
				// Two levels up from node.exe is the component folder. For
				// ...\StudioComponents\X\runtime\node.exe this gives
				// ...\StudioComponents\X\server.mjs.
				string home = Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(executable)), "server.mjs");
				// Process does not expose another process's command line, so WMI's Win32_Process
				// is queried for it. The server.mjs path must appear in it before the process is
				// killed.
				using (ManagementObject process = new ManagementObject("Win32_Process.Handle='" + processId + "'")) {
					string command = Convert.ToString(process["CommandLine"]); if (command.IndexOf(home, StringComparison.OrdinalIgnoreCase) < 0) throw new IOException("The Studio port belongs to an unexpected process.");
				}
				// Waits up to 10 s for exit, so the port is free before a new service is started.
				service.Kill(); if (!service.WaitForExit(10000)) throw new IOException("The previous Studio service is still closing.");
			}
		}
		/// <summary>
		/// Only when the recorded pid is not alive does it clear any obsolete listener and start the
		/// script, then it polls health up to 70 times with a 1 s pause after each connection failure.
		/// </summary>
		private async Task EnsureStudioService(string owner) {
			// Ensures the Studio data folder exists, where studioPidPath and studioScript sit.
			Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ModMachine", "Studio"));
			// A missing or unreadable pid file, a non-numeric value or a process that no longer
			// exists all leave existing null. Any of these leads to a fresh start.
			Process existing = null; try { existing = Process.GetProcessById(int.Parse(File.ReadAllText(studioPidPath))); } catch { }
			// StopObsoleteStudio runs first and can throw. A busy or foreign listener therefore
			// stops the start before the script is launched.
			if (existing == null || existing.HasExited) { StopObsoleteStudio(owner); Process.Start("powershell.exe", "-NoLogo -NoProfile -ExecutionPolicy Bypass -File \"" + studioScript + "\""); }
			for (int i = 0; i < 70; i++) {
				// Only WebException, meaning not reachable yet, is retried. A reply whose
				// launcherAccess is null throws IOException out of the loop at once, and a reply
				// without that key throws too. On success studioOwner is recorded and the profile
				// panel refreshed. Each attempt can itself take up to StudioRequest's 40 s
				// timeout.
				try { string health = StudioRequest("/__studio/health"); Dictionary<string, object> value = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(health); if (value["launcherAccess"] != null) { studioOwner = owner; UpdateAccountPanel(); return; } throw new IOException("Another process is using the local Studio service port."); } catch (WebException) { await Task.Delay(1000); }
			}
			throw new IOException("Adapter Studio could not start. Close any other Studio copy and try again.");
		}
		private async Task RenewStudioSession(string owner, string email) {
			// The old session and browser are dropped before the new session exists, so nothing
			// keeps using a session the service is replacing.
			await EnsureStudioService(owner); studioSession = null; studioBrowser = null;
			// POST carrying email as the bearer value and owner in the x-studio-session header.
			// The reply must hold "session" and "generation".
			string responseText = StudioRequest("/__studio/session/new", email, owner);
			Dictionary<string, object> response = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(responseText);
			studioSession = (string)response["session"]; studioSessionGeneration = Convert.ToInt32(response["generation"]); studioOwner = owner;
			// The timer is created once per form and then renews every 10 s with the current
			// studioOwner and account email. A failed renewal is swallowed and retried on the next
			// tick. The studioRenewing flag keeps a slow renewal from being started twice.
			if (studioAccessTimer == null) { studioAccessTimer = new System.Windows.Forms.Timer { Interval = 10000 }; studioAccessTimer.Tick += async delegate { if (studioRenewing) return; studioRenewing = true; try { await RenewStudioSession(studioOwner, account.Email); } catch { } studioRenewing = false; }; studioAccessTimer.Start(); }
		}
		/// <summary>
		/// Asks the service to end the session on a worker thread and ignores any failure. Local
		/// state is cleared and the renewal timer stopped either way, so afterwards studioSession
		/// and studioBrowser are always null.
		/// </summary>
		private async Task EndStudioSession() { try { if (studioSession != null) await Task.Run(delegate { StudioRequest("/__studio/session/end", null, studioSession); }); } catch { } studioSession = null; studioBrowser = null; if (studioAccessTimer != null) studioAccessTimer.Stop(); }
		/// <summary>
		/// Runs from the UI as async void, so every failure after the dialog is caught and shown in
		/// notice. The order is: publisher gate, request dialog, session and access check, service
		/// ready (with a 5-minute limit), account and save mode, cancel of any earlier job, start,
		/// verify, show. Re-entry is blocked by creatingStudioMod.
		/// </summary>
		private async void OpenStudioAgent() {
			if (creatingStudioMod) return;
			// The publisher grant must belong to the account now signed in and be ready. A grant
			// recorded for another email does not count.
			if (account.PublisherAccessEmail != account.Email || !account.PublisherReady) { notice.Text = "Waiting for Studio permission."; return; }
			Directory.CreateDirectory(libraryRoot); Directory.CreateDirectory(agentRoot); Directory.CreateDirectory(Path.Combine(agentRoot, "Accounts", "publisher"));
			// account.Windows switches the dialog from describing a new mod to a prefilled request
			// to enable Windows. The Windows form is taller, for its two-line heading, and has no
			// timeout controls.
			Form dialog = new Form { Text = account.Windows == null ? "Create with agent" : "Enable Windows: " + account.WindowsDescription, ClientSize = new Size(460, account.Windows == null ? 300 : 360), StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, BackColor = Ink, ForeColor = Color.White };
			Label name = Label(account.Windows == null ? "Describe your new mod" : "Enable Windows for " + account.WindowsDescription + " Standalone", 400, account.Windows == null ? 28 : 54, 14, Color.White); name.Location = new Point(24, 16); dialog.Controls.Add(name);
			TextBox request = new TextBox { Text = account.Windows == null ? "" : "Enable Windows for " + account.WindowsDescription + " Standalone", MaxLength = 500, Bounds = new Rectangle(24, 52, 400, 92), Font = Small, Multiline = true };
			dialog.Controls.Add(request);
			NumericUpDown timeout = null; CheckBox unlimited = null;
			if (account.Windows == null) {
				Label timeoutLabel = Label("Automatic timeout", 200, 26, 13, Color.White); timeoutLabel.Location = new Point(24, 158); dialog.Controls.Add(timeoutLabel);
				// Automatic timeout in minutes, from 10 to 1440 (24 h), default 120.
				timeout = new NumericUpDown { Minimum = 10, Maximum = 1440, Value = 120, Bounds = new Rectangle(246, 154, 90, 30), BackColor = Ink, ForeColor = Color.White }; dialog.Controls.Add(timeout);
				Label timeoutUnit = Label("minutes", 74, 26, 13, Color.White); timeoutUnit.Location = new Point(344, 158); dialog.Controls.Add(timeoutUnit);
				unlimited = new CheckBox { Text = "Unlimited timeout", Bounds = new Rectangle(246, 194, 178, 28), ForeColor = Color.White, BackColor = Ink };
				unlimited.CheckedChanged += delegate { timeout.Enabled = !unlimited.Checked; }; dialog.Controls.Add(unlimited);
			}
			// The checkbox sits directly under the timeout controls, or higher when they are
			// absent. The buttons are placed 50 px below it.
			int uploadY = account.Windows == null ? 228 : 202; CheckBox upload = new CheckBox { Text = "Save all changes to gateway (auto uploads if you're playtesting)", Bounds = new Rectangle(24, uploadY, 400, 28), ForeColor = Color.White, BackColor = Ink }; dialog.Controls.Add(upload);
			Button cancel = Button("Cancel", delegate { dialog.DialogResult = DialogResult.Cancel; }, 104, false); cancel.Location = new Point(202, uploadY + 50); dialog.Controls.Add(cancel);
			string instructions = null; string saveMode = null;
			// Empty or whitespace-only requests are refused. saveMode is "0" when there is no
			// timeout control or Unlimited is ticked, otherwise the minutes. Ticking upload
			// prefixes "manual,". For example, 120 minutes with upload gives "manual,120", and the
			// Windows form without upload gives "0".
			Button create = Button(account.Windows == null ? "Create with agent" : "Enable Windows", delegate { if (string.IsNullOrWhiteSpace(request.Text)) { MessageBox.Show(dialog, "Enter a mod request (1–500 characters)."); return; } instructions = request.Text.Trim(); string automatic = timeout == null || unlimited.Checked ? "0" : ((int)timeout.Value).ToString(CultureInfo.InvariantCulture); saveMode = upload.Checked ? "manual," + automatic : automatic; dialog.DialogResult = DialogResult.OK; }, 168, true); create.Bounds = new Rectangle(318, uploadY + 50, 106, 44); dialog.Controls.Add(create); dialog.AcceptButton = create; dialog.CancelButton = cancel;
			// The dialog is disposed before any await, and the captured instructions and saveMode
			// strings stay valid.
			bool accepted = dialog.ShowDialog(this) == DialogResult.OK; dialog.Dispose(); if (!accepted) return;
			string version, activeId, activeVersion, activeStatus, owner, email;
			try {
				// The signed-in email serves as both owner and email for the new session.
				await RenewStudioSession(account.Email, account.Email);
				Dictionary<string, object> access = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(StudioRequest("/__studio/launcher-access", account.AccessToken, studioSession));
				email = (string)access["email"]; owner = (string)access["owner"]; version = (string)access["version"];
				// The service must report the same email, owner and access token the launcher
				// holds. A mismatch means a sign-in changed mid-open, and the run stops.
				if (account.AccessToken == null || email != account.Email || owner != account.Email || (string)access["accessToken"] != account.AccessToken) throw new IOException("Launcher Studio access changed while Agent was opening.");
				Dictionary<string, object> active = access["activeJob"] as Dictionary<string, object>;
				// An unfinished job from an earlier run; its id, version and status decide below
				// whether it may be cancelled.
				activeId = active == null ? null : (string)active["id"]; activeVersion = active == null ? null : (string)active["studioVersion"]; activeStatus = active == null ? null : (string)active["status"];
				creatingStudioMod = true; Button cancelEstablishment = null;
				if (!IsDisposed) {
					if (studioCreationPanel.Parent == null) content.Controls.Add(studioCreationPanel);
					studioCreationPanel.Controls.Clear();
					Label establishing = Label("Establishing publisher agent (this can take several minutes)...", 640, 28, 12, Muted); establishing.Location = new Point(0, 16); studioCreationPanel.Controls.Add(establishing);
					// Cancel ends the session synchronously. It sets head to 4180, taller than the
					// page, so the view drops to its hidden 1 px, and then navigates to the admin
					// location.
					cancelEstablishment = Button("Cancel", delegate { cancelEstablishment.Enabled = false; StudioRequest("/__studio/session/end", null, studioSession); studioSession = null; head = 4180; Navigate("Agent/Admin", true); }, 150, false); cancelEstablishment.Location = new Point(0, 54); studioCreationPanel.Controls.Add(cancelEstablishment); studioCreationPanel.Visible = true; studioCreationPanel.BringToFront(); notice.Text = "Establishing Studio…";
				}
				Task service = EnsureStudioService(owner);
				// Allows the service up to 5 minutes (300000 ms). On timeout the session is ended
				// and the message tells the user Studio will open when ready.
				if (await Task.WhenAny(service, Task.Delay(300000)) != service) { await EndStudioSession(); throw new TimeoutException("Studio is still opening. Adapter is building or restoring now and will open automatically when ready."); }
				// notice.Refresh paints the message now, before the blocking calls that follow on
				// the UI thread.
				await service; notice.Text = "Creating or reopening a Studio Mod…"; notice.Refresh(); await Task.Run(delegate { StudioRequest("/__studio/account", owner); });
				if (!string.IsNullOrEmpty(saveMode)) StudioRequest("/__studio/app-version-save?saveMode=" + Uri.EscapeDataString(saveMode) + "&session=" + studioSession);
				// If the service's version sorts ordinally after the version the active job was
				// recorded with, and that job is neither completed nor failed, the job is kept
				// rather than cancelled. The user is told to install the newer launcher.
				if (activeVersion != null && version != null && String.CompareOrdinal(version, activeVersion) > 0 && activeStatus != "completed" && activeStatus != "failed") { await EndStudioSession(); throw new IOException("Older local Studio reported a newer launcher. Install the newer launcher to recover its paused work."); }
				if (activeId != null) StudioRequest("/__studio/job-cancel?id=" + activeId);
				// The service is asked to wait up to 55000 ms for the cancelled job to settle, and
				// its final status is read.
				string activeOutcome = activeId == null ? "" : (string)new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(StudioRequest("/__studio/job-wait?id=" + activeId + "&timeout=55000"))["status"];
				if (activeId != null && activeOutcome == "running") throw new IOException("Studio could not stop the previous local turn.");
				// The start carries the Windows flag, the URL-escaped instructions and the access
				// token confirmed above. It returns the running location, mod id and the expected
				// archive hash and size.
				Dictionary<string, object> response = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(StudioRequest("/__studio/start?enableWindows=" + (account.Windows == null ? "0" : "1") + "&instructions=" + Uri.EscapeDataString(instructions) + "&access=" + Uri.EscapeDataString((string)access["accessToken"]), null, studioSession));
				// The old page is hidden while the new mod is verified. DoEvents lets that repaint
				// before the verification work starts.
				if (root != null) { root.Visible = false; Application.DoEvents(); }
				string endpoint = (string)response["runningPath"]; string modId = (string)response["modId"];
				// The created mod must export to an archive matching the reported SHA-256 and
				// size, or the open is abandoned.
				if (studioModCheck != null) if (!await studioModCheck.ValidateAndRepair(modId, (string)response["downloadSha256"], Convert.ToInt64(response["downloadSize"]))) throw new IOException("The created Mod could not be verified for upload.");
				// Keeps 220 px above the Studio view before moving to the job's running location.
				head = 220; Navigate(endpoint, true);
				string message = "Editing " + response["studioMod"] + ", version " + response["studioVersion"];
				if (account.Windows != null) message += " — enabling Windows only";
				notice.Text = message + ".";
				await AttachStudioBrowser(notice, owner, email, account.WindowsDescription);
				// The ledger and port checks run again once the browser holds the session. The
				// scratch project file is then removed, ignoring any failure.
				StopObsoleteStudio(owner); try { File.Delete(builtinStudioProject); } catch { }
				// A change in the reported download hash or in the signed-in identity prompts a
				// fresh read of the service version. If that version sorts after this launcher's,
				// the session is ended and the launcher update begins.
				if ((string)access["downloadSha256"] != (string)response["downloadSha256"] || account.AccessToken != (string)access["accessToken"] || account.Email != (string)access["email"] || account.Email != owner) { string finalVersion = (string)new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(StudioRequest("/__studio/launcher-access", account.AccessToken, studioSession))["version"]; if (String.CompareOrdinal(finalVersion, launcherVersion) > 0) { await EndStudioSession(); BeginUpdate(); return; } }
			// A failure is shown as LoadStudio shows one, so it never escapes this async void.
			} catch (Exception failure) { if (!IsDisposed) notice.Text = "Studio could not open. " + (failure is WebException ? "Sign in again and check Studio access." : failure.Message);
			} finally { creatingStudioMod = false; if (!IsDisposed) { root.Visible = true; studioCreationPanel.Visible = false; } }
		}
		/// <summary>
		/// Returns null when Mod this is allowed, otherwise the message to show. The order is
		/// ownership, installed game runtime, the mod's presence on disk, the package id matching
		/// the cloud entry, then publisher access. With validateContent false only the display
		/// readers run, which suits enabling buttons. With true the full readers run, and so does
		/// dependency resolution against the library's packaged projects and the game build. Any
		/// exception in that resolution becomes the install-dependencies message.
		/// </summary>
		private string ModThisUnavailable(string source, CloudMod cloud = null, bool validateContent = true) {
			if (!account.SignedIn || accountOwnsGame != true) return "You must own the required game before using Mod this!.";
			try {
				string runtime = Runtime();
				if (runtime == null) return "Download the game before using Mod this!.";
				// For a cloud entry the source is always its project.json in the library folder
				// for its id, whatever source was passed.
				if (cloud != null) source = Path.Combine(MachineMods.Inside(libraryRoot, cloud.id), "project.json");
				if (source != null) {
					if (!File.Exists(source)) return "Download this mod before using Mod this!.";
					MachineProject project = validateContent ? MachineProjects.Read(source) : MachineProjects.ReadForDisplay(source);
					if (cloud != null && project.package == null) return "Download this mod before using Mod this!.";
					// Resolve takes the folders of every existing library project that has a
					// package, plus the installed game's build. Its ownership callback answers
					// with accountOwnsGame for any id.
					if (project.package != null) { string folder = Path.GetDirectoryName(source); ModPackage cloudPackage = validateContent ? MachineMods.Read(folder) : MachineMods.ReadMetadata(folder); if (cloud != null && cloudPackage.id != cloud.id) return "Download this mod before using Mod this!."; if (validateContent) { string configured = folder; MachineMods.Resolve(configured, projects.Where(p => File.Exists(p) && MachineProjects.Read(p).package != null).Select(Path.GetDirectoryName), MachineMods.GameBuild(Path.GetDirectoryName(runtime)), delegate(string id) { return accountOwnsGame == true; }); } }
				}
			} catch (Exception) { return "Install this mod and its required game/mod dependencies before using Mod this!."; }
			return PublisherEnabled ? null : "An administrator must enable publisher access before you can mod this title.";
		}
		private Button ModThisButton(string source, int width, CloudMod cloud = null) {
			Button button = Button("Mod this!", delegate { ModThis(source, cloud); }, width, false);
			// The enabled state is worked out once, when the button is built. A transfer, launch
			// or Studio open that starts later does not disable it.
			button.Enabled = !transferring && !launching && !creatingStudioMod && ModThisUnavailable(source, cloud, false) == null;
			return button;
		}
		/// <summary>
		/// Returns the trimmed name, or null when cancelled. The box accepts at most 48 characters,
		/// and whitespace-only names or names with control characters are refused before the dialog
		/// can close with OK.
		/// </summary>
		private string AskModName(string title, string initial, string detail) {
			using (Form dialog = new Form { Text = title, ClientSize = new Size(540, 220), StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, BackColor = Ink, ForeColor = Color.White }) {
				Label description = Label(detail, 490, 65, 12, Muted); description.Location = new Point(24, 16); dialog.Controls.Add(description);
				TextBox input = new TextBox { Text = initial, MaxLength = 48, Bounds = new Rectangle(24, 88, 490, 32), Font = new Font("Segoe UI", 14) };
				dialog.Controls.Add(input);
				Button ok = Button(title, delegate { if (string.IsNullOrWhiteSpace(input.Text) || input.Text.Any(char.IsControl)) { MessageBox.Show(dialog, "Enter a mod name (1–48 characters)."); return; } dialog.DialogResult = DialogResult.OK; }, 150, true); ok.Location = new Point(204, 157);
				Button cancel = Button("Cancel", delegate { dialog.DialogResult = DialogResult.Cancel; }, 150, false); cancel.Location = new Point(364, 157);
				dialog.Controls.Add(ok); dialog.Controls.Add(cancel); dialog.AcceptButton = ok; dialog.CancelButton = cancel;
				dialog.Shown += delegate { input.Focus(); input.SelectAll(); };
				return dialog.ShowDialog(this) == DialogResult.OK ? input.Text.Trim() : null;
			}
		}
		/// <summary>
		/// Returns the dialog undisposed, with its two text boxes handed out. The caller shows it,
		/// reads the boxes after OK and disposes it. The name starts from MachineStudio.DefaultName
		/// of the source, and OK needs both boxes filled without control characters.
		/// </summary>
		private Form ModThisDialog(string sourceName, out TextBox modName, out TextBox publisher) {
			Form dialog = new Form { Text = "Mod this!", ClientSize = new Size(540, 320), StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, BackColor = Ink, ForeColor = Color.White };
			Label from = Label("Mod of: " + sourceName, 490, 48, 14, Color.White); from.Location = new Point(24, 16); dialog.Controls.Add(from);
			Label nameLabel = Label("NEW MOD NAME", 490, 24, 11, Muted); nameLabel.Location = new Point(24, 72); dialog.Controls.Add(nameLabel);
			TextBox nameInput = new TextBox { Text = MachineStudio.DefaultName(sourceName), MaxLength = 48, Bounds = new Rectangle(24, 100, 490, 32), Font = new Font("Segoe UI", 14) }; dialog.Controls.Add(nameInput);
			Label publisherLabel = Label("STUDIO PUBLISHER NAME", 490, 24, 11, Muted); publisherLabel.Location = new Point(24, 148); dialog.Controls.Add(publisherLabel);
			TextBox publisherInput = new TextBox { Text = publisherName, MaxLength = 64, Bounds = new Rectangle(24, 176, 490, 32), Font = new Font("Segoe UI", 14) }; dialog.Controls.Add(publisherInput);
			Button ok = Button("Mod this!", delegate { if (string.IsNullOrWhiteSpace(nameInput.Text) || nameInput.Text.Any(char.IsControl) || string.IsNullOrWhiteSpace(publisherInput.Text) || publisherInput.Text.Any(char.IsControl)) { MessageBox.Show(dialog, "Enter a mod name and your Studio publisher name."); return; } dialog.DialogResult = DialogResult.OK; }, 150, true); ok.Location = new Point(204, 257);
			Button cancel = Button("Cancel", delegate { dialog.DialogResult = DialogResult.Cancel; }, 150, false); cancel.Location = new Point(364, 257);
			dialog.Controls.Add(ok); dialog.Controls.Add(cancel); dialog.AcceptButton = ok; dialog.CancelButton = cancel;
			dialog.Shown += delegate { nameInput.Focus(); nameInput.SelectAll(); };
			modName = nameInput; publisher = publisherInput; return dialog;
		}
		private void RenameMod(string path) {
			if (!IsLocalCreatedMod(path)) { notice.Text = "Only local user-created mods can be renamed."; return; }
			// Only a local user-created mod gets this far. The current name is offered for
			// editing, and a cancel leaves everything as it was.
			string name = AskModName("Rename mod", MachineProjects.Read(path).name, "Change the display name. Your mod identity and saved work stay the same."); if (name == null) return;
			// Renaming is refused while a BRIROREL process runs. Rename returns the new path, which
			// becomes the selection.
			try { if (Process.GetProcessesByName("BRIROREL").Length != 0) throw new IOException("Close the game/editor before renaming its mod folder."); selected = MachineStudio.Rename(path, name); SaveLibrarySettings(); ReloadProjects(); ShowPage("Library", true); notice.Text = "Renamed to " + name + "."; } catch (Exception error) { notice.Text = error.Message; }
		}
		/// <summary>
		/// Removes a local user-created mod after confirmation. Library mods and display-profile
		/// mods are removed in different orders. Every failure ends in notice, with the steps done
		/// so far left in place.
		/// </summary>
		private async Task DeleteUserMod(string path) {
			if (!IsLocalCreatedMod(path)) { notice.Text = "Only local user-created mods can be deleted."; return; }
			string name = MachineProjects.Read(path).name;
			if (MessageBox.Show(this, "Delete " + name + " from this computer? Its local files will be permanently deleted.", "Delete mod", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK) return;
			// Trailing separator so the file checks below see the folder's own contents as \...\
			// paths.
			string folder = Path.GetDirectoryName(path) + Path.DirectorySeparatorChar;
			// The steps run in this order: refuse while a BRIROREL process runs, end the Studio
			// session (tried up to 30 times, 100 ms apart) and remove the scratch project, and
			// refuse if a Studio browser remains. A library mod's folder is deleted first. Then
			// the whole playtest list is emptied, which turns off every playtest mod, not just
			// this one. A display profile is deleted only after that, and only if every file in it
			// lies under Content\Paks, under Wwise, or is ue4ss\UE4SS.log. Finally the list,
			// launch records, selection and settings are updated.
			try { if (Process.GetProcessesByName("BRIROREL").Length != 0) throw new IOException("Close the game/editor before deleting its mod folder."); for (int attempt = 0; attempt < 30; attempt++) { await EndStudioSession(); if (studioSession == null && studioBrowser == null) break; try { File.Delete(builtinStudioProject); } catch { } await Task.Delay(100); } if (studioBrowser != null) throw new IOException("Close the other native Studio window before deleting this mod."); try { File.Delete(builtinStudioProject); } catch { } Directory.CreateDirectory(displayProfileRoot); if (!path.StartsWith(displayProfileRoot, StringComparison.OrdinalIgnoreCase)) Directory.Delete(folder, true); SetPlaytestMods(new string[0]); if (ActiveDisplayMods().Count != 0) throw new IOException("Could not turn display mods off before deleting. Check ownership of %LOCALAPPDATA%\\ModMachine, then close the game and try again."); if (path.StartsWith(displayProfileRoot, StringComparison.OrdinalIgnoreCase)) { foreach (string file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories)) if (file.IndexOf("\\Content\\Paks\\", StringComparison.OrdinalIgnoreCase) < 0 && file.IndexOf("\\Wwise\\", StringComparison.OrdinalIgnoreCase) < 0 && !file.EndsWith("\\ue4ss\\UE4SS.log", StringComparison.OrdinalIgnoreCase)) throw new IOException("Could not verify a mod-owned display profile file."); Directory.Delete(folder, true); } projects.Remove(path); RemoveLaunchRecords(path); selected = projects.Count > 0 ? projects[0] : null; SaveLibrarySettings(); notice.Text = "Deleted " + name + "."; } catch (Exception error) { notice.Text = error.Message; }
		}
		private void AddModThis(Control card, string source, CloudMod cloud = null) {
			// The button goes 4 px below the card's current bottom and the card grows by 54 px.
			// For example, a card 300 px tall gets the button at y 304 and becomes 354 px tall.
			Button button = ModThisButton(source, 246, cloud); button.SetBounds(12, card.Height + 4, 246, 40); card.Height += 54; card.Controls.Add(button);
		}
		private Button EditWithAgentButton(string projectPath, int width) {
			// The click re-reads the project and repeats the checks, because ownership or sign-in
			// may have changed since the button was built. When they pass it selects the project
			// and opens the Studio page.
			Button button = Button("Edit with agent", delegate { MachineProject mod = MachineProjects.ReadForDisplay(projectPath); if (!PublisherEnabled || !account.SignedIn || !mod.userCreated || mod.ownerUserId != account.UserId) { notice.Text = "Studio permission and ownership of this mod are required."; return; } selected = projectPath; ShowPage("Studio", true); }, width, true);
			MachineProject project = MachineProjects.ReadForDisplay(projectPath);
			// Enabled only for a signed-in publisher who created and owns this mod, and not during
			// a transfer.
			button.Enabled = PublisherEnabled && account.SignedIn && project.userCreated && project.ownerUserId == account.UserId && !transferring;
			return button;
		}
		/// <summary>
		/// Without publisher permission this goes to setup instead of the agent.
		/// So does a Windows build below the agent's minimum (the check LoadStudio makes), where the
		/// agent cannot run; the setup page still offers "Open Studio workspace".
		/// </summary>
		private void Studio() { if (!PublisherEnabled || !StudioWindowsCompatibility.Read().MeetsMinimum) StudioSetup(); else OpenStudioAgent(); }
		/// <summary>
		/// Files of the local Studio agent. The start script and the pid file of the service it
		/// starts sit in the Studio data folder that EnsureStudioService creates. agentRoot holds the
		/// agent's per-account state; the built-in project is the scratch project the agent keeps
		/// there for the publisher account while a Studio view is open. Display profiles are mod
		/// folders kept apart from the library.
		/// </summary>
		private static readonly string studioData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ModMachine", "Studio");
		private static readonly string studioPidPath = Path.Combine(studioData, "studio-service.pid");
		private static readonly string studioScript = Path.Combine(studioData, "start-studio.ps1");
		private static readonly string agentRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ModMachine", "Agent");
		private static readonly string builtinStudioProject = Path.Combine(agentRoot, "Accounts", "publisher", "studio-project.json");
		/// <summary>
		/// The trailing separator keeps prefix checks to real children. A folder named
		/// DisplayProfilesOld does not start with DisplayProfiles\, so it is never taken for a
		/// display profile.
		/// </summary>
		private static readonly string displayProfileRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ModMachine", "DisplayProfiles") + Path.DirectorySeparatorChar;
		private static readonly Font Small = new Font("Segoe UI", 11F);
		/// <summary>
		/// The Studio browser that carries the current session cookie. It is cleared whenever that
		/// session ends or is renewed, and set again once the browser holds the new one. Held as a
		/// Control: Mono lays out every field type when the class loads, and the staged updater
		/// (--replace-updater) runs alone, without the WebView2 assemblies beside it.
		/// </summary>
		private Control studioBrowser;
		/// <summary>
		/// Shown at the top of the page while a Studio agent is being established; Navigate closes
		/// it.
		/// </summary>
		private readonly Panel studioCreationPanel = new Panel { Dock = DockStyle.Top, Height = 104, Visible = false, BackColor = Ink };
		/// <summary>
		/// Pixels kept above the Studio view when Navigate moves an attached browser. A value taller
		/// than the page leaves the view at its 1 px minimum, out of sight.
		/// </summary>
		private int head;
		/// <summary>
		/// The Studio location (absolute, on studioEndpoint) that the next attached browser opens
		/// instead of the workspace start page.
		/// </summary>
		private string studioLocation;
		/// <summary>
		/// The page view. A Studio start hides it while the new mod is verified, so no stale page
		/// shows, and Navigate shows it again as the Studio view.
		/// </summary>
		private Control root { get { return body; } }
		/// <summary>
		/// Major.minor.build of the running launcher, compared ordinally with service versions in
		/// OpenStudioAgent.
		/// </summary>
		private string launcherVersion { get { return Updater.LauncherVersion.ToString(3); } }
		/// <summary>
		/// A new checker is made on each access. It holds only the library reference.
		/// </summary>
		private StudioModCheck studioModCheck { get { return new StudioModCheck(this); } }
		/// <summary>
		/// Opens a Studio location, such as the runningPath of a started job, in the Studio view.
		/// A relative location is resolved against studioEndpoint, and any other origin is refused,
		/// as StudioNavigationStarting refuses it in the browser. An attached browser moves there
		/// at once; otherwise the next AttachStudioBrowser opens it, and with replace the current
		/// page gives way to the Studio view first.
		/// </summary>
		private void Navigate(string location, bool replace) {
			Uri target;
			if (!Uri.TryCreate(new Uri(studioEndpoint + "/"), location, out target) || target.GetLeftPart(UriPartial.Authority) != studioEndpoint) throw new IOException("Studio returned a location outside the local Studio service.");
			studioLocation = target.AbsoluteUri; studioCreationPanel.Visible = false;
			Microsoft.Web.WebView2.WinForms.WebView2 client = studioBrowser as Microsoft.Web.WebView2.WinForms.WebView2;
			// A browser with a live CoreWebView2 is shifted down by head, with negative values
			// clamped to 0. It loads the location with embedded=1 added after ? or &, whichever
			// the query needs, and studioLocation is cleared because it has been used.
			if (client != null && !client.IsDisposed && client.CoreWebView2 != null) { client.Margin = new Padding(0, Math.Max(0, head), 0, 0); client.CoreWebView2.Navigate(studioLocation + (studioLocation.IndexOf('?') < 0 ? "?" : "&") + "embedded=1"); studioLocation = null; }
			else if (replace) Clear("Studio", "Your mod, your conversation, your engine preview.");
			// Shows the page again after a Studio start hid it, then re-fits the layout.
			root.Visible = true; Fit();
		}
		/// <summary>
		/// Hands over to the launcher's own update, the platform-only install, which downloads the
		/// new launcher and restarts into it.
		/// </summary>
		private async void BeginUpdate() { await InstallGame(true); }
		private void UpdateAccountPanel() { RefreshProfile(); }
		/// <summary>
		/// The mods turned on for playtesting, kept as a JSON array of folders beside the library
		/// settings. Display mods are the playtest mods that are display profiles.
		/// </summary>
		private string PlaytestModsPath { get { return Path.Combine(Path.GetDirectoryName(libraryRoot), "playtest-mods.json"); } }
		/// <summary>
		/// A missing file, or one holding JSON null, gives an empty list.
		/// </summary>
		private List<string> PlaytestMods() { return File.Exists(PlaytestModsPath) ? new List<string>(new JavaScriptSerializer().Deserialize<string[]>(File.ReadAllText(PlaytestModsPath)) ?? new string[0]) : new List<string>(); }
		/// <summary>
		/// AtomicWrite saves the list as a JSON array of folder paths.
		/// </summary>
		private void SetPlaytestMods(string[] folders) { AtomicWrite(PlaytestModsPath, new JavaScriptSerializer().Serialize(folders)); }
		/// <summary>
		/// Playtest folders under displayProfileRoot; DeleteUserMod expects none after clearing the
		/// list.
		/// </summary>
		private List<string> ActiveDisplayMods() { return PlaytestMods().Where(folder => folder.StartsWith(displayProfileRoot, StringComparison.OrdinalIgnoreCase)).ToList(); }
		/// <summary>
		/// Forgets what the launcher kept for launching and showing a deleted project: its entries
		/// in the playtest list and its cached artwork. Images stay undisposed, because a page may
		/// still show them.
		/// </summary>
		private void RemoveLaunchRecords(string path) {
			// The deleted project's folder, as a full path with one trailing separator, serves as
			// the prefix for both lists.
			string folder = Path.GetDirectoryName(Path.GetFullPath(path)) + Path.DirectorySeparatorChar;
			List<string> playtest = PlaytestMods();
			// Each entry is made a full path ending in exactly one separator before the prefix
			// test. "C:\Lib\ModA" then matches a deleted "C:\Lib\ModA\", while "C:\Lib\ModAB\"
			// does not. The file is rewritten only when something was removed.
			if (playtest.RemoveAll(f => (Path.GetFullPath(f).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar).StartsWith(folder, StringComparison.OrdinalIgnoreCase)) > 0) SetPlaytestMods(playtest.ToArray());
			// The matching keys are copied to a list first, since the dictionary cannot change
			// while it is being enumerated.
			foreach (string key in projectArtworkCache.Keys.Where(k => k.StartsWith(folder, StringComparison.OrdinalIgnoreCase)).ToList()) projectArtworkCache.Remove(key);
		}
		/// <summary>
		/// Checks a mod that the Studio service created in the library before the view opens it:
		/// the mod is exported the way a submission is (MachineStudio.Snapshot, which writes
		/// entries in a fixed order with fixed timestamps) and the archive's size and SHA-256 must
		/// equal what Studio reported. A mod not yet listed is looked up again after the library
		/// list is reloaded, which repairs a list read before Studio wrote the mod.
		/// </summary>
		private sealed class StudioModCheck {
			private readonly MachineLibrary library;
			public StudioModCheck(MachineLibrary library) { this.library = library; }
			/// <summary>
			/// Returns false when no library project has this mod id, even after a reload, or when
			/// the exported archive's byte length or SHA-256 differs. The hash comparison ignores
			/// case. Export and hashing run on a worker thread.
			/// </summary>
			public async Task<bool> ValidateAndRepair(string modId, string sha256, long size) {
				string folder = Find(modId);
				// One reload only. A mod still missing after it fails the check.
				if (folder == null) { library.ReloadProjects(); folder = Find(modId); }
				if (folder == null) return false;
				return await Task.Run(delegate {
					string archive = MachineStudio.Snapshot(folder);
					// Hash and size are both taken from the same bytes read back from the exported
					// archive.
					try { byte[] bytes = File.ReadAllBytes(archive); return bytes.LongLength == size && string.Equals(Updater.Hash(bytes), sha256, StringComparison.OrdinalIgnoreCase); }
					finally { string stage = Path.GetDirectoryName(archive); MachineMods.Inside(Path.GetTempPath(), Path.GetFileName(stage)); Directory.Delete(stage, true); }
				});
			}
			/// <summary>
			/// Returns the folder of the first packaged project whose package id equals modId, or
			/// null. A project that throws IOException while being read is skipped and the search
			/// goes on.
			/// </summary>
			private string Find(string modId) {
				foreach (string project in library.projects) {
					try { if (MachineProjects.ReadForDisplay(project).package != null && MachineMods.ReadMetadata(Path.GetDirectoryName(project)).id == modId) return Path.GetDirectoryName(project); } catch (IOException) { }
				}
				return null;
			}
		}
	}
}
