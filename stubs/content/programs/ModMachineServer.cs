// Stand-in for ModMachineServer.exe, the BRIROREL server utility's front end that Updater.OpenServer
// starts from the server release folder with --root "<release>" --config "<root>/userdata/server.json"
// and the engine on PATH. This managed program runs under Mono: it reads its config, checks that the
// dedicated server DC2Server.exe sits next to it, writes what it got to ModMachineServer.run.log next
// to itself, and exits (or waits BRIROREL_STANDIN_RUN_SECONDS first).
using System;
using System.IO;

static class Server
{
    static int Main(string[] args)
    {
        string root = StandIn.Value(args, "--root"), config = StandIn.Value(args, "--config");
        string configText = config != null && File.Exists(config) ? File.ReadAllText(config).Trim() : "missing";
        bool dedicated = root != null && File.Exists(Path.Combine(root, "DC2Server.exe"));
        string engine;
        try { engine = StandIn.Engine(Environment.GetEnvironmentVariable("MOD_MACHINE_ENGINE_RUNTIME")); } catch (Exception e) { engine = "engine error " + e.Message; }
        StandIn.Log("ModMachineServer", args, "root " + root, "config " + configText.Replace("\n", " "), "dedicated " + (dedicated ? "present" : "missing"), engine);
        StandIn.Linger();
        return dedicated ? 0 : 2;
    }
}
