// Stand-in for MME.exe, the standalone Mod Machine Engine front end that Updater.OpenStandaloneEngine
// starts from the engine release folder with --game-directory="<release>/mods/showcase".
// This managed program runs under Mono: it loads the engine next to it and the showcase game module
// named by <game-directory>/game.json, writes what it got to MME.run.log next to itself, and exits.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Web.Script.Serialization;

static class Mme
{
    static int Main(string[] args)
    {
        string folder = Path.GetDirectoryName(Path.GetFullPath(Assembly.GetEntryAssembly().Location));
        string game = StandIn.Value(args, "--game-directory"), showcase;
        try
        {
            var descriptor = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(game, "game.json")));
            var type = Assembly.LoadFrom(Path.Combine(game, (string)descriptor["module"])).GetType("Showcase.Game", true);
            showcase = "showcase " + type.GetField("Name").GetValue(null);
        }
        catch (Exception e) { showcase = "showcase error " + e.Message; }
        string engine;
        try { engine = StandIn.Engine(folder); } catch (Exception e) { engine = "engine error " + e.Message; }
        StandIn.Log("MME", args, "game-directory " + game, showcase, engine);
        StandIn.Linger();
        return 0;
    }
}
