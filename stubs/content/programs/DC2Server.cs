// Stand-in for DC2Server.exe, the dedicated BRIROREL server process of the server utility (the
// Updater refuses to update the server while a DC2Server or ModMachineServer process runs from it).
// This managed program runs under Mono: it writes its arguments and environment to DC2Server.run.log
// next to itself and exits (or waits BRIROREL_STANDIN_RUN_SECONDS first).
static class DedicatedServer
{
    static int Main(string[] args)
    {
        StandIn.Log("DC2Server", args);
        StandIn.Linger();
        return 0;
    }
}
