using System;
using System.Collections.Generic;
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
            string baseUrl = Project;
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
    }
}
