/*
 * Runs the game side of the library window: checking game and launcher releases, opening the
 * downloads view for an update, moving the install folder and uninstalling. CheckGameUpdates runs
 * the launcher check and the game check on worker threads at the same time, then writes gameUpdate
 * and the status strings that RefreshUpdateStrip and ShowPage read. The flags checkingUpdates,
 * transferring and launching, plus the workspace and sign-in state, keep a check from overlapping
 * a transfer or another check. A folder change and an uninstall both end by calling
 * CheckGameUpdates again, so the strip shows the new state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Diagnostics.CodeAnalysis;

namespace BRIROREL.Distribution
{
  internal sealed partial class MachineLibrary : Form
  {
      /// <summary>
      /// Returns at once while a check or transfer runs or after the form is disposed. With
      /// launcherOnly, or when signed out, only the launcher listing is checked. Failures become
      /// updateStatus text instead of escaping to the caller.
      /// </summary>
      [ObfuscationAttribute(Feature = "-rename", ApplyToMembers = false)]
      private async Task CheckGameUpdates(bool launcherOnly, bool includeHistory = false)
      {
          if (checkingUpdates || transferring || IsDisposed) return;
          checkingUpdates = true;
          updateStatus = "Checking for game updates…"; gameCheckedAt = DateTime.UtcNow; platformStatus = "Checking for Mod Machine updates…";
          try
          {
              // The launcher worker reads this local copy, so it uses the folder as it was when
              // the check began even if installFolder changes meanwhile.
              string directory = installFolder;
              // Starts before the game check so both requests run at the same time; a true result
              // from ApplyLauncherPackage would end the process.
              Task launcher = Task.Run(() => { if (ApplyLauncherPackage(directory)) Environment.Exit(0); });
              if (!launcherOnly && account.SignedIn)
              {
                  libraryUpdateChecked = true;
                  // A local workspace means a development build, so no remote game check is made,
                  // only the launcher one.
                  if (workspace != null) { await launcher; updateStatus = "Local development build · managed locally"; }
                  else
                  {
                      // Captured here so a release picked in the UI during the check does not
                      // change this request.
                      var requestedRelease = selectedRelease;
                      Task<UpdateInfo> gameCheck = Task.Run(() => { using (var updater = new Updater(config, installFolder, updateCancellation.Token, null) { TargetRelease = requestedRelease }) return updater.CheckUpdates(includeHistory); });
                      UpdateInfo result = null; Exception failed = null;
                      // The game failure is held back so the launcher task is still awaited before
                      // the error is rethrown.
                      try { result = await gameCheck; } catch (Exception e) { failed = e; }
                      // Publishes the game result early, so the strip updates while the launcher
                      // check may still be running.
                      if (result != null && !IsDisposed && !updateCancellation.IsCancellationRequested) { gameUpdate = result; RefreshUpdateStrip(); }
                      // If the launcher check threw, this await rethrows it into the outer catch,
                      // so the status reads "Could not check updates" even though gameUpdate was
                      // already set.
                      await launcher;
                      if (failed != null) throw failed;
                      if (IsDisposed || updateCancellation.IsCancellationRequested) return;
                      gameUpdate = result;
                      // With updateAvailable the text is "Update available: X"; with nothing
                      // installed it is "Available: X"; otherwise it is "Up to date: X", where X
                      // is result.available.
                      updateStatus = result.updateAvailable ? "Update available: " + result.available : result.installed == null ? "Available: " + result.available : "Up to date: " + result.available;
                  }
              }
              else await launcher;
          }
          catch (Exception err) { updateStatus = "Could not check updates: " + err.Message; }
          finally { checkingUpdates = false; if (!IsDisposed && !updateCancellation.IsCancellationRequested) { RefreshUpdateStrip(); if (page != "Studio" && page != "Account" && page != "Redeem code" && page != "Reports") ShowPage(page, false); } }
      }

      /// <summary>
      /// Opens the downloads page with the game row showing the known available version, or a blank
      /// one. A check starts only when no result is known and no transfer runs; CheckGameUpdates
      /// catches its own errors, so nothing escapes this async void.
      /// </summary>
      [ObfuscationAttribute(Feature = "-rename", ApplyToMembers = false)]
      private async void StartGameUpdate()
      {
          downloadsDetail = true; showDownloadManagement = true;
          SetDownloadItem("GAME", "DC Aftermath", gameUpdate == null ? "" : gameUpdate.available, null, null);
          ShowPage("Downloads", true);
          if (gameUpdate == null && !transferring) await CheckGameUpdates(false);
      }

      [ObfuscationAttribute(Feature = "-rename", ApplyToMembers = false)]
      private async Task ChangeGameInstallFolder()
      {
          // Blocked while anything is checking, transferring or launching, for workspace builds,
          // and when signed out.
          if (transferring || checkingUpdates || launching || workspace != null || !account.SignedIn) return;
          using (var dialog = new Form())
          using (var label = new Label())
          using (var path = new TextBox())
          using (var browse = new Button())
          using (var ok = new Button())
          using (var cancel = new Button())
          {
              dialog.Text = "Change game install folder"; dialog.ClientSize = new Size(640, 190); dialog.StartPosition = FormStartPosition.CenterParent; dialog.FormBorderStyle = FormBorderStyle.FixedDialog; dialog.MaximizeBox = false; dialog.MinimizeBox = false; dialog.BackColor = Ink; dialog.ForeColor = Color.White;
              label.Text = "Choose a new game folder. Existing files and saves stay in their original folder.\nThe release will be checked again before installing."; label.Bounds = new Rectangle(16, 14, 608, 42);
              // Default path on the system drive, e.g. C:\Games\ModMachine\Games\DC Aftermath (under
              // Mono on Linux, whose system directory is empty, the root /).
              path.Text = Path.Combine(Path.GetPathRoot(Environment.SystemDirectory + Path.DirectorySeparatorChar), "Games", "ModMachine", "Games", "DC Aftermath"); path.Bounds = new Rectangle(16, 65, 500, 26); browse.Text = "Browse…"; browse.Bounds = new Rectangle(524, 63, 100, 28);
              // The picker opens at the path typed so far and writes back only when confirmed with
              // OK.
              browse.Click += (s, e) => { using (var dialogBrowser = new FolderBrowserDialog { Description = "Choose the game folder", SelectedPath = path.Text }) { if (dialogBrowser.ShowDialog(dialog) == DialogResult.OK) path.Text = dialogBrowser.SelectedPath; } };
              // Setting DialogResult on these buttons makes each one close the dialog with that
              // result.
              ok.Text = "Use folder & retry"; ok.Bounds = new Rectangle(340, 126, 170, 36); ok.DialogResult = DialogResult.OK; cancel.Text = "Cancel"; cancel.Bounds = new Rectangle(520, 126, 104, 36); cancel.DialogResult = DialogResult.Cancel;
              dialog.Controls.AddRange(new Control[] { label, path, browse, ok, cancel }); dialog.AcceptButton = ok; dialog.CancelButton = cancel;
              if (dialog.ShowDialog(this) != DialogResult.OK) return;
              // If SetGameFolder throws, its message is shown as the update status on the
              // downloads page and no check runs.
              try { SetGameFolder(path.Text); ShowPage("Downloads", true); await CheckGameUpdates(false); }
              catch (Exception ex) { updateStatus = ex.Message; ShowPage("Downloads", true); }
          }
      }

      [ObfuscationAttribute(Feature = "-rename", ApplyToMembers = false)]
      private async Task UninstallGame()
      {
          // Uses the same gate as the folder change, and the user must confirm; No is the default
          // button.
          if (!account.SignedIn || transferring || checkingUpdates || launching || workspace != null) return;
          if (MessageBox.Show(this, "Uninstall DC Aftermath?\n\nInstalled versions and downloaded game files will be removed. Saves, settings, editor maps and projects will be kept. Your ownership is unchanged; you can install again later.\n\n" + installFolder, "Uninstall game", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
          // Read before any files are removed, so the telemetry below still reports the version
          // that was uninstalled.
          string removedVersion = await GameVersionAsync(); string email = account.Email;
          transferring = true; uninstalling = true; transferCancellation = new CancellationTokenSource(); transferPercent = 0; transferSpeed = ""; transferStatus = "Uninstalling DC Aftermath…"; SetDownloadItem("GAME", "DC Aftermath", removedVersion); ShowPage("Downloads", true);
          // Created on the UI thread, so reports from the worker are posted back to it before
          // ApplyTransfer touches the controls; the speed text stays empty.
          IProgress<Tuple<string, int>> progress = new Progress<Tuple<string, int>>(value => ApplyTransfer(value.Item1, value.Item2, ""));
          try
          {
              await Task.Run(() => { using (var updater = new Updater(config, installFolder, CancellationToken.None, (s, p) => progress.Report(Tuple.Create(s, p)))) updater.UninstallGame(); });
              transferStatus = "DC Aftermath uninstalled · saves and settings kept"; transferPercent = 100;
              // Reached only when the uninstall did not throw, so a failed uninstall is not
              // reported as removed.
              await Task.Run(() => MachineTelemetry.Report(account, email, "mm_report_game_install", new { game = "brirorel", version = removedVersion, installed = false }));
          }
          catch (Exception ex) { transferStatus = "Uninstall could not finish: " + ex.Message; }
          finally { transferring = false; uninstalling = false; transferCancellation.Dispose(); transferCancellation = null; gameUpdate = null; }
          // gameUpdate was cleared in finally, so this recheck rebuilds the game state from
          // scratch, unless the window was set to close once the transfer ends.
          if (closeAfterTransfer) Close(); else { ShowPage("Downloads", true); await CheckGameUpdates(false); }
      }

      /// <summary>
      /// Launcher half of CheckGameUpdates, run on a worker thread. The signed launcher listing is
      /// recorded in platformUpdate and platformStatus, and nothing is applied here (false): the App
      /// updates page offers the listed build, and only its Update &amp; restart (or InstallGame)
      /// downloads it and starts the replacement, so a check never takes over the screen.
      /// </summary>
      private bool ApplyLauncherPackage(string directory)
      {
          // Shares updateCancellation with the game check.
          using (var updater = new Updater(config, directory, updateCancellation.Token, null))
          {
              LauncherRelease listed;
              try { listed = updater.CheckLauncher(); }
              catch (Exception error) { platformUpdate = null; platformStatus = "Could not check Mod Machine updates: " + error.Message; throw; }
              platformUpdate = listed;
              platformStatus = listed == null ? "Mod Machine is up to date" : "Available: " + listed.version;
              return false;
          }
      }

      /// <summary>
      /// Shows one progress report of a running transfer: the status line, its percent and the
      /// speed text, then refreshes the visible transfer controls.
      /// </summary>
      private void ApplyTransfer(string status, int percent, string speed)
      {
          transferStatus = status; transferPercent = percent; transferSpeed = speed;
          RefreshTransfer();
      }
  }
}
