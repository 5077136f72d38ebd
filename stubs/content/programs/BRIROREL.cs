// Stand-in for BRIROREL.exe, the game's executable (Windows, native) that Updater.Play starts from
// releases/<digest>/ with --mod=<id> [--map=<map> --deployment-screen] and the engine on PATH.
// This managed program runs under Mono: it reads its arguments and environment, loads the game module
// named by game.json and the engine runtime it was given, writes all of it to BRIROREL.run.log next to
// itself (with the mod mount file .mod-machine-mount.json that MOD_MACHINE_RUNTIME_ROOT names, when a
// mod is started), and exits 0 (or waits BRIROREL_STANDIN_RUN_SECONDS first, playing: see Play).
// Under Mono a managed program is named after the runtime ("mono-sgen"), while the launcher knows the
// game's process by its name BRIROREL (the --game-account link, "close the game first"): on Linux the
// stand-in starts itself again, in the same process, under a copy of the runtime named BRIROREL.
using System;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.IO;
using System.Reflection;
using System.Web.Script.Serialization;
using System.Collections.Generic;

static class Game
{
    [DllImport("libc", SetLastError = true)]
    static extern int execv(string path, string[] argv);

    static int Main(string[] args)
    {
        RunAsBrirorel(args);
        string folder = Path.GetDirectoryName(Path.GetFullPath(Assembly.GetEntryAssembly().Location));
        string module = "module none", engine;
        try
        {
            var descriptor = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(folder, "game.json")));
            var type = Assembly.LoadFrom(Path.Combine(folder, (string)descriptor["module"])).GetType("Brirorel.GameModule", true);
            module = "module " + descriptor["module"] + " build " + type.GetField("Build").GetValue(null);
        }
        catch (Exception e) { module = "module error " + e.Message; }
        try { engine = StandIn.Engine(Environment.GetEnvironmentVariable("MOD_MACHINE_ENGINE_RUNTIME")); }
        catch (Exception e) { engine = "engine error " + e.Message; }
        StandIn.Log("BRIROREL", args, "mod " + StandIn.Value(args, "--mod"), "map " + StandIn.Value(args, "--map"), module, engine, Mount(Environment.GetEnvironmentVariable("MOD_MACHINE_RUNTIME_ROOT")));
        if (StandIn.RunSeconds() > 0)
            Play(Environment.GetEnvironmentVariable("MOD_MACHINE_PROJECT_USERDATA") ?? Path.Combine(folder, "..", "..", "userdata"), StandIn.Value(args, "--mod") ?? "brirorel", StandIn.RunSeconds());
        return 0;
    }

    static void RunAsBrirorel(string[] args)
    {
        if (!File.Exists("/proc/self/comm") || File.ReadAllText("/proc/self/comm").Trim() == "BRIROREL") return;
        // One copy per user and runtime build (told apart by its size).
        string mono = System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName;
        string runtime = Path.Combine(Path.GetTempPath(), "brirorel-standin-" + Environment.UserName + "-" + new FileInfo(mono).Length, "BRIROREL");
        if (!File.Exists(runtime))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(runtime));
            string staged = runtime + "." + System.Diagnostics.Process.GetCurrentProcess().Id;
            File.Copy(mono, staged, true);
            try { File.Move(staged, runtime); } catch (IOException) { File.Delete(staged); }
        }
        var argv = new List<string> { "BRIROREL", Path.GetFullPath(Assembly.GetEntryAssembly().Location) };
        argv.AddRange(args);
        argv.Add(null);
        execv(runtime, argv.ToArray());
    }

    // What the game writes while it runs, for the launcher's account link (MachineTelemetry): a
    // performance log, and once the launcher's session file for this process names a signed-in
    // account, one gameplay note (reported by the player, with its screenshot) and one career entry.
    static void Play(string userdata, string mod, int seconds)
    {
        var serializer = new JavaScriptSerializer();
        string data = Path.Combine(userdata, "mods", mod), sessions = Path.Combine(userdata, "mod-machine", "game-sessions");
        long started = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds;
        int pid = System.Diagnostics.Process.GetCurrentProcess().Id;
        Directory.CreateDirectory(Path.Combine(data, "performance"));
        File.WriteAllText(Path.Combine(data, "performance", "session-" + started + ".csv"), "kind,playing,focused,samples,wall_ms\nmean,1,1,600,16.5\nmean,0,1,120,33\n");
        bool reported = false;
        for (var end = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < end; System.Threading.Thread.Sleep(500))
        {
            if (reported) continue;
            Dictionary<string, object> session;
            try { session = serializer.Deserialize<Dictionary<string, object>>(File.ReadAllText(Directory.GetFiles(sessions, pid + "*.json").First())); }
            catch (Exception) { continue; }
            if (!Equals(session["signedIn"], true)) continue;
            string note = Path.Combine(data, "gameplay-notes", "note-" + started);
            Directory.CreateDirectory(note);
            using (var shot = new Bitmap(320, 180))
            {
                using (var graphics = Graphics.FromImage(shot)) graphics.Clear(Color.SteelBlue);
                shot.Save(Path.Combine(note, "screenshot.png"), System.Drawing.Imaging.ImageFormat.Png);
            }
            File.WriteAllText(Path.Combine(note, "note.json"), serializer.Serialize(new { reportOwner = session["email"], submitRequested = true, reportKind = "bug", text = "Stand-in report: the tank clips through the bridge.", build = "standin", map = "standin-map", targetLabel = "bridge" }));
            Directory.CreateDirectory(Path.Combine(data, "career", "queue"));
            File.WriteAllText(Path.Combine(data, "career", "queue", "run-" + started + ".json"), serializer.Serialize(new { owner = session["userId"], mode = "sp", source = "standin-run", xp = 120, skills = new { driving = 3 }, actions = new[] { "won-match" } }));
            reported = true;
        }
    }

    // The mount file MachineMods.Prepare wrote in the mod folder: its id, version, map and layers.
    static string Mount(string root)
    {
        if (String.IsNullOrEmpty(root)) return "mount none";
        try
        {
            var mount = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(root, ".mod-machine-mount.json")));
            var layers = (System.Collections.ArrayList)mount["layers"];
            return "mount " + mount["id"] + " " + mount["version"] + " map " + mount["map"] + " layers " + String.Join(" | ", layers.ToArray());
        }
        catch (Exception e) { return "mount error " + e.Message; }
    }
}
