/*
 * Holds the launcher form's palette and per-utility download state, and copies transfer progress
 * into shared fields (transferStatus, downloadPhase and the phase percentages) before calling
 * RefreshTransfer. EnsureStudioServer checks whatever answers on the Studio endpoint and keeps it
 * only if it is protected, belongs to the owner and is current. Otherwise it stops that service,
 * or, when nothing listens, finds or downloads the package, launches node with server.mjs and
 * polls until it answers. OpenStudioAccess and CloseStudioAccess share studioSessionGeneration, so
 * a close during an open makes the open revoke its own session instead of storing it. The
 * remaining methods toggle account-page sections, page through reports and send account RPCs.
 */
using System;
using System.Drawing;
using System.IO;
using System.Media;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Threading;
using System.Diagnostics;
using System.Net;
using System.Windows.Forms;
using System.Linq;
using System.Web.Script.Serialization;
using System.Threading.Tasks;
using System.IO.Compression;
using System.Management;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace BRIROREL.Distribution
{
    internal sealed partial class MachineLibrary : Form
    {
        /// <summary>
        /// Fixed RGB palette; being static readonly, each color is built once and shared by every
        /// instance.
        /// </summary>
        private static readonly Color UpdateOrange = Color.FromArgb(255, 125, 24);
        private static readonly Color Ink = Color.FromArgb(9, 12, 14);
        private static readonly Color PanelColor = Color.FromArgb(24, 32, 39);
        private static readonly Color Accent = Color.FromArgb(193, 245, 106);
        private static readonly Color Muted = Color.FromArgb(164, 179, 189);
        /// <summary>
        /// Plain data holder for a finished update, with no behavior of its own.
        /// </summary>
        private sealed class CompletedUpdate
        {
            public string key;
            public string owner;
            public string title;
            public string version;
            public DateTime time;
        }
        /// <summary>
        /// Per-utility state: catalog fields, a callback that receives an Updater, progress flags,
        /// per-phase percentages and a cancellation source.
        /// </summary>
        private sealed class UtilityEntry
        {
            public string id;
            public string name;
            public string category;
            public string description;
            public string requirements;
            public string folderName;
            public string channel;
            public string feedPath;
            public Image artwork;
            public Action<Updater> open;
            public bool busy;
            public bool checkedRelease;
            public bool readInstallation;
            public UpdateInfo update;
            public int download;
            public int unpack;
            public int verify;
            public CancellationTokenSource cancel;
            /// <summary>
            /// Installed is derived from display text: any value other than exactly "Not installed"
            /// counts as installed, so an entry stays uninstalled until installed is overwritten.
            /// </summary>
            public bool Installed { get { return installed != "Not installed"; } }
            /// <summary>
            /// All three must hold; a null update gives false instead of throwing.
            /// </summary>
            public bool HasUpdate { get { return Installed && update != null && update.updateAvailable; } }
            public string status = "Check availability to download this utility.";
            public string installed = "Not installed";
            public string phase = "";
            public string outcome = "";
            public string action = "";
            /// <summary>
            /// Each entry owns its own lane state, created together with the entry.
            /// </summary>
            public DownloadLaneState lanes = new DownloadLaneState();
        }
        /// <summary>
        /// Four parallel lanes; index i in received, total and status describes the same lane, and
        /// every status starts as "Waiting".
        /// </summary>
        private sealed class DownloadLaneState
        {
            /// <summary>
            /// readonly fixes only the array references; the counters themselves are updated in
            /// place.
            /// </summary>
            public readonly long[] received = new long[4];
            public readonly long[] total = new long[4];
            public readonly string[] status = new string[] { "Waiting", "Waiting", "Waiting", "Waiting" };
        }

        private void ShowInstallTarget(bool isApp)
        {
            // App gives "APP", "Mod Machine" and platformUpdate.version; otherwise "GAME", "DC
            // Aftermath" and gameUpdate.available; a missing update record yields an empty version
            // rather than a null dereference.
            SetDownloadItem(isApp ? "APP" : "GAME", isApp ? "Mod Machine" : "DC Aftermath", isApp ? (platformUpdate == null ? "" : platformUpdate.version) : (gameUpdate == null ? "" : gameUpdate.available), null, null);
            // Only the two download-related pages are redrawn; any other page keeps its content.
            if (page == "Downloads" || page == "App updates") ShowPage(page, true);
        }
        private CloudMods FetchDiscoverCatalog()
        {
            // A short-lived Updater without cancellation is made only to call CheckMods, and the
            // using block disposes it before the catalog is returned.
            using (var updater = new Updater(config, installFolder, CancellationToken.None, null,null)) return updater.CheckMods();
        }
        /// <summary>
        /// Item1 is the status text and Item2 the percent; both are stored before RefreshTransfer
        /// so the refresh reads matching values.
        /// </summary>
        private void ReportGameTransfer(Tuple<string, int> p)
        {
            transferStatus = p.Item1;
            transferPercent = p.Item2;
            RefreshTransfer();
        }
        private void RefreshGameDownloadLanes()
        {
            RefreshDownloadLanes(downloadLanePanel, downloadLanes);
        }
        /// <summary>
        /// Only "verify", "download" and "unpack" update a percentage; any other phase name changes
        /// downloadPhase and keeps the old percentages.
        /// </summary>
        private void ReportGamePhase(Tuple<string, int> p)
        {
            downloadPhase = p.Item1;
            if (p.Item1 == "verify") verifyPercent = p.Item2;
            else if (p.Item1 == "download") downloadPercent = p.Item2;
            else if (p.Item1 == "unpack") unpackPercent = p.Item2;
            RefreshTransfer();
        }
        private static bool IsUtilityRunning(UtilityEntry u)
        {
            return u.busy;
        }
        private static bool IsModProject(string x)
        {
            return MachineProjects.Read(x).package != null;
        }
        private void RefreshModDownloadLanes()
        {
            downloadPhase = "download";
            // Mod progress comes from lane 0 alone: received 30 of total 120 gives 100*30/120 =
            // 25. The multiply runs in long so large byte counts don't overflow before dividing,
            // and a zero total gives 0 instead of dividing by zero.
            downloadPercent = downloadLanes.total[0] > 0 ? (int)(100L * downloadLanes.received[0] / downloadLanes.total[0]) : 0;
            RefreshTransfer();
        }
        private async Task EnsureStudioServer(string owner)
        {
            var serializer = new JavaScriptSerializer();
            try
            {
                var body = await Task.Run(VerifyStudio);
                var old = serializer.Deserialize<Dictionary<string, object>>(body);
                // A reply without access protection or naming another owner aborts; only
                // WebException is caught below, so this IOException reaches the caller and no
                // second server is started.
                if (!old.ContainsKey("accessRequired") || !object.Equals(old["accessRequired"], true) || !old.ContainsKey("ownerId") || Convert.ToString(old["ownerId"]) != owner) throw new IOException("The Studio port is occupied by an unprotected workspace or another account. Close that service before opening Studio.");
                // An outdated service of the same owner (component version other than StudioPackage.ComponentVersion, or
                // workspace UI version below 2) is stopped and a new one is started.
                if (!old.ContainsKey("componentVersion") || Convert.ToString(old["componentVersion"]) != StudioPackage.ComponentVersion || !old.ContainsKey("workspaceUiVersion") || Convert.ToInt32(old["workspaceUiVersion"]) < 2)
                    await Task.Run(() => StopObsoleteStudio(owner));
                else
                    return;
            }
            catch (System.Net.WebException ex)
            {
                // Only a refused connection means no server is running and falls through to start
                // one; timeouts, HTTP errors and other web failures are rethrown.
                if (ex.Status != System.Net.WebExceptionStatus.ConnectFailure) throw;
            }
            // An environment override of the package root skips the download; blank or whitespace
            // counts as unset.
            var root = Environment.GetEnvironmentVariable("MODMACHINE_STUDIO_ROOT");
            if (string.IsNullOrWhiteSpace(root)) root = await Task.Run(DownloadStudioPackage);
            root = Path.GetFullPath(root);
            var node = Path.Combine(root, "runtime", "node.exe");
            // Both the bundled node runtime and server.mjs must exist under the resolved root,
            // however it was found.
            if (!File.Exists(node) || !File.Exists(Path.Combine(root, "server.mjs"))) throw new IOException("Studio agent components are not installed. Install the Studio-enabled launcher package.");
            // The script path is quoted so a root containing spaces stays one argument;
            // UseShellExecute must be false for the EnvironmentVariables set below to reach the
            // child.
            var info = new ProcessStartInfo(node, "\"" + Path.Combine(root, "server.mjs") + "\"") { WorkingDirectory = root, UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden };
            info.EnvironmentVariables["STUDIO_ACCESS_REQUIRED"] = "1";
            info.EnvironmentVariables["STUDIO_OWNER_ID"] = owner;
            info.EnvironmentVariables["STUDIO_PORT"] = "4183";
            info.EnvironmentVariables["STUDIO_MOD_LIBRARY"] = libraryRoot;
            var runtimePath = Runtime();
            // The game runtime folder is passed only when Runtime() returns a path, as the
            // directory that contains it.
            if (!String.IsNullOrEmpty(runtimePath)) info.EnvironmentVariables["STUDIO_GAME_RUNTIME"] = Path.GetDirectoryName(runtimePath);
            // Each owner gets its own subfolder under studioData.
            info.EnvironmentVariables["STUDIO_DATA"] = Path.Combine(studioData, owner);
            info.EnvironmentVariables["STUDIO_CODEX_EXE"] = Path.Combine(root, "runtime", "codex", "bin", "codex.exe");
            info.EnvironmentVariables["CODEX_MANAGED_PACKAGE_ROOT"] = Path.Combine(root, "runtime", "codex");
            // The bundled runtime folders are prepended so their executables are found before any
            // on the user's existing PATH.
            info.EnvironmentVariables["PATH"] = Path.Combine(root, "runtime") + ";" + Path.Combine(root, "runtime", "codex", "codex-path") + ";" + Environment.GetEnvironmentVariable("PATH");
            var engine = utilities.Find(EditorEntry);
            // The editor utility's Updater is used only to look up an installed standalone engine
            // runtime; MME_RUNTIME is set only when one is found.
            using (var updater = new Updater(UtilityConfig(engine), UtilityFolder(engine), updateCancellation.Token, null, null))
            {
                var engineRuntime = updater.InstalledStandaloneEngineRuntime();
                if (engineRuntime != null) info.EnvironmentVariables["MME_RUNTIME"] = engineRuntime;
            }
            // The started Process is not kept; readiness is judged solely by the endpoint polled
            // below.
            Process.Start(info);
            // Polls 30 times at 200 ms, about six seconds. Connection errors during startup are
            // swallowed and retried, but a reply with the wrong owner or access mode throws at
            // once.
            for (var attempt = 0; attempt < 30; attempt++)
            {
                await Task.Delay(200);
                try
                {
                    var body = await Task.Run(ValidateStudioEndpoint);
                    var ready = serializer.Deserialize<Dictionary<string, object>>(body);
                    if (!ready.ContainsKey("accessRequired") || !object.Equals(ready["accessRequired"], true) || !ready.ContainsKey("ownerId") || Convert.ToString(ready["ownerId"]) != owner) throw new IOException("Studio started with an unexpected account or access mode.");
                    return;
                }
                catch (System.Net.WebException) { }
            }
            throw new IOException("Studio did not start. Your saved mods and conversations have been preserved.");
        }
        private void ReportModTransfer(Tuple<string, int> p)
        {
            transferStatus = p.Item1;
            transferPercent = p.Item2;
            // Status text containing "unpacking mod" in any case marks the download done: the
            // phase switches to unpack and downloadPercent is set to 100.
            if (p.Item1.IndexOf("unpacking mod", StringComparison.OrdinalIgnoreCase) >= 0) { downloadPhase = "unpack"; downloadPercent = 100; }
            RefreshTransfer();
        }
        private string SendLauncherInstallReport()
        {
            // Sends the launcher version as major.minor.build and returns the RPC's response text.
            return account.Rpc("mm_report_launcher_install", new
            {
                p_version = Updater.LauncherVersion.ToString(3)
            });
        }
        private void ShowNewReportPage()
        {
            NewReportPage();
        }
        private void ReloadReports()
        {
            ReportsPage();
        }
        private void PreviousReportsPage()
        {
            // Pages step by 50 and going back clamps at 0, so an offset of 30 becomes 0 rather
            // than -20; moving forward has no upper bound here.
            reportsOffset = Math.Max(0, reportsOffset - 50);
            ReportsPage();
        }
        private void NextReportsPage()
        {
            reportsOffset += 50;
            ReportsPage();
        }
        private bool IsAccountAdmin()
        {
            return account.IsAdmin();
        }
        private bool ta()
        {
            return account.HasGame("brirorel");
        }
        private async Task CloseStudioAccess()
        {
            // Bumping the generation first invalidates any OpenStudioAccess still awaiting its
            // token, which then revokes that token itself instead of storing it.
            studioSessionGeneration++;
            if (studioAccessTimer != null)
            {
                studioAccessTimer.Stop();
                studioAccessTimer.Dispose();
                studioAccessTimer = null;
            }
            // The fields are cleared before the await so the session is no longer visible while
            // the revoke is in flight; revoke errors are swallowed so closing always completes.
            var session = studioSession;
            studioSession = null;
            studioOwner = null;
            if (session != null)
                try
                {
                    await Task.Run(() => StudioRequest("/api/access/revoke", null, session));
                }
                catch
                {
                }
        }
        private void TogglePublishingProfile()
        {
            showPublishingProfile = !showPublishingProfile;
            AccountPage();
        }
        private async Task OpenStudioAccess(string owner, string email)
        {
            // The generation and account identity are captured before the await and compared after
            // it; if either changed, the new session is revoked and an IOException thrown, so a
            // stale session is never stored.
            var generation = studioSessionGeneration;
            if (!account.SignedIn || account.UserId != owner || account.Email != email) throw new IOException("Sign in again to use Studio.");
            var s = new JavaScriptSerializer();
            var body = await Task.Run(RefreshStudioAccess);
            var details = s.Deserialize<Dictionary<string, object>>(body);
            // The reply must contain "session"; a missing key throws from the dictionary lookup.
            var session = Convert.ToString(details["session"]);
            if (generation != studioSessionGeneration || !account.SignedIn || account.UserId != owner || account.Email != email) { await Task.Run(() => StudioRequest("/api/access/revoke", null, session)); throw new IOException("Account changed. Reopen Studio.");} studioSession = session;
            studioOwner = owner;
        }
        private void ToggleProfileFolders()
        {
            showProfileFolders = !showProfileFolders;
            AccountPage();
        }
        private void ToggleProfileSupport()
        {
            showProfileSupport = !showProfileSupport;
            AccountPage();
        }
        private void ToggleProfileAdmin()
        {
            showProfileAdmin = !showProfileAdmin;
            AccountPage();
        }
        private string SignOutLocally()
        {
            account.SignOut();
            // Only the local sign-out is done; the returned text is the status message.
            return "Logged out on this computer.";
        }
        private string SharePcSpecifications()
        {
            // The hardware details from MachineHardware.Collect are sent as the RPC arguments; the
            // RPC result is ignored and the message is returned either way.
            account.Rpc("mm_report_hardware", MachineHardware.Collect());
            return "PC specifications shared with Mod Machine administrators.";
        }
    }
}
