/*
 * Builds the Studio page, which embeds the Studio web workspace in a WebView2 control and keeps
 * its session alive. LoadStudio first checks the Windows build and Studio access, installs the
 * native SDK into the user's own projects, starts the Studio service and renews the session, then
 * hands off to AttachStudioBrowser. That method sets the session cookie, opens the workspace and
 * handles the page's publish requests. A 20-second timer then renews the session, refreshes the
 * cookie and reloads the page when the session changes or the last navigation failed. The fields
 * studioSession, studioAccessTimer, studioRenewing and studioBrowser are shared between these
 * steps.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Linq;
using Microsoft.VisualBasic.FileIO;
using Microsoft.Win32.SafeHandles;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace BRIROREL.Distribution
{
    internal sealed partial class MachineLibrary : Form
    {
        async void LoadStudio()
        {
            // Without publisher access the current page is left as it is and only the notice
            // changes.
            if (!PublisherEnabled) { notice.Text = "Studio access is required."; return; }
            Clear("Studio", "Your mod, your conversation, your engine preview.");
            StudioWindowsCompatibility compatibility = StudioWindowsCompatibility.Read();
            if (!compatibility.MeetsMinimum)
            {
                // Known tells whether the version could be read at all, so the heading tells an
                // outdated build apart from a failed check.
                body.Controls.Add(Label(compatibility.Known ? "Windows update required for Studio" : "Studio could not check your Windows version", 900, 40, 18, Accent));
                body.Controls.Add(Label("Detected: " + compatibility.Description, 900, 44, 12, Color.White));
                body.Controls.Add(Label("Studio's protected agent requires Windows 11 24H2 build 26100.9278 or newer, or 25H2 build 26200.9278 or newer.\n\nOpen Windows Update, install the available feature and cumulative updates, then restart your PC and reopen Studio. On a managed PC, ask your administrator for the update.\n\nYour mods and conversations are saved. Installing or playing games is still available.", 900, 190, 12, Muted));
                FlowLayoutPanel buttons = Row(58);
                buttons.Controls.Add(Button("Open Windows Update", delegate
                {
                    Process.Start(new ProcessStartInfo("ms-settings:windowsupdate") { UseShellExecute = true });
                }, 220, true));
                buttons.Controls.Add(Button("Show Windows version", delegate
                {
                    Process.Start(new ProcessStartInfo("winver.exe") { UseShellExecute = true });
                }, 220, false));
                // Runs the whole check again from the start, so a PC updated while the app is open
                // can get in without restarting it.
                buttons.Controls.Add(Button("Check again", delegate { LoadStudio(); }, 140, false));
                notice.Text = compatibility.Known ? "Studio needs a newer Windows build." : "Windows version check unavailable; use Show Windows version.";
                Fit();
                return;
            }
            // Disposing each control, and not only clearing the collection, frees the native
            // handles of whatever the page held before the connected view is built.
            foreach (Control control in body.Controls.Cast<Control>().ToArray()) control.Dispose();
            body.Controls.Clear();
            FlowLayoutPanel row = Row(38);
            row.Controls.Add(Button("Studio settings", delegate { SettingsPage(); }, 150, false));
            row.Controls.Add(Button("Reconnect", delegate { LoadStudio(); }, 130, false));
            // Owner and email are captured before any await, so every later check compares against
            // the account that opened the page.
            string owner = account.UserId;
            string email = account.Email;
            Label status = Label(compatibility.Description + " · Connecting to Studio…", 900, 50, 12, Muted);
            body.Controls.Add(status); Fit();
            try
            {
                // The access check runs on the thread pool so the UI stays responsive while it
                // waits.
                bool accessEnabled = await Task.Run<bool>(delegate { return StudioAccess.Check(); });
                if (!accessEnabled) throw new IOException("Studio access is disabled. Contact your administrator.");
                // When Runtime returns an empty path, the SDK install is skipped and the service
                // still starts.
                string runtime = Runtime();
                if (!string.IsNullOrEmpty(runtime))
                {
                    foreach (string folder in projects)
                    {
                        MachineProject item = MachineProjects.Read(folder);
                        // Only projects the user created and owns get the SDK, copied from the
                        // runtime's own folder.
                        if (item.userCreated && item.ownerUserId == owner) MachineStudio.InstallNativeSdk(folder, Path.GetDirectoryName(runtime));
                    }
                }
                // The service is ensured before the session is renewed, and the renewal needs the
                // running service.
                await EnsureStudioService(owner);
                await RenewStudioSession(owner, email);
                // The awaits above can outlast the page: the form may be closed or the user may
                // have moved to another page, and then nothing is attached.
                if (IsDisposed || page != "Studio" || status.IsDisposed) return;
                StudioBrowserRuntime.Install();
                await AttachStudioBrowser(status, owner, email, compatibility.Description);
            }
            catch (Exception ex)
            {
                // Web errors are replaced with a sign-in hint; any other error shows its own
                // message.
                if (!status.IsDisposed) status.Text = "Studio could not open. " + (ex is WebException ? "Sign in again and check Studio access." : ex.Message);
            }
        }

        async Task AttachStudioBrowser(Control message, string owner, string email, string windowsDescription)
        {
            string workspaceUrl = studioEndpoint + "/?embedded=1";
            // A location handed over by Navigate (such as a started job's page) opens instead of
            // the workspace start page, once.
            if (studioLocation != null) { workspaceUrl = studioLocation + (studioLocation.IndexOf('?') < 0 ? "?" : "&") + "embedded=1"; studioLocation = null; }
            MachineProject selectedProject = selected == null ? null : MachineProjects.ReadForDisplay(selected);
            // The folder is added only for a selected mod the current owner created. Because
            // workspaceUrl already carries "?embedded=1", appending with "&" keeps the query
            // valid.
            if (selectedProject != null && selectedProject.userCreated && selectedProject.ownerUserId == owner)
                workspaceUrl += "&modFolder=" + Uri.EscapeDataString(Path.GetDirectoryName(Path.GetFullPath(selected)));
            // The viewport starts one pixel tall, and its width is clamped to at least 1 even when
            // the body is narrower than its 28-pixel margin.
            WebView2 browser = new WebView2 { Width = Math.Max(1, body.ClientSize.Width - 28), Height = 1, Margin = new Padding(0), Tag = "studio-viewport" };
            body.Controls.Add(browser); Fit();
            // Each owner gets a separate WebView2 profile folder, so cookies and storage never mix
            // between accounts on one PC.
            string userData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ModMachine", "StudioBrowser", owner);
            CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(null, userData, null);
            // Creating the environment and the core can take a while, and the control may be
            // disposed in the meantime.
            if (browser.IsDisposed) return;
            await browser.EnsureCoreWebView2Async(environment);
            if (browser.IsDisposed) return;
            CoreWebView2 core = browser.CoreWebView2;
            bool reloadNeeded = false;
            core.NavigationCompleted += delegate (object sender, CoreWebView2NavigationCompletedEventArgs args)
            {
                // HTTP 4xx and 5xx count as failures just like network errors; the flag is only
                // read and cleared by the renewal timer.
                reloadNeeded = !args.IsSuccess || args.HttpStatusCode >= 400;
            };
            core.Settings.AreDevToolsEnabled = false; core.Settings.AreDefaultContextMenusEnabled = false; core.Settings.IsStatusBarEnabled = false;
            core.NavigationStarting += BrowserNavigation;
            // Marking the request handled without supplying a window means no pop-up is opened.
            core.NewWindowRequested += delegate(object sender, CoreWebView2NewWindowRequestedEventArgs args) { args.Handled = true; };
            core.WebMessageReceived += async delegate (object sender, CoreWebView2WebMessageReceivedEventArgs args)
            {
                try
                {
                    Uri source = null;
                    // Messages are ignored unless they come from the Studio origin and the same
                    // account is still signed in.
                    if (!Uri.TryCreate(args.Source, UriKind.Absolute, out source) || source.GetLeftPart(UriPartial.Authority) != studioEndpoint || !account.SignedIn || account.UserId != owner) return;
                    Dictionary<string, object> request = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(args.WebMessageAsJson);
                    // Publishing is the only action handled; anything else is dropped without a
                    // reply.
                    if (!request.ContainsKey("action") || Convert.ToString(request["action"]) != "publish-mod") return;
                    string folder = Path.GetFullPath(Convert.ToString(request["folder"]));
                    string projectPath = Path.Combine(folder, "project.json");
                    // Library entries are project.json paths. The requested folder must match one
                    // after full-path resolution, compared case-insensitively, so "C:\Mods\A"
                    // matches an entry "c:\mods\a\project.json".
                    if (!projects.Exists(delegate(string p) { return string.Equals(Path.GetFullPath(p), projectPath, StringComparison.OrdinalIgnoreCase); })) throw new IOException("Select this mod in your Mod Machine library before publishing.");
                    MachineProject project = MachineProjects.Read(projectPath);
                    // Errors thrown here reach the catch below and are sent back to the page as a
                    // publish-result message.
                    if (!project.userCreated || project.ownerUserId != owner) throw new IOException("Only mods owned by your account can be published.");
                    await PublishStudioMod(folder);
                    // The reply carries whatever the notice shows once publishing has finished.
                    if (!browser.IsDisposed) core.PostWebMessageAsJson(new JavaScriptSerializer().Serialize(new { action = "publish-result", message = notice.Text }));
                }
                catch (Exception ex)
                {
                    if (!browser.IsDisposed)
                        core.PostWebMessageAsJson(new JavaScriptSerializer().Serialize(new { action = "publish-result", message = ex.Message }));
                }
            };
            // Every permission the page asks for, such as camera or location, is refused.
            core.PermissionRequested += delegate(object sender, CoreWebView2PermissionRequestedEventArgs args) { args.State = CoreWebView2PermissionState.Deny; };
            CoreWebView2Cookie cookie = core.CookieManager.CreateCookie("mm_studio", studioSession, "127.0.0.1", "/");
            cookie.IsHttpOnly = true; cookie.SameSite = CoreWebView2CookieSameSiteKind.Strict;
            core.CookieManager.AddOrUpdateCookie(cookie);
            studioBrowser = browser;
            message.Text = windowsDescription + " · Studio connected · sign-in checked";
            // The status label is hidden once connected and shown again only while reconnecting.
            message.Visible = false; message.Height = 0; Fit();
            core.Navigate(workspaceUrl);
            // Any timer from an earlier attach is disposed, so only the newest browser keeps
            // renewing.
            if (studioAccessTimer != null) studioAccessTimer.Dispose();
            studioAccessTimer = new System.Windows.Forms.Timer(); studioAccessTimer.Interval = 20000;
            // The local copy lets older handlers notice they have been replaced: they compare it
            // with the field before touching the page.
            System.Windows.Forms.Timer timer = studioAccessTimer; bool reconnecting = false;
            timer.Tick += async delegate(object sender, EventArgs args)
            {
                // The flag is shared by every tick handler. Because the handler awaits, a new tick
                // could otherwise start a second renewal before the first ends.
                if (studioRenewing) return; studioRenewing = true;
                try
                {
                    // If the account has signed out or switched, the session is ended and the
                    // browser removed, not renewed.
                    if (!(account.SignedIn && account.UserId == owner && account.Email == email)) { await EndStudioSession(); if (!browser.IsDisposed) browser.Dispose(); if (!message.IsDisposed) message.Text = "Sign in to Mod Machine again to use Studio."; return; }
                    string previousSession = studioSession;
                    // After a failed tick the service is ensured again before the session is
                    // renewed.
                    if (reconnecting) await EnsureStudioService(owner);
                    await RenewStudioSession(owner, email);
                    if (timer != studioAccessTimer || browser.IsDisposed) return;
                    // The cookie is set again every tick so the browser always sends the latest
                    // session value.
                    CoreWebView2Cookie renewed = core.CookieManager.CreateCookie("mm_studio", studioSession, "127.0.0.1", "/");
                    renewed.IsHttpOnly = true; renewed.SameSite = CoreWebView2CookieSameSiteKind.Strict;
                    core.CookieManager.AddOrUpdateCookie(renewed);
                    studioBrowser = browser;
                    // The page reloads only when the session value changed or the last navigation
                    // failed. An unchanged session after a good load leaves the page alone, so no
                    // work in it is lost.
                    if (previousSession != studioSession || reloadNeeded)
                    {
                        reloadNeeded = false;
                        core.Navigate(workspaceUrl);
                    }
                    if (!message.IsDisposed) { message.Visible = false; message.Height = 0; Fit(); message.Text = windowsDescription + " · Studio connected · sign-in checked " + DateTime.Now.ToShortTimeString(); }
                    reconnecting = false;
                }
                catch (Exception ex)
                {
                    // The next tick, 20 seconds later, re-ensures the service before renewing.
                    reconnecting = true;
                    if (timer == studioAccessTimer && !message.IsDisposed)
                    {
                        message.Visible = true; message.Height = 50; Fit();
                        message.Text = "Studio reconnecting… Retrying in 20 seconds. Your work is saved. " + (ex is WebException ? "Checking connection and sign-in." : ex.Message);
                    }
                }
                finally { studioRenewing = false; }
            };
            // The first renewal runs 20 seconds after the page opens, not at once.
            timer.Start();
        }

        /// <summary>
        /// The "Studio settings" page: publisher name, template and new-mod creation.
        /// </summary>
        void SettingsPage() { StudioSetup(); }

        /// <summary>
        /// Keeps the Studio browser on the local Studio origin (see StudioNavigationStarting).
        /// </summary>
        void BrowserNavigation(object sender, CoreWebView2NavigationStartingEventArgs args) { StudioNavigationStarting(sender, args); }
    }
}
