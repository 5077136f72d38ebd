/*
 * Creates Windows shortcut files through the WScript.Shell COM object and draws cover artwork for
 * the launcher window. Create and CreateMachine each make one shell object, pass it to Shortcut
 * for every link they write, and release it in a finally block even if a shortcut fails. Shortcut
 * refuses to replace a reparse-point link, or a same-named shortcut aimed at another target, then
 * sets the link's properties and saves it. LauncherArtwork loads an embedded PNG once and crops it
 * to fill its client area on each paint.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace BRIROREL.Distribution
{
    static class DesktopIntegration
    {
        /// <summary>
        /// Late-bound COM access: the member is looked up by name at run time, and the flags pick
        /// method call, property read or property write.
        /// </summary>
        static object Call(object obj, string name, System.Reflection.BindingFlags flags,
            params object[] args)
        {
            return obj.GetType().InvokeMember(
                name, flags, null, obj, args);
        }

        public static void Create(string desktop, string launcher, string root)
        {
            // A null or empty desktop path fails here, before any folder or COM object is created.
            if (string.IsNullOrEmpty(desktop))
                throw new IOException(
                    "Windows could not locate your Desktop folder.");
            Directory.CreateDirectory(desktop);
            Type shell = Type.GetTypeFromProgID("WScript.Shell", true);
            object obj = Activator.CreateInstance(shell);
            try
            {
                // Both shortcuts use root as their working directory and icon folder, so the icon
                // location becomes root joined with "brirorel-play.ico" plus ",0".
                Shortcut(obj, desktop, "Play BRIROREL", launcher, root,
                    "--play", "Play BRIROREL offline", "brirorel-play.ico");
                Shortcut(obj, desktop, "Update BRIROREL", launcher, root,
                    "--update", "Check for BRIROREL updates or repair the installation",
                    "brirorel-update.ico");
            }
            finally { Marshal.FinalReleaseComObject(obj); }
        }

        public static void CreateMachine(string directory, string launcher)
        {
            Directory.CreateDirectory(directory);
            Type shell = Type.GetTypeFromProgID("WScript.Shell", true);
            object obj = Activator.CreateInstance(shell);
            try
            {
                // Working directory and icon both come from the launcher: for
                // C:\Games\ModMachine.exe, root is C:\Games and IconLocation becomes
                // C:\Games\ModMachine.exe,0. No arguments are passed.
                Shortcut(obj, directory, "Mod Machine", launcher,
                    Path.GetDirectoryName(launcher), "",
                    "Open the Mod Machine game library", Path.GetFileName(launcher));
            }
            finally { Marshal.FinalReleaseComObject(obj); }
        }

        static void Shortcut(object shell, string desktop, string name,
            string launcher, string root, string arguments, string description,
            string icon)
        {
            string path = Path.Combine(desktop, name + ".lnk");
            // Rejects a linked (reparse-point) .lnk rather than writing through it.
            if (File.Exists(path) && (File.GetAttributes(path) &
                FileAttributes.ReparsePoint) != 0)
                throw new IOException(
                    "Cannot replace a linked desktop shortcut: " + path);
            // CreateShortcut on an existing path loads that link, so its current TargetPath can be
            // checked below.
            object link = Call(shell, "CreateShortcut",
                System.Reflection.BindingFlags.InvokeMethod, path);
            try
            {
                if (File.Exists(path))
                {
                    string target = (string)Call(link, "TargetPath",
                        System.Reflection.BindingFlags.GetProperty);
                    // An existing Mod Machine shortcut may be overwritten whenever its target's
                    // file name is ModMachine.exe, in any folder and any letter case.
                    bool sameGame = name == "Mod Machine" &&
                        string.Equals(Path.GetFileName(target), "ModMachine.exe",
                        StringComparison.OrdinalIgnoreCase);
                    if (!sameGame && !string.Equals(target, launcher,
                        StringComparison.OrdinalIgnoreCase))
                        throw new IOException(
                            "The game is installed, but a different shortcut already " +
                            "uses '" + name + "'. Rename that shortcut, then run " +
                            "Install / Repair again.");
                }
                Call(link, "TargetPath", System.Reflection.BindingFlags.SetProperty,
                    launcher);
                Call(link, "Arguments", System.Reflection.BindingFlags.SetProperty,
                    arguments);
                Call(link, "WorkingDirectory", System.Reflection.BindingFlags.SetProperty,
                    root);
                Call(link, "Description", System.Reflection.BindingFlags.SetProperty,
                    description);
                Call(link, "IconLocation", System.Reflection.BindingFlags.SetProperty,
                    Path.Combine(root, icon) + ",0");
                Call(link, "Save", System.Reflection.BindingFlags.InvokeMethod);
                // Confirms the .lnk file exists after Save and raises IOException if it does not.
                if (!File.Exists(path))
                    throw new IOException(
                        "Windows did not save the desktop shortcut: " + path);
            }
            finally { Marshal.FinalReleaseComObject(link); }
        }
    }

    sealed class LauncherArtwork : Control
    {
        readonly Image artwork;

        public LauncherArtwork()
        {
            DoubleBuffered = true;
            // Copying into a new Bitmap lets the resource stream close, since an image from
            // Image.FromStream needs its stream kept open.
            using (System.IO.Stream stream = System.Reflection.Assembly
                .GetExecutingAssembly().GetManifestResourceStream(
                    "brirorel-cover.png"))
            using (Image source = Image.FromStream(stream))
                artwork = new Bitmap(source);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.InterpolationMode =
                System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            // Picks a full-height slice with the control's aspect ratio, centred horizontally. For
            // 1600x900 art in a 400x300 control: 900*400/300 = 1200 wide, starting at x = 200.
            // Math.Max avoids dividing by zero when the height is 0.
            float sourceWidth = artwork.Height * ClientSize.Width /
                (float)Math.Max(1, ClientSize.Height);
            var source = new RectangleF((artwork.Width - sourceWidth) / 2,
                0, sourceWidth, artwork.Height);
            e.Graphics.DrawImage(artwork, ClientRectangle, source,
                GraphicsUnit.Pixel);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                artwork.Dispose();
            base.Dispose(disposing);
        }
    }
}
