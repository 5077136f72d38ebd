/*
 * Routes the launcher's main action buttons: an account that doesn't own the game goes to code
 * redemption, a ready install launches, and everything else, including discovered mods and
 * utilities, goes to an install routine.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.IO.Compression;
using System.Management;
using System.Security.Cryptography;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;

namespace BRIROREL.Distribution
{
internal sealed partial class MachineLibrary : Form
{
    private async void InstallOrPlay()
    {
        // Unknown ownership (null) also redirects here, but a pending platform update skips the
        // ownership check.
        if (accountOwnsGame != true && platformUpdate == null) { ShowPage("Redeem code", true); return; }
        // Paused or failed downloads fall through to InstallGame instead of launching.
        if (Runtime() != null && !HasGameUpdate && platformUpdate == null && downloadOutcome != "paused" && downloadOutcome != "failed") { selected = null; Play(); return; }
        await InstallGame(false, false);
    }
    private async Task DiscoverHeroAction(CloudMod mod, bool game)
    {
        if (game) { selected = null; selectedRelease = null; await InstallGame(false, false); }
        else await InstallCloudMod(mod.id, false);
    }
    private async Task SignInThenRefreshTitle(string project)
    {
        if (accountOwnsGame == false) { ShowPage("Redeem code", true); return; }
        await RefreshOwnership(true);
        // The form may have closed or changed page during the await, so Discover is redrawn only
        // if still shown.
        if (!IsDisposed && page == "Discover") ShowPage("Discover", false);
    }
    private async Task ActUtility(UtilityEntry item) { selectedUtility = item.id; await UtilityAction(item, "install", false); }
}
}
