/*
 * Starts utility actions from the UI and runs the batched update queue. The queue is built as the
 * game update, then mod updates, then utility updates, and each entry is a name and an async step
 * handed to RunUpdateTasks. The steps share state on the form: queuedUpdateNames lists steps not
 * yet started, and StartDownload removes each name and clears downloadOutcome as its step begins.
 * Each step sets downloadOutcome, which downloadSuccess reads afterwards.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Web.Script.Serialization;
using System.Security.Principal;

namespace BRIROREL.Distribution
{
    internal sealed partial class MachineLibrary : Form
    {
        private async Task StartUtilityAction(UtilityEntry entry, string action)
        {
            entry.checkedRelease = true;
            selectedUtility = entry.id;
            utilityManage = false;   // explicit main action, not the manage overlay
            // The "mme" entry opens the Engine page; every other utility opens Utilities.
            ShowPage(entry.id == "mme" ? "Engine" : "Utilities", true);
            await UtilityAction(entry, action, false);
        }


        /// <summary>
        /// The last queued download finished: a mod or utility step sets downloadOutcome to
        /// "complete" only when its install succeeded (StartDownload clears it before each step).
        /// </summary>
        private bool downloadSuccess { get { return downloadOutcome == "complete"; } }

        /// <summary>
        /// A queued step starts: it leaves the queue list and the download view is reset for it.
        /// </summary>
        private void StartDownload(string title)
        {
            queuedUpdateNames.Remove(title);
            downloadOutcome = "";
            downloadsDetail = true;
        }

        private async Task UpdateSelectedPage()
        {
            // Does nothing while a queue, transfer or update check is running, or while any
            // utility has a cancel set.
            if (updateQueueRunning || transferring || checkingUpdates || utilities.Any(item => item.cancel != null)) return;
            // A pending Mod Machine update blocks the queue and sends the user to App updates.
            if (platformUpdate != null)
            {
                ShowPage("App updates", true);
                notice.Text = "Update Mod Machine first, then return to Updates.";
                return;
            }
            var tasks = new List<Tuple<string, Func<Task>>>();
            // The game update is queued only when accountOwnsGame is true, and it goes first.
            if ((accountOwnsGame == true) && HasGameUpdate) tasks.Add(Tuple.Create("DC Aftermath", new Func<Task>(async delegate { await UpdateGameLatest(); })));
            // Iterates over a copy of projects, so changes to the list while queuing cannot break
            // the loop.
            foreach (string project in projects.ToArray())
            {
                CloudMod cloud = AvailableModUpdate(project);
                if ((accountOwnsGame == true) && cloud != null)
                {
                    // Copies the id into a local so each delegate installs its own mod.
                    string id = cloud.id;
                    tasks.Add(Tuple.Create(cloud.name, new Func<Task>(async delegate { await InstallCloudMod(id, false); })));
                }
            }
            // An empty entry.outcome becomes "complete". Any other outcome is kept, so
            // downloadSuccess is false for it.
            foreach (UtilityEntry entry in utilities.Where(utility => utility.update != null && utility.update.updateAvailable))
                tasks.Add(Tuple.Create(entry.name, new Func<Task>(async delegate { selectedUtility = entry.id; SetDownloadItem("UTILITY", entry.name, entry.update.available, entry.id, null); await UtilityAction(entry, "install", false); downloadOutcome = string.IsNullOrEmpty(entry.outcome) ? "complete" : entry.outcome; })));
            downloadsDetail = false;
            updateQueueRunning = true;
            queuedUpdateNames.Clear();
            queuedUpdateNames.AddRange(tasks.Select(delegate(Tuple<string, Func<Task>> task) { return task.Item1; }));
            // Remembers the starting user; the first delegate below is false once the form is
            // disposed or the account changes.
            var queueOwner = account.UserId;
            try
            {
                await RunUpdateTasks(tasks, delegate { return !IsDisposed && account != null && account.UserId == queueOwner; },
                    delegate { return latestRelease != null && latestRelease.ok && downloadSuccess; },
                    delegate(string task) { StartDownload(task); });
            }
            finally
            {
                // Runs even if a step throws, so the queue flag and the name list are always
                // reset.
                updateQueueRunning = false;
                queuedUpdateNames.Clear();
                // Clears the outcome left by a utility step.
                if (downloadItemKind == "UTILITY") downloadOutcome = "";
                if (!IsDisposed) ShowPage("Downloads", true);
            }
        }
    }
}
