// Stand-in for downloads/BRIROREL-Setup.exe, the published Mod Machine launcher that the launcher
// listing (channels/launcher-<channel>.json) describes. The default feed lists this stand-in at the
// version of the built launcher, so the launcher finds itself current (Updater.CheckLauncher returns
// null). Updater.DownloadLauncher requires a .NET assembly whose version equals the listing's.
using System.Reflection;
[assembly: AssemblyVersion(BuildInfo.Version)]
static class Setup
{
    static int Main(string[] args)
    {
        System.Console.WriteLine("Mod Machine launcher stand-in " + BuildInfo.Version);
        return 0;
    }
}
