/*
 * Handles account work for the library window: signing in, creating and verifying accounts,
 * setting a password from an emailed code, editing the publishing profile, and reporting the
 * installed launcher once. Button handlers read their fields on the UI thread and hand a delegate
 * to AccountAction. AccountAction runs the delegate on a worker thread, refreshes the admin,
 * ownership and publisher flags, then redraws the page that started the work. The fields authMode,
 * accountEmail, accountBusy and the two message strings carry state between these handlers and the
 * page builders. Before applying a result after an await, the code compares the email or user id
 * it captured earlier with the current one, so a result is dropped if the account changed
 * meanwhile.
 */
namespace BRIROREL.Distribution
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using System.Web.Script.Serialization;
    using System.Windows.Forms;
    internal sealed partial class MachineLibrary : Form
    {
        private async Task AccountAction(Func<string> action)
        {
            // A second click while an action or transfer is running is ignored silently; nothing
            // is queued.
            if (accountBusy || transferring) { return; }
            // The starting page is captured so the result goes to that page's message even if the
            // user navigates away during the await.
            string current = page;
            accountBusy = true;
            // The page is rebuilt at once so the busy text shows before the worker starts.
            if (current == "Redeem code") { redeemMessage = "Redeeming…"; RedeemPage(); }
            else { accountMessage = "Working…"; AccountPage(); }
            string result = "";
            try
            {
                // Actions report failures by throwing, for example "Passwords do not match."; the
                // outer catch turns the exception text into the shown message.
                result = await Task.Run(action);
                await ReportInstalledLauncher();
                try
                {
                    // Access refresh has its own try, so a failure here keeps the action's result
                    // and only appends a note.
                    bool adminAvailable = account.SignedIn && await Task.Run(delegate { return account.IsAdmin(); });
                    accountAdmin = adminAvailable;
                    // Null means unknown (signed out or check failed), which is kept distinct from
                    // false.
                    accountOwnsGame = account.SignedIn ? await Task.Run(delegate { return account.CheckEntitlement("brirorel"); }) : (bool?)null;
                    // Publisher access is cleared before the check, so any failure or account
                    // switch leaves it off.
                    accountPublisher = false;
                    publisherAccessEmail = null;
                    if (account.SignedIn)
                    {
                        string publisherEmail = account.Email;
                        try
                        {
                            // The reply is matched as raw text, so it is only true when the
                            // response contains exactly this spacing.
                            bool publisherAvailable = await Task.Run(delegate { return account.RpcAs(publisherEmail, "mm_publisher_status", new { }).Contains("\"publisher\" : true"); });
                            // The flags are applied only if the same email is still signed in
                            // after the await.
                            if (account.SignedIn && account.Email == publisherEmail)
                            {
                                accountPublisher = publisherAvailable;
                                publisherAccessEmail = publisherEmail;
                                // The account keeps the same flags for the Studio agent, which
                                // checks them there.
                                account.RecordAccess(publisherEmail, accountAdmin, publisherAvailable);
                            }
                        }
                        catch { accountPublisher = false; }
                    }
                }
                catch (Exception)
                {
                    accountAdmin = false;
                    accountOwnsGame = null;
                    result += "\r\nCould not refresh access status. Try Refresh library.";
                }
            }
            catch (Exception error) { result = error.Message; accountAdmin = false; }
            finally
            {
                // The finally block runs on success and failure, so the busy flag is always
                // released and the message always stored.
                accountBusy = false;
                if (current == "Redeem code") { redeemMessage = result; }
                else { accountMessage = result; }
                // The form may have been closed while the awaits were pending.
                if (!IsDisposed)
                {
                    RefreshProfile();
                    // Whatever page is open, a signed-out result forces the Account page.
                    if (!account.SignedIn) { ShowPage("Account", true); }
                    else if (page == "Account") { AccountPage(); }
                    else if (page == "Redeem code") { RedeemPage(); }
                }
            }
        }
        // The email the installed launcher was last reported for, so each account is reported
        // once a session.
        private string launcherReportedEmail;
        /// <summary>
        /// Reports this launcher's version for the signed-in account, once per email a session,
        /// through the telemetry queue (kept and retried when the service is unreachable). Only an
        /// installed launcher reports: its folder carries the platform marker, and a development
        /// workspace never reports.
        /// </summary>
        private async Task ReportInstalledLauncher()
        {
            // Comparing with the current email means signing in as a different account reports
            // again in the same session.
            if (!account.SignedIn || workspace != null || launcherReportedEmail == account.Email) return;
            string email = account.Email;
            try
            {
                string marker = System.IO.Path.Combine(Application.StartupPath, ".mod-machine-install");
                // A missing marker or one with different content returns without recording the
                // email, so later calls check again.
                if (!System.IO.File.Exists(marker) || System.IO.File.ReadAllText(marker) != MachineInstallation.Marker) return;
                await Task.Run(delegate { MachineTelemetry.Report(account, email, "mm_report_launcher_install", new { p_version = Updater.LauncherVersion.ToString(3) }); });
                // The email is recorded only after Report returns; an exception leaves it unset so
                // the next action retries.
                launcherReportedEmail = email;
            }
            catch (Exception) { }
        }
        /// <summary>
        /// Ownership and publisher access for the signed-in account; RefreshAccountAccess does
        /// the work (30 s throttle unless forced).
        /// </summary>
        private Task RefreshOwnership(bool force) { return RefreshAccountAccess(force); }
        /// <summary>
        /// Async void builds the controls disabled, then loads the stored profile, so Save cannot
        /// write blanks over saved values before the load succeeds.
        /// </summary>
        private async void AccountProfileFields()
        {
            // Owner and email are captured here and compared after each await to detect a sign-out
            // or account switch.
            string owner = account.UserId;
            string email = account.Email;
            TextBox company = AccountField("Company name (required to publish)", "", 120);
            TextBox publisher = AccountField("Publisher name", "", 64);
            company.Enabled = false;
            publisher.Enabled = false;
            Label status = Label("Loading publishing profile…", 900, 32, 11f, Muted);
            body.Controls.Add(status);
            Button save = Button("Save company and publisher", async delegate
            {
                string companyValue = company.Text.Trim();
                string publisherValue = publisher.Text.Trim();
                // Values are trimmed first; any control character rejects both names without
                // calling the service.
                if (companyValue.Any(char.IsControl) || publisherValue.Any(char.IsControl))
                {
                    status.Text = "Names cannot contain control characters.";
                    return;
                }
                try
                {
                    // This check runs before the request so a changed account never saves under
                    // the earlier email.
                    if (account.UserId != owner) { throw new InvalidOperationException("Account changed. Reopen Profile."); }
                    await Task.Run(delegate { return account.RpcAs(email, "mm_save_publishing_profile", new { p_company_name = companyValue, p_publisher_name = publisherValue }); });
                    if (!status.IsDisposed && account.UserId == owner) { status.Text = "Company and publisher saved to your account."; }
                }
                catch (Exception error)
                {
                    if (!status.IsDisposed) { status.Text = error.Message; }
                }
            }, 270, false);
            save.Enabled = false;
            Row(58).Controls.Add(save);
            // Load asynchronously after the page is visible.
            try
            {
                string response = await Task.Run(delegate { return account.RpcAs(email, "mm_get_publishing_profile", new { }); });
                // If the page or account changed, the fields stay disabled and nothing is filled.
                if (!company.IsDisposed && page == "Account" && account.UserId == owner)
                {
                    var profile = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(response);
                    // Convert.ToString turns a null value into an empty string; a missing key
                    // throws KeyNotFoundException, which the catch shows as a load error.
                    company.Text = Convert.ToString(profile["companyName"]);
                    publisher.Text = Convert.ToString(profile["publisherName"]);
                    company.Enabled = true;
                    publisher.Enabled = true;
                    save.Enabled = true;
                    status.Text = "A company name is required before a game or mod can be published.";
                }
            }
            catch (Exception error)
            {
                if (!status.IsDisposed) { status.Text = "Could not load publishing profile: " + error.Message; }
            }
        }
    
        /// <summary>
        /// The fields depend on authMode: "verify" asks for a code, "create" adds first and last
        /// name, "login" asks only for a password, and any other mode asks for a setup code and
        /// adds Send setup code.
        /// </summary>
        private void AuthPanel()
        {
            var email = AccountField("Email", accountEmail, 310);
            if (authMode == "verify")
            {
                TextBox code = AccountField("Verification code from email", "", 210);
                Button verify = Button("Verify email", async () =>
                {
                    string address = email.Text.Trim();
                    string token = code.Text;
                    // The code is cleared from the box before the request; the local copy is what
                    // gets sent.
                    code.Clear();
                    accountEmail = address;
                    await AccountAction(delegate
                    {
                        account.VerifyCode(address, token);
                        // authMode changes on the worker thread, and AccountAction's finally
                        // redraws the page in the new mode.
                        authMode = "login";
                        return "Email verified. Your profile is ready.";
                    });
                }, 270);
                body.Controls.Add(verify);
            }
            else
            {
                TextBox firstName = null;
                TextBox lastName = null;
                TextBox confirmation = null;
                TextBox code = null;
                if (authMode == "create")
                {
                    firstName = AccountField("First name", "", 150);
                    lastName = AccountField("Last name", "", 150);
                }
                else if (authMode != "login")
                {
                    code = AccountField("Password setup code from email", "", 210);
                }
                TextBox password = AccountField(authMode == "login" ? "Password" : "Create password", "", 310, true);
                if (authMode != "login") { confirmation = AccountField("Confirm password", "", 310, true); }
                Button main = Button(authMode == "login" ? "Sign in" : authMode == "create" ? "Create account" : "Save password", async () =>
                {
                    string address = email.Text.Trim();
                    accountEmail = address;
                    string secret = password.Text;
                    string repeated = confirmation == null ? null : confirmation.Text;
                    string token = code == null ? null : code.Text;
                    // Secrets are copied to locals and the boxes cleared before the request, so
                    // they do not stay on screen if it fails.
                    password.Clear();
                    if (confirmation != null) { confirmation.Clear(); }
                    if (code != null) { code.Clear(); }
                    // Mode is captured now so switching mode during the call does not change which
                    // branch runs.
                    string mode = authMode;
                    string first = firstName == null ? null : firstName.Text;
                    string last = lastName == null ? null : lastName.Text;
                    try
                    {
                        await AccountAction(delegate
                        {
                            // The match check runs in the action, so a mismatch becomes the shown
                            // message through AccountAction.
                            if (mode != "login" && secret != repeated) { throw new InvalidOperationException("Passwords do not match."); }
                            if (mode == "login") { account.SignInPassword(address, secret); return "Signed in."; }
                            if (mode == "create")
                            {
                                account.CreateAccount(address, secret, first, last);
                                // A new account moves to verify mode, so the next redraw shows the
                                // code field.
                                authMode = "verify";
                                return "Check your email to verify your new account. Already registered? Return to sign-in.";
                            }
                            // Any mode other than login or create reaches this point and completes
                            // a password setup with the emailed code.
                            account.CompletePasswordSetup(address, token, secret);
                            authMode = "login";
                            return "Password saved. Future sign-ins use your password.";
                        });
                    }
                    finally { secret = null; repeated = null; token = null; }
                }, 270);
                body.Controls.Add(main);
                // The code box exists only in setup mode, so Send setup code appears only there.
                if (code != null)
                {
                    Button send = Button("Send setup code", async () =>
                    {
                        string address = email.Text.Trim();
                        accountEmail = address;
                        await AccountAction(delegate
                        {
                            account.SendPasswordSetupCode(address);
                            // The wording does not reveal whether the address has an account.
                            return "If the account exists, check your email for the password setup code.";
                        });
                    }, 200);
                    body.Controls.Add(send);
                }
            }
            Button other = Button(authMode == "login" ? "Create account" : "Return to sign-in", delegate
            {
                // From login this goes to create; from create, verify or setup it returns to
                // login.
                accountEmail = email.Text.Trim(); authMode = authMode == "login" ? "create" : "login";
                accountMessage = authMode == "create" ? "Create your account. Verify your email once." : "Sign in with your email and password.";
                AccountPage();
            }, 200);
            body.Controls.Add(other);
            Button reset = Button("Forgot password", delegate
            {
                // The typed email is kept so the setup form opens with the same address.
                accountEmail = email.Text.Trim(); authMode = "setup";
                accountMessage = "For existing accounts, verify your email to set or reset a password.";
                AccountPage();
            }, 180);
            body.Controls.Add(reset);
        }
    }
}
