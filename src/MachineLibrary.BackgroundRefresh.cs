/*
 * Runs optional utility actions (open, install, check) through an Updater on a worker thread,
 * refreshes the signed-in account's game ownership and publisher flag, and starts periodic or
 * user-chosen game and mod updates. Each utility entry holds its own busy flag, cancellation
 * source, status text and progress fields, which background callbacks write and the page redraws
 * read. UtilityAction sets busy before its first await and clears it in finally, so the guard at
 * its top blocks overlapping runs. Account refreshes share the refreshingAccess flag and a
 * per-email timestamp that limit how often the RPCs run.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BRIROREL.Distribution
{
    internal sealed partial class MachineLibrary : Form
    {
        // —— optional utilities: management · open · install · diagnostics ——————————
        private async void OpenUtility(UtilityEntry entry)
        {
            // Passes forceVerification as false, so an open or first install never forces
            // re-verification of existing files.
            await UtilityAction(entry, entry.Installed ? "open" : "install", false);
        }
        // Download, verify and unpack one utility's own release. A download failure keeps
        // its staging folder, so the next attempt resumes from the verified bytes.
        private async Task UtilityAction(UtilityEntry entry, string action, bool forceVerification)
        {
            // && binds tighter than ||, so the transfer and other-busy checks apply only to
            // install: one install at a time, while open and check only need this entry to be
            // idle.
            if (entry.busy || action == "install" && (transferring || utilities.Any(u => u.busy))) return;
            entry.busy = true;
            entry.checkedRelease = true;
            entry.phase = "";
            entry.outcome = "";
            entry.action = action;
            // Linked to updateCancellation, so cancelling all updates also cancels this run, while
            // entry.cancel can stop this utility alone; it is disposed and cleared in finally.
            entry.cancel = CancellationTokenSource.CreateLinkedTokenSource(updateCancellation.Token);
            var token = entry.cancel.Token;
            var folder = UtilityFolder(entry);
            var utilityConfig = UtilityConfig(entry);
            entry.status = action == "open" ? "Verifying utility files…"
                : action == "install" ? "Installing utility…" : "Checking availability…";
            // Lanes and verify reset on every run, but download and unpack reset only for install,
            // so open and check leave earlier percentages in place.
            entry.lanes = new DownloadLaneState();
            entry.verify = 0;
            if (action == "install")
            {
                entry.download = 0;
                entry.unpack = 0;
            }
            if (CurrentUtility == entry && action != "check") utilityManage = true;
            if (page == "Downloads") UpdatesHome(); else UtilitiesPage();
            var progress = new Progress<Tuple<string, int>>(p =>
            {
                // Reports can arrive after finally has cleared busy; they are dropped so they do
                // not overwrite the final status text.
                if (!entry.busy) return;
                entry.status = p.Item1;
                RefreshUtilityProgress(entry);
            });
            Action<int, long, long, string> laneProgress = ObserveDownloadLanes(entry.lanes, () => RefreshUtilityProgress(entry));
            // Item1 names the phase and Item2 is its percent; a phase other than verify, download
            // or unpack only changes entry.phase.
            var phases = new Progress<Tuple<string, int>>(p =>
            {
                entry.phase = p.Item1;
                if (p.Item1 == "verify") entry.verify = p.Item2;
                else if (p.Item1 == "download") entry.download = p.Item2;
                else if (p.Item1 == "unpack") entry.unpack = p.Item2;
                RefreshUtilityProgress(entry);
            });
            try
            {
                await Task.Run(() =>
                {
                    using (var u = new Updater(utilityConfig, folder, token, (s, p) => ((IProgress<Tuple<string, int>>)progress).Report(Tuple.Create(s, p)), null))
                    {
                        // The "mme" entry is always described as a standalone engine; other
                        // utilities are described only when current.json exists, otherwise
                        // installed keeps its previous value.
                        if (entry.id == "mme") entry.installed = u.DescribeStandaloneEngine();
                        else if (File.Exists(Path.Combine(folder, "current.json"))) entry.installed = u.Describe();
                        u.DownloadWorkerProgress = laneProgress;
                        u.ForceVerification = forceVerification;
                        u.TransferProgress = (s, p) => ((IProgress<Tuple<string, int>>)phases).Report(Tuple.Create(s, p));
                        // Open returns before any install or update check, so entry.update keeps
                        // its previous value.
                        if (action == "open") { entry.open(u); return; }
                        // forceVerification makes a check reinstall and re-verify too, not only an
                        // install.
                        if (action == "install" || forceVerification)
                        {
                            if (entry.id == "mme") u.InstallStandaloneEngine(); else u.Update();
                            entry.installed = entry.id == "mme" ? u.DescribeStandaloneEngine() : u.Describe();
                        }
                        // Runs after any install so HasUpdate, used for the status text, reflects
                        // the freshly installed release.
                        entry.update = entry.id == "mme" ? u.CheckStandaloneEngine() : u.CheckUpdates(false);
                    }
                });
                if (action == "install") RememberCompletedUpdate("utility:" + entry.id, entry.name, entry.installed);
                entry.status = action == "open" ? "Utility opened."
                    : entry.HasUpdate ? "An update is available."
                    : entry.Installed ? "Utility is up to date." : "Ready to install.";
            }
            catch (OperationCanceledException)
            {
                entry.outcome = "paused";
                entry.status = "Paused. Downloaded data is kept for retry.";
            }
            catch (Exception ex)
            {
                entry.outcome = "failed";
                entry.status = "Utility: " + ex.Message;
                if (CurrentUtility == entry) utilityManage = true;
            }
            finally
            {
                // Cleared first so late progress reports stop; the page is redrawn only while the
                // form still exists and one of the utility-related pages is showing.
                entry.busy = false;
                entry.cancel.Dispose();
                entry.cancel = null;
                if (!IsDisposed)
                {
                    if (page == "Downloads") UpdatesHome();
                    else if (page == "Utilities" || page == "Engine") UtilitiesPage();
                }
            }
        }
        // The signed-in Microsoft account — the join to loader players (same RPC the loader's
        // /account/state uses). Refreshed at most every 30 s, off the UI thread.
        private DateTime accessRefreshedAt = DateTime.MinValue;
        private string accessRefreshedEmail;
        private string publisherAccessEmail;
        // The store product that mm_owns checks; the same id the machine update request names.
        private const string GameProductId = "product_brirorel";
        /// <summary>
        /// initialCheck and the cached ownership and publisher values are taken before any RPC, so
        /// finally can tell whether anything changed and the page needs redrawing.
        /// </summary>
        private async Task RefreshAccountAccess(bool force)
        {
            var initialCheck = accessRefreshedAt == DateTime.MinValue;
            var cachedOwnership = accountOwnsGame;
            var cachedPublisher = accountPublisher;
            // For example, refreshed at 12:00:00 for the same email: an unforced call at 12:00:20
            // returns, one at 12:00:31 runs; a different email or force always runs unless a
            // refresh is in flight.
            if (refreshingAccess || (!force && accessRefreshedEmail == account.Email
                 && DateTime.UtcNow - accessRefreshedAt < TimeSpan.FromSeconds(30)))
                return;
            refreshingAccess = true;
            try
            {
                // Only the exact text "true" counts as owning; a signed-out account gets null,
                // meaning unknown rather than not owned.
                accountOwnsGame = account.SignedIn
                    ? await Task.Run(() => account.RpcAs(account.Email, "mm_owns", new { product_id = GameProductId }).Trim() == "true") : (bool?)null;
                accountPublisher = false;
                publisherAccessEmail = null;
                if (account.SignedIn)
                {
                    // The email is captured before the await; the result is kept only if the same
                    // account is still signed in, so a sign-out or switch mid-call cannot attach
                    // publisher access to the wrong account.
                    var email = account.Email;
                    try
                    {
                        var publisher = await Task.Run(() => account.RpcAs(email, "mm_is_publisher", new { }).Trim() == "true");
                        if (account.SignedIn && account.Email == email)
                        {
                            accountPublisher = publisher;
                            publisherAccessEmail = email;
                            // Kept on the session too, where the Studio agent reads it.
                            account.RecordAccess(email, account.IsAdministrator, publisher);
                        }
                    }
                    catch { accountPublisher = false; }
                }
                RefreshProfile();
            }
            catch (Exception ex)
            {
                // Unknown ownership stays unknown.
                accountOwnsGame = null;
                accountMessage = ex.Message;
            }
            finally
            {
                // Stamped even after a failure, so a failing RPC is not retried for 30 seconds
                // unless forced.
                accessRefreshedEmail = account.Email;
                accessRefreshedAt = DateTime.UtcNow;
                refreshingAccess = false;
                // After a sign-out the Library page stays, every other page moves to Account;
                // otherwise the page is redrawn only on the first check, a forced one or a changed
                // result, and only on Library, Discover or Downloads.
                if (!IsDisposed && !account.SignedIn)
                {
                    RefreshProfile();
                    ShowPage(page == "Library" ? "Library" : "Account", false);
                }
                else if (!IsDisposed && (initialCheck || force
                    || accountOwnsGame != cachedOwnership || accountPublisher != cachedPublisher)
                    && (page == "Library" || page == "Discover" || page == "Downloads"))
                {
                    ShowPage(page, false);
                }
            }
            // Reached only when the refresh actually ran, not on the early return above.
            await ReportInstalledLauncher();
        }

        // When the game check is more than 5 minutes old: re-check for game updates, then
        // re-browse the Discover catalog (which is where a just-approved submission appears)
        // if it is stale too. Skipped during a transfer or while nothing is signed in — both
        // checks need the network.
        private async void PeriodicLibraryRefresh()
        {
            if (!account.SignedIn || startupMaintenance || transferring || checkingUpdates || workspace != null) return;
            if (DateTime.UtcNow - gameCheckedAt > TimeSpan.FromMinutes(5))
            {
                await CheckGameUpdates(false, false);
                // Nested inside the game check, so a stale catalog is re-browsed only when the
                // game check was also due.
                if (DateTime.UtcNow - discoverCheckedAt > TimeSpan.FromMinutes(5))
                    await BrowseCloudMods();
            }
        }

        // A pending platform update goes first; otherwise the selected mod's update, else the
        // game's latest release.
        private async void UpdateSelected()
        {
            // Looked up first but used only when no platform update is pending.
            var update = AvailableModUpdate(selected);
            if (platformUpdate != null) await InstallGame(true, false);
            else if (update != null) await InstallCloudMod(update.id, false);
            else await UpdateGameLatest();
        }

        private async void RunStartupUpdate()
        {
            await StartupUpdate();
        }

        private async void RefreshOwnershipInBackground()
        {
            await RefreshOwnership(false);
        }

        private async Task InstallGameFromDownloads()
        {
            selectedRelease = null;
            ShowPage("Downloads", true);
            await InstallGame(false, false);
        }
    }
}
