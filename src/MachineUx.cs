/*
 * Provides the launcher's custom-painted WinForms controls, the installer window, and the
 * file-system steps behind installation and project checks. MachineSetup builds its window from
 * MachineLogo and MachineButton. On Install it passes the chosen folder to
 * MachineInstallation.Install, which stages a copy of the running executable and writes a marker
 * file so later runs recognise the folder. MachineInstallation also validates game folders and
 * finds an earlier game install by its own marker. It also decides whether a library holds native
 * gameplay mods, runs PowerShell scripts, and reads back a mod project's files with progress
 * before the package is validated.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace BRIROREL.Distribution {
/// <summary>
/// A flat progress bar: a dark background with a left-hand share filled in FillColor.
/// </summary>
sealed class MachineProgress : Control {
 /// <summary>
 /// Repaints only when the value actually changes, so repeated reports of the same percentage cost
 /// nothing.
 /// </summary>
 int value; public int Value { get { return value; } set { if (this.value == value) return; this.value = value; Invalidate(); } }
 public int Maximum = 100; public Color FillColor = Color.FromArgb(193, 245, 106);
 public MachineProgress() { DoubleBuffered = true; }
 protected override void OnPaint(PaintEventArgs e) {
  // Fill width is Width × Value / Maximum, with Value clamped to 0..Maximum and the divisor at
  // least 1; for Width 200, Value 30 and Maximum 100 the fill is 60 pixels, and Maximum 0 gives no
  // fill.
  e.Graphics.Clear(Color.FromArgb(24, 32, 39)); using (SolidBrush b = new SolidBrush(FillColor)) e.Graphics.FillRectangle(b, 0, 0, (float)(Width * Math.Max(0, Math.Min(Maximum, Value))) / Math.Max(1, Maximum), Height);
 }
}
/// <summary>
/// A button painted as a rounded rectangle, lightened under the mouse and outlined in the accent
/// colour while focused.
/// </summary>
sealed class MachineButton : Button {
 /// <summary>
 /// Set by mouse enter and leave; OnPaint uses it to lighten the fill by 10 percent.
 /// </summary>
 bool hover;
 /// <summary>
 /// UserPaint with double buffering hands all drawing to OnPaint without flicker on resize or
 /// hover.
 /// </summary>
 public MachineButton() {SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true); UseVisualStyleBackColor = false; FlatAppearance.BorderSize = 0;}
 /// <summary>
 /// Fills behind the rounded corners with the parent's colour so the corners blend into the
 /// surrounding form.
 /// </summary>
 protected override void OnPaintBackground(PaintEventArgs e) {using (SolidBrush b = new SolidBrush(Parent == null ? Color.FromArgb(9,12,14) : Parent.BackColor)) e.Graphics.FillRectangle(b, ClientRectangle);}
 /// <summary>
 /// Focus, enabled and hover changes alter the border or fill, so each one forces a repaint.
 /// </summary>
 protected override void OnGotFocus(EventArgs e){base.OnGotFocus(e); Invalidate();}
 protected override void OnLostFocus(EventArgs e){base.OnLostFocus(e); Invalidate();}
 protected override void OnEnabledChanged(EventArgs e){base.OnEnabledChanged(e); Invalidate();}
 protected override void OnMouseEnter(EventArgs e){hover = true; Invalidate(); base.OnMouseEnter(e);}
 protected override void OnMouseLeave(EventArgs e){hover = false; Invalidate(); base.OnMouseLeave(e);}
 protected override void OnPaint(PaintEventArgs e) {
  e.Graphics.Clear(Parent == null ? Color.FromArgb(9,12,14) : Parent.BackColor); e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
  // Inset by one pixel and shortened by three so the outline pen, up to 1.5 pixels wide, stays
  // inside the control.
  Rectangle r = new Rectangle(1,1,Width - 3,Height - 3);
  using (GraphicsPath p = new GraphicsPath()) {
   // Four 16-pixel arcs give corners of 8-pixel radius joined by straight edges.
   p.AddArc(r.Left,r.Top,16,16,180,90); p.AddArc(r.Right-16,r.Top,16,16,270,90); p.AddArc(r.Right-16,r.Bottom-16,16,16,0,90);
   p.AddArc(r.Left,r.Bottom-16,16,16,90,90); p.CloseFigure();
   // Disabled buttons take the dark panel colour whatever their BackColor.
   using (SolidBrush b = new SolidBrush(!Enabled ? Color.FromArgb(24, 32, 39) : (hover ? ControlPaint.Light(BackColor, .1F) : BackColor))) e.Graphics.FillPath(b, p);
   using (Pen pen = new Pen(Focused ? Color.FromArgb(193, 245, 106) : FlatAppearance.BorderColor, Focused ? 1.5F : 1)) e.Graphics.DrawPath(pen, p);
  }
  // Left-aligned text gets a 12-pixel left margin; centred text uses the whole rounded rectangle.
  if (TextAlign == ContentAlignment.MiddleLeft) r = new Rectangle(r.Left + 12, r.Top, r.Width - 18, r.Height);
  // NoPrefix shows ampersands literally, and EndEllipsis trims text that does not fit.
  TextRenderer.DrawText(e.Graphics, Text, Font, r, Enabled ? ForeColor : Color.Gray, (TextAlign==ContentAlignment.MiddleLeft?TextFormatFlags.Left:TextFormatFlags.HorizontalCenter) | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
 }
}
/// <summary>
/// Draws a fixed crop of the artwork, 10.5% in from the left and 23% down, 78.5% wide and 32% tall,
/// stretched over the control.
/// </summary>
sealed class MachineLogo : Control {
 public Image Artwork;
 protected override void OnPaint(PaintEventArgs e) { e.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic; e.Graphics.DrawImage(Artwork, (RectangleF)ClientRectangle, new RectangleF(Artwork.Width * .105F, Artwork.Height * .23F, Artwork.Width * .785F, Artwork.Height * .32F), GraphicsUnit.Pixel); }
}
/// <summary>
/// Paints artwork either cropped to fill the control (the default) or whole inside it with dark
/// bars (FitArtwork), optionally under a darkening gradient (Shade).
/// </summary>
sealed class MachineBanner : Control {
 public Image Artwork; public bool FitArtwork, Shade;
 public MachineBanner() {DoubleBuffered = true;}
 /// <summary>
 /// Shows the artwork in an image file, such as a project's branding\discover-main.png. The file is
 /// copied into a Bitmap so it is not held open, and the copy belongs to whoever disposes Image.
 /// With no file there is nothing to paint, so the banner stays hidden.
 /// </summary>
 public MachineBanner(string file) : this() { if (!string.IsNullOrEmpty(file) && File.Exists(file)) using (Image live = Image.FromFile(file)) Artwork = new Bitmap(live); Visible = Artwork != null; }
 /// <summary>
 /// The painted artwork. Setting it shows the banner, and clearing it hides the banner.
 /// </summary>
 public Image Image { get { return Artwork; } set { Artwork = value; Visible = value != null; Invalidate(); } }
 protected override void OnPaint(PaintEventArgs e) {
  // A zero-sized control has no area to scale the artwork into.
  if (Width <= 0 || Height <= 0) return;
  // Cover scaling: the larger ratio makes the artwork fill both dimensions, and sw × sh is the
  // source area that fits; for a 400×100 control and 800×400 artwork, scale is 0.5 and the source
  // is 800×200, so 100 rows are cropped from the top and from the bottom.
  float scale = Math.Max(Width / (float)Artwork.Width, Height / (float)Artwork.Height), sw = Width / scale, sh = Height / scale;
  e.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
  if (FitArtwork) {
   // Contain scaling uses the smaller ratio instead, so the whole image shows, centred on the
   // cleared background.
   scale = Math.Min(Width / (float)Artwork.Width, Height / (float)Artwork.Height); sw = Artwork.Width * scale; sh = Artwork.Height * scale;
   e.Graphics.Clear(Color.FromArgb(14, 20, 24)); e.Graphics.DrawImage(Artwork, new RectangleF((Width - sw)/2, (Height - sh)/2, sw, sh)); return;
  }
  // The source rectangle is centred in the artwork, so cropping removes equal amounts from
  // opposite edges.
  e.Graphics.DrawImage(Artwork, (RectangleF)ClientRectangle, new RectangleF((Artwork.Width - sw) / 2, (Artwork.Height-sh)/2, sw, sh), GraphicsUnit.Pixel);
  // The gradient runs downward (90 degrees) from nearly transparent to nearly opaque near-black.
  if (Shade) using (LinearGradientBrush b = new LinearGradientBrush(ClientRectangle, Color.FromArgb(15,9,12,14), Color.FromArgb(250,9,12,14), 90)) e.Graphics.FillRectangle(b, ClientRectangle);
 }
}
public static class MachineInstallation {
 /// <summary>
 /// Exact contents of .mod-machine-install, trailing newline included; Install refuses a marker
 /// that differs in any character.
 /// </summary>
 public const string Marker = "MOD_MACHINE_PLATFORM_V1\n";
 public static string ValidateGameFolder(string directory) {
  if (string.IsNullOrWhiteSpace(directory) || !Path.IsPathRooted(directory)) throw new IOException("Choose an absolute game folder path.");
  // The trailing separator is removed so the length checks measure the folder itself; a drive root
  // such as C:\ becomes "C:" (2 characters) and is rejected below.
  string current = Path.GetFullPath(directory.Trim()).TrimEnd(Path.DirectorySeparatorChar);
  if (current.Length > 48) throw new IOException("Choose a shorter game folder (48 characters or fewer), such as C:\\Games\\ModMachine\\Games\\DC Aftermath.");
  if (current.Length < 4) throw new IOException("Choose a game subfolder, not the drive root.");
  // Walks from the folder up through every existing ancestor, so a link anywhere on the path is
  // refused, not only at the leaf.
  for (DirectoryInfo item = new DirectoryInfo(current); item != null; item = item.Parent) if (item.Exists && (item.Attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("Choose a normal folder, not a linked folder.");
  if (File.Exists(current)) throw new IOException("Choose a folder, not a file.");
  // An existing folder must be empty; a folder that does not exist yet passes.
  if (Directory.Exists(current) && Directory.EnumerateFileSystemEntries(current).Any()) throw new IOException("Choose an empty folder. Existing game files and saves are not moved or deleted.");
  return current;
 }
 /// <summary>
 /// Appends ModMachine to a chosen parent unless the choice already ends in ModMachine or holds an
 /// install marker: D:\Games becomes D:\Games\ModMachine, while D:\Games\ModMachine is kept.
 /// </summary>
 public static string SuggestedDirectory(string selected) {
  string full = Path.GetFullPath(selected), leaf = Path.GetFileName(full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
  return string.Equals(leaf, "ModMachine", StringComparison.OrdinalIgnoreCase) || File.Exists(Path.Combine(full, ".mod-machine-install")) ? full : Path.Combine(full, "ModMachine");
 }
 /// <summary>
 /// Counts as an earlier game install only with an absolute path, a .brirorel-install file holding
 /// exactly the expected marker text, and a current.json beside it.
 /// </summary>
 static bool ExistingGame(string directory) {
  if (string.IsNullOrWhiteSpace(directory) || !Path.IsPathRooted(directory)) return false;
  string marker = Path.Combine(directory, ".brirorel-install");
  return File.Exists(marker) && File.ReadAllText(marker) == "BRIROREL_INSTALL_V1\n" && File.Exists(Path.Combine(directory, "current.json"));
 }
 /// <summary>
 /// Keeps a previous game folder that still passes ExistingGame; otherwise the game goes to
 /// Games\DC Aftermath under the platform folder.
 /// </summary>
 public static string GameDirectory(string platformDirectory, string previous = null) {
  return ExistingGame(previous) ? Path.GetFullPath(previous) : Path.Combine(Path.GetFullPath(platformDirectory), "Games", "DC Aftermath");
 }
 /// <summary>
 /// Copies the running launcher (source) into directory as ModMachine.exe and returns that path;
 /// the folder must be empty or already carry a valid marker.
 /// </summary>
 public static string Install(string source, string directory) {
  directory = Path.GetFullPath(directory); Directory.CreateDirectory(directory);
  // Checked after CreateDirectory so an existing linked folder is refused before anything is
  // written into it.
  if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0) throw new IOException("Choose a normal folder for Mod Machine.");
  string marker = Path.Combine(directory, ".mod-machine-install");
  if (!File.Exists(marker) && Directory.GetFileSystemEntries(directory).Length != 0) throw new IOException("Choose an empty folder or an existing Mod Machine installation.");
  if (File.Exists(marker) && File.ReadAllText(marker) != Marker) throw new IOException("Invalid Mod Machine installation marker.");
  string target = Path.Combine(directory, "ModMachine.exe");
  // Writing the marker before the copy means a failed copy leaves a folder that the next attempt
  // accepts as an existing installation rather than as a non-empty foreign folder.
  File.WriteAllText(marker, Marker);
  // When the launcher already runs from the target, there is nothing to copy and only the marker
  // is written.
  if (!string.Equals(Path.GetFullPath(source), target, StringComparison.OrdinalIgnoreCase)) {
   if (File.Exists(target)) {
    if ((File.GetAttributes(target) & FileAttributes.ReparsePoint) != 0) throw new IOException("Cannot replace a linked application file.");
    Version installed = new Version(System.Diagnostics.FileVersionInfo.GetVersionInfo(target).FileVersion), incoming = new Version(System.Diagnostics.FileVersionInfo.GetVersionInfo(source).FileVersion);
    // Equal versions are allowed, so reinstalling the same build replaces the file; only a
    // downgrade is refused.
    if (installed > incoming) throw new IOException("A newer Mod Machine is already installed.");
   }
   string staged = Path.Combine(directory, "ModMachine.installing.exe");
   // A leftover staged file blocks the install instead of being overwritten, since, as the message
   // says, another installer may be using it.
   if (File.Exists(staged)) throw new IOException("An unfinished Mod Machine install exists. Close other installers and remove ModMachine.installing.exe before retrying.");
   try {
    // CreateNew with no sharing gives this copy sole use of the staged file and fails if that file
    // appeared meanwhile.
    using (var output = new FileStream(staged, FileMode.CreateNew, FileAccess.Write, FileShare.None))
    using (var input = File.OpenRead(source)) input.CopyTo(output);
    // The new executable is fully written before it takes the target's place, by File.Replace over
    // an existing file or a move otherwise; on any failure the staged copy is deleted and the
    // error rethrown.
    if (File.Exists(target)) File.Replace(staged, target, null); else File.Move(staged, target);
   } catch { if (File.Exists(staged)) File.Delete(staged); throw; }
  }
  File.WriteAllText(marker, Marker);
  return target;
 }
 /// <summary>
 /// Quotes one process argument by the same rule as the updater's own starts.
 /// </summary>
 public static string Quote(string value) { return Updater.Quote(value); }
 /// <summary>
 /// True when a mod of the library carries native gameplay (a declared native-gameplay-v1 layer
 /// with its DLLs under overrides/definitions/Gameplay/Native): such a library needs the editor
 /// build relinked before it starts. Folders without a readable package are skipped.
 /// </summary>
 public static bool HasNativeGameplay(string library) {
  // A missing library has no mods, so the answer is false rather than an error.
  if (!Directory.Exists(library)) return false;
  foreach (string folder in Directory.GetDirectories(library)) {
   if (!File.Exists(Path.Combine(folder, "mod-package.json"))) continue;
   ModPackage package;
   // Only an IOException from the package read skips a folder; other exceptions reach the caller.
   try { package = MachineMods.ReadMetadata(folder); } catch (IOException) { continue; }
   // All three must hold: the declared extension api, the Native folder, and at least one DLL
   // directly inside it; null extensions count as none.
   if ((package.extensions ?? new ModExtension[0]).Any(e => e.api == "native-gameplay-v1") &&
       Directory.Exists(Path.Combine(folder, "overrides", "definitions", "Gameplay", "Native")) &&
       Directory.GetFiles(Path.Combine(folder, "overrides", "definitions", "Gameplay", "Native"), "*.dll").Length > 0) return true;
  }
  return false;
 }
 /// <summary>
 /// Runs a PowerShell script with its arguments and waits for it. Plain words and switches
 /// ("-Platform", "windows-x64") pass as they are so PowerShell binds them as parameters; anything
 /// else is quoted. Returns whether it finished with exit code 0; a machine without PowerShell gives
 /// false instead of an error.
 /// </summary>
 public static bool TryRunPowerShell(string script, params string[] arguments) {
  // An argument made only of letters, digits and hyphens passes bare, so -Platform binds as a
  // parameter name; an empty or spaced argument is quoted. The script's own folder is the working
  // directory, and no window is shown.
  var start = new System.Diagnostics.ProcessStartInfo("powershell.exe", "-NoLogo -NoProfile -ExecutionPolicy Bypass -File " + Quote(script) + (arguments.Length == 0 ? "" : " " + string.Join(" ", arguments.Select(a => a.Length > 0 && a.All(c => char.IsLetterOrDigit(c) || c == '-') ? a : Quote(a))))) { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Path.GetDirectoryName(Path.GetFullPath(script)) };
  // Blocks until the script exits; a Win32Exception, as when powershell.exe cannot be started,
  // becomes false, while other exceptions propagate.
  try { using (var process = System.Diagnostics.Process.Start(start)) { process.WaitForExit(); return process.ExitCode == 0; } }
  catch (System.ComponentModel.Win32Exception) { return false; }
 }
 /// <summary>
 /// Reads back every file of a mod project (the folder, or the folder of its project.json) except
 /// its userdata, reporting the share done to verified (0-100), then validates the package as a full
 /// read does. Cancelling stops between files.
 /// </summary>
 public static void VerifyWithProgress(string project, System.Threading.CancellationToken cancel, Action<int> verified, Action<string> status) {
  string folder = File.Exists(project) ? Path.GetDirectoryName(project) : project;
  // Ends with a separator so the prefix test skips the contents of userdata but not a sibling such
  // as userdata2.
  string userdata = Path.Combine(Path.GetFullPath(folder), "userdata") + Path.DirectorySeparatorChar;
  // The file list is taken once up front, so files added during the check are not read.
  string[] files = Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Where(f => !Path.GetFullPath(f).StartsWith(userdata, StringComparison.OrdinalIgnoreCase)).ToArray();
  status("Checking " + files.Length + " files…");
  var buffer = new byte[65536];
  for (int i = 0; i < files.Length; i++) {
   cancel.ThrowIfCancellationRequested();
   // Reads in 64 KiB blocks and checks for cancellation after each block, so a large file can also
   // be interrupted.
   using (var input = File.OpenRead(files[i])) while (input.Read(buffer, 0, buffer.Length) > 0) cancel.ThrowIfCancellationRequested();
   // The 100L product avoids int overflow; with 3 files the reports are 33, 66 and 100, and with
   // no files the loop reports nothing and never divides.
   verified((int)(100L * (i + 1) / files.Length));
  }
  // Full package validation runs only after every file has been read back; if it throws, the final
  // 100 is never reported.
  MachineMods.Read(folder);
  verified(100); status("Checked " + files.Length + " files.");
 }
}
/// <summary>
/// The installer window: a folder box, Browse and Install buttons, and a status label that also
/// shows any install error.
/// </summary>
sealed class MachineSetup : Form {
 readonly Image logo; readonly TextBox folder = new TextBox(); readonly Label status = new Label();
 public MachineSetup() {
  string version = Updater.LauncherVersion.ToString(3);
  Text = "Mod Machine Installer — v" + version; Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); ClientSize = new Size(770, 510); FormBorderStyle = FormBorderStyle.FixedSingle; MaximizeBox = false; StartPosition = FormStartPosition.CenterScreen; BackColor = Color.FromArgb(9, 12, 14); ForeColor = Color.White;
  Font = new Font("Segoe UI", 14, FontStyle.Regular, GraphicsUnit.Pixel);
  // The embedded logo is copied into a Bitmap so the resource stream can close; the form owns the
  // copy and disposes it in Dispose.
  using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("mod-machine-logo.png")) using (Image artwork = Image.FromStream(s)) logo = new Bitmap(artwork);
  Controls.Add(new MachineLogo { Artwork = logo, Bounds = new Rectangle(32, 26, 275, 50) });
  Controls.Add(new Label { Text = "INSTALLER v" + version, Bounds = new Rectangle(468, 40, 260, 28), TextAlign = ContentAlignment.MiddleRight, ForeColor = Color.Silver, AccessibleName = "Installer version " + version });
  Controls.Add(new Label { Text = "Install Mod Machine", Bounds = new Rectangle(32, 110, 700, 48), Font = new Font("Segoe UI", 28, FontStyle.Regular, GraphicsUnit.Pixel)});
  Controls.Add(new Label { Text = "Your home for sandbox games, mods and creation.\nDownload games separately from the Mod Machine library.", Bounds = new Rectangle(34, 170, 700, 58), ForeColor = Color.Silver});
  Controls.Add(new Label { Text = "PLATFORM INSTALL LOCATION", Bounds = new Rectangle(34, 251, 660, 23), ForeColor = Color.Silver});
  // The default install location is Programs\ModMachine under the user's local application data.
  folder.Text = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "ModMachine"); folder.SetBounds(34, 284, 550, 32); folder.BackColor = Color.FromArgb(24, 32, 39); folder.ForeColor = Color.White; folder.BorderStyle = BorderStyle.FixedSingle; Controls.Add(folder);
  // Browse runs the chosen parent through SuggestedDirectory, but the text box stays editable, and
  // its text is what Install uses.
  Button browse = ActionButton("Browse", new Rectangle(598, 278, 130, 38)); browse.Click += (s, e) => { using (FolderBrowserDialog dialog = new FolderBrowserDialog { SelectedPath = folder.Text, Description = "Choose a parent folder. ModMachine is added automatically; you can edit the final path." }) if (dialog.ShowDialog(this) == DialogResult.OK) folder.Text = MachineInstallation.SuggestedDirectory(dialog.SelectedPath); };
  status.Text = "Browse adds a ModMachine folder. Edit the path above to override.\nPlatform only; download games from the library after installation."; status.SetBounds(34, 336, 690, 55); status.ForeColor = Color.Silver; Controls.Add(status);
  Button install = ActionButton("Install Mod Machine", new Rectangle(34, 417, 245, 42)); install.BackColor = Color.FromArgb(193, 245, 106); install.ForeColor = BackColor;
  // Install, then create shortcuts on the desktop and in a Mod Machine Start-menu folder, then
  // start the installed copy and close; any exception along the way leaves the form open with its
  // message in the status label.
  install.Click += (s, e) => { try { string exe = MachineInstallation.Install(Application.ExecutablePath, folder.Text); DesktopIntegration.CreateMachine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), exe); DesktopIntegration.CreateMachine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Mod Machine"), exe); System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exe) { WorkingDirectory = Path.GetDirectoryName(exe), UseShellExecute = false }); Close(); } catch (Exception ex) { status.Text = ex.Message; } };
 }
 /// <summary>
 /// Each action button is a MachineButton added to the form here, so callers only wire its Click.
 /// </summary>
 Button ActionButton(string text, Rectangle rect) { MachineButton b = new MachineButton { Text = text, Bounds = rect, BackColor = Color.FromArgb(24, 32, 39), ForeColor = Color.White, FlatStyle = FlatStyle.Flat }; b.FlatAppearance.BorderColor = Color.FromArgb(43, 54, 63); Controls.Add(b); return b; }
 protected override void Dispose(bool disposing) {if (disposing) logo.Dispose(); base.Dispose(disposing);}
}
}
