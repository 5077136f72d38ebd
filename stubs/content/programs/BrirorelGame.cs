// Stand-in for the game module of BRIROREL (the DLL that game.json names and Updater.VerifyGameModule
// checks before each start). Compiled once per release with that release's build number.
namespace Brirorel
{
    public static class GameModule
    {
        public static readonly int Build = BuildInfo.Number;
        public static string Describe() { return "BRIROREL game module, build " + Build; }
    }
}
