using System.Text.RegularExpressions;

namespace ZaltaTro.Core.Diagnostics;

/// <summary>
/// Strips credentials from text before it leaves the machine in a diagnostics bundle.
/// It runs only at bundle-write time, so no settings file or log file on disk is affected.
/// Redaction is a copy-time transform, not a data-file edit.
/// </summary>
public static class SensitiveTextRedactor
{
    /// <summary>
    /// Placeholder left behind by <see cref="Redact"/> wherever a credential value was
    /// removed, so a reader of the bundle can still see that a credential was present
    /// and which field it was attached to (e.g. <c>password=&lt;redacted&gt;</c>).
    /// </summary>
    public const string RedactedPlaceholder = "<redacted>";

    /// <summary>
    /// Field names treated as credentials. The pattern requires that no word character other
    /// than an underscore precede the name, so e.g. <c>client_secret</c> is matched as a
    /// whole name rather than only its
    /// <c>secret</c> suffix.
    /// </summary>
    private static readonly string[] CredentialKeys =
    {
        "password",
        "passwd",
        "pwd",
        "secret",
        "token",
        "apikey",
        "api_key",
        "api-key",
        "access_key",
        "access-key",
        "client_secret",
        "client-secret",
        "auth",
    };

    /// <summary>
    /// Matches a credential field of the form <c>name=VALUE</c> or <c>name: VALUE</c>, where
    /// <c>name</c> is any of <see cref="CredentialKeys"/> (case-insensitive, not preceded by a
    /// letter or digit) and <c>VALUE</c> is the rest of the token (e.g. <c>examplePass1</c> in
    /// <c>password=examplePass1</c>, <c>sk-example</c> in <c>api_key: sk-example</c>,
    /// <c>xyz</c> in <c>secret=xyz</c>).
    /// </summary>
    private static readonly Regex KeyValuePattern = new(
        @"(?<![^\W_])(?<key>" + string.Join('|', CredentialKeys) + @")\s*[=:]\s*(?<value>[^&\s""'#]+)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Matches an HTTP <c>Authorization</c>-style header where the scheme keyword (e.g.
    /// <c>Bearer</c>, <c>Basic</c>) is followed by the actual credential token, e.g.
    /// <c>Bearer abc123token</c> or <c>Basic dXNlcjpwYXNz</c>.
    /// </summary>
    private static readonly Regex AuthHeaderPattern = new(
        @"\b(?<scheme>Bearer|Basic)\s+(?<value>[A-Za-z0-9\-_\.=+/]{8,})",
        RegexOptions.Compiled);

    /// <summary>
    /// Returns <paramref name="text"/> with every recognized credential value replaced by
    /// <see cref="RedactedPlaceholder"/>. Safe to call on any string: if nothing matches,
    /// the input is returned unchanged.
    /// </summary>
    public static string Redact(string? text)
    {
        // Null and empty both return "", never null.
        if (string.IsNullOrEmpty(text))
        {
            return string.Empty;
        }

        // Only the value is replaced, and the separator is normalized to "=": "api_key: sk-x"
        // becomes "api_key=<redacted>". The value stops at &, whitespace, quotes or #. The leading
        // anchor also matches a key at the start of a longer word, e.g. "author=x" becomes
        // "auth=<redacted>".
        string result = KeyValuePattern.Replace(text, m => m.Groups["key"].Value + "=" + RedactedPlaceholder);
        // Scheme matching is case-sensitive and needs at least 8 token characters, so "Bearer
        // short" is left unchanged. This pass runs after the key pass, so "auth=..." values are
        // already gone.
        result = AuthHeaderPattern.Replace(result, m => m.Groups["scheme"].Value + " " + RedactedPlaceholder);
        return result;
    }
}
