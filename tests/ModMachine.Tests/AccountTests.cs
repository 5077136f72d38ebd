/*
 * Drives MachineAccount's sign-up, sign-in, token refresh, sign-out, role, report and entitlement
 * calls against the AccountService fixture, and two tests run the same jobs through the Account
 * page of a MachineLibrary window. Each test takes fresh temporary folders from Folder, and
 * Dispose deletes them all, so no saved session carries from one test to the next. New accounts
 * come from Player, which creates an account and verifies it with the code the fixture holds for
 * its email. Before calling the account, tests set the fixture's roles, grants, token lifetime and
 * rate limits. The Collection attribute groups these tests with others that share that fixture, so
 * xUnit does not run them in parallel.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using BRIROREL.Distribution;
using Xunit;

namespace ModMachine.Tests
{
    /// <summary>
    /// The account jobs through MachineAccount, against the account service stand-in.
    /// </summary>
    [Collection("Account service")]
    public class AccountTests : IDisposable
    {
        /// <summary>
        /// One password for every account the tests create, so a second MachineAccount can sign in
        /// with it; wrong-password cases build their own text from it or write a different one.
        /// </summary>
        const string Password = "correct horse battery 1";
        readonly AccountService service;
        /// <summary>
        /// Every folder Folder hands out, kept so Dispose can remove them after the test.
        /// </summary>
        readonly List<string> folders = new List<string>();
        readonly JavaScriptSerializer json = new JavaScriptSerializer();

        public AccountTests(AccountService service) { this.service = service; }
        /// <summary>
        /// Each folder is deleted recursively; an IOException is swallowed so one leftover folder
        /// neither fails the test nor stops the others from being removed.
        /// </summary>
        public void Dispose() { foreach (string folder in folders) try { Directory.Delete(folder, true); } catch (IOException) { } }

        /// <summary>
        /// A unique, empty temp folder per call (the N format gives 32 hex digits with no dashes),
        /// created at once and recorded for clean-up.
        /// </summary>
        string Folder() { string folder = Path.Combine(Path.GetTempPath(), "mm-account-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(folder); folders.Add(folder); return folder; }
        /// <summary>
        /// Twelve hex digits of a new GUID make each email unique, so no test meets an account made
        /// by another test or an earlier run.
        /// </summary>
        static string NewEmail() { return "player-" + Guid.NewGuid().ToString("N").Substring(0, 12) + "@example.test"; }

        /// <summary>A new account, created and verified with its emailed code, signed in in folder.</summary>
        MachineAccount Player(out string email, out string folder)
        {
            folder = Folder(); email = NewEmail();
            var account = new MachineAccount(folder);
            // Creation alone leaves the account unverified; the sign-in message test shows such an
            // account cannot sign in.
            account.CreateAccount(email, Password, "Test", "Player");
            // The code comes from the fixture for this email. After this call the instance counts
            // as signed in in folder, and callers that need another signed-in copy sign in again
            // in their own folder.
            account.VerifyCode(email, service.Code(email));
            return account;
        }

        /// <summary>A player signed in with an access token that expires after a second.</summary>
        MachineAccount ShortLivedPlayer(out string folder)
        {
            // Only the email is kept; the first account object and its folder are discarded.
            string email, first; Player(out email, out first);
            folder = Folder();
            // One-second access tokens apply only to the sign-in that follows; the finally block
            // restores 3600 even if sign-in throws, so later tests in the collection get normal
            // tokens.
            service.Expiry(1);
            try { var account = new MachineAccount(folder); account.SignInPassword(email, Password); return account; }
            finally { service.Expiry(3600); }
        }

        // The Account page of a window: its controls, a field typed in, a button clicked, and a button
        // whose account action is awaited for the message it leaves.
        static Control[] Page(MachineLibrary window) { return Ui.All(Ui.Field<Control>(window, "body")); }
        /// <summary>
        /// Fields are found by AccessibleName; First throws when the page shows no such field,
        /// which fails the test.
        /// </summary>
        static void Type(MachineLibrary window, string field, string text) { Page(window).OfType<TextBox>().First(b => b.AccessibleName == field).Text = text; }
        /// <summary>
        /// Buttons are matched by exact Text, and PerformClick runs the button's Click handler as a
        /// user click would.
        /// </summary>
        static void Click(MachineLibrary window, string button) { Page(window).OfType<Button>().First(b => b.Text == button).PerformClick(); }
        static void Press(MachineLibrary window, string button, string message)
        {
            Click(window, button);
            // Waits until the private accountBusy flag is false; the second argument builds a
            // description from the current accountMessage. The assert then needs the exact message
            // text.
            Ui.Pump(() => !Ui.Field<bool>(window, "accountBusy"), () => "Account page: " + Ui.Field(window, "accountMessage"));
            Assert.Equal(message, Ui.Field(window, "accountMessage"));
        }

        [Fact]
        public void TheAccountPageSignsUpLogsOutAndSignsInAnotherAccountWithItsOwnAccess()
        {
            // data stands in for the XDG data folder, so a later check can reopen data/ModMachine
            // and find the session the page saved.
            string data = Folder(), email = NewEmail(), other, folder;
            // other is a verified account made outside the window; it signs in through the page
            // later.
            Player(out other, out folder);
            service.Grant(email, MachineAccount.GameKey);
            // The grant is made before email even exists. The asserts below bear out the flag
            // order (administrator, publisher): email owns the game and sees the publish tab,
            // while other is an administrator without it.
            service.Role(email, false, true);
            service.Role(other, true, false);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
            StartTests.OnWindowThread(delegate
            {
                // The last argument names the page the window opens on, here the Account page the
                // helpers read.
                using (var window = new MachineLibrary(StartTests.ShippedConfig(), null, "Account"))
                {
                    window.Show(); Application.DoEvents();
                    // The first click only switches to the sign-up form; the same label submits
                    // the form later.
                    Click(window, "Create account");
                    // The confirmation has one extra character, so this submit must fail on the
                    // match check.
                    Type(window, "Email", email); Type(window, "First name", "Ada"); Type(window, "Last name", "Lovelace"); Type(window, "Create password", Password); Type(window, "Confirm password", Password + "!");
                    Press(window, "Create account", "Passwords do not match.");
                    // The names and both passwords are typed again; Email is left as it was.
                    Type(window, "First name", "Ada"); Type(window, "Last name", "Lovelace"); Type(window, "Create password", Password); Type(window, "Confirm password", Password);
                    Press(window, "Create account", "Check your email to verify your new account. Already registered? Return to sign-in.");
                    // A code the service never issued for this email.
                    Type(window, "Verification code from email", "WRONGCODE1");
                    // The service answers a wrong code 403 otp_expired: the code's message, not "Access denied".
                    Press(window, "Verify email", "Sign in again; your session or email code has expired.");
                    Type(window, "Verification code from email", service.Code(email));
                    Press(window, "Verify email", "Email verified. Your profile is ready.");
                    // A separate MachineAccount on the window's data folder sees the email, which
                    // shows the page saved the verified session to disk.
                    Assert.Equal(email, new MachineAccount(Path.Combine(data, "ModMachine")).Email);
                    // The bool? field can be null as well as true or false, so == true is used;
                    // the grant made before sign-up shows up right after verification.
                    Assert.True(Ui.Field<bool?>(window, "accountOwnsGame") == true, "owns");
                    Assert.True(Ui.Field<Control>(window, "publishTab").Visible, "tab");
                    Press(window, "Log out", "Signed out.");
                    Assert.Contains(Page(window), c => c is Button && c.Text == "Sign in");
                    // Logging out resets ownership to null, not false, and hides the publish tab
                    // again.
                    Assert.True(Ui.Field<bool?>(window, "accountOwnsGame") == null && !Ui.Field<Control>(window, "publishTab").Visible);
                    // other shares Password, so only this different text makes the first sign-in
                    // fail.
                    Type(window, "Email", other); Type(window, "Password", "not the password 1");
                    Press(window, "Sign in", "Unable to sign in. Check your email and password, or verify your new account.");
                    Type(window, "Password", Password);
                    Press(window, "Sign in", "Signed in.");
                    // The second account's own access, at once: an administrator who owns nothing and does not publish.
                    Assert.True(Ui.Field<bool>(window, "accountAdmin") && Ui.Field<bool?>(window, "accountOwnsGame") == false && !Ui.Field<Control>(window, "publishTab").Visible);
                    // StartsWith checks only the start of the signed-in line, which names the
                    // role.
                    Assert.Contains(Page(window), c => c.Text.StartsWith("Signed in · Administrator"));
                }
            });
        }

        [Fact]
        public void SigningInWithEmailAndPasswordSavesTheSession()
        {
            // first is the original folder; player is used only for its UserId.
            string email, first; var player = Player(out email, out first);
            string folder = Folder();
            var account = new MachineAccount(folder);
            account.SignInPassword(email, Password);
            Assert.True(account.SignedIn);
            // The same UserId shows both sign-ins reached one account.
            Assert.Equal(player.UserId, account.UserId);
            // A new instance on the same folder is signed in with the same email, so
            // SignInPassword must have saved the session there.
            var restored = new MachineAccount(folder);
            Assert.True(restored.SignedIn);
            Assert.Equal(email, restored.Email);
        }

        [Fact]
        public void AWrongPasswordOrAnUnverifiedAccountGivesTheSignInMessage()
        {
            string email, folder; Player(out email, out folder);
            var account = new MachineAccount(Folder());
            IOException wrong = Assert.Throws<IOException>(() => account.SignInPassword(email, "not the password 1"));
            Assert.Equal("Unable to sign in. Check your email and password, or verify your new account.", wrong.Message);
            string unverified = NewEmail();
            // Created without VerifyCode, so the account stays unverified.
            account.CreateAccount(unverified, Password, "New", "Player");
            // The unverified sign-in must give exactly the same text as the wrong password, so the
            // message never tells the two cases apart.
            Assert.Equal(wrong.Message, Assert.Throws<IOException>(() => account.SignInPassword(unverified, Password)).Message);
            // Neither failure leaves this instance signed in.
            Assert.False(account.SignedIn);
        }

        [Fact]
        public void AForgottenPasswordIsReplacedWithAnEmailedCode()
        {
            string email, folder; Player(out email, out folder);
            var account = new MachineAccount(Folder());
            account.SendPasswordSetupCode(email);
            // Completing the setup with the fixture's code also signs this instance in.
            account.CompletePasswordSetup(email, service.Code(email), "a brand new password 2");
            Assert.True(account.SignedIn);
            var later = new MachineAccount(Folder());
            // The old password no longer works after the replacement.
            Assert.Throws<IOException>(() => later.SignInPassword(email, Password));
            later.SignInPassword(email, "a brand new password 2");
            Assert.True(later.SignedIn);
        }

        [Fact]
        public void AnExpiredAccessTokenIsRefreshedByItself()
        {
            string folder; var account = ShortLivedPlayer(out folder);
            // first is the one-second token from ShortLivedPlayer's sign-in.
            string first = account.AccessToken;
            // Two seconds is twice the token lifetime, so the first token has surely expired.
            Thread.Sleep(2000);
            // The service no longer takes the first token, so this call needs a refreshed one.
            Assert.False(account.HasGame(MachineAccount.GameKey));
            // The token changed during HasGame, so the call refreshed it.
            Assert.NotEqual(first, account.AccessToken);
            // A fresh instance on folder loads the new token, so the refresh was written to the
            // session file.
            Assert.Equal(account.AccessToken, new MachineAccount(folder).AccessToken);
        }

        [Fact]
        public void AReusedRefreshTokenIsRejectedAndSignsOut()
        {
            string folder; var account = ShortLivedPlayer(out folder);
            string copy = Folder();
            // Copying the session file gives a second client that holds the same refresh token.
            File.Copy(Path.Combine(folder, "account-session.bin"), Path.Combine(copy, "account-session.bin"));
            // The asserts below require this call to have used the shared refresh token, which
            // leaves the copy holding a spent one.
            account.Token();
            var stale = new MachineAccount(copy);
            IOException error = Assert.Throws<IOException>(() => stale.Token());
            // Once rejected, the copy is signed out and its session file is deleted, so a later
            // start does not retry the dead session.
            Assert.StartsWith("Your saved session is no longer valid.", error.Message);
            Assert.False(stale.SignedIn);
            Assert.False(File.Exists(Path.Combine(copy, "account-session.bin")));
        }

        [Fact]
        public void SigningOutEndsTheSessionHereAndOnTheService()
        {
            string folder; var account = ShortLivedPlayer(out folder);
            string copy = Folder();
            File.Copy(Path.Combine(folder, "account-session.bin"), Path.Combine(copy, "account-session.bin"));
            // Logout clears this instance and the session file in folder; the copy's Token then
            // failing shows the service side ended too.
            account.Logout();
            Assert.False(account.SignedIn);
            Assert.False(new MachineAccount(folder).SignedIn);
            Assert.Throws<IOException>(() => new MachineAccount(copy).Token());
        }

        [Fact]
        public void RefreshAccessReadsAdministratorAndPublisherStatus()
        {
            string email, folder; var account = Player(out email, out folder);
            // A new player is neither administrator nor publisher.
            account.RefreshAccess();
            Assert.False(account.IsAdministrator);
            Assert.False(account.PublisherReady);
            service.Role(email, true, true);
            account.RefreshAccess();
            // Save is called so the new roles reach the session file that the fresh instance on
            // folder reads.
            account.Save();
            Assert.True(account.PublisherReady);
            // The publisher access email is the signed-in account's own email.
            Assert.Equal(email, account.PublisherAccessEmail);
            Assert.True(new MachineAccount(folder).IsAdministrator);
        }

        [Fact]
        public void AReportIsStoredListedWithItsImageAndARepeatIsADuplicate()
        {
            string email, folder; var account = Player(out email, out folder);
            string image;
            // A 64×48 PNG filled with one colour, encoded as base64; its width is checked after
            // the round trip.
            using (var bitmap = new Bitmap(64, 48)) using (var stream = new MemoryStream()) { using (var g = Graphics.FromImage(bitmap)) g.Clear(Color.OrangeRed); bitmap.Save(stream, ImageFormat.Png); image = Convert.ToBase64String(stream.ToArray()); }
            // The last argument is a new unique value on each call, so the repeat can only be
            // caught by the report's content.
            var sent = json.Deserialize<Dictionary<string, object>>(account.SubmitReport(email, "bug", "brirorel", "The tank falls through the bridge.", image, "launcher-" + Guid.NewGuid().ToString("N")));
            Assert.False((bool)sent["duplicate"]);
            var again = json.Deserialize<Dictionary<string, object>>(account.SubmitReport(email, "bug", "brirorel", "The tank falls through the bridge.", image, "launcher-" + Guid.NewGuid().ToString("N")));
            Assert.True((bool)again["duplicate"]);
            // ListReports returns a JSON array, which JavaScriptSerializer turns into object[] of
            // dictionaries.
            var rows = (object[])json.DeserializeObject(account.ListReports());
            // Exactly one row, so the repeat was not stored as a second report.
            var row = (Dictionary<string, object>)Assert.Single(rows);
            Assert.Equal(sent["id"], row["id"]);
            Assert.Equal("The tank falls through the bridge.", row["text"]);
            Assert.True((bool)row["has_image"]);
            // The stored image decodes back to 64 pixels wide.
            using (var stored = Image.FromStream(new MemoryStream(Convert.FromBase64String(account.ReportImage(email, (string)row["id"])))))
                Assert.Equal(64, stored.Width);
        }

        [Fact]
        public void RateLimitedCallsWaitOutTheServicesCooldown()
        {
            string email, folder; var account = Player(out email, out folder);
            // Rate-limits the fixture's RPC calls; the range below expects a retry time about two
            // seconds ahead.
            service.RateLimit("rpc", 1, "2");
            RateLimitException limited = Assert.Throws<RateLimitException>(() => account.HasGame(MachineAccount.GameKey));
            // The 0.5 to 2.5 second range allows for time already spent since the response.
            Assert.InRange((limited.RetryAt - DateTime.UtcNow).TotalSeconds, 0.5, 2.5);
            // The service would answer now; the cooldown holds every RPC back until Retry-After.
            Assert.Throws<RateLimitException>(() => account.IsAdmin());
            // Sleeps until RetryAt, plus a 200 ms margin.
            Thread.Sleep(limited.RetryAt - DateTime.UtcNow + TimeSpan.FromMilliseconds(200));
            // After the cooldown, IsAdmin reaches the service and returns false for this plain
            // player.
            Assert.False(account.IsAdmin());
        }

        [Fact]
        public void AnActivationCodeIsRefusedEvenWhenAnAdministratorCreatedIt()
        {
            string email, folder; var account = Player(out email, out folder);
            // A plain player is refused with the access-denied message.
            Assert.Equal("Access denied. Check your account permissions.", Assert.Throws<IOException>(() => account.CreateActivation("1", "30")).Message);
            service.Role(email, true, false);
            // As an administrator, the same call returns JSON with an activation_code.
            string code = (string)json.Deserialize<Dictionary<string, object>>(account.CreateActivation("1", "30"))["activation_code"];
            // The same account redeems the code through a raw RPC.
            var reply = json.Deserialize<Dictionary<string, object>>(account.Rpc("mm_redeem", new { p_code = code }));
            Assert.DoesNotContain("added", (string)reply["message"]);
            // The reply does not mention the game as added, and the account still lacks the
            // entitlement.
            Assert.False(account.CheckEntitlement(MachineAccount.GameKey));
        }

        [Fact]
        public void AnAdministratorGrantsAndRevokesAPlayersGameFromTheAccountPage()
        {
            string playerEmail, playerFolder; var player = Player(out playerEmail, out playerFolder);
            string data = Folder(), email = NewEmail();
            // The admin's folder is data/ModMachine, the same folder the window gets once
            // XDG_DATA_HOME points at data.
            var admin = new MachineAccount(Path.Combine(data, "ModMachine"));
            admin.CreateAccount(email, Password, "Grace", "Admin");
            admin.VerifyCode(email, service.Code(email));
            // Administrator role only, without publishing.
            service.Role(email, true, false);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
            StartTests.OnWindowThread(delegate
            {
                using (var window = new MachineLibrary(StartTests.ShippedConfig(), null, "Library"))
                {
                    window.Show(); Application.DoEvents();
                    // ShowPage is private, so reflection opens the Account page, passing true as
                    // its second argument.
                    typeof(MachineLibrary).GetMethod("ShowPage", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(window, new object[] { "Account", true });
                    Click(window, "Refresh access");
                    // Waits until the refreshed role shows the Administration button.
                    Ui.Pump(() => Ui.Field<bool>(window, "accountAdmin") && Page(window).Any(c => c is Button && c.Text == "Administration"));
                    Click(window, "Administration");
                    // Grants first, then revokes; after each action the player's HasGame is
                    // checked.
                    foreach (bool revoke in new[] { false, true })
                    {
                        // The player's UserId goes into the page's UUID field.
                        Type(window, "Player account UUID (from Supabase Users)", player.UserId);
                        Press(window, revoke ? "Revoke access" : "Grant access", (revoke ? "Access revoked for " : "Access granted to ") + player.UserId + ".");
                        Assert.False(player.HasGame(MachineAccount.GameKey));
                    }
                    // An activation code expires after the days typed on the page.
                    Type(window, "Code expires after days (1–365)", "7");
                    Click(window, "Create activation code");
                    Ui.Pump(() => !Ui.Field<bool>(window, "accountBusy"), () => "Account page: " + Ui.Field(window, "accountMessage"));
                    Assert.StartsWith("Released ", (string)Ui.Field(window, "accountMessage"));
                    Ui.Pump(() => service.Log.Contains("created by " + email), () => service.Log);
                    // The log line must carry an id of hex digits and dashes and the 7 days typed.
                    Assert.Matches("created by " + email + @" \(id [-0-9a-f]+, expires in 7 days\)", service.Log);
                }
            });
        }

        [Fact]
        public void GameOwnershipIsNoUntilGranted()
        {
            string email, folder; var account = Player(out email, out folder);
            // A new account owns nothing and has an empty inventory.
            Assert.False(account.CheckEntitlement(MachineAccount.GameKey));
            Assert.Empty(account.Inventory);
            service.Grant(email, MachineAccount.GameKey);
            Assert.True(account.CheckEntitlement(MachineAccount.GameKey));
            // After the grant, the inventory holds an entry with this product_key.
            Assert.Contains(account.Inventory, entry => (string)entry["product_key"] == MachineAccount.GameKey);
            // Ownership is per product key, so another key stays false.
            Assert.False(account.HasGame("another-mod"));
        }

        [Fact]
        public void ReportCallsRefuseAnotherAccount()
        {
            string email, folder; var account = Player(out email, out folder);
            // RpcAs with an email other than the signed-in one is refused, with the queued-report
            // message.
            Assert.Equal("Account changed; report stays queued.", Assert.Throws<IOException>(() => account.RpcAs(NewEmail(), "mm_my_reports", new { offset = 0, limit = 20, archived = false })).Message);
        }
    }
}
