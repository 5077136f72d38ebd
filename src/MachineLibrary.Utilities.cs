using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Management;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Globalization;
// A release check answers with the feed's UpdateInfo, for the game and the engine alike.
using ReleaseDetails = BRIROREL.Distribution.UpdateInfo;
using EngineReleaseDetails = BRIROREL.Distribution.UpdateInfo;

namespace BRIROREL.Distribution
{
	internal sealed partial class MachineLibrary : Form
	{
		private Control StoreCard(string title, string subtitle, Image artwork, Action details, bool locked, bool isMod = false)
		{
				Panel card = new Panel();
				card.Width = 360;
				card.Height = 320;
				card.BackColor = PanelColor;
				card.Margin = new Padding(0, 0, 16, 18);
				card.Cursor = Cursors.Hand;
				card.Tag = "store-card";
				PictureBox picture = new PictureBox();
				// Missing artwork falls back to the shared cover image, greyed when the card is
				// locked.
				picture.Image = locked ? Grey(artwork ?? cover) : artwork ?? cover;
				picture.SizeMode = PictureBoxSizeMode.Zoom;
				picture.Bounds = new Rectangle(0, 0, 270, 148);
				picture.BackColor = PanelColor;
				if (isMod)
				{
					AttachModBadge(picture);
				}
				if (locked)
				{
					// Only the locked path gets its own greyed image, and it is disposed along
					// with the picture box. The shared artwork or cover shown when unlocked is
					// never disposed here.
					Image owned = picture.Image;
					picture.Disposed += delegate { owned.Dispose(); };
				}
				Label name = Label(title, 260, 28, 16f, Color.White);
				name.Location = new Point(0, 158);
				Label description = Label(subtitle, 260, 44, 11f, Muted);
				description.Location = new Point(0, 190);
				Control[] clickable = new Control[] { picture, name, description };
				for (int index = 0; index < clickable.Length; index++)
				{
					Control child = clickable[index];
					child.Click += delegate { Guard(details); };
					card.Controls.Add(child);
				}
				card.Click += delegate { Guard(details); };
				card.AccessibleName = title + " — view details";
				Button open = Button("Explore", details, 88, false);
				card.Controls.Add(open);
				card.Resize += delegate {
					// The banner keeps a 1232:706 aspect ratio. At a width of 360 the image is
					// round(360 × 706 / 1232) = 206 pixels high, so the card becomes 206 + 108 =
					// 314 pixels tall.
					int imageHeight = (int)Math.Round(card.Width * 706.0 / 1232.0);
					picture.SetBounds(0, 0, card.Width, imageHeight);
					name.SetBounds(14, imageHeight + 12, card.Width - 28, 28);
					description.SetBounds(14, imageHeight + 47, Math.Max(100, card.Width - 128), 46);
					open.SetBounds(card.Width - 102, imageHeight + 53, 88, 34);
					card.Height = imageHeight + 108;
				};
				// Force an initial layout even when a cached banner was
				// already loaded before the Resize handler was attached.
				card.Width = 361;
				card.Width = 360;
				return card;
		}

		private void UpdateSummaryRow(string title, string status, Image artwork, string action, Action click, bool enabled = true)
		{
				Panel row = new Panel();
				row.Width = 900;
				row.Height = 94;
				row.Margin = new Padding(0, 0, 0, 6);
				row.BackColor = Ink;
				PictureBox picture = new PictureBox();
				picture.Image = artwork ?? logo;
				picture.SizeMode = PictureBoxSizeMode.Zoom;
				Label name = Label(title, 500, 28, 14f, Color.White);
				Label detail = Label(status, 500, 42, 11f, Muted);
				// Only the "New Update" action is drawn as the highlighted button.
				Button button = Button(action, click, 148, action == "New Update");
				button.Enabled = enabled;
				row.Controls.AddRange(new Control[] { picture, name, detail, button });
				row.Resize += delegate {
					picture.SetBounds(0, 12, 76, 64);
					name.SetBounds(94, 12, Math.Max(150, row.Width - 270), 28);
					detail.SetBounds(94, 43, Math.Max(150, row.Width - 270), 42);
					button.SetBounds(row.Width - 156, 26, 148, 38);
				};
				row.Paint += delegate(object sender, PaintEventArgs e) {
					using (Pen pen = new Pen(Color.FromArgb(43, 54, 63))) { e.Graphics.DrawLine(pen, 0, row.Height - 1, row.Width, row.Height - 1); }
				};
				body.Controls.Add(row);
				// The row width follows the body, never below 620, and the Resize handler lays out
				// the children.
				row.Width = Math.Max(620, body.ClientSize.Width - 28);
		}

		private async Task CheckAllUpdates()
		{
			// Re-entry guard. A second call while a check runs returns immediately and does not
			// wait for the first.
			if (checkingUpdates)
			{
				return;
			}
			checkingUpdates = true;
			string failure = null;
			try
			{
				LauncherRelease launcher = (await CheckLauncherUpdate())?.launcher;
				// A matching version clears platformUpdate. A non-null value only means the
				// versions differ.
				platformUpdate = launcher == null || launcher.version == Machine.AppVersion ? null : launcher;
			}
			catch (OperationCanceledException)
			{
				return;
			}
			catch (Exception error)
			{
				platformUpdate = null;
				failure = error.Message;
			}
			finally
			{
				checkingUpdates = false;
			}
			Event("Updates", failure != null ? "The update check failed: " + failure : platformUpdate == null ? "The first available update has been checked." : "The first available update was checked. Launcher " + platformUpdate.version + " is available.");
			ShowPage(page, true);
		}

		/// <summary>
		/// Identity of the running launcher.
		/// </summary>
		private static class Machine
		{
			/// <summary>
			/// The running version in the four-part form that launcher listings carry
			/// (ValidateLauncher requires the revision part).
			/// </summary>
			public static string AppVersion { get { return Updater.LauncherVersion.ToString(4); } }
		}

		/// <summary>
		/// Appends one line, "time [area] text", to activity.log beside library-settings.json; the
		/// log starts over once it passes 1 MB. It is only a record: a write that fails is
		/// dropped, so logging never stops the work it describes.
		/// </summary>
		private void Event(string area, string text)
		{
			try
			{
				string path = Path.Combine(Path.GetDirectoryName(settingsPath), "activity.log");
				if (File.Exists(path) && new FileInfo(path).Length > 1024 * 1024) File.Delete(path);
				File.AppendAllText(path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " [" + area + "] " + text + Environment.NewLine);
			}
			catch (IOException) { }
			catch (UnauthorizedAccessException) { }
		}

		/// <summary>
		/// Three layouts, checked in this order: an installing utility takes the whole page, then
		/// download detail or an active transfer, and otherwise the overview with actions and items
		/// needing attention.
		/// </summary>
		private void UpdatesHome()
		{
			UtilityEntry activeUtility = utilities.FirstOrDefault(delegate(UtilityEntry u) { return u.busy && u.action == "install"; });
			if (activeUtility != null)
			{
				selectedUtility = activeUtility.id;
				Clear("Updates", "Games, engine and launcher. One place.");
				Panel downloadHero = DownloadBanner(activeUtility.name, activeUtility.category,
					activeUtility.update == null ? "" : activeUtility.update.available,
					activeUtility.artwork, "", "",
					out utilityBannerState, out utilityBannerHelp);
				body.Controls.Add(downloadHero);
				utilitySummaryBar = new MachineProgress();
				utilitySummaryBar.Dock = DockStyle.Bottom;
				utilitySummaryBar.Height = 6;
				downloadHero.Controls.Add(utilitySummaryBar);
				// Pausing cancels the installing utility's own token, which stops its download and
				// any request linked to it; the window's updateCancellation stays live for later work.
				Row(52).Controls.Add(Button("Pause download", delegate { if (activeUtility.cancel != null) activeUtility.cancel.Cancel(); }, 170, false));
				foreach (string queuedTitle in queuedUpdateNames)
				{
					body.Controls.Add(Label(queuedTitle + " · Queued", 900, 32, 11f, Muted));
				}
				RecentUpdatesSection();
				RefreshUtilityProgress(activeUtility);
				Fit();
				return;
			}
			if (downloadsDetail || transferring)
			{
				DownloadsPage(false);
				if (queuedUpdateNames.Count > 0)
				{
					body.Controls.Add(Label("Up next", 900, 32, 16f, Color.White));
					foreach (string queuedTitle in queuedUpdateNames)
					{
						body.Controls.Add(Label(queuedTitle + " · Queued", 900, 30, 11f, Muted));
					}
				}
				RecentUpdatesSection();
				Fit();
				return;
			}
			Clear("Updates", "Current activity and completed updates.");
			FlowLayoutPanel actions = Row(52);
			Button updateAll = Button("Update all", async delegate
			{
				// The flag is set before the re-render so the page built by ShowPage shows the
				// check buttons disabled.
				checkingUpdates = true;
				ShowPage(page, true);
				latestReleaseTask = Task.Run(delegate { return gameReleases.CheckForUpdate(); });
				if (installer != null && installer.Snapshot().Installed)
				{
					latestEngineReleaseTask = Task.Run(delegate { return installer.CheckForUpdate(); });
				}
				try
				{
					// Missing tasks are replaced by completed tasks holding null, because WhenAll
					// rejects null entries.
					await Task.WhenAll(latestReleaseTask ?? Task.FromResult(default(ReleaseDetails)), latestEngineReleaseTask ?? Task.FromResult(default(EngineReleaseDetails)));
					releaseCheckedAt = Stopwatch.GetTimestamp();
				}
				catch
				{
					// If either check fails, both results are dropped and releaseCheckedAt keeps
					// its old value.
					latestReleaseTask = null;
					latestEngineReleaseTask = null;
				}
				checkingUpdates = false;
				await UpdateAllContent();
			}, 140, true);
			// Update all stays disabled while a queue, a check or any utility is busy. Game and
			// mod updates only count when accountOwnsGame is exactly true; null counts as not
			// owned.
			updateAll.Enabled = !updateQueueRunning && !checkingUpdates && !utilities.Any(delegate(UtilityEntry u) { return u.busy; })
				&& (utilities.Any(delegate(UtilityEntry u) { return u.HasUpdate; })
					|| (accountOwnsGame == true && (HasGameUpdate || projects.Any(delegate(string p) { return AvailableModUpdate(p) != null; }))));
			actions.Controls.Add(updateAll);
			// The handler is async void, so nothing awaits it. Exceptions are swallowed here so
			// they cannot reach the message loop.
			Button checkAll = Button("Check updates", async delegate
			{
				if (checkingUpdates)
				{
					return;
				}
				try
				{
					foreach (UtilityEntry item in utilities)
					{
						if (!item.busy)
						{
							UtilityAction(item, "check", false);
						}
					}
					await CheckAllUpdates();
				}
				catch
				{
				}
			}, 150, false);
			checkAll.Enabled = !checkingUpdates && !updateQueueRunning && !utilities.Any(delegate(UtilityEntry u) { return u.busy; });
			actions.Controls.Add(checkAll);
			if (platformUpdate != null)
			{
				actions.Controls.Add(Button("Update launcher", delegate { ShowPage("App updates", true); }, 165, false));
			}
			body.Controls.Add(Label("Nothing is updating right now", 900, 56, 18f, Color.White));
			if (queuedUpdateNames.Count > 0)
			{
				body.Controls.Add(Label("Queued", 900, 32, 16f, Color.White));
				foreach (string queuedTitle in queuedUpdateNames)
				{
					body.Controls.Add(Label(queuedTitle, 900, 30, 11f, Muted));
				}
			}
			UtilityEntry[] utilitySignals = utilities.Where(u => u.outcome == "failed" || u.outcome == "paused").ToArray();
			if (downloadOutcome == "paused" || downloadOutcome == "failed" || utilitySignals.Length > 0)
			{
				body.Controls.Add(Label("Needs attention", 900, 38, 18f, Color.White));
				if (downloadOutcome == "paused" || downloadOutcome == "failed")
				{
					UpdateSummaryRow(downloadItemTitle, downloadOutcome == "paused" ? "Paused" : "Update failed", null, downloadOutcome == "paused" ? "Resume" : "Retry", delegate { downloadsDetail = true; ShowPage("Downloads", true); }, true);
				}
				foreach (UtilityEntry item in utilitySignals)
				{
					UtilityEntry captured = item;
					UpdateSummaryRow(captured.name, captured.status, captured.artwork, captured.outcome == "paused" ? "Resume" : "Retry", delegate { UtilityAction(captured, "install", false); }, true);
				}
			}
			RecentUpdatesSection();
			Fit();
		}

		// The release checks that "Update all" runs before it queues anything. releaseCheckedAt
		// is the Stopwatch timestamp of the last pair of checks that both finished.
		private Task<ReleaseDetails> latestReleaseTask;
		private Task<EngineReleaseDetails> latestEngineReleaseTask;
		private long releaseCheckedAt;
		private GameReleaseSource gameReleases { get { return new GameReleaseSource(this); } }
		/// <summary>
		/// The standalone engine ("mme" utility entry); null if the list has none.
		/// </summary>
		private EngineInstaller installer { get { UtilityEntry engine = utilities.Find(delegate(UtilityEntry u) { return u.id == "mme"; }); return engine == null ? null : new EngineInstaller(this, engine); } }

		/// <summary>
		/// The game's release source for "Update all": the feed check of the install folder
		/// (Updater.CheckUpdates), whose answer becomes gameUpdate, which UpdateAllContent reads.
		/// A workspace build is managed locally, and a PC without an install folder has nothing to
		/// check: both answer null and leave gameUpdate as it is.
		/// </summary>
		private sealed class GameReleaseSource
		{
			private readonly MachineLibrary library;
			public GameReleaseSource(MachineLibrary library) { this.library = library; }
			public UpdateInfo CheckForUpdate()
			{
				if (library.workspace != null || library.installFolder == null) return null;
				using (Updater updater = new Updater(library.config, library.installFolder, library.updateCancellation.Token, null, null))
				{
					return library.gameUpdate = updater.CheckUpdates(false);
				}
			}
		}

		private sealed class EngineState
		{
			public readonly bool Installed;
			public readonly bool UpdateAvailable;
			public EngineState(bool installed, bool updateAvailable) { Installed = installed; UpdateAvailable = updateAvailable; }
		}

		/// <summary>
		/// The standalone engine as "Update all" sees it. Snapshot reads the installed version
		/// once (ReadUtilityInstallation, on the UI thread) and reports the entry's state; the
		/// check runs the engine's feed check and keeps the answer on the entry.
		/// </summary>
		private sealed class EngineInstaller
		{
			private readonly MachineLibrary library;
			private readonly UtilityEntry engine;
			public EngineInstaller(MachineLibrary library, UtilityEntry engine) { this.library = library; this.engine = engine; }
			public EngineState Snapshot()
			{
				library.ReadUtilityInstallation(engine);
				return new EngineState(engine.Installed, engine.HasUpdate);
			}
			public EngineReleaseDetails CheckForUpdate() { return library.CheckUtilityRelease(engine); }
		}

		/// <summary>
		/// One utility's release check as UtilityAction's "check" does it, but without its busy
		/// state or page refresh, so it can run on a worker thread: the installed version is read
		/// (the engine always, others once current.json exists), then the feed, and both are kept
		/// on the entry.
		/// </summary>
		private UpdateInfo CheckUtilityRelease(UtilityEntry entry)
		{
			string folder = UtilityFolder(entry);
			using (Updater updater = new Updater(UtilityConfig(entry), folder, updateCancellation.Token, null, null))
			{
				if (entry.id == "mme") entry.installed = updater.DescribeStandaloneEngine();
				else if (File.Exists(Path.Combine(folder, "current.json"))) entry.installed = updater.Describe();
				entry.update = entry.id == "mme" ? updater.CheckStandaloneEngine() : updater.CheckUpdates(false);
				entry.checkedRelease = true;
				return entry.update;
			}
		}

		/// <summary>
		/// The engine step of "Update all": the engine utility's own install action.
		/// </summary>
		private Task StartEngineUpdate()
		{
			return UtilityAction(utilities.Find(delegate(UtilityEntry u) { return u.id == "mme"; }), "install", false);
		}

		/// <summary>
		/// Queue order: game, mods, engine, utilities with updates, then utilities whose last
		/// action was an install that was not paused.
		/// </summary>
		private async Task UpdateAllContent()
		{
			List<Tuple<string, Func<Task>>> tasks = new List<Tuple<string, Func<Task>>>();
			if (HasGameUpdate)
			{
				tasks.Add(Tuple.Create<string, Func<Task>>("Catálogo oficial", delegate { downloadOutcome = ""; downloadItemTitle = "Catálogo oficial"; downloadsDetail = false; return InstallGame(false, false); }));
			}
			foreach (string projectItem in projects)
			{
				CloudMod modAsset = AvailableModUpdate(projectItem);
				if (modAsset != null)
				{
					string title = MachineProjects.ReadForDisplay(projectItem).name;
					tasks.Add(Tuple.Create<string, Func<Task>>(title, delegate { return InstallCloudMod(modAsset.id, false); }));
				}
			}
			// The engine is only queued when it is both installed and reports an update.
			if (installer != null && installer.Snapshot().UpdateAvailable && installer.Snapshot().Installed)
			{
				tasks.Add(Tuple.Create<string, Func<Task>>("Computer Engine", StartEngineUpdate));
			}
			foreach (UtilityEntry item in utilities)
			{
				if (item.HasUpdate)
				{
					tasks.Add(Tuple.Create<string, Func<Task>>(item.name, delegate { return StartUtilityAction(item, "install"); }));
				}
			}
			foreach (UtilityEntry item in utilities)
			{
				if (item.action == "install" && item.outcome != "paused")
				{
					tasks.Add(Tuple.Create<string, Func<Task>>(item.name, delegate { return StartUtilityAction(item, "install"); }));
				}
			}
			// Both callbacks always return true, so every queued item runs with a 700 ms gap
			// between items. The started callback ignores the title and only resets the download
			// view state.
			await RunUpdateTasks(tasks,
				delegate { return true; },
				delegate { return true; },
				delegate { downloadOutcome = ""; downloadsDetail = true; }
			);
			Event("Updates", "Update all opened the Downloads page and started eligible available updates.");
		}

		/// <summary>
		/// Runs the tasks strictly one after another. canContinue is checked before each item. An
		/// exception from a task is not caught here, so it propagates and skips every remaining
		/// item. The 700 ms pause also follows the last item.
		/// </summary>
		private static async Task RunUpdateTasks(IEnumerable<Tuple<string, Func<Task>>> tasks,
			Func<bool> canContinue, Func<bool> succeeded, Action<string> started)
		{
			foreach (Tuple<string, Func<Task>> item in tasks)
			{
				if (!canContinue())
				{
					break;
				}
				if (started != null)
				{
					started(item.Item1);
				}
				try
				{
					await item.Item2();
				}
				finally
				{
					// The pause runs even when the task threw, as long as both callbacks return
					// true. The exception is rethrown only after the delay.
					if (succeeded() && canContinue())
					{
						await Task.Delay(700);
					}
				}
				if (!succeeded())
				{
					break;
				}
			}
		}

		/// <summary>
		/// Falls back to the first utility when the selected id matches nothing. With an empty
		/// list, utilities[0] throws ArgumentOutOfRangeException.
		/// </summary>
		private UtilityEntry CurrentUtility
		{
			get
			{
				return utilities.Find(delegate(UtilityEntry u) { return u.id == selectedUtility; }) ?? utilities[0];
			}
		}

		/// <summary>
		/// The "mme" entry lives under the engine install directory. Other utilities go under the
		/// workspace user data folder, or under "Utilities" beside the executable when there is no
		/// workspace.
		/// </summary>
		private string UtilityFolder(UtilityEntry entry)
		{
			if (entry.id == "mme")
			{
				return Path.Combine(Updater.EngineInstallDirectory(config), "catalog");
			}
			return Path.Combine(workspace ?? AppDomain.CurrentDomain.BaseDirectory, workspace == null ? "Utilities" : "userdata/mod-machine/utilities", entry.folderName);
		}

		/// <summary>
		/// Feed precedence: the engine feed for "mme", then a non-empty server feed for
		/// "brirorel-server", and otherwise the main feed with the entry's feedPath appended after
		/// exactly one slash.
		/// </summary>
		private Config UtilityConfig(UtilityEntry entry)
		{
			return new Config
			{
				product = entry.id == "mme" ? "modmachine-engine" : "brirorel-server",
				channel = entry.channel,
				feedBaseUrl = entry.id == "mme" ? config.engineFeedBaseUrl : entry.id == "brirorel-server" && !String.IsNullOrEmpty(config.serverFeedBaseUrl) ? config.serverFeedBaseUrl : config.feedBaseUrl.TrimEnd('/') + "/" + entry.feedPath,
				publicKeyModulus = config.publicKeyModulus,
				publicKeyExponent = config.publicKeyExponent,
				engineFeedBaseUrl = config.engineFeedBaseUrl,
				engineInstallRoot = config.engineInstallRoot
			};
		}

		private void RefreshUtilityProgress(UtilityEntry entry)
		{
			// Progress is only pushed to the three pages that show it, and only for the selected
			// utility. Updates for other entries are dropped.
			if (IsDisposed || ((page != "Utilities" && page != "Engine" && page != "Downloads") || CurrentUtility != entry))
			{
				return;
			}
			RefreshDownloadLanes(utilityLanePanel, entry.lanes);
			if (utilityStatusLabel != null && !utilityStatusLabel.IsDisposed)
			{
				utilityStatusLabel.Text = entry.status;
			}
			if (utilityBannerState != null && !utilityBannerState.IsDisposed)
			{
				// Precedence runs failed, paused, busy phase, update available, installed, then
				// ready to install.
				utilityBannerState.Text = entry.outcome == "failed" ? "Needs your attention"
					: entry.outcome == "paused" ? "Paused"
					: entry.busy ? (entry.phase == "download" ? "Downloading · " + entry.download + "%"
						: entry.phase == "unpack" ? "Installing · " + entry.unpack + "%"
						: entry.phase == "verify" ? "Checking files · " + entry.verify + "%"
						: (entry.action == "check" ? "Checking for updates" : "Preparing utility"))
					: entry.HasUpdate ? "Update available"
					: entry.Installed ? "Installed · ready to open"
					: "Ready to install";
				// utilityBannerHelp is assigned by DownloadBanner together with
				// utilityBannerState, so it is updated under the same check.
				utilityBannerHelp.Text = entry.busy ? "Working on " + entry.name + ". No action needed.\n" + entry.status
					: entry.outcome == "failed" || entry.outcome == "paused" ? entry.status + "\nChoose Install / Update to retry."
					: entry.status;
			}
			if (utilitySummaryBar != null && !utilitySummaryBar.IsDisposed)
			{
				// Selected-utility progress is derived from the same active
				// phases as its detailed bars; it is not a new source.
				utilitySummaryBar.Value = entry.phase == "verify" ? entry.verify : entry.phase == "unpack" ? entry.unpack : entry.download;
			}
			if (utilityVerifyBar != null && !utilityVerifyBar.IsDisposed)
			{
				utilityVerifyBar.Value = entry.verify;
			}
			if (utilityDownloadBar != null && !utilityDownloadBar.IsDisposed)
			{
				utilityDownloadBar.Value = entry.download;
			}
			if (utilityUnpackBar != null && !utilityUnpackBar.IsDisposed)
			{
				utilityUnpackBar.Value = entry.unpack;
			}
		}

		private void SelectUtility(UtilityEntry entry, bool manage = false)
		{
			selectedUtility = entry.id;
			utilityManage = manage;
			ShowPage(entry.id == "mme" ? "Engine" : "Utilities", true);
		}

		private static string UtilityPrimaryLabel(UtilityEntry entry)
		{
			if (!entry.Installed)
			{
				return "Install";
			}
			return entry.id == "mme" ? "Play" : "Open";
		}


		private Control UtilityCard(UtilityEntry entry)
		{
			UtilityEntry item = entry;
			// The card shows "Working…" while busy, the installed version once installed, and
			// otherwise an install prompt.
			Control card = Card(item.name, item.category.ToUpperInvariant() + " · " + (item.busy ? "Working…" : item.Installed ? item.installed : "Available to install"), delegate { SelectUtility(item); }, item == CurrentUtility, false, item.artwork ?? cover, item.HasUpdate, delegate { SelectUtility(item, true); }, null, false);
			card.Name = "utility-card-" + item.id;
			card.Height = 274;
			// The primary button spans the full row unless an update button takes the right half.
			Button primary = Button(UtilityPrimaryLabel(item), delegate { UtilityAction(item, item.Installed ? "open" : "install", false); }, 246, true);
			primary.Name = "utility-primary";
			primary.Location = new Point(12, 224);
			if (item.HasUpdate)
			{
				primary.Width = 112;
				// Any update button already added by Card is replaced, so the card never shows
				// two.
				Button oldUpdate = card.Controls.Find("card-update", false).OfType<Button>().FirstOrDefault();
				if (oldUpdate != null)
				{
					card.Controls.Remove(oldUpdate);
					oldUpdate.Dispose();
				}
				Button update = Button("New Update", delegate { SelectUtility(item, true); }, 124, false);
				update.SetBounds(134, 224, 124, 38);
				update.Enabled = !item.busy && !transferring;
				card.Controls.Add(update);
			}
			primary.Enabled = !item.busy && !transferring;
			card.Controls.Add(primary);
			return card;
		}

		/// <summary>
		/// Installation details are read at most once until readInstallation is cleared, which
		/// StartUtilityAction does. The flag is set before the read, so a failed read is not
		/// retried on the next render.
		/// </summary>
		private void ReadUtilityInstallation(UtilityEntry item)
		{
			if (!item.readInstallation)
			{
				item.readInstallation = true;
				try
				{
					// Non-engine utilities are only described when current.json exists. The engine
					// is always queried.
					if (item.id == "mme" || File.Exists(Path.Combine(UtilityFolder(item), "current.json")))
					{
						using (Updater updater = new Updater(UtilityConfig(item), UtilityFolder(item), updateCancellation.Token, null, null))
						{
							item.installed = item.id == "mme" ? updater.DescribeStandaloneEngine() : updater.Describe();
						}
					}
				}
				catch (Exception ex)
				{
					item.status = "Could not read installation: " + ex.Message;
				}
			}
		}

		private void UtilitiesPage()
		{
			// The Engine page shows only "mme" and the Utilities page shows everything else.
			// visible[0] throws when that set is empty.
			UtilityEntry[] visible = utilities.Where(delegate(UtilityEntry item) { return (item.id == "mme") == (page == "Engine"); }).ToArray();
			if (!visible.Contains(CurrentUtility))
			{
				selectedUtility = visible[0].id;
				utilityManage = false;
			}
			foreach (UtilityEntry candidate in visible)
			{
				ReadUtilityInstallation(candidate);
			}
			Clear(page == "Engine" ? "Engine" : "Utilities", page == "Engine" ? "Mod Machine Engine · Standalone runtime and playable showcase" : visible.Length + " utilities · Hosting and tools · Independent of your games");
			// These references point at controls from the previous render. Clearing them makes the
			// refresh code skip them until this render creates new ones.
			utilityLanePanel = null;
			utilityStatusLabel = null;
			utilityDownloadBar = null;
			utilityUnpackBar = null;
			utilityVerifyBar = null;
			UtilityEntry entry = CurrentUtility;
			// Management view is shown while busy even if utilityManage is false, so progress
			// stays visible.
			if (utilityManage || entry.busy)
			{
				body.Controls.Add(DownloadBanner(entry.name, "UTILITY · " + entry.category, entry.update == null ? entry.installed : entry.update.available, entry.artwork ?? cover, "", "", out utilityBannerState, out utilityBannerHelp));
				RefreshUtilityProgress(entry);
			}
			else
			{
				UtilityHero(entry);
			}
			{
				FlowLayoutPanel filter = Row(52);
				foreach (string choice in new string[] { "All", "Installed" })
				{
					string captured = choice;
					// Changing the filter rebuilds the whole page.
					filter.Controls.Add(Button(captured, delegate { utilityFilter = captured; UtilitiesPage(); }, 110, utilityFilter == captured));
				}
				FlowLayoutPanel cards = Row(288);
				cards.Tag = "cards";
				cards.Name = "utility-cards";
				foreach (UtilityEntry item in visible)
				{
					if (utilityFilter == "Installed" && !item.Installed)
					{
						continue;
					}
					cards.Controls.Add(UtilityCard(item));
				}
				if (cards.Controls.Count == 0)
				{
					body.Controls.Add(Label("No utilities installed yet. Choose All to browse tools.", 900, 40, 12f, Muted));
				}
				if (utilityManage || entry.busy || page == "Engine")
				{
					// Management owns the whole body. Keeping filters and
					// the previously selected card visible made progress
					// and actions appear deep in a long mixed page.
					filter.Visible = false;
					cards.Visible = false;
				}
				if (utilityManage || entry.busy)
				{
					body.Controls.Add(Label("Manage " + entry.name, 900, 36, 18f, Color.White));
					body.Controls.Add(Label("Installed: " + entry.installed + (entry.update == null ? "" : " · Available: " + entry.update.available), 900, 40, 14f, Accent));
					// Persistent reader message plus the subtle technical
					// movement below it. Hover-only help is intentionally absent.
					utilityStatusLabel = Label(entry.status, 900, 54, 12f, Color.White);
					body.Controls.Add(utilityStatusLabel);
					if (entry.update != null)
					{
						body.Controls.Add(Label("Download: " + DownloadBytes(entry.update.downloadBytes) + " · Installed: " + DownloadBytes(entry.update.installedBytes), 900, 40, 14f, Muted));
					}
					if (entry.busy)
					{
						utilitySummaryBar = new MachineProgress();
						utilitySummaryBar.Width = 900;
						utilitySummaryBar.Height = 6;
						utilitySummaryBar.Value = entry.phase == "verify" ? entry.verify : entry.phase == "unpack" ? entry.unpack : entry.download;
						body.Controls.Add(utilitySummaryBar);
						Row(48).Controls.Add(Button(showConnectionDetails ? "Hide technical details" : "Technical details", delegate { showConnectionDetails = !showConnectionDetails; UtilitiesPage(); }, 230, false));
						utilityLanePanel = CreateDownloadLanes(entry.lanes);
						utilityLanePanel.Visible = showConnectionDetails;
						body.Controls.Add(utilityLanePanel);
					}
					FlowLayoutPanel controls = Row(112);
					if (!entry.busy)
					{
						Button primaryAction = Button(entry.HasUpdate ? "Update utility" : (entry.Installed ? "Open utility" : "Install utility"), delegate { UtilityAction(entry, entry.HasUpdate || !entry.Installed ? "install" : "open", false); }, 190, true);
						// The primary action is enabled when the utility is installed, or when a
						// release is known and no transfer is running.
						primaryAction.Enabled = entry.Installed || (entry.update != null && !transferring);
						controls.Controls.Add(primaryAction);
					}
					Button checkButton = Button("Check updates", delegate { UtilityAction(entry, "check", false); }, 150, false);
					checkButton.Enabled = !entry.busy;
					controls.Controls.Add(checkButton);
					if (entry.Installed)
					{
						Button verifyButton = Button("Verify / repair", delegate { UtilityAction(entry, "verify", true); }, 150, false);
						verifyButton.Enabled = !entry.busy && !transferring;
						controls.Controls.Add(verifyButton);
					}
					if (entry.busy)
					{
						// Cancelling stops this entry's own linked token only, so later utility
						// actions can still start.
						controls.Controls.Add(Button("Cancel", delegate { if (entry.cancel != null) entry.cancel.Cancel(); }, 100, false));
					}
					body.Controls.Add(Label(UtilityFolder(entry), 900, 40, 14f, Muted));
					body.Controls.Add(Label("Settings and logs are preserved across updates." + (entry.id == "brirorel-server" ? " Players must use the same BRIROREL build as the server." : ""), 900, 48, 11f, Muted));
				}
				Fit();
				// Each utility is checked automatically once, the first time it is shown while
				// idle.
				if (!entry.checkedRelease && !entry.busy)
				{
					UtilityAction(entry, "check", false);
				}
			}
		}


		private void UtilityHero(UtilityEntry entry)
		{
			Panel hero = new Panel();
			hero.Width = 900;
			hero.Height = 400;
			hero.BackColor = Color.FromArgb(16, 22, 27);
			hero.Margin = new Padding(0, 0, 0, 18);
			hero.Name = "utility-hero";
			MachineBanner art = new MachineBanner();
			art.Artwork = entry.artwork ?? banner;
			hero.Controls.Add(art);
			Label title = Label(entry.name, 500, 40, 23f, Color.White);
			title.AutoEllipsis = true;
			hero.Controls.Add(title);
			Label type = Label("UTILITY · " + entry.category.ToUpperInvariant() + " · " + entry.installed, 600, 25, 10f, Accent);
			type.AutoEllipsis = true;
			hero.Controls.Add(type);
			Label description = Label(entry.description, 600, 28, 11f, Muted);
			description.AutoEllipsis = true;
			hero.Controls.Add(description);
			Label requirements = Label(entry.requirements, 600, 26, 11f, Muted);
			requirements.AutoEllipsis = true;
			hero.Controls.Add(requirements);
			Button primary = Button(UtilityPrimaryLabel(entry), delegate { UtilityAction(entry, entry.Installed ? "open" : "install", false); }, 112, true);
			primary.Name = "utility-primary-banner";
			primary.Enabled = !entry.busy && !transferring;
			hero.Controls.Add(primary);
			Button manage = Button("Manage", delegate { utilityManage = !utilityManage; UtilitiesPage(); }, 112, false);
			hero.Controls.Add(manage);
			Button update = null;
			if (entry.HasUpdate)
			{
				update = Button("New Update", delegate { utilityManage = true; UtilitiesPage(); }, 130, false);
				update.Enabled = !entry.busy && !transferring;
				hero.Controls.Add(update);
			}
			hero.Resize += delegate
			{
				art.SetBounds(0, 0, hero.Width, 302);
				art.Visible = true;
				SetHeroTitle(title, entry.name, Math.Max(120, hero.Width - 32));
				type.SetBounds(16, 316, hero.Width - 168, 24);
				description.SetBounds(16, 338, hero.Width - 248, 24);
				requirements.SetBounds(16, 360, hero.Width - 248, 24);
				primary.SetBounds(hero.Width - 126, 22, 110, 40);
				manage.SetBounds(hero.Width - 126, 72, 110, 40);
				if (update != null)
				{
					update.SetBounds(hero.Width - 145, 122, 130, 44);
				}
			};
			// The artwork was added first, which puts it in front of every later child; it goes
			// behind the title and buttons that are laid over it.
			art.SendToBack();
			body.Controls.Add(hero);
			// Setting the width after the hero is added lets the Resize handler position the
			// children. The width never drops below 620.
			hero.Width = Math.Max(620, body.ClientSize.Width - 4);
		}

		/// <summary>
		/// Lays out the hero title: the text on one line along the lower edge of the 302-pixel
		/// artwork, 16 pixels in and at most width wide, cut with an ellipsis when longer.
		/// </summary>
		private static void SetHeroTitle(Label label, string text, int width)
		{
			label.Text = text;
			label.AutoEllipsis = true;
			label.SetBounds(16, 302 - label.Height - 12, width, label.Height);
		}

		/// <summary>
		/// Utilities may be checked in the background only while signed in (every page but the
		/// Library needs it) and while no transfer, update queue or utility action is running.
		/// </summary>
		private bool CanUseUtilities { get { return account.SignedIn && !transferring && !updateQueueRunning && !utilities.Any(delegate(UtilityEntry u) { return u.busy; }); } }
		/// <summary>
		/// Counts background utility refreshes, so only the newest one renders.
		/// </summary>
		private int utilityGeneration;
		private UtilityShelf utilityShelf { get { return new UtilityShelf(this); } }
		/// <summary>
		/// The utilities list as the background refresh sees it.
		/// </summary>
		private sealed class UtilityShelf
		{
			private readonly MachineLibrary library;
			public UtilityShelf(MachineLibrary library) { this.library = library; }
			/// <summary>
			/// The entries installed on this PC; each entry's installed version is read once
			/// first (ReadUtilityInstallation).
			/// </summary>
			public UtilityEntry[] DiscoverInstalled()
			{
				foreach (UtilityEntry entry in library.utilities) library.ReadUtilityInstallation(entry);
				return library.utilities.Where(delegate(UtilityEntry entry) { return entry.Installed; }).ToArray();
			}
		}
		/// <summary>
		/// Shows the refreshed utilities: the Utilities or Engine page is rebuilt when it is the
		/// page in view; elsewhere only the update indicator is brought up to date.
		/// </summary>
		private void RenderUtilities()
		{
			if (page == "Utilities" || page == "Engine") UtilitiesPage();
			else RefreshUpdateStrip();
		}
	}
}
