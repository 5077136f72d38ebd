// Stand-in for ModMachineEngine.dll, the Mod Machine Engine runtime (product modmachine-engine, engine
// ABI 1) that games and the server load from the engine folder the launcher puts first on PATH.
// Compiled once per engine release with that release's name.
namespace ModMachine.Engine
{
    public static class Runtime
    {
        public static readonly string Release = BuildInfo.Release;
        public static readonly int Abi = 1;
    }
}
