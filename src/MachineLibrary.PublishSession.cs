/*
 * Runs the publishing dialog for one community mod. A session holds the dialog, the target
 * (endpoint, owning account, package, receipt path, last version) and a status label. Its async
 * handlers load the publisher profile, show listing status, withdraw the mod or submit a new
 * snapshot, each moving network and file work onto Task.Run and writing failures into the label.
 * The busy flag stops these handlers and dialog closing from overlapping one another, and a
 * successful submit records the company name for its archive in a JSON file in the account's
 * project folder.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using System.Threading.Tasks;
using Web = Microsoft.Web.WebView2.WinForms.WebView2;
using System.Drawing.Drawing2D;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Web.Script.Serialization;
namespace BRIROREL.Distribution
{
    internal sealed partial class MachineLibrary : Form
    {
		/// <summary>
		/// CheckAccount throws unless the library's account is still signed in with the user id and
		/// email the target was opened with, so work started for one account cannot finish under
		/// another.
		/// </summary>
		sealed class PublishTarget { public Uri endpoint; public string owner, email; public ModPackage package; public string receiptFolder, receiptPath; public JavaScriptSerializer json; public string lastVersion; public MachineLibrary library; public string folder; public void CheckAccount() { if (!library.account.SignedIn || library.account.UserId != owner || library.account.Email != email) throw new IOException("Sign in to the original publishing account again."); } }
		sealed class PublishWindow { public Form dialog; }
		sealed partial class PublishSession {
		public PublishWindow window;
		public PublishTarget target;
		public Label state;
		public TextBox version, description, publisherInput;
		/// <summary>
		/// Set while RefreshStatus, TakeDown or Submit runs; a second call returns at once, and
		/// OnClosing cancels closing.
		/// </summary>
		public bool busy;
		public Action checkAccount;
		/// <summary>
		/// The result is dropped if the user id changed or the dialog was disposed during the
		/// fetch; a blank publisherName falls back to companyName, and the input is enabled only
		/// after a successful load.
		/// </summary>
		public async void LoadProfile(object s, EventArgs e) { try { string profile = await Task.Run(() => GetProfile()); if (target.library.account.UserId != target.owner || window.dialog.IsDisposed) return; var data = target.json.Deserialize<Dictionary<string, object>>(profile); publisherInput.Text = Convert.ToString(data["publisherName"]); if (string.IsNullOrWhiteSpace(publisherInput.Text)) publisherInput.Text = Convert.ToString(data["companyName"]); publisherInput.Enabled = true; } catch (Exception failure) { state.Text = failure.Message; } }
		/// <summary>
		/// Asks about lastVersion, escaped for the query string; with no release and no submission
		/// for version 1.2 the label reads "Not publicly listed." then "No submission for v1.2".
		/// </summary>
		public async void RefreshStatus() { if (busy) return; busy = true; try { checkAccount(); string token = target.library.account.Token(), result = await Task.Run(delegate { return PublisherRequest(target.endpoint, "/mods/" + target.package.id + "/status?version=" + Uri.EscapeDataString(target.lastVersion), token, null, null); }); checkAccount(); var data = target.json.Deserialize<Dictionary<string, object>>(result); Dictionary<string, object> release = data["release"] as Dictionary<string, object>, submission = data["submission"] as Dictionary<string, object>; state.Text = (release == null ? "Not publicly listed." : "Published to everyone · v" + release["version"]) + "\n" + (submission == null ? "No submission for v" + target.lastVersion : PublisherStatus(Convert.ToString(submission["status"])) + " · v" + submission["version"] + "\n" + submission["notes"]); } catch (Exception failure) { state.Text = failure.Message; } finally { busy = false; } }
		/// <summary>
		/// Asks for confirmation before anything else, posts an empty body to the withdraw route,
		/// and on success clears the library's cached catalog and resets its check time.
		/// </summary>
		public async void TakeDown() { if (busy || MessageBox.Show(window.dialog, "Remove this mod from the public catalog and cancel earlier pending submissions? Existing installations and your source project will remain.", "Take down community mod", MessageBoxButtons.OKCancel) != DialogResult.OK) return; busy = true; try { checkAccount(); string token = target.library.account.Token(); await Task.Run(delegate { return PublisherRequest(target.endpoint, "/mods/" + target.package.id + "/withdraw", token, new byte[0], null); }); checkAccount(); state.Text = "Taken down. Your project and release history are preserved."; target.library.discoverCatalog = null; target.library.discoverCheckedAt = DateTime.MinValue; } catch (Exception failure) { state.Text = failure.Message; } finally { busy = false; } }
		public async void Submit() {
			if (busy) return;
			busy = true; try {
				string company = publisherInput.Text, releasePublisher = company, releaseVersion = version.Text, releaseDescription = description.Text, archive, token;
				byte[] bytes, manifest;
				checkAccount();
				archive = await Task.Run(delegate { return target.library.account.RpcAs(target.email, "mm_get_publishing_profile", new { }); });
				checkAccount();
				// company becomes the value this RPC returns, and that value is what the receipt
				// and LocalMods record.
				company = await Task.Run(delegate { return target.library.account.RpcAs(target.email, "mm_save_publishing_profile", new { p_company_name = company, p_publisher_name = releasePublisher }); });
				string snapshot = await Task.Run(() => MachineStudio.Snapshot(target.folder, releaseVersion, releaseDescription, releasePublisher));
				// The snapshot is four newline-separated fields: archive path, base64 manifest,
				// version, description; the limit of 4 keeps newlines inside the description, so
				// "a.zip\nQUJD\n1.0\nx\ny" gives description "x\ny".
				string[] lines = snapshot.Split(new[] { '\n' }, 4);
				archive = lines[0]; manifest = Convert.FromBase64String(lines[1]); releaseVersion = lines[2]; releaseDescription = lines[3];
				bytes = await Task.Run(() => File.ReadAllBytes(archive));
				checkAccount();
				// The token is taken right after the account check so the upload goes out under
				// the verified account.
				token = target.library.account.Token();
				string result = await Task.Run(() => PublisherRequest(target.endpoint, "/submissions", token, bytes, manifest));
				checkAccount();
				// The receipt stores the hash of exactly the uploaded bytes and the submit time in
				// UTC round-trip ("o") format.
				File.WriteAllText(target.receiptPath, target.json.Serialize(new { modId = target.package.id, publisher = company, version = releaseVersion, userId = target.owner, sha256 = Updater.Hash(bytes), submittedAt = DateTime.UtcNow.ToString("o") }));
				Distribution.LocalMods.SavePublisher(target.library.account.ProjectDirectory, archive, company);
				// Later RefreshStatus calls ask about this newly submitted version.
				target.lastVersion = releaseVersion;
				var data = target.json.Deserialize<Dictionary<string, object>>(result);
				var submission = data["submission"] as Dictionary<string, object>;
				state.Text = "Published successfully." + (submission == null ? "" : "\nSubmission: " + PublisherStatus(Convert.ToString(submission["status"])) + " · v" + submission["version"]);
				target.library.discoverCatalog = null;
				target.library.discoverCheckedAt = DateTime.MinValue;
			} catch (Exception failure) { state.Text = failure.Message; } finally { busy = false; }
		}
		public void OnClosing(object s, FormClosingEventArgs e) { if (busy) e.Cancel = true; }
		/// <summary>
		/// Blocks on the RPC, so LoadProfile calls it through Task.Run.
		/// </summary>
		public string GetProfile() { return target.library.account.RpcAs(target.email, "mm_get_publishing_profile", new { }); }
		}
	}
	/// <summary>
	/// Remembers, for the local mod archives an account submitted, the company name each went out
	/// under: a JSON object in the account's folder, keyed by archive file name, replaced as a whole
	/// through a temporary file.
	/// </summary>
	internal static class LocalMods
	{
		public static void SavePublisher(string directory, string archive, string company)
		{
			string path = Path.Combine(directory, "local-mod-publishers.json");
			var serializer = new JavaScriptSerializer();
			// A missing file or a file holding JSON null both start from an empty dictionary.
			var entries = (File.Exists(path) ? serializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) : null) ?? new Dictionary<string, string>();
			// Keyed by file name alone, so archives with the same name in different folders share
			// one entry.
			entries[Path.GetFileName(archive)] = company;
			Directory.CreateDirectory(directory);
			string temp = path + ".tmp"; File.WriteAllText(temp, serializer.Serialize(entries));
			// File.Replace swaps the new content over an existing file; the first save moves the
			// temporary file into place.
			if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
		}
	}
}
