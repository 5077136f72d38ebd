using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace BRIROREL.Distribution {
    /// <summary>
    /// Holds at most one signed-in session, stored encrypted for the current Windows user. Every
    /// public method that calls the service takes gate, so only one request runs at a time.
    /// </summary>
    public sealed class MachineAccount {
        public const string Project = "https://account-project.example";
        public const string PublishableKey = "YOUR_PUBLISHABLE_KEY";
        private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 1024 * 1024 };
        private readonly object gate = new object();
        private readonly string path;
        /// <summary>
        /// Volatile so the lock-free getters read a whole session reference. Each getter copies it
        /// to a local once, so a concurrent sign-out cannot null it between checks.
        /// </summary>
        private volatile AccountSession session;
        /// <summary>
        /// Cooldowns apply only to refresh and RPC routes. DateTime.MinValue means no cooldown.
        /// They are set on a 429 and cleared by a fresh login.
        /// </summary>
        private DateTime refreshRetryAt;
        private DateTime rpcRetryAt;
        public MachineAccount(string directory) {
            path = Path.Combine(directory, "account-session.bin");
            try {
                // Any failure to read, decrypt or parse the file leaves the account signed out
                // instead of failing construction.
                if (File.Exists(path)) session = json.Deserialize<AccountSession>(Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser)));
            } catch (Exception) { session = null; }
        }
        /// <summary>
        /// Access-token expiry is not checked here because Token() refreshes it. Only the refresh
        /// token and the fixed login window decide this.
        /// </summary>
        public bool SignedIn { get { var s = session; return s != null && s.user != null && !string.IsNullOrEmpty(s.refresh_token) && s.login_expires_at > Now; } }
        /// <summary>
        /// Converts Unix seconds to UTC. With no session it returns 1970-01-01.
        /// </summary>
        public DateTime SignInExpiresUtc { get { var s = session; return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(s == null ? 0 : s.login_expires_at); } }
        public string UserId { get { var s = session; return s == null || s.user == null ? "" : s.user.id; } }
        public string Email { get { var s = session; return s == null || s.user == null ? "" : s.user.email; } }
        private static long Now { get { return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds; } }
        private string Call(string route, object data, string token = null, string method = "POST") {
            // Routes are classified by string match. Routes that are neither refresh nor RPC are
            // never blocked locally.
            bool refreshRoute = route.Contains("grant_type=refresh_token"), rpcRoute = route.StartsWith("/rest/v1/rpc/");
            DateTime cooldown = refreshRoute ? refreshRetryAt : (rpcRoute ? rpcRetryAt : DateTime.MinValue);
            // Fails before any network traffic while a cooldown is active.
            if (DateTime.UtcNow < cooldown) throw new RateLimitException(cooldown);
            // MODMACHINE_ACCOUNT_URL points Mod Machine at another account service (the stand-in in
            // stubs/account); unset, the shipped Project is used.
            string baseUrl = Environment.GetEnvironmentVariable("MODMACHINE_ACCOUNT_URL"); if (string.IsNullOrWhiteSpace(baseUrl)) baseUrl = Project; else baseUrl = baseUrl.Trim().TrimEnd('/');
            var request = (HttpWebRequest)WebRequest.Create(baseUrl + route);
            request.Method = method;
            request.ContentType = "application/json";
            request.AllowAutoRedirect = false;
            request.Timeout = 20000;
            request.ReadWriteTimeout = 20000;
            request.Headers["apikey"] = PublishableKey;
            if (token != null) request.Headers["Authorization"] = "Bearer " + token;
            // A body is always sent, even for an empty object such as the logout call.
            var body = Encoding.UTF8.GetBytes(json.Serialize(data));
            request.ContentLength = body.Length;
            try {
                using (var stream = request.GetRequestStream()) stream.Write(body, 0, body.Length);
                using (var response = request.GetResponse()) using (var stream = response.GetResponseStream()) using (var output = new MemoryStream()) {
                    var buffer = new byte[4096]; int read;
                    while ((read = stream.Read(buffer, 0, buffer.Length)) > 0) {
                        // Checked before writing, so the buffered response never exceeds 256 KiB.
                        if (output.Length + read > 256 * 1024L) throw new IOException("Account response too large.");
                        output.Write(buffer, 0, read);
                    }
                    return Encoding.UTF8.GetString(output.ToArray());
                }
            } catch (WebException ex) {
                var responseHttp = ex.Response as HttpWebResponse;
                // With no HTTP response (timeout, DNS failure) the status becomes 0, and the
                // generic message shows "(0)".
                var statusNumber = responseHttp == null ? (HttpStatusCode)0 : responseHttp.StatusCode;
                if ((int)statusNumber == 429) {
                    string retry = responseHttp.Headers["Retry-After"];
                    // Retry-After is passed to RateLimitException.Deadline with 30 as the
                    // fallback. The result is stored only for refresh or RPC routes.
                    DateTime notBefore = RateLimitException.Deadline(retry, 30);
                    responseHttp.Dispose();
                    if (refreshRoute) refreshRetryAt = notBefore; else if (rpcRoute) rpcRetryAt = notBefore;
                    throw new RateLimitException(notBefore);
                }
                string code = null;
                // Reading the error body is best-effort. If it cannot be parsed, code stays null.
                if (responseHttp != null) try {
                    using (var sr = new StreamReader(responseHttp.GetResponseStream())) {
                        var error = json.Deserialize<Dictionary<string, object>>(sr.ReadToEnd());
                        if (error.ContainsKey("error_code")) code = Convert.ToString(error["error_code"]);
                    }
                } catch { } finally { responseHttp.Dispose(); }
                // A rejected refresh token drops both the in-memory and the stored session, so
                // SignedIn becomes false and the user must sign in again.
                if (route.Contains("grant_type=refresh_token") && (code == "refresh_token_not_found" || code == "refresh_token_already_used" || code == "session_not_found" || (int)statusNumber == 401)) {
                    session = null;
                    if (File.Exists(path)) File.Delete(path);
                    throw new IOException("Your saved session is no longer valid. Sign in again with your email and password. Your game access has not changed.");
                }
                string message =
                    (int)statusNumber == 429 ? "Too many requests. Please wait before retrying." :
                    ((int)statusNumber == 400 && route.Contains("grant_type=password")) ? "Unable to sign in. Check your email and password, or verify your new account." :
                    // The service answers a wrong or expired email code with 403 otp_expired: the
                    // email-code message, not the permissions one.
                    code == "otp_expired" ? "Sign in again; your session or email code has expired." :
                    (int)statusNumber == 403 ? "Access denied. Check your account permissions." :
                    (int)statusNumber == 401 ? "Sign in again; your session or email code has expired." :
                    "Account service request failed (" + (int)statusNumber + "). Check your connection and try again.";
                throw new IOException(message);
            }
        }
        private void Save(AccountSession value) {
            // Rejects incomplete sessions before writing, so the file never holds a partial
            // session.
            if (value == null || value.user == null || string.IsNullOrEmpty(value.access_token) || string.IsNullOrEmpty(value.refresh_token)) throw new IOException("Incomplete sign-in response.");
            // A missing expiry is treated as 3000 s from now. Token() then refreshes after 2880 s,
            // once within its 120 s margin.
            if (value.expires_at == 0) value.expires_at = Now + 3000;
            var protectedData = ProtectedData.Protect(Encoding.UTF8.GetBytes(json.Serialize(value)), null, DataProtectionScope.CurrentUser);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Writes a temp file first so an interrupted write leaves the old file intact.
            // File.Replace needs an existing target, so Move is used otherwise.
            File.WriteAllBytes(path + ".tmp", protectedData);
            if (File.Exists(path)) File.Replace(path + ".tmp", path, null); else File.Move(path + ".tmp", path);
            // Memory is updated only after the file is written. A failed write leaves the previous
            // session in use.
            session = value;
        }
        public static void ValidateNewPassword(string password) {
            // Length counts UTF-16 units, while the cap is in UTF-8 bytes. For example, 24
            // characters of 3 bytes each reach exactly 72.
            if (string.IsNullOrEmpty(password) || password.Length < 12 || Encoding.UTF8.GetByteCount(password) > 72) throw new IOException("Use at least 12 characters and no more than 72 UTF-8 bytes for your password.");
        }
        private void SaveLogin(string response) {
            var value = json.Deserialize<AccountSession>(response);
            if (value == null) throw new IOException("Incomplete sign-in response.");
            // A 90-day window (7,776,000 s) from sign-in. Refreshes carry it over and never extend
            // it.
            value.login_expires_at = Now + 90L * 24 * 60 * 60;
            Save(value);
            refreshRetryAt = rpcRetryAt = DateTime.MinValue;
        }
        public void SignInPassword(string email, string password) { lock (gate) SaveLogin(Call("/auth/v1/token?grant_type=password", new { email = email.Trim(), password })); }
        public void CreateAccount(string email, string password, string firstName, string lastName) {
            lock (gate) {
                ValidateNewPassword(password);
                if (string.IsNullOrWhiteSpace(firstName) || string.IsNullOrWhiteSpace(lastName) || firstName.Trim().Length > 100 || lastName.Trim().Length > 100) throw new IOException("Enter your first and last name (up to 100 characters each).");
                // The signup response is not saved, so the account is not signed in afterwards.
                Call("/auth/v1/signup", new { email = email.Trim(), password, data = new { first_name = firstName.Trim(), last_name = lastName.Trim() } });
            }
        }
        /// <summary>
        /// create_user = false sends codes only to existing accounts.
        /// </summary>
        public void SendPasswordSetupCode(string email) { lock (gate) Call("/auth/v1/otp", new { email = email.Trim(), create_user = false }); }
        public void CompletePasswordSetup(string email, string code, string password) {
            lock (gate) {
                ValidateNewPassword(password);
                var verified = json.Deserialize<AccountSession>(Call("/auth/v1/verify", new { email = email.Trim(), token = code.Trim(), type = "email" }));
                if (verified == null || string.IsNullOrEmpty(verified.access_token)) throw new IOException("Email verification failed.");
                // If setting the password fails, the exception skips Save and nothing is stored.
                Call("/auth/v1/user", new { password }, verified.access_token, "PUT");
                verified.login_expires_at = Now + 90L * 24 * 60 * 60;
                Save(verified);
            }
        }
        public void SendCode(string email) { lock (gate) Call("/auth/v1/otp", new { email = email.Trim(), create_user = true }); }
        public void VerifyCode(string email, string code) {
            lock (gate) {
                var value = json.Deserialize<AccountSession>(Call("/auth/v1/verify", new { email = email.Trim(), token = code.Trim(), type = "email" }));
                if (value == null) throw new IOException("Incomplete sign-in response.");
                value.login_expires_at = Now + 90L * 24 * 60 * 60;
                Save(value);
            }
        }
        public string Token() {
            lock (gate) {
                if (!SignedIn) throw new IOException("Your saved sign-in has expired. Sign in to Mod Machine again.");
                // Refreshes once the access token is within 120 s of expiry.
                if (session.expires_at <= Now + 120) {
                    long loginExpiresAt = session.login_expires_at;
                    AccountSession refreshed;
                    try {
                        refreshed = json.Deserialize<AccountSession>(Call("/auth/v1/token?grant_type=refresh_token", new { refresh_token = session.refresh_token }));
                    } catch (RateLimitException) {
                        // While rate-limited, keeps using the current token if more than 10 s
                        // remain.
                        if (session.expires_at > Now + 10) return session.access_token;
                        throw;
                    }
                    if (refreshed == null) throw new IOException("Incomplete sign-in response.");
                    refreshed.login_expires_at = loginExpiresAt;
                    // The access flags belong to the sign-in, not to the token, so they carry over.
                    refreshed.admin = session.admin; refreshed.publisher = session.publisher; refreshed.publisher_email = session.publisher_email;
                    Save(refreshed);
                }
                return session.access_token;
            }
        }
        /// <summary>
        /// The lock is reentrant, so Token() taking gate again inside here does not deadlock.
        /// </summary>
        public string Rpc(string name, object data) { lock (gate) return Call("/rest/v1/rpc/" + name, data, Token()); }
        public string RpcAs(string expectedEmail, string name, object data) {
            lock (gate) {
                // Stops a queued report from being sent under a different account. Emails compare
                // case-insensitively.
                if (!SignedIn || !string.Equals(Email, expectedEmail, StringComparison.OrdinalIgnoreCase)) throw new IOException("Account changed; report stays queued.");
                return Call("/rest/v1/rpc/" + name, data, Token());
            }
        }
        /// <summary>
        /// Only a trimmed literal "true" counts. Any other body returns false.
        /// </summary>
        public bool HasGame(string game) { return Rpc("mm_has_game", new { p_game = game }).Trim() == "true"; }
        public bool IsAdmin() { return Rpc("mm_is_admin", new { }).Trim() == "true"; }
        public void SignOut() { lock (gate) {
            // Local state is cleared even when Token() or the logout call throws.
            try { if (SignedIn) Call("/auth/v1/logout?scope=local", new { }, Token()); } finally { session = null; if (File.Exists(path)) File.Delete(path); }
        } }
        /// <summary>
        /// The game every ownership check in the launcher asks about.
        /// </summary>
        public const string GameKey = "brirorel";
        /// <summary>
        /// The folder given to the constructor, which holds the session file: Mod Machine's
        /// working directory.
        /// </summary>
        public string ProjectDirectory { get { return Path.GetDirectoryName(path); } }
        /// <summary>
        /// The stored access token of a signed-in session, without a refresh, or null when signed
        /// out. Callers compare it to notice a sign-in or token change; Token() is the refreshing
        /// form.
        /// </summary>
        public string AccessToken { get { var s = session; return s != null && s.user != null && !string.IsNullOrEmpty(s.refresh_token) && s.login_expires_at > Now ? s.access_token : null; } }
        /// <summary>
        /// Access flags from the last RefreshAccess. They belong to the session, so Save() stores
        /// them with it and a new sign-in starts without them.
        /// </summary>
        public bool IsAdministrator { get { var s = session; return s != null && s.admin; } }
        public bool PublisherReady { get { var s = session; return s != null && s.publisher; } }
        /// <summary>
        /// The email the publisher flag was checked for; callers compare it with Email.
        /// </summary>
        public string PublisherAccessEmail { get { var s = session; return s == null ? null : s.publisher_email; } }
        /// <summary>
        /// Studio's Windows check for this PC (registry, read once). Null while the PC meets
        /// Studio's minimum, which is the normal agent flow; otherwise the agent is asked to
        /// enable Windows, and WindowsDescription describes the detected version.
        /// </summary>
        internal StudioWindowsCompatibility Windows { get { var c = Compatibility(); return c.MeetsMinimum ? null : c; } }
        public string WindowsDescription { get { return Compatibility().Description; } }
        private StudioWindowsCompatibility windows;
        private StudioWindowsCompatibility Compatibility() { return windows ?? (windows = StudioWindowsCompatibility.Read()); }
        /// <summary>
        /// Reads the administrator and publisher flags for the signed-in email and keeps them on
        /// the session. A failed call leaves the previous flags.
        /// </summary>
        public void RefreshAccess() {
            lock (gate) {
                if (!SignedIn) throw new IOException("Sign in to refresh your access.");
                string email = Email;
                bool admin = IsAdmin();
                bool publisher = RpcAs(email, "mm_is_publisher", new { }).Trim() == "true";
                if (!RecordAccess(email, admin, publisher)) throw new IOException("Account changed. Sign in again.");
            }
        }
        /// <summary>
        /// Keeps access flags checked for email on the session held now (Token() may have replaced
        /// it with a refreshed one), only while that email is still signed in. Takes no lock, so
        /// the UI thread can record the results of its own checks.
        /// </summary>
        internal bool RecordAccess(string email, bool admin, bool publisher) {
            var s = session;
            if (s == null || s.user == null || !string.Equals(s.user.email, email, StringComparison.OrdinalIgnoreCase)) return false;
            s.admin = admin; s.publisher = publisher; s.publisher_email = s.user.email;
            return true;
        }
        /// <summary>
        /// Writes the session held in memory, with its access flags, to the protected file. With
        /// no session the file is removed, so the stored sign-in always matches this object.
        /// </summary>
        public void Save() { lock (gate) { var s = session; if (s != null) Save(s); else if (File.Exists(path)) File.Delete(path); } }
        public void Logout() { SignOut(); }
        public void ReportHardware(object report) { Rpc("mm_report_hardware", report); }
        /// <summary>
        /// Ownership as the service decides it (mm_has_game). The account's game-access list is
        /// read with it, so the Redeem page shows what grants access; a failure there leaves the
        /// list unknown without failing the check.
        /// </summary>
        public bool CheckEntitlement(string game) {
            bool owns = HasGame(game);
            try { RefreshInventory(); } catch (IOException) { } catch (InvalidOperationException) { } catch (ArgumentException) { }
            return owns;
        }
        /// <summary>
        /// The account's game-access entries (type "bundle" or "product", product_key, name,
        /// basic, expires_at) from the last RefreshInventory, or null when they were not read for
        /// the account signed in now.
        /// </summary>
        public IEnumerable<Dictionary<string, object>> Inventory { get { var c = inventory; return c != null && c.Item1 == UserId ? c.Item2 : null; } }
        private volatile Tuple<string, List<Dictionary<string, object>>> inventory;
        public void RefreshInventory() {
            lock (gate) {
                inventory = null;
                string user = UserId;
                var items = new List<Dictionary<string, object>>();
                var reply = json.DeserializeObject(Rpc("mm_my_inventory", new { })) as object[];
                if (reply != null) foreach (var value in reply) { var entry = value as Dictionary<string, object>; if (entry != null) items.Add(entry); }
                inventory = Tuple.Create(user, items);
            }
        }
        /// <summary>
        /// The publishing profile: company and publisher names, and the name of the uploaded
        /// publisher picture ("" when none).
        /// </summary>
        public AccountProfile ReadProfile() {
            var profile = json.Deserialize<Dictionary<string, object>>(Rpc("mm_get_publishing_profile", new { }));
            object picture;
            return new AccountProfile { company = Convert.ToString(profile["companyName"]), publisher = Convert.ToString(profile["publisherName"]), picture = profile.TryGetValue("pictureName", out picture) ? Convert.ToString(picture) : "" };
        }
        /// <summary>
        /// Saves the company name, keeping the stored publisher name, and uploads the picture when
        /// one is given. Null picture bytes keep the current picture.
        /// </summary>
        public void SaveProfile(string company, string pictureName, byte[] picture) {
            lock (gate) {
                // The request body must stay under the 1 MiB JSON limit once base64-encoded.
                if (picture != null && picture.Length > 600 * 1024) throw new IOException("Profile picture must be 600 KB or smaller.");
                var current = ReadProfile();
                Rpc("mm_save_publishing_profile", new { p_company_name = (company ?? "").Trim(), p_publisher_name = current.publisher });
                if (picture != null) Rpc("mm_save_publisher_picture", new { p_name = pictureName, p_picture = Convert.ToBase64String(picture) });
            }
        }
        /// <summary>
        /// The signed-in account's reports from the past 30 days (at most the last 20), reshaped
        /// for the Reports page: kind, id, status, created_at (the filing date), text and
        /// has_image. Rows without a readable filing date are left out.
        /// </summary>
        public string ListReports() {
            var reply = json.Deserialize<Dictionary<string, object>>(RpcAs(Email, "mm_my_reports", new { offset = 0, limit = 20, archived = false }));
            object rowsValue;
            var rows = reply != null && reply.TryGetValue("rows", out rowsValue) ? rowsValue as System.Collections.IEnumerable : null;
            var list = new List<Dictionary<string, object>>();
            if (rows != null) foreach (var value in rows) {
                var row = value as Dictionary<string, object>;
                object created, image; DateTime filed;
                if (row == null || !row.TryGetValue("created_at", out created) || !DateTime.TryParse(Convert.ToString(created), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out filed)) continue;
                if (filed.ToUniversalTime() < DateTime.UtcNow.AddDays(-30)) continue;
                list.Add(new Dictionary<string, object> { { "kind", row["kind"] }, { "id", row["id"] }, { "status", row["status"] }, { "created_at", Convert.ToString(created) }, { "text", row["body"] }, { "has_image", row.TryGetValue("has_screenshot", out image) && Convert.ToBoolean(image) } });
            }
            return json.Serialize(list);
        }
        /// <summary>
        /// A report's image as bare base64, "" when it has none.
        /// </summary>
        public string ReportImage(string email, string id) { return json.Deserialize<string>(RpcAs(email, "mm_my_report_image", new { p_id = id })) ?? ""; }
        /// <summary>
        /// Sends a report from the launcher. An attached image (raw file bytes as base64) is
        /// re-encoded the way in-game reports are (MachineTelemetry.ReportImage), which keeps the
        /// request within the service's size limit. Returns JSON with the report id and
        /// duplicate, true when the service already had a report with this client ID.
        /// </summary>
        public string SubmitReport(string email, string kind, string mod, string text, string image, string clientId) {
            string screenshot = "";
            if (!string.IsNullOrEmpty(image)) {
                string temporary = Path.Combine(Path.GetTempPath(), "mod-machine-report-" + Guid.NewGuid().ToString("N"));
                try { File.WriteAllBytes(temporary, Convert.FromBase64String(image)); screenshot = MachineTelemetry.ReportImage(temporary); }
                finally { if (File.Exists(temporary)) File.Delete(temporary); }
            }
            // The game build is not known on this page, so none is sent.
            string reply = RpcAs(email, "mm_submit_player_report", new { p_client_id = clientId, p_game = GameKey, p_mod = (mod ?? "").Trim(), p_kind = kind, p_body = (text ?? "").Trim(), p_build = (string)null, p_map = "launcher", p_context = new { source = "Mod Machine", launcherVersion = Updater.LauncherVersion.ToString(3) }, p_screenshot = screenshot });
            var value = json.DeserializeObject(reply);
            var result = value as Dictionary<string, object>;
            if (result != null && result.ContainsKey("duplicate")) return reply;
            // A bare report id, the reply in-game reports read, marks a newly stored report.
            object id = result == null ? value : (result.ContainsKey("id") ? result["id"] : null);
            return json.Serialize(new { id = Convert.ToString(id), duplicate = false });
        }
        /// <summary>
        /// Administration: creates an activation code for the game. The service answers with
        /// activation_code and id and refuses callers who are not administrators.
        /// </summary>
        public string CreateActivation(string maxUses, string days) {
            int uses, lifetime;
            if (!int.TryParse((maxUses ?? "").Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out uses) || uses < 1 || uses > 10000) throw new IOException("Enter a maximum of 1 to 10000 redemptions.");
            if (!int.TryParse((days ?? "").Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out lifetime) || lifetime < 1 || lifetime > 365) throw new IOException("Enter an expiry of 1 to 365 days.");
            return Rpc("mm_admin_create_activation", new { p_game = GameKey, p_max_uses = uses, p_days = lifetime });
        }
        /// <summary>
        /// Administration: grants or revokes a player's access to a game.
        /// </summary>
        public string SetAccess(string userId, string game, bool remove) {
            Guid user;
            if (!Guid.TryParse((userId ?? "").Trim(), out user)) throw new IOException("Enter the player's account UUID.");
            Rpc("mm_admin_set_access", new { p_user_id = user.ToString(), p_game = game, p_remove = remove });
            return (remove ? "Access revoked for " : "Access granted to ") + user + ".";
        }
        /// <summary>
        /// Administration: disables an activation code by its id, so it can no longer be redeemed.
        /// </summary>
        public string DisableActivation(string id) {
            if (string.IsNullOrWhiteSpace(id)) throw new IOException("Enter the activation code ID.");
            Rpc("mm_admin_disable_activation", new { p_id = id.Trim() });
            return "Activation code " + id.Trim() + " disabled.";
        }
    }
    /// <summary>
    /// The publishing profile as the Account page shows it.
    /// </summary>
    public sealed class AccountProfile { public string company, publisher, picture; }
}
