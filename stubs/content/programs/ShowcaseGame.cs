// Stand-in for mods/showcase/Game.dll, the playable showcase game module shipped with the standalone
// Mod Machine Engine (Updater.PrepareStandaloneEngine checks it; MME.exe loads it).
namespace Showcase
{
    public static class Game
    {
        public static readonly string Name = "Mod Machine Engine showcase";
    }
}
