/*
 * Declares the data shapes for release feeds, signed envelopes, manifests, chunks, install state
 * and update summaries, and the entry point that picks the launcher's mode. Main reads an embedded
 * JSON configuration into Config before any branch, so every mode sees the same settings. It then
 * matches the executable name and the argument list against fixed forms, in order, and opens
 * machine setup, launcher replacement, a game account window, the updater or the library. Any
 * exception from any branch ends in an error box and exit code 1.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace BRIROREL.Distribution
{
    public sealed class Config {
        public string product = "brirorel";
        public string serverFeedBaseUrl = "";
        public string studioApiUrl = "";
        public string engineFeedBaseUrl = "";
        public string engineInstallRoot = "";
        public string feedBaseUrl = "";
        public string channel = "stable";
        // Name given to the game as --player=<name> when the library starts it; none when unset.
        public string playerName;
        public string publicKeyModulus = "";
        public string publicKeyExponent = "AQAB";
    }
    public sealed class Envelope { public string payload; public string signature; }
    public sealed class ReleaseRef { public int sequence; public string release; public string manifestSha256; }
    public sealed class EngineRequirement { public string product; public string release; public int sequence; public int abi; public string manifestSha256; }
    public sealed class Head {
        public int schemaVersion;
        public int sequence;
        public string product;
        public string channel;
        public string release;
        public string manifestSha256;
        public string expiresUtc;
        public ReleaseRef[] releases;
    }
    public sealed class Chunk { public int size; public int downloadBytes; public string compressedSha256; }
    public sealed class DownloadPack { public int downloadBytes; public string[] chunks; }
    public sealed class Entry { public string path; public string sha256; public long size; public string[] chunks; }
    public sealed class Manifest {
        public int schemaVersion;
        public int sequence;
        public int minimumLauncherVersion;
        public int engineAbi;
        public EngineRequirement requiresEngine;
        public string product;
        public string channel;
        public string release;
        public string userdataLayout;
        public string releaseNotes;
        public Entry[] files;
        public Dictionary<string, Chunk> chunks;
        public Dictionary<string, DownloadPack> packs;
    }
    public sealed class Installed { public string current; public string previous; public int highestSequence; }
    public sealed class Result {
        public string release;
        public long downloadedBytes, reusedBytes, linkedBytes, copiedBytes;
        public List<string> appliedReleases = new List<string>();
    }
    public sealed class PendingRelease {
        public string release;
        public string notes;
        public int sequence;
        public long downloadBytes;
    }
    internal sealed class PlannedRelease { public Manifest manifest; public byte[] envelope; public string digest; }
    public sealed class UpdateInfo {
        public PendingRelease[] updates;
        public PendingRelease[] history;
        public ReleaseRef[] versions;
        public string installed;
        public string available;
        public string notes;
        public bool updateAvailable;
        public bool freshContent;
        public long downloadBytes;
        public long installedBytes;
    }
    internal sealed class LocalChunk { public string path; public long offset; }

    internal static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            // Set before any window or updater exists, so every later web request made through
            // ServicePointManager negotiates TLS 1.2.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            try {
                Config config;
                // If the resource is absent the stream is null and the StreamReader constructor
                // throws; the catch below reports it.
                using(var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("installer-config.json"))
                using(var reader = new StreamReader(stream))
                    config = new JavaScriptSerializer().Deserialize<Config>(reader.ReadToEnd());
                System.Windows.Forms.Application.EnableVisualStyles();
                System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
                // Setup runs either with no arguments under a matching executable name, or with
                // the single --install-machine flag. For example, ModMachine-Setup.exe and
                // ModMachine-Setup-1.2.3.exe match, but ModMachine-Setup-1.2.exe does not, because
                // the version needs three or four parts.
                if(args.Length == 0 && Regex.IsMatch(Path.GetFileNameWithoutExtension(System.Windows.Forms.Application.ExecutablePath), @"^ModMachine-Setup(?:-\d+\.\d+\.\d+(?:\.\d+)?)?$", RegexOptions.IgnoreCase)
                    || args.Length==1 && args[0]=="--install-machine") { System.Windows.Forms.Application.Run(new MachineSetup()); return 0; }
                // Exactly six arguments are required. args[1] and args[2] must parse as int and
                // long, and a FormatException here reaches the error box. args[4] is the install
                // folder, and the callback starts the given path with --install-dir and that
                // folder, without the shell.
                if(args.Length==6 && args[0]=="--replace-updater") {
                    using(var updater=new Updater(config,args[4],new CancellationToken(),null,null))
                    updater.ReplaceLauncher(System.Windows.Forms.Application.ExecutablePath,args[3],args[5],int.Parse(args[1]),long.Parse(args[2]),
                        new Action<string>(path => Process.Start(new ProcessStartInfo(path,"--install-dir "+Updater.Quote(args[4])){UseShellExecute=false})));
                    return 0;
                }
                // The pid must name a running process called BRIROREL, ignoring case.
                // GetProcessById throws for an unknown pid.
                if(args.Length==4 && args[0]=="--game-account") {
                    int pid=int.Parse(args[1]); var process=Process.GetProcessById(pid);
                    // The account name must be 1 to 80 characters of lower-case letters, digits
                    // and hyphens, starting with a letter or digit; for example "player-1" passes
                    // and "-x" fails.
                    if(!string.Equals(process.ProcessName,"BRIROREL",StringComparison.OrdinalIgnoreCase) || !Path.IsPathRooted(args[2]) || !Regex.IsMatch(args[3],@"^[a-z0-9][a-z0-9-]{0,79}$")) throw new ArgumentException("Invalid game connection.");
                    var library=new MachineLibrary(config,null,"Account"); library.ConnectGame(pid,Path.GetFullPath(args[2]),args[3]);
                    System.Windows.Forms.Application.Run(library); return 0;
                }
                // The launcher copy in a game folder (its ".brirorel-install" marker beside it, as
                // Updater.InstallLauncher writes it) is the updater: its "Update BRIROREL" shortcut's
                // --update opens the Downloads window for that folder.
                if(args.Length==1 && args[0]=="--update" && File.Exists(Path.Combine(Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath),".brirorel-install"))) { System.Windows.Forms.Application.Run(new Launcher(config)); return 0; }
                // Only the exact pair --install-dir <folder> counts as an installed start.
                bool installedPlay=args.Length==2 && args[0]=="--install-dir";
                // Besides that pair, the only accepted forms are no arguments, --play alone or
                // --update alone. Here --update alone means no install marker sits beside the
                // executable.
                if(!installedPlay && (args.Length>1 || (args.Length==1 && args[0]!="--play" && args[0]!="--update"))) throw new ArgumentException("Use --play to run BRIROREL or --update to open the updater.");
                // The folder is made absolute only for an installed start. --update opens the
                // Downloads view and every other form opens Library.
                System.Windows.Forms.Application.Run(new MachineLibrary(config,installedPlay ? Path.GetFullPath(args[1]) : null,args.Length==1 && args[0]=="--update" ? "Downloads" : "Library"));
                return 0;
            } catch(Exception error) {
                System.Windows.Forms.MessageBox.Show(error.Message,"Mod Machine",System.Windows.Forms.MessageBoxButtons.OK,System.Windows.Forms.MessageBoxIcon.Error);
                return 1;
            }
        }
    }
}
