/*
 * Creates, deletes and takes down the user's own mods from the library form. The transferring,
 * launching and creatingStudioMod flags block overlapping operations: each action returns early
 * while one is set, and each sets one before its first await. The creation paths check the
 * signed-in account against values captured at the start, before and after each remote RPC. They
 * then create the project, install the native SDK next to the runtime, save settings, reload
 * projects and show the Library page. Failures are shown in notice.Text rather than thrown.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

#nullable enable
namespace BRIROREL.Distribution
{
    internal sealed partial class MachineLibrary : Form
    {
        /// <summary>
        /// Lets an event handler start ModThis without awaiting it; ModThis catches its own
        /// exceptions after the dialog, so none escape this async void.
        /// </summary>
        private async void StartModThis(string? source, CloudMod? cloud)
        {
            await ModThis(source, cloud);
        }

        private async Task ModThis(string? source, CloudMod? cloud)
        {
            if (transferring || launching || creatingStudioMod) return;
            // The third argument is true here and in the later re-check, so both checks use the
            // same mode.
            var what = ModThisUnavailable(source, cloud, true);
            if (what != null) { notice.Text = what; return; }
            // The name comes from the cloud mod if one is given, otherwise "DC Aftermath" for a
            // null source, otherwise the name read from the source project file.
            var name = cloud != null ? cloud.name : (source == null ? "DC Aftermath" : MachineProjects.Read(source).name);
            string modName;
            string publisher;
            // The dialog is disposed once the trimmed mod and publisher texts have been copied
            // out.
            using (var dialog = ModThisDialog(name, out var mod, out var studio))
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                modName = mod.Text.Trim();
                publisher = studio.Text.Trim();
            }
            // Set before the first await, so a repeated request returns at the guard above.
            creatingStudioMod = true;
            try
            {
                var email = account.Email;
                var owner = account.UserId;
                if (String.IsNullOrWhiteSpace(owner)) throw new IOException("Sign in again before creating this mod.");
                // Only the exact trimmed reply "true" counts as ownership; any other reply counts
                // as not owned.
                var granted = await Task.Run(() => account.RpcAs(email, "mm_has_game", new { p_game = "brirorel" }).Trim() == "true");
                // The account may sign out or switch while the RPC runs, so the email captured
                // before the await is compared again.
                if (!account.SignedIn || account.Email != email) throw new IOException("Sign in again before creating this mod.");
                // The ownership result is cached even when it is false, before the error is
                // thrown.
                accountOwnsGame = granted;
                if (!granted) throw new IOException("You must own the required game before using Mod this!.");
                var grantedPublisher = await Task.Run(() => account.RpcAs(email, "mm_is_publisher", new { }).Trim() == "true");
                if (!grantedPublisher || !account.SignedIn || account.Email != email) throw new IOException("An administrator must enable publisher access first.");
                // The availability check from before the dialog is repeated, because state may
                // have changed during the remote calls.
                what = ModThisUnavailable(source, cloud, true);
                if (what != null) { throw new IOException(what); }
                if (cloud != null)
                {
                    // For a cloud mod, the source becomes the project.json inside the folder
                    // MachineMods.Inside gives for that id under the library root.
                    source = Path.Combine(MachineMods.Inside(libraryRoot, cloud.id), "project.json");
                }
                // This is the last identity check before files are written, and it also compares
                // UserId against the captured owner.
                if (!account.SignedIn || account.Email != email || account.UserId != owner) throw new IOException("Sign in again before creating this mod.");
                // Passes the folders of every listed project that has a package, and records the
                // owner id captured at the start.
                selected = MachineStudio.CreateFrom(libraryRoot, modName, publisher, source,
                    projects.Where(f => MachineProjects.Read(f).package != null).Select(Path.GetDirectoryName), owner);
                MachineStudio.InstallNativeSdk(selected, Path.GetDirectoryName(Runtime())!);
                publisherName = publisher;
                SaveLibrarySettings();
                // The creation is done: the Library below is drawn with its buttons enabled again.
                creatingStudioMod = false;
                ReloadProjects();
                filter = "All";
                ShowPage("Library", true);
                notice.Text = "Created " + modName + " in User Created.";
            }
            catch (Exception failure) { notice.Text = failure.Message; }
            finally { creatingStudioMod = false; }
        }

        /// <summary>
        /// Deletes only a created mod with a package whose folder sits directly under this library
        /// root. It asks for confirmation first, and then always reloads the list.
        /// </summary>
        private async Task DeleteSelectedMod(string path)
        {
            if (transferring || launching || creatingStudioMod) return;
            var project = MachineProjects.Read(path);
            var folder = Path.GetDirectoryName(path)!;
            if (!IsLocalCreatedMod(path) || project.package == null) return;
            // Compares full paths case-insensitively. For example, a folder C:\Lib\MyMod passes
            // only when libraryRoot resolves to C:\Lib.
            if (!String.Equals(Directory.GetParent(folder)!.FullName, Path.GetFullPath(libraryRoot), StringComparison.OrdinalIgnoreCase))
            {
                notice.Text = "This mod lives in another local library. Delete it from its source launcher so dependency checks cover that library.";
                return;
            }
            // The second button is the default, so pressing Enter chooses No.
            var response = MessageBox.Show(this,
                "Permanently delete \"" + project.name + "\"?\n\nThis deletes the entire local mod folder, including your source files, changes and saved games.\n\nThis cannot be undone.\n\n" + folder,
                "Delete mod permanently", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
            if (response != DialogResult.Yes) return;
            // Reuses the transferring flag, so creation and other guarded actions return early
            // while files are deleted.
            transferring = true;
            string result;
            try
            {
                await Task.Run(() => MachineMods.DeleteCreated(libraryRoot, folder));
                if (selected == path) selected = null;
                result = "Deleted " + project.name + " permanently.";
            }
            catch (Exception failure) { result = "Could not finish deleting the mod: " + failure.Message; }
            finally { transferring = false; }
            // Reloads whether the deletion succeeded or not, so the list matches what is left on
            // disk.
            ReloadProjects();
            // The selection may name a project that is no longer listed, so it is dropped in that
            // case.
            if (selected != null && !projects.Contains(selected)) selected = null;
            SaveLibrarySettings();
            ShowPage("Library", true);
            notice.Text = result;
        }

        private void SavePublisher(TextBox publisher)
        {
            var name = publisher.Text.Trim();
            // An empty name and a name with any control character get the same message.
            if (name.Length == 0 || name.Any(char.IsControl))
            {
                notice.Text = "Enter your publisher name.";
                return;
            }
            publisherName = name;
            SaveLibrarySettings();
            notice.Text = "Studio info saved. Choose Mod this! on any game or mod.";
        }

        private void TemplateChanged(ComboBox template, TextBox name, PictureBox preview)
        {
            name.Text = MachineStudio.DefaultName((string)template.SelectedItem!);
            // Each known template name gets its own cover image; any other value falls back to the
            // default cover.
            preview.Image = (string)template.SelectedItem! == "blank" ? blankCover : (string)template.SelectedItem! == "Tanks" ? tanksCover : (string)template.SelectedItem! == "Buggy Racer" ? buggyCover : cover;
        }

        private async void CreateStudioMod(TextBox publisher, TextBox name, ComboBox template)
        {
            // As in ModThis, the flag is set before the first await, so a second click returns here.
            if (transferring || launching || creatingStudioMod) return;
            creatingStudioMod = true;
            try
            {
                // This path checks only publisher access, not game ownership, and compares the
                // UserId rather than the email after the await.
                var owner = account.UserId;
                if (String.IsNullOrWhiteSpace(owner)) throw new IOException("Sign in again before creating this mod.");
                var email = account.Email;
                var grantedPublisher = await Task.Run(() => account.RpcAs(email, "mm_is_publisher", new { }).Trim() == "true");
                if (!grantedPublisher || !account.SignedIn || account.Email != email) throw new IOException("An administrator must enable publisher access first.");
                publisherName = publisher.Text.Trim();
                if (!account.SignedIn || account.UserId != owner) throw new IOException("Sign in again before creating this mod.");
                selected = MachineStudio.Create(libraryRoot, name.Text, publisherName, (string)template.SelectedItem!,
                    projects.Where(f => MachineProjects.Read(f).package != null).Select(Path.GetDirectoryName), owner);
                MachineStudio.InstallNativeSdk(selected, Path.GetDirectoryName(Runtime())!);
                SaveLibrarySettings();
                // Cleared before reloading, as in ModThis, so the Library page is drawn with its
                // buttons enabled.
                creatingStudioMod = false;
                ReloadProjects();
                ShowPage("Library", true);
                notice.Text = "Created " + Path.GetDirectoryName(selected) + " — open the folder to hand it to your agent.";
            }
            catch (Exception failure) { notice.Text = failure.Message; }
            finally { creatingStudioMod = false; }
        }

        private async void ReturnFromPlay()
        {
            // Ownership is refreshed before the Studio page is drawn, so the page reflects the
            // result.
            await RefreshOwnership(true); ShowPage("Studio", true);
        }

        private static string PublisherMods(Uri endpoint, string? cursor, string token)
        {
            // A null cursor requests the first page; any other cursor is URL-escaped, so "a b"
            // becomes ?cursor=a%20b.
            return PublisherRequest(endpoint, "/publisher/mods" + (cursor == null ? "" : "?cursor=" + Uri.EscapeDataString(cursor)), token, null, null);
        }

        /// <summary>
        /// Any exception while reading the project or its metadata makes the path count as not the
        /// published source.
        /// </summary>
        private bool IsPublishedSource(string path, string owner, string id)
        {
            try
            {
                return IsLocalCreatedMod(path) && MachineProjects.ReadForDisplay(path).ownerUserId == owner
                    && MachineMods.ReadMetadata(Path.GetDirectoryName(path)!).id == id;
            }
            catch
            {
                return false;
            }
        }

        private async void PublishFrom(string source)
        {
            await PublishStudioMod(Path.GetDirectoryName(source)!);
        }

        private async void TakeDown(Uri endpoint, string owner, string id)
        {
            // Nothing is sent unless the user chooses OK.
            if (MessageBox.Show(this, "Remove the public listing and cancel pending submissions? Existing installs and your source remain.", "Take down", MessageBoxButtons.OKCancel) != DialogResult.OK) return;
            try
            {
                if (!account.SignedIn || account.UserId != owner) throw new IOException("Sign in to the original account.");
                var current = account.Token();
                // The token is read on the UI thread before the request runs in the background,
                // with an empty byte array as the body.
                await Task.Run(() => PublisherRequest(endpoint, "/mods/" + id + "/withdraw", current, new byte[0], null));
                // Clearing the catalog and setting the check time to DateTime.MinValue make the
                // cached discover data look never fetched.
                discoverCatalog = null;
                discoverCheckedAt = DateTime.MinValue;
                // Redraws the first Publishing page only when that page is the one showing.
                if (page == "Publishing") Publishing(null);
            }
            catch (Exception failure) { notice.Text = failure.Message; }
        }

        private void NextPublishing(string next)
        {
            // Loads the Publishing page at the cursor given by the previous page.
            Publishing(next);
        }
    }
}
