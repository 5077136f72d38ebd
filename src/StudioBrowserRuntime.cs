using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace BRIROREL.Distribution
{
    // Loads the bundled WebView2 Core/WinForms assemblies from resources and
    // unpacks the native loader into LocalAppData before loading it.
    internal static class StudioBrowserRuntime
    {
        private static bool installed;

        [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr LoadLibrary(string path);

        internal static void Install()
        {
            // The flag is set before the work, so a later call returns even if this one threw.
            if (installed) return;
            installed = true;

            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler((sender, args) =>
            {
                string name = new AssemblyName(args.Name).Name;
                // Returning null for other names lets their resolution fail as usual. Resource
                // names are the simple assembly name plus ".dll".
                if (name != "Microsoft.Web.WebView2.Core" && name != "Microsoft.Web.WebView2.WinForms") return null;

                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name + ".dll"))
                {
                    if (stream == null) return null;
                    using (MemoryStream bytes = new MemoryStream())
                    {
                        stream.CopyTo(bytes);
                        return Assembly.Load(bytes.ToArray());
                    }
                }
            });

            string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ModMachine", "WebView2", "1.0.3537.50");
            Directory.CreateDirectory(root);
            string loader = Path.Combine(root, "WebView2Loader.dll");
            // An existing file is reused unchanged and is not rewritten on later runs. The copy is
            // written beside it and moved in place once whole, so an interrupted copy is not reused.
            if (!File.Exists(loader))
            {
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("WebView2Loader.dll"))
                using (FileStream output = File.Create(loader + ".partial")) { stream.CopyTo(output); }
                File.Move(loader + ".partial", loader);
            }
            // Loading by full path puts the loader in the process before WebView2 asks for it by
            // name.
            if (LoadLibrary(loader) == IntPtr.Zero) throw new IOException("Could not load the Studio browser runtime.");
        }
    }
}
