// Stand-in support code, compiled into every stand-in program of stubs/content (BRIROREL.exe, MME.exe,
// DC2Server.exe, ModMachineServer.exe): writes what a run received (arguments, working folder, the
// environment the launcher sets) to a log file next to the program, so tests and people can read it.
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;

static class StandIn
{
    // Writes "<program>.run.log" next to the program: one block per run, appended.
    public static string Log(string program, string[] args, params string[] extra)
    {
        string folder = Path.GetDirectoryName(Path.GetFullPath(Assembly.GetEntryAssembly().Location));
        var text = new StringBuilder();
        text.AppendLine("run " + DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ") + " " + program + " pid " + System.Diagnostics.Process.GetCurrentProcess().Id);
        text.AppendLine("cwd " + Environment.CurrentDirectory);
        foreach (string arg in args) text.AppendLine("arg " + arg);
        var environment = Environment.GetEnvironmentVariables();
        foreach (string name in environment.Keys.Cast<string>().OrderBy(n => n, StringComparer.Ordinal))
            if (name.StartsWith("MOD_MACHINE_", StringComparison.Ordinal) || name == "PATH")
                text.AppendLine("env " + name + "=" + environment[name]);
        foreach (string line in extra) text.AppendLine(line);
        text.AppendLine("end");
        string log = Path.Combine(folder, program + ".run.log");
        File.AppendAllText(log, text.ToString());
        return folder;
    }

    // A run lasts BRIROREL_STANDIN_RUN_SECONDS seconds when that is set (so a launcher can watch a
    // running game), otherwise it ends at once.
    public static void Linger()
    {
        Thread.Sleep(RunSeconds() * 1000);
    }

    public static int RunSeconds()
    {
        int seconds;
        return int.TryParse(Environment.GetEnvironmentVariable("BRIROREL_STANDIN_RUN_SECONDS"), out seconds) && seconds > 0 ? Math.Min(seconds, 3600) : 0;
    }

    public static string Value(string[] args, string name)
    {
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i].StartsWith(name + "=", StringComparison.Ordinal)) return args[i].Substring(name.Length + 1);
            if (args[i] == name && i + 1 < args.Length) return args[i + 1];
        }
        return null;
    }

    // Loads the engine runtime the launcher put on PATH / MOD_MACHINE_ENGINE_RUNTIME and reports it.
    public static string Engine(string runtime)
    {
        if (String.IsNullOrEmpty(runtime)) return "engine none";
        string dll = Path.Combine(runtime, "ModMachineEngine.dll");
        if (!File.Exists(dll)) return "engine missing " + dll;
        var type = Assembly.LoadFrom(dll).GetType("ModMachine.Engine.Runtime", true);
        return "engine " + type.GetField("Release").GetValue(null) + " abi " + type.GetField("Abi").GetValue(null);
    }
}
