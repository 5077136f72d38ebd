// Stand-in for BRIROREL.exe, the game's executable (Windows, native) that Updater.Play starts from
// releases/<digest>/ with --mod=<id> [--map=<map> --deployment-screen] and the engine on PATH.
// This managed program runs under Mono: it reads its arguments and environment, loads the game module
// named by game.json and the engine runtime it was given, writes all of it to BRIROREL.run.log next to
// itself (with the mod mount file .mod-machine-mount.json that MOD_MACHINE_RUNTIME_ROOT names, when a
// mod is started), and exits 0 (or waits BRIROREL_STANDIN_RUN_SECONDS first).
using System;
using System.IO;
using System.Reflection;
using System.Web.Script.Serialization;
using System.Collections.Generic;

static class Game
{
    static int Main(string[] args)
    {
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
        StandIn.Linger();
        return 0;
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
