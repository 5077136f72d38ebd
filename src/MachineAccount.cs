/*
 * Carries a request to slow down as an IOException with the UTC retry time, and holds a signed-in
 * account's session and user fields.
 */
using System;
using System.Globalization;
using System.IO;
using System.Web.Script.Serialization;

namespace BRIROREL.Distribution {
public sealed class RateLimitException : IOException {
 public readonly DateTime RetryAt;
 public RateLimitException(DateTime retryAt) : base("Too many requests. Please wait before retrying.") { RetryAt = retryAt; }
 internal static DateTime Deadline(string header, int fallbackSeconds) {
  double seconds;
  // Digits-only seconds up to 86400 count from now, at least 1 second: "0" gives 1 and "120" gives
  // 120.
  if (double.TryParse(header, NumberStyles.None, CultureInfo.InvariantCulture, out seconds) && seconds >= 0 && seconds <= 86400) return DateTime.UtcNow.AddSeconds(Math.Max(1, seconds));
  DateTime until;
  // Otherwise a future date is used, read as UTC; anything else gives fallbackSeconds from now.
  if (DateTime.TryParse(header, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out until) && until > DateTime.UtcNow) return until;
  return DateTime.UtcNow.AddSeconds(fallbackSeconds);
 }
}
public sealed class AccountSession { public string access_token, refresh_token; public long expires_at, login_expires_at; public AccountUser user; public bool admin, publisher; public string publisher_email; }
public sealed class AccountUser { public string id, email; }
}
