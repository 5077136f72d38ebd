/*
 * Builds three side-bar pages on the shared body panel: a paged bug-report board, a form for
 * filing a new report, and a Redeem Code page that lists the account's game access. Every redraw
 * clears the page and rebuilds all controls, and actions reload the page to show their result.
 * Report loads run the service call off the UI thread and bump reportsGeneration first. The
 * result, and every screenshot request it starts, is dropped if a newer load began, the page
 * changed or the signed-in email changed. Redeem messages persist in redeemMessage between
 * redraws.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using Drawing = System.Drawing;
using BRIROREL;
using BRIROREL.Distribution;
namespace BRIROREL.Distribution
{
    sealed partial class MachineLibrary : Form
    {
	/// <summary>
	/// The Bug Reports page of the side bar, and every reload of it: the reports board with its
	/// new-report, edit, archive and delete actions (LoadReports). MachineLibrary.AccountPage.cs's shorter list,
	/// RecentReportsPage, stays without a caller.
	/// </summary>
	void ReportsPage() { LoadReports(); }
	/// <summary>
	/// Builds the board from one page of up to 50 reports, starting at reportsOffset, from the
	/// active or archived list.
	/// </summary>
	async void LoadReports()
	{
		Clear(reportsArchived ? "Archived reports" : "Bug Reports", reportsArchived ? "Your archived reports - restore one to return it to your list" : "Bugs and feature requests - updates stay in Mod Machine");
		// The mode, generation and email are captured before the await, so later checks and every
		// button closure act for the list and account this load was started for.
		var archived = reportsArchived;
		// Each call invalidates all earlier loads still waiting, and the screenshot loads they
		// started, because those compare their generation to this counter.
		var generation = ++reportsGeneration;
		var email = account.Email;
		var loading = Label("Loading reports...", 900, 36, 12f, Muted);
		body.Controls.Add(loading);
		Fit();
		try
		{
			// The reply is a JSON object whose "rows" array deserializes to an ArrayList of
			// dictionaries; a missing "rows" key throws and is reported in the loading label.
			var response = await Task.Run(() => account.RpcAs(email, "mm_my_reports", new { offset = reportsOffset, limit = 50, archived = reportsArchived }));
			if (IsDisposed || generation != reportsGeneration || page != "Reports" || account.Email != email) return;
			var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
			var responseValue = serializer.Deserialize<Dictionary<string, object>>(response);
			var rows = (ArrayList)responseValue["rows"];
			// The loading label is removed only after a successful parse, so the catch block can
			// still write the error into it.
			body.Controls.Remove(loading);
			var buttons = Row(58);
			buttons.Controls.Add(Button("New report", delegate { SubmitReport(); }, 170, true));
			buttons.Controls.Add(Button("Refresh", delegate { ReportsPage(); }, 140, false));
			Button archiveToggle = Button(archived ? "Active reports" : "Archived reports", delegate
			{
				// The toggle flips relative to the captured mode and resets the offset, so the
				// other list opens at its first page.
				reportsArchived = !archived;
				reportsOffset = 0;
				ReportsPage();
			}, 180, false);
			archiveToggle.Enabled = true;
			buttons.Controls.Add(archiveToggle);
			// The board is still built when empty, and each lane then gets its own placeholder
			// below.
			if (rows.Count == 0) body.Controls.Add(Label(archived ? "No archived reports on this page." : "No reports on this page. Create a report here or press N in game.", 900, 50, 12f, Muted));
			var lanes = new FlowLayoutPanel[3]; string[] lane = { "Reported", "Pending", "Fixed" }; string[] sub = { "Submitted reports", "Accepted or awaiting information", "Resolved reports" };
			var board = new Panel { Width = 1040, Height = 100, Tag = "report-board", Margin = new Padding(0) };
			body.Controls.Add(board);
			for (int i = 0; i < 3; i++)
			{
				lanes[i] = new FlowLayoutPanel { Width = 330, Height = 100, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = false, Margin = new Padding(0), Tag = lane[i] };
				board.Controls.Add(lanes[i]);
				// Each lane's first two controls are always its header and subtitle; layoutBoard
				// and the empty-lane check below rely on that order.
				lanes[i].Controls.Add(Label(lane[i], 310, 32, 16f, Accent));
				lanes[i].Controls.Add(Label(sub[i], 310, 38, 10f, Muted));
			}
			Action layoutBoard = () =>
			{
				const int gap = 18, columns = 3;
				int available = board.ClientSize.Width;
				// With a 1040-pixel board: (1040 - 36) / 3 = 334, so lanes sit at left 0, 352 and
				// 704. A board narrower than 1026 pixels clamps lanes at 330 and they overflow.
				int width = Math.Max(330, (available - gap * (columns - 1)) / columns);
				int height = Math.Max(100, board.ClientSize.Height);
				for (int column = 0; column < columns; column++)
				{
					FlowLayoutPanel l = lanes[column];
					l.Width = width;
					l.Height = height;
					l.Left = column * (width + gap);
					l.Top = 0;
					// Cards and placeholders, whose Tag is not a string, shrink to the lane width
					// minus 18 (334 gives 316); the header and subtitle keep their size.
					foreach (Control cc in l.Controls) if (cc.Tag as string == null && cc != l.Controls[0] && cc != l.Controls[1]) cc.Width = width - 18;
					l.PerformLayout();
				}
			};
			board.Resize += delegate { layoutBoard(); };
			foreach (Dictionary<string, object> d in rows)
			{
				string id = Convert.ToString(d["id"]);
                string status = Convert.ToString(d["status"]);
                string fixedVersion = Convert.ToString(d["fixed_version"]);
                var card = new Panel { Width = 330, Height = 470, BackColor = PanelColor, Margin = new Padding(0, 0, 0, 18), Padding = new Padding(16) };
                // "fixed" goes to the Fixed lane, "accepted" and "needs_info" to Pending, and any
                // other status, such as "pending", to Reported.
                lanes[status == "fixed" ? 2 : status == "accepted" || status == "needs_info" ? 1 : 0].Controls.Add(card);
                // The service's "pending" reads as "reported" and "accepted" as "pending". For
                // example kind "bug" with status "needs_info" gives "BUG  /  NEEDS INFO", and a
                // fixed_version of "1.2" adds "  /  Fixed in 1.2".
                var headline = Convert.ToString(d["kind"]).ToUpperInvariant() + "  /  " + (status == "pending" ? "reported" : status == "accepted" ? "pending" : status).Replace('_', ' ').ToUpperInvariant() + (fixedVersion.Length > 0 ? "  /  Fixed in " + fixedVersion : "");
                Label heading = Label(headline, 290, 48, 11f, Accent);
				heading.Location = new Drawing.Point(16, 12);
                card.Controls.Add(heading);
                Label meta = Label(Convert.ToString(d["mod_id"]) + "  /  Reported in " + Convert.ToString(d["build"]), 290, 38, 10f, Muted);
				meta.Location = new Drawing.Point(16, 64);
				card.Controls.Add(meta);
				// The filing date, when the service gives one, ends the line under the headline.
				object filed; DateTime filedAt; if (d.TryGetValue("created_at", out filed) && DateTime.TryParse(Convert.ToString(filed), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out filedAt)) meta.Text += "  /  " + filedAt.ToLocalTime().ToString("g");
                bool hasImage = d.ContainsKey("has_screenshot") && Convert.ToBoolean(d["has_screenshot"]);
                PictureBox picture = null;
                if (hasImage)
                {
                    picture = new PictureBox { Left = 16, Top = 108, Width = 298, Height = 140, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Ink, Cursor = Cursors.Hand };
                    card.Controls.Add(picture);
                    // Started without awaiting, so cards appear at once and each screenshot fills
                    // in when its own call returns.
                    LoadReportImage(picture, id, email, generation);
                }
                int textLeft = 16, textTop = hasImage ? 258 : 108;
                // The screenshot adds 150 pixels: its 140-pixel height plus a 10-pixel gap, which
                // also pushes the text from 108 down to 258.
                card.Height = hasImage ? 620 : 470;
				var text = new TextBox { Text = Convert.ToString(d["body"]), MaxLength = 4096, Left = textLeft, Top = textTop, Width = card.Width - textLeft - 20, Height = 115, Multiline = true, BorderStyle = BorderStyle.None, ScrollBars = ScrollBars.Vertical, BackColor = PanelColor, ForeColor = Color.White, Font = new Font("Segoe UI", 11f) };
                card.Controls.Add(text);
                string message = Convert.ToString(d["admin_message"]);
                // This label also shows the errors from the card's buttons.
                var reply = Label(message.Length > 0 ? "From the team: " + message : "", card.Width - textLeft - 20, 50, 11f, Muted);
                reply.Location = new Drawing.Point(textLeft, textTop + 122);
                card.Controls.Add(reply);
                var actions = new FlowLayoutPanel { Left = 16, Top = textTop + 178, Height = 174, Width = card.Width - 32, WrapContents = false, FlowDirection = FlowDirection.TopDown };
                card.Controls.Add(actions);
                card.Resize += delegate { actions.Width = card.Width - 32; };
                // The edited text is sent on the UI thread and the whole page reloads on success;
                // a failure keeps the card and its edits.
                actions.Controls.Add(Button(status == "needs_info" ? "Send more information" : "Save text", delegate { try { account.RpcAs(email, "mm_report_user_update", new { id_request = id, body = text.Text.Trim() }); ReportsPage(); } catch (Exception error) { reply.Text = "Could not save the report: " + error.Message; } }, 210, true));
                // Sends the opposite of the current list's mode, so on success the card moves to
                // the other list.
                Button archive = Button(archived ? "Restore report" : "Archive report", delegate { try { account.RpcAs(email, "mm_my_report_status", new { id = id, archived = !archived }); ReportsPage(); } catch (Exception error) { reply.Text = "Report status: " + error.Message; } }, 170, false);
                archive.Enabled = true;
                actions.Controls.Add(archive);
				// Only a Yes in the confirmation sends the delete.
				actions.Controls.Add(Button("Delete report", delegate { if (!Ask("Delete this report from both your account and publisher console?", "Delete report")) return; try { account.RpcAs(email, "mm_delete_my_report", new { id = id }); ReportsPage(); } catch (Exception error) { reply.Text = "Report deletion: " + error.Message; } }, 170, false));
			}
            for (int c = 0; c < 3; c++)
                if (lanes[c].Controls.Count == 2)
                    lanes[c].Controls.Add(Label("No reports", 300, 45, 11f, Muted));
            // The board is as tall as its fullest lane, so every card shows and the page scrolls
            // to it; layoutBoard then gives each lane that height.
            int tallest = 100; foreach (var l in lanes) { int stacked = l.Padding.Vertical; foreach (Control cc in l.Controls) stacked += cc.Height + cc.Margin.Vertical; tallest = Math.Max(tallest, stacked); } board.Height = tallest;
            layoutBoard();
			var nav = Row(58);
			if (reportsOffset > 0) nav.Controls.Add(Button("Previous", delegate { reportsOffset = Math.Max(0, reportsOffset - 50); ReportsPage(); }, 140, false));
			// Next appears only after a full page of 50 rows, so when the total is an exact
			// multiple of 50 the last Next opens an empty page.
			if (rows.Count == 50) nav.Controls.Add(Button("Next", delegate { reportsOffset += 50; ReportsPage(); }, 140, false));
			Fit();
		}
		catch (Exception error)
		{
			// The error is shown only while this load is still the current one on the Reports
			// page.
			if (!IsDisposed && !loading.IsDisposed && generation == reportsGeneration && page == "Reports") loading.Text = "Could not load reports: " + error.Message;
		}
	}
		/// <summary>
		/// Fetches one report's screenshot in the background and places it on the card if the board
		/// that asked for it is still current.
		/// </summary>
		async void LoadReportImage(PictureBox picture, string id, string email, int generation)
		{
			// The box does not dispose the bitmap it shows, so it is disposed together with the
			// box.
			picture.Disposed += delegate { if (picture.Image != null) picture.Image.Dispose(); };
		try
		{
			string response = await Task.Run(() => account.RpcAs(email, "mm_my_report_image", new { p_id = id }));
			// The generation check also drops images for a board that was rebuilt, since each
			// rebuild disposes the old cards.
			if (picture.IsDisposed || generation != reportsGeneration || account.Email != email) return;
			var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
			string encoded = serializer.Deserialize<string>(response);
			// An empty reply means the report has no stored image, so the empty area is hidden.
			if (string.IsNullOrEmpty(encoded)) { picture.Hide(); return; }
			picture.Image = DecodeReportImage(encoded);
			picture.Click += delegate { PreviewReportImage(picture.Image); };
		}
		catch (Exception) { if (!picture.IsDisposed) { picture.Hide(); Button retry = null; retry = Button("Retry image", delegate { retry.Dispose(); picture.Show(); LoadReportImage(picture, id, email, generation); }, 150, false); if (picture.Parent != null) picture.Parent.Controls.Add(retry); } }
		}
	
		/// <summary>
		/// The form for a new report; a successful send returns to the first page of active
		/// reports.
		/// </summary>
		void SubmitReport()
		{
			Clear("New Report", "Tell the team what happened - DorreTo will be alerted");
			var email = account.Email;
			// Created once per visit to this page, so every submit attempt from it, including a
			// retry after a failure, sends the same client ID.
			var clientId = "launcher-" + Guid.NewGuid().ToString("N");
			ComboBox kind = Combo("Choose type...", new[] { "Bug report", "Feature request" });
			TextBox mod = Input("Game mod");
			TextBox text = Input("What happened?");
			text.Height = 160;
			text.Multiline = true;
			text.ScrollBars = ScrollBars.Vertical;
			kind.SelectedIndex = 0;
			// The attached image as returned by MachineTelemetry.ReportImage, shared by the
			// attach, remove and send handlers; empty means no image.
			string encoded = "";
			PictureBox picture = new PictureBox { Width = 520, Height = 300, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Ink, Visible = false, Cursor = Cursors.Hand };
			Label status = Label("Attach a screenshot or photo to help us understand the issue.", 900, 44, 11f, Muted);
			picture.Disposed += delegate { if (picture.Image != null) picture.Image.Dispose(); };
			body.Controls.Add(kind);
			body.Controls.Add(mod);
			body.Controls.Add(text);
			body.Controls.Add(picture);
			var photoActions = Row(58);
			photoActions.Controls.Add(Button("Attach image", delegate
			{
				using (OpenFileDialog dialog = new OpenFileDialog { Filter = "Images|*.png;*.jpg;*.jpeg;*.bmp", CheckFileExists = true })
				try
				{
					if (dialog.ShowDialog(this) != DialogResult.OK) return;
					// The size limit is checked before conversion: 20 * 1024 * 1024 = 20,971,520
					// bytes.
					if (new FileInfo(dialog.FileName).Length > 20 * 1024 * 1024) throw new Exception("Choose an image smaller than 20 MB.");
					string image = MachineTelemetry.ReportImage(dialog.FileName);
					// The preview is decoded from the converted string, so it shows what will be
					// sent. If decoding throws, the earlier attachment and preview stay.
					Drawing.Image preview = DecodeReportImage(image);
					if (picture.Image != null) picture.Image.Dispose();
					picture.Image = preview; encoded = image; picture.Visible = true; status.Text = "Image attached. It will be sent with this report."; Fit();
				}
				catch (Exception error) { status.Text = error.Message; }
			}));
			photoActions.Controls.Add(Button("Remove image", delegate { encoded = ""; if (picture.Image != null) picture.Image.Dispose(); picture.Image = null; picture.Hide(); status.Text = "No image attached."; Fit(); }, 150, false));
			body.Controls.Add(photoActions);
			body.Controls.Add(status);
			// Declared before assignment so the send handler can disable and re-enable its own
			// button.
			Button submit = null;
			submit = Act("Send report", async delegate
			{
				if (text.Text.Trim().Length == 0) { status.Text = "Describe the issue before submitting."; return; }
				if (mod.Text.Trim().Length == 0) { status.Text = "Enter the game or mod ID."; return; }
				// Disabled so one report is not sent twice; it is re-enabled only after a failure.
				submit.Enabled = false;
				// The inputs are read on the UI thread before the awaits; the background call uses
				// only these copies.
				var reportBody = text.Text.Trim();
				var reportMod = mod.Text.Trim();
				// The first item, selected by default, sends "bug"; the other sends "feature".
				var reportKind = kind.SelectedIndex == 0 ? "bug" : "feature";
				var image = encoded;
				try
				{
					string version = await GameVersionAsync();
					await Task.Run(() => account.RpcAs(email, "mm_submit_player_report", new { p_client_id = clientId, p_game = "brirorel", p_mod = reportMod, p_kind = reportKind, p_body = reportBody, p_build = version, p_map = "launcher", p_context = new { source = "Mod Machine", launcherVersion = Updater.LauncherVersion.ToString(3) }, p_screenshot = image }));
					// If the account changed while sending, the form stays as it is with the
					// button disabled.
					if (!IsDisposed && account.Email == email)
					{
						reportsOffset = 0;
						reportsArchived = false;
						ReportsPage();
					}
				}
				catch (Exception error) { if (!status.IsDisposed) { status.Text = "Not submitted: " + error.Message; submit.Enabled = true; } }
			});
			body.Controls.Add(submit);
			Fit();
		}

		/// <summary>
		/// Redraws the whole Redeem page; actions set redeemMessage and call this again to show
		/// their outcome.
		/// </summary>
		void RedeemPage()
		{
			Clear("Redeem Code", "Pick a mod pack or one fancy mod, then redeem your code");
			// redeemMessage has no initial value; no message is shown until an action sets one.
			if (redeemMessage == null) redeemMessage = "";
			if (!account.SignedIn)
			{
				if (redeemMessage.Length > 0) body.Controls.Add(Label(redeemMessage, 900, 68, 12f, Accent));
				body.Controls.Add(Label("Sign in to choose the account that will own this game. Signing in does not redeem a game code.", 900, 60, 12f, Muted));
				Row(58).Controls.Add(Button("Sign in", () => ShowPage("Account", true), 180, true));
				Fit();
				return;
			}
			TextBox activation = Input("Game activation code");
			body.Controls.Add(activation);

			Action redeemAction = async delegate
			{
				string value = activation.Text.Trim();
				// An empty code only sets a message and redraws; no request is made.
				if (value.Length == 0) { redeemMessage = "Enter your game activation code."; RedeemPage(); return; }
				await AccountAction(() =>
				{
					// The redeem call's JSON reply must have a "message" field; its text is
					// returned to AccountAction.
					var response = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<Dictionary<string, object>>(account.Rpc("mm_redeem", new { p_code = value }));
					return Convert.ToString(response["message"]);
				});
			};

			body.Controls.Add(Act("Activate requested game", redeemAction));
			
			var inventoryRow = Row(68);
			// Announced refresh: the page shows a checking message, which is cleared when the
			// check ends.
			Action refreshInventory = delegate { LoadGameAccess(true); };
			inventoryRow.Controls.Add(Button("Refresh game access", refreshInventory, 210));
			
			var inventory = account.Inventory;
			// The access list is read with the entitlement check after every account action; when
			// it was never read for this account, it is read once now and the page redrawn.
			if (inventory == null && inventoryRequestedFor != account.UserId) LoadGameAccess(false);
			var hasEntries = false;
			if (inventory != null)
			{
				foreach (var item in inventory)
				{
					// Entries lacking either key are skipped and do not count as access.
					if (!item.ContainsKey("type") || !item.ContainsKey("product_key")) continue;
					hasEntries = true;
					string itemType = item["type"] as string;
					if (itemType == "bundle")
					{
						object nameRaw;
						object basicRaw;
						// Without a name, the product key is shown instead.
						var name = item.TryGetValue("name", out nameRaw) ? Convert.ToString(nameRaw) : Convert.ToString(item["product_key"]);
						var bBasic = item.TryGetValue("basic", out basicRaw) && Convert.ToBoolean(basicRaw);
						body.Controls.Add(Label((bBasic ? "Included with your account: " : "Pack: ") + name, 900, 36, 13f));
						continue;
					}
					// Only bundles and products get a line. Entries of other types are still
					// counted by hasEntries, so they hide the empty message.
					if (itemType != "product") continue;
					object raw;
					var productKey = Convert.ToString(item["product_key"]);
					var name2 = item.TryGetValue("name", out raw) ? Convert.ToString(raw) : productKey;
					// A missing or null expiry shows nothing, and it is never shown for basic
					// access.
					var expiresText = item.TryGetValue("expires_at", out raw) && raw != null ? Convert.ToString(raw) : "";
					object basicRaw2;
					var basic = item.TryGetValue("basic", out basicRaw2) && Convert.ToBoolean(basicRaw2);
					var line = (basic ? "Included with your account: " : "Active subscription: ") + name2 + (expiresText.Length > 0 && !basic ? "  -  expires " + expiresText : "");
					body.Controls.Add(Label(line, 900, 36, 13f));
				}
			}
			if (!hasEntries) body.Controls.Add(Label("No active game access is attached to this Mod Machine account yet.", 900, 40, 11f, Muted));
			// Messages containing "added" are shown in SuccessColor; all others use Muted.
			if (redeemMessage.Length > 0) body.Controls.Add(Label(redeemMessage, 900, 44, 11f, redeemMessage.IndexOf("added") >= 0 ? SuccessColor : Muted));
			Fit();
		}

		// The account whose game-access list the Redeem page last asked for, so a failed read is
		// not repeated on every redraw.
		string inventoryRequestedFor;
		/// <summary>
		/// Re-checks the game entitlement, which also reads the access list, then redraws the
		/// Redeem page if it is still showing. With announce the page says it is checking and the
		/// message is cleared afterwards; otherwise only a failure replaces the message.
		/// </summary>
		async void LoadGameAccess(bool announce)
		{
			// Set before the first await, so a redraw during the check does not start a second
			// check for the same account.
			string user = inventoryRequestedFor = account.UserId;
			// Redraws at once so the checking message shows while the check runs.
			if (announce) { redeemMessage = "Checking game access…"; RedeemPage(); }
			string message = "";
			try
			{
				bool owns = await Task.Run(() => account.CheckEntitlement(MachineAccount.GameKey));
				// The result is kept only if the same user is still signed in.
				if (account.UserId == user) accountOwnsGame = owns;
			}
			catch (Exception error) { message = "Could not check game access: " + error.Message; }
			// The redraw is skipped if the form is gone, another page is showing, or an account
			// action is running.
			if (IsDisposed || page != "Redeem code" || accountBusy) return;
			// Without announce, a successful check keeps any earlier message; only a failure
			// replaces it.
			if (announce || message.Length > 0) redeemMessage = message;
			RedeemPage();
		}
		/// <summary>
		/// A text box showing placeholder as a hint while it is empty and unfocused; the caller
		/// adds it to the page.
		/// </summary>
		TextBox Input(string placeholder)
		{
			var box = new TextBox { Width = 520, Height = 32, MaxLength = 4096, BackColor = PanelColor, ForeColor = Color.White, BorderStyle = BorderStyle.FixedSingle, AccessibleName = placeholder, Margin = new Padding(0, 0, 0, 10) };
			// The hint is a child label that fills the box and covers it while shown; clicking it
			// moves focus into the box.
			var hint = new Label { Text = placeholder, Dock = DockStyle.Fill, ForeColor = Muted, BackColor = PanelColor, Cursor = Cursors.IBeam };
			hint.Click += delegate { box.Focus(); };
			box.Controls.Add(hint);
			// The hint shows only while the box is empty and unfocused, checked on every text and
			// focus change.
			EventHandler sync = delegate { hint.Visible = box.TextLength == 0 && !box.Focused; };
			box.TextChanged += sync; box.GotFocus += sync; box.LostFocus += sync;
			return box;
		}
		/// <summary>
		/// A drop-down list of items; placeholder names it for accessibility. The caller adds it
		/// and picks the selection.
		/// </summary>
		ComboBox Combo(string placeholder, string[] items)
		{
			// DropDownList lets the user pick only from items, not type free text.
			var box = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 280, BackColor = PanelColor, ForeColor = Color.White, FlatStyle = FlatStyle.Flat, AccessibleName = placeholder, Margin = new Padding(0, 0, 0, 10) };
			box.Items.AddRange(items);
			return box;
		}
		/// <summary>
		/// The page's main action button; the caller adds it.
		/// </summary>
		Button Act(string text, Action action) { return Button(text, action, 220, true); }
		/// <summary>
		/// Returns true only for Yes; No or closing the box returns false.
		/// </summary>
		bool Ask(string message, string title) { return MessageBox.Show(this, message, title, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes; }
		/// <summary>
		/// The colour of a success message (a code that added access): the accent green.
		/// </summary>
		static Color SuccessColor { get { return Accent; } }

		bool IsPublisher(string email)
		{
			// True only when the reply, trimmed of whitespace, is exactly true; any other text is
			// false and a failed call throws to the caller.
			return account.RpcAs(email, "mm_is_publisher", new { } ).Trim() == "true";
		}
    }
}
