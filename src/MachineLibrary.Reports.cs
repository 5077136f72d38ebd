/*
 * Handles the library's import flow, the one-time install telemetry report, and the per-account
 * problem-reports board, plus the small JSON and screenshot helpers the board uses. Slow work such
 * as package installs, RPC calls and telemetry runs on Task.Run, and the result is applied back on
 * the form. Before touching the UI, most callbacks check that the form is not disposed, that the
 * Reports page is still shown, that the signed-in email has not changed, and that
 * reportsGeneration still matches. RefreshReports fetches a page of reports and hands it to
 * RenderReports, which rebuilds the body through ReplacePage as three status lanes of cards.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BRIROREL.Distribution
{
    internal sealed partial class MachineLibrary : Form
    {
        /// <summary>
        /// A pick is treated as a mod package when it is a .mmmod.zip, a mod-package.json, or a
        /// project whose package field is set; short-circuiting means Read runs only for the last
        /// case. Packages are installed in the background against the runtime and the folders of
        /// existing package projects, and a missing runtime sends the user to updates instead. Any
        /// other project is recreated under libraryRoot from its name, kind and map, and a userdata
        /// folder beside it is copied across.
        /// </summary>
        async void ImportProject() { using (var d = new OpenFileDialog { Filter = "Mod Machine package or project|*.mmmod.zip;mod-package.json;project.json", Title = "Install a mod or add an existing project" }) { if (d.ShowDialog(this) != DialogResult.OK) return; if (d.FileName.EndsWith(".mmmod.zip", StringComparison.OrdinalIgnoreCase) || Path.GetFileName(d.FileName) == "mod-package.json" || MachineProjects.Read(d.FileName).package != null) { try { string runtime; string[] parents; string source; string selectedMod; runtime = Runtime(); if (runtime == null) { notice.Text = "Install BRIROREL first."; ManageUpdates(); return; } parents = projects.Where(x => MachineProjects.Read(x).package != null).Select(Path.GetDirectoryName).ToArray(); source = d.FileName; notice.Text = "Checking dependency access…"; selectedMod = await Task.Run(() => MachinePackage.InstallPath(source, runtime, libraryRoot, parents)); selected = selectedMod; ReloadProjects(); ShowPage("Library", true); } catch (Exception x) { notice.Text = "Mod installation failed: " + x.Message; } return; } var p = MachineProjects.Read(d.FileName); var created = MachineProjects.Create(libraryRoot, p.name, p.kind, p.map); var data = Path.Combine(Path.GetDirectoryName(d.FileName), "userdata"); if (Directory.Exists(data)) CopyData(data, Path.Combine(Path.GetDirectoryName(created), "userdata")); selected = created; ReloadProjects(); ShowPage("Library", true); } }
        /// <summary>
        /// Reports once per signed-in email, only outside a workspace and only when the marker file
        /// beside the executable holds exactly the expected text. The email is captured before any
        /// await so a mid-call account switch cannot change it. installReportedEmail is set only
        /// after success, so a swallowed failure leaves the report to be retried on a later call; a
        /// "Not installed" version still flushes queued telemetry but sends no report.
        /// </summary>
        async Task ReportInstall() { if (account.SignedIn && workspace == null && installReportedEmail != account.Email) { var email = account.Email; try { var marker = Path.Combine(Application.StartupPath, ".mod-machine-install"); if (File.Exists(marker) && File.ReadAllText(marker) == "MOD_MACHINE_PLATFORM_V1\n") { var version = await GameVersionAsync(); await Task.Run(() => { MachineTelemetry.Flush(account); if (version != "Not installed") MachineTelemetry.Report(account, email, "mm_report_game_install", new { game = "brirorel", version, installed = true }); }); installReportedEmail = email; } } catch (Exception) { } } }
        /// <summary>
        /// A generation of -1 skips the generation check; any other value must still equal
        /// reportsGeneration when the RPC returns, or the stale result is dropped. The toggle
        /// passed on flips between active and archived lists and resets the offset to zero before
        /// rebuilding the page.
        /// </summary>
        async void RefreshReports(bool archived = false, int generation = -1, string email = null) { try { var result = await Task.Run(() => account.RpcAs(email, archived ? "mm_my_archived_reports" : "mm_my_reports", new { offset = reportsOffset })); if (!IsDisposed && page == "Reports" && account.Email == email && (generation < 0 || generation == reportsGeneration)) RenderReports(result, archived, generation, email, () => { reportsArchived = !archived; reportsOffset = 0; ReportsPage(); }); } catch (Exception x) { if (!IsDisposed && (generation < 0 || generation == reportsGeneration) && account.Email == email) notice.Text = x.Message; } }
        /// <summary>
        /// A reply without a "reports" object renders an empty board rather than failing. The
        /// status "fixed" goes to lane 2 and "fixingCommunity" to lane 1; any other status,
        /// including a missing one, goes to lane 0. When the id is absent, the dictionary key
        /// stands in. Cards stack their controls top-down, so each Top depends on the control
        /// above, and the card height ends 16 below the actions row. Archived cards are read-only
        /// and offer no save. layoutBoard sizes lanes as max(240, (board width − 24) / 3): a board
        /// 1044 wide gives lanes 340 wide at 0, 352 and 704, while one 600 wide clamps to 240 and
        /// overflows into the scroller. Setting each card's width fires its Resize handler, which
        /// keeps inner controls 32 narrower. The board height is the tallest lane, at least 100.
        /// </summary>
        void RenderReports(string result, bool archived, int generation, string email, Action toggle) { var current = MachineJson.Read(new StringReader(result)) as Dictionary<string, object>; var reports = (current != null && current.ContainsKey("reports") ? current["reports"] as Dictionary<string, object> : null) ?? new Dictionary<string, object>(); var layout = new Panel { Dock = DockStyle.Fill }; var scroller = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(12, 0, 12, 84) }; var board = new Panel { Dock = DockStyle.Top }; scroller.Controls.Add(board); var actionpane = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, Dock = DockStyle.Top, Height = 44 }; var report = Primary("Report a new problem", (s, e) => ReportProblem(email: account.Email)); report.Width = 180; actionpane.Controls.Add(report); actionpane.Controls.Add(Link(archived ? "Back to reports" : "Show archived reports", toggle)); layout.Controls.Add(scroller); layout.Controls.Add(actionpane); page = "Reports"; ReplacePage(layout); string[][] sections = new[] { new[] { "new", "New report" }, new[] { "fixingCommunity", "Being fixed" }, new[] { "fixed", "Fixed" } }; var lanes = new FlowLayoutPanel[3]; for (var i = 0; i < 3; i++) { lanes[i] = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, Width = 340 }; lanes[i].Controls.Add(new Label { Text = sections[i][1], AutoSize = true, Font = new Font(Font.FontFamily, 10, FontStyle.Bold), Margin = new Padding(0, 0, 0, 8) }); board.Controls.Add(lanes[i]); } foreach (var item in reports) { var data = MachineJson.Dict(item.Value); var status = ReportField(data, "status", "new"); var lane = lanes[status == sections[2][0] ? 2 : status == sections[1][0] ? 1 : 0]; var id = ReportField(data, "id", item.Key); var card = new Panel { Width = 330, BackColor = Color.FromArgb(250, 250, 253), Margin = new Padding(0, 0, 0, 12) }; var picture = ReportField(data, "screenshot_path", "") == "" ? null : new PictureBox { Left = 16, Top = 16, Width = 298, Height = 150, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.FromArgb(238, 236, 250) }; if (picture != null) picture.Image = MachineImages.Load(ReportField(data, "screenshot_path", ""), 300, 150); var kind = ReportField(data, "kind", "Game"); var heading = new Label { Text = ReportField(data, "title", ""), Left = 16, Top = picture == null ? 16 : picture.Bottom + 10, Width = 298, Height = 22, Font = new Font(Font.FontFamily, 10, FontStyle.Bold), ForeColor = Color.FromArgb(17, 24, 39) }; var meta = new Label { Text = kind.ToUpperInvariant() + "  •  filed " + ReportField(data, "created_at", ""), Left = 16, Top = heading.Bottom + 4, Width = 298, Height = 18, Font = new Font(Font.FontFamily, 7.5f, FontStyle.Bold), ForeColor = Color.FromArgb(35, 100, 180) }; var text = new TextBox { Text = ReportField(data, "details", ""), Multiline = true, Left = 16, Top = meta.Bottom + 6, Width = 298, Height = 104, ReadOnly = archived, BorderStyle = BorderStyle.FixedSingle, BackColor = Color.FromArgb(247, 246, 252), ForeColor = Color.FromArgb(31, 41, 55) }; var reply = new Label { Text = ReportField(data, "response", "") == "" ? "No response yet." : "Response: " + ReportField(data, "response", ""), Left = 16, Top = text.Bottom + 6, Width = text.Width, AutoSize = false, Height = 36, TextAlign = ContentAlignment.TopLeft, Font = new Font(Font.FontFamily, 8), ForeColor = Color.FromArgb(60, 66, 84) }; var actions = new FlowLayoutPanel { Left = 16, Top = reply.Bottom + 10, Width = 298, Height = 44, FlowDirection = FlowDirection.LeftToRight }; if (!archived) actions.Controls.Add(Link("Save changes", async () => { try { var value = text.Text; await Task.Run(() => account.RpcAs(email, "mm_edit_my_report", new { id, body = value, delete = false })); if (page == "Reports" && account.Email == email) ReportsPage(); } catch (Exception x) { notice.Text = x.Message; } })); actions.Controls.Add(Link(archived ? "Restore report" : "Archive report", async () => { actions.Enabled = false; try { await Task.Run(() => account.RpcAs(email, "mm_archive_my_report", new { id, archive = !archived })); if (!IsDisposed && page == "Reports" && account.Email == email && generation == reportsGeneration) { reportsOffset = 0; ReportsPage(); } } catch (Exception x) { if (!IsDisposed && generation == reportsGeneration && account.Email == email) notice.Text = x.Message; } finally { if (!actions.IsDisposed) actions.Enabled = true; } })); actions.Controls.Add(Link("Delete report", async () => { if (MessageBox.Show(this, "Remove this report from your list and the review queue?", "Delete report", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return; try { await Task.Run(() => account.RpcAs(email, "mm_edit_my_report", new { id, body = "", delete = true })); if (page == "Reports" && account.Email == email) ReportsPage(); } catch (Exception x) { notice.Text = x.Message; } })); if (picture != null) card.Controls.Add(picture); card.Controls.Add(heading); card.Controls.Add(meta); card.Controls.Add(text); card.Controls.Add(reply); card.Controls.Add(actions); card.Height = actions.Bottom + 16; card.Resize += (s, e) => { heading.Width = card.Width - 32; meta.Width = card.Width - 32; text.Width = card.Width - 32; reply.Width = text.Width; actions.Width = card.Width - 32; if (picture != null) picture.Width = card.Width - 32; foreach (Control child in actions.Controls) child.Width = actions.Width; }; lane.Controls.Add(card); } Action layoutBoard = () => { int width = Math.Max(240, (board.Width - 2 * 12) / 3), height = 100; for (var i = 0; i < 3; i++) { lanes[i].Left = i * (width + 12); lanes[i].Width = width; int childHeight = 0; foreach (Control child in lanes[i].Controls) { child.Width = width; childHeight += child.Height + child.Margin.Vertical; } lanes[i].Height = childHeight; height = Math.Max(height, childHeight); } board.Height = height; }; board.Resize += (s, e) => layoutBoard(); layoutBoard(); }
        /// <summary>
        /// Returns the fallback when the dictionary is null, the key is absent, or the value is
        /// null or renders as an empty string; for example, a status of "" yields "new".
        /// </summary>
        static string ReportField(Dictionary<string, object> data, string key, string fallback) { object value; return data != null && data.TryGetValue(key, out value) && value != null && value.ToString() != "" ? value.ToString() : fallback; }
        /// <summary>
        /// A primary (accent) button that raises click with itself as the sender.
        /// </summary>
        Button Primary(string text, EventHandler click) { Button button = null; button = Button(text, () => click(button, EventArgs.Empty), 180, true); return button; }
        /// <summary>
        /// A text link; its action runs through Guard like a button's.
        /// </summary>
        Control Link(string text, Action action)
        {
            // The fixed width matches a card's inner width; the card's Resize handler later
            // overrides it to follow the card.
            var link = new LinkLabel { Text = text, AutoSize = false, Width = 298, Height = 28, LinkColor = Accent, ActiveLinkColor = Color.White, VisitedLinkColor = Accent, LinkBehavior = LinkBehavior.HoverUnderline, TextAlign = ContentAlignment.MiddleLeft, Margin = new Padding(0, 0, 10, 4) };
            link.LinkClicked += delegate { Guard(action); };
            return link;
        }
        /// <summary>
        /// Replaces the page body with one layout control sized to the visible body.
        /// </summary>
        void ReplacePage(Control layout)
        {
            // Each control is disposed rather than only removed, and the array snapshot is needed
            // because disposing detaches a control from the collection being enumerated.
            RefreshUpdateStrip();
            foreach (Control c in body.Controls.Cast<Control>().ToArray()) c.Dispose();
            body.Controls.Clear();
            // The body is a flow panel, which does not honour Fill; the height is set instead.
            layout.Dock = DockStyle.None;
            // For example, a body 500 high gives a layout 480 high, and a very short body still
            // gets 240.
            layout.Height = Math.Max(240, body.ClientSize.Height - 20);
            body.Controls.Add(layout);
            Fit();
        }
        /// <summary>
        /// Opens the new-report page for the account that opened the reports list.
        /// </summary>
        void ReportProblem(string email) { if (account.SignedIn && account.Email == email) NewReportPage(); else ReportsPage(); }
    }
    /// <summary>
    /// JSON read the way the rest of the launcher reads it (JavaScriptSerializer).
    /// </summary>
    internal static class MachineJson
    {
        /// <summary>
        /// Input over 1 MiB makes the serializer throw. JSON objects come back as
        /// Dictionary&lt;string, object&gt;, which is what Dict and RenderReports cast to.
        /// </summary>
        public static object Read(TextReader reader) { return new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = 1024 * 1024 }.DeserializeObject(reader.ReadToEnd()); }
        /// <summary>
        /// The value as a JSON object, or null when it is not one.
        /// </summary>
        public static Dictionary<string, object> Dict(object value) { return value as Dictionary<string, object>; }
    }
    /// <summary>
    /// Report screenshots for the reports board.
    /// </summary>
    internal static class MachineImages
    {
        /// <summary>
        /// Loads an image from a local path or an https address (at most 20 MiB) and returns a
        /// copy scaled to fit width by height, or null when it cannot be read.
        /// </summary>
        public static Image Load(string source, int width, int height)
        {
            // Any failure in download, file read or decoding ends in null, so a card keeps its
            // empty picture box.
            try
            {
                byte[] data;
                Uri uri;
                // Only https addresses are downloaded; any other source is tried as a local file
                // path and gives null when no such file exists.
                if (Uri.TryCreate(source, UriKind.Absolute, out uri) && uri.Scheme == Uri.UriSchemeHttps)
                {
                    var request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(uri);
                    // Redirects are not followed, and both the connect and the read-write timeouts
                    // are 20 seconds.
                    request.Timeout = 20000; request.ReadWriteTimeout = 20000; request.AllowAutoRedirect = false;
                    using (var response = request.GetResponse()) using (var stream = response.GetResponseStream()) using (var output = new MemoryStream())
                    {
                        var buffer = new byte[65536]; int read;
                        // The size check runs before each write, so the buffer never exceeds 20
                        // MiB (20,971,520 bytes); one chunk past that returns null.
                        while ((read = stream.Read(buffer, 0, buffer.Length)) > 0) { if (output.Length + read > 20 * 1048576L) return null; output.Write(buffer, 0, read); }
                        data = output.ToArray();
                    }
                }
                else if (File.Exists(source)) data = File.ReadAllBytes(source);
                else return null;
                // Image.FromStream needs its stream to stay open, so the image is drawn into a new
                // bitmap that remains usable after the stream and the source image are disposed.
                using (var stream = new MemoryStream(data)) using (var image = Image.FromStream(stream))
                {
                    // The scale is capped at 1, so small images are never enlarged: 1200×600 into
                    // 300×150 scales by 0.25 to 300×150, while 200×100 keeps its size.
                    double scale = Math.Min(1.0, Math.Min((double)width / image.Width, (double)height / image.Height));
                    // The minimum of 1 keeps very thin images valid; 3000×5 at scale 0.1 would
                    // otherwise get a height of 0.
                    var copy = new Bitmap(Math.Max(1, (int)(image.Width * scale)), Math.Max(1, (int)(image.Height * scale)));
                    using (var graphics = Graphics.FromImage(copy)) graphics.DrawImage(image, 0, 0, copy.Width, copy.Height);
                    return copy;
                }
            }
            catch (Exception) { return null; }
        }
    }
}
