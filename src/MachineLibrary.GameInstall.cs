/*
 * Runs the repair, uninstall and install/update flows for the base game, the Mod Machine app and
 * individual mods in this launcher window. Each entry point returns early while another operation
 * holds the shared busy flags (transferring, launching, checkingUpdates), sets transferring for
 * its own work and clears it in a finally block so the window unlocks even after a failure. Game
 * repair goes through InstallGame with verification forced. Mod repair reinstalls from the online
 * catalog when the mod is listed there, and otherwise restores a package file the user picks.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web.UI;
using System.Windows.Forms;
using Microsoft.VisualBasic;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
namespace BRIROREL.Distribution
{
	sealed partial class MachineLibrary : Form
	{
		/// <summary>
		/// A null project repairs the base game; otherwise project is a file path whose directory
		/// is read as the installed mod package.
		/// </summary>
		async Task Repair(string project)
		{
			// The warning defaults to No (Button2), so pressing Enter does not discard local
			// content.
			if (transferring || launching || checkingUpdates || MessageBox.Show(this, "Repair and restore published content?\n\nLocal game/mod content changes will be discarded. Saves and settings are kept. The current published version will be downloaded and restored.", "Repair - discard local changes", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
			// Clearing selectedRelease means InstallGame passes a null TargetRelease to the
			// updater, and repair=true sets ForceVerification.
			if (project == null) { selectedRelease = null; await InstallGame(false, true); }
			else { var folder = Path.GetDirectoryName(project); var package = MachineMods.Read(folder); try { if (discoverCatalog == null) discoverCatalog = await Task.Run(() => FetchDiscoverCatalog()); } catch (Exception ex) { notice.Text = "Catalog unavailable; choose the original package to repair: " + ex.Message; } if (discoverCatalog != null && discoverCatalog.mods.Any(x => x.id == package.id)) await InstallCloudMod(package.id, true); else { using (var picker = new OpenFileDialog { Title = "Choose the original mod package to restore", Filter = "Mod package|*.mmmod.zip", CheckFileExists = true }) { if (picker.ShowDialog(this) != DialogResult.OK) return; string failure = null; try { if (Process.GetProcessesByName("BRIROREL").Length != 0) throw new IOException("Close the game/editor before repairing."); var exe = Runtime(); if (exe == null) throw new IOException("Install the base game first."); var parents = projects.Where(p => Directory.Exists(Path.GetDirectoryName(p))).Select(Path.GetDirectoryName).ToArray(); transferring = true; var id = await Task.Run(() => MachineMods.InstallArchive(picker.FileName, libraryRoot, Path.GetDirectoryName(exe), parents, key => account.SignedIn && account.HasGame(key), true, null, null, true)); selected = id; ReloadProjects(); } catch (Exception ex) { failure = "Repair failed: " + ex.Message; } finally { transferring = false; ShowPage("Library", true); if (failure != null) notice.Text = failure; } } } }
		}

		async Task Uninstall(string project)
		{
			// Unlike Repair, this does not check checkingUpdates.
			if (transferring || launching) return;
			var folder = Path.GetDirectoryName(project); var package = MachineMods.Read(folder);
			if (MessageBox.Show(this, "Uninstall " + package.name + "?\n\nThe installed mod and local content edits will be removed. Saves are kept and restored when you reinstall. The base game and other mods stay installed.", "Uninstall mod", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
			// completed lets the finally block choose between the uninstalled-mod view and the
			// Library page.
			transferring = true; bool completed = false;
			// If uninstalling fails, the error in notice is saved before ShowPage and written back
			// afterwards so it stays visible.
			try { await Task.Run(() => MachineMods.Uninstall(libraryRoot, folder)); completed = true; }
			catch (Exception ex) { notice.Text = "Could not uninstall mod: " + ex.Message; }
			finally { transferring = false; if (completed) ShowUninstalledMod(package); else { string reason = notice.Text; ShowPage("Library", true); notice.Text = reason; } }
		}

		/// <summary>
		/// platformOnly updates only the Mod Machine app; otherwise the game is installed or
		/// updated, and repair forces verification.
		/// </summary>
		async Task InstallGame(bool platformOnly, bool repair = false)
		{
			if (!platformOnly && !account.SignedIn) { ShowPage("Account", true); return; }
			// A game install is also refused while any utility is running or a workspace is open.
			if (transferring || checkingUpdates || launching || utilities.Any(IsUtilityRunning) || !platformOnly && workspace != null) return;
			// A pending app update skips the ownership check because only the launcher will be
			// replaced.
			if (!platformOnly && platformUpdate == null)
			{
				if (!account.SignedIn) { accountMessage = "Sign in, then redeem your game activation code."; ShowPage("Account", true); return; }
				bool owned;
				// HasGame runs on a worker thread; if it throws, the message is shown on the
				// Account page.
				try { owned = await Task.Run(() => account.HasGame("brirorel")); }
				catch (Exception ex) { accountMessage = ex.Message; ShowPage("Account", true); return; }
				if (!owned) { redeemMessage = "Redeem a DC Aftermath code to install this game."; ShowPage("Redeem code", true); return; }
			}
			transferring = true;
			// Each transfer gets its own cancellation source, which is disposed and set to null in
			// the finally block.
			transferCancellation = new CancellationTokenSource();
			// The release is copied into a local before the background task starts, so later
			// changes to selectedRelease do not affect this run.
			var requestedRelease = selectedRelease;
			transferPercent = 0; transferStatus = "Preparing download…"; transferSpeed = ""; verifyPercent = 0; downloadPercent = 0; unpackPercent = 0; downloadLanes = new DownloadLaneState(); SetDownloadItem(platformOnly || platformUpdate != null ? "APP" : "GAME", platformOnly || platformUpdate != null ? "Mod Machine" : "DC Aftermath", platformOnly || platformUpdate != null ? (platformUpdate == null ? "" : platformUpdate.version) : (gameUpdate == null ? "" : gameUpdate.available)); ShowPage(platformOnly ? "App updates" : "Downloads", true);
			// Reports whose text contains "%" drive the overall bar; any other report sets the
			// download detail. For example, ("Verifying 40%", 40) sets transferPercent to 40.
			var progress = new Progress<Tuple<string, int>>(state => { if (state.Item1.Contains("%")) { downloadsDetail = false; transferStatus = state.Item1; transferPercent = state.Item2; } else { downloadsDetail = true; transferStatus = state.Item1; downloadPercent = state.Item2; } RefreshTransfer(); });
			// Speed is bytes per second divided by 1048576, so 5242880 shows as "5.0 MiB/s".
			var speed = new Progress<string>(value => { transferSpeed = value; RefreshTransfer(); });
			var laneProgress = ObserveDownloadLanes(downloadLanes, RefreshGameDownloadLanes);
			var phases = new Progress<Tuple<string, int>>(ReportGamePhase);
			var identity = new Progress<bool>(ShowInstallTarget);
			bool restart = false;
			try
			{
				string newLauncher = null;
				await Task.Run(() =>
				{
					// These Progress objects are created on the UI thread, so the callbacks from
					// this worker thread are posted back to it.
					var updater = new Updater(config, installFolder, transferCancellation.Token, (text, percent) => ((IProgress<Tuple<string, int>>)progress).Report(Tuple.Create(text, percent)), (bytes, speedValue) => ((IProgress<string>)speed).Report(DownloadBytes(bytes) + " received · " + (speedValue / 1048576.0).ToString("0.0") + " MiB/s")) { GameAccessToken = account.Token, TargetRelease = requestedRelease, ForceVerification = repair, DownloadWorkerProgress = laneProgress };
					try
					{
						updater.TransferProgress = (phase, percent) => ((IProgress<Tuple<string, int>>)phases).Report(Tuple.Create(phase, percent));
						if (platformOnly || updater.CheckLauncher() != null)
						{
							((IProgress<bool>)identity).Report(true); newLauncher = updater.DownloadLauncher(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ModMachine", "updater")); updater.StartLauncherReplacement(newLauncher, Application.ExecutablePath, installFolder); restart = true;
						}
						else
						{
							((IProgress<bool>)identity).Report(false);
							// Ownership is checked again here, even after the earlier check.
							if (!account.HasGame("brirorel")) throw new InvalidOperationException("Redeem a DC Aftermath activation code before installing.");
							// A leftover .brirorel-install marker means an earlier install did not
							// finish, so Recover runs before Update.
							if (File.Exists(Path.Combine(installFolder, ".brirorel-install"))) updater.Recover(); updater.Update();
						}
					}
					finally { updater.Dispose(); }
				});
				// downloadPercent and unpackPercent are set to 100 only when no restart is
				// pending.
				downloadOutcome = "complete"; downloadsDetail = false; transferStatus = restart ? "Restarting Mod Machine…" : "Installation complete · ready to play"; transferPercent = 100; if (!restart) { downloadPercent = 100; unpackPercent = 100; }
				if (!restart)
				{
					string version = null; versionRead = null; version = await GameVersionAsync(); RememberCompletedUpdate("game:brirorel", "DC Aftermath", version);
					// The email is read on the UI thread before the telemetry call moves to a
					// worker.
					string email = account.Email;
					await Task.Run(() => MachineTelemetry.Report(account, email, "mm_report_game_install", new { game = "brirorel", version, installed = true }));
				}
			}
			catch (Exception ex)
			{
				// A pause is told apart from a failure by the token state, not by the exception
				// type. Pending update info is cleared in finally so CheckGameUpdates can rebuild
				// it.
				downloadOutcome = transferCancellation.IsCancellationRequested ? "paused" : "failed";
				transferStatus = transferCancellation.IsCancellationRequested ? "Update paused. Your installed game is safe. Select Resume update to continue." : "Download failed: " + ex.Message;
			}
			finally { transferring = false; transferCancellation.Dispose(); transferCancellation = null; gameUpdate = null; platformUpdate = null; }
			// The window closes after a launcher replacement or when closeAfterTransfer was
			// requested.
			if (closeAfterTransfer || restart) Close();
			else
			{
				ShowPage(page, true);
				// Otherwise the previous page is shown again and updates are rechecked.
				await CheckGameUpdates();
			}
		}
	}
}
