namespace ZaltaTro.Core;

using System;
using System.Diagnostics.CodeAnalysis;

/// <summary>Chyba validace cloud adresy z Nastavení.</summary>
public enum ServerUrlError
{
    None,
    NotAUrl,
    UnsupportedScheme,
    MissingHost
}

/// <summary>
/// Čistá normalizace cloud adresy zadané v Nastavení.
/// </summary>
public static class ServerUrlValidator
{
    // Známé konce, které lidé kopírují dál než k hostu serveru.
    // Odstraníme je, aby neskončily ve složeném /api/v1/api/v1/...
    private static readonly string[] ApiPathSuffixes = ["/api/v1", "/api"];

    /// <summary>
    /// Prázdný vstup = výchozí adresa (vymazat vlastní nastavení),
    /// nikoli chyba.
    /// </summary>
    public static bool TryNormalize(
        string? input,
        out string normalized,
        out ServerUrlError error)
    {
        error = ServerUrlError.None;

        // Null or whitespace-only input trims to empty and falls back to the default origin. This
        // is how a user clears a custom server.
        string? raw = input?.Trim();
        if (string.IsNullOrEmpty(raw))
        {
            normalized = ServerEndpoint.DefaultBaseUrl;
            return true;
        }

        // Bez schématu si ho doplníme — když někdo napíše jen
        // "cloud.example:8080", nemá to tiše přijít.
        if (!Uri.TryCreate(
                raw.Contains("://", StringComparison.Ordinal) ? raw : "http://" + raw,
                UriKind.Absolute,
                out Uri? uri))
        {
            normalized = string.Empty;
            error = ServerUrlError.NotAUrl;
            return false;
        }

        // Přijímáme jen HTTP a HTTPS.
        if (!uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) &&
            !uri.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase))
        {
            normalized = string.Empty;
            error = ServerUrlError.UnsupportedScheme;
            return false;
        }

        if (string.IsNullOrEmpty(uri.Host))
        {
            normalized = string.Empty;
            error = ServerUrlError.MissingHost;
            return false;
        }

        // Pouze host [+ port][+ path za zastaralý koncový segment].
        // Query/fragment jsou z baseu vždy hrozba (session/token/tajemství),
        // proto je zahazujeme.
        string authority = uri.GetLeftPart(UriPartial.Authority);
        // Query and fragment are dropped by rebuilding from authority plus path. Trimming first
        // lets "/api/v1/" match the suffix check.
        string path = uri.AbsolutePath.TrimEnd('/');

        foreach (string suffix in ApiPathSuffixes)
        {
            if (path.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
            {
                path = path[..^suffix.Length];
                break;
            }
        }

        // There is never a trailing slash, so appending "/api/v1" in ApiV1BaseUrl yields exactly
        // one separator.
        normalized = (authority + path).TrimEnd('/');
        return true;
    }
}

/// <summary>
/// Jednotný bod pro cloudovou adresu uvnitř Core.
/// </summary>
public static class ServerEndpoint
{
    public const string DefaultBaseUrl = "https://cloud.example";

    /// <summary>Vendor update feed (Velopack) — vždy výchozí cloud, bez ohledu na server cíl.</summary>
    public const string VendorUpdateFeedUrl = "https://cloud.example/static/companion/velopack/";

    /// <summary>Výchozí vendor MQTT host.</summary>
    public const string DefaultMqttHost = "cloud.example";

    private static readonly object Gate = new();
    private static string _baseUrl = DefaultBaseUrl;

    /// <summary>Raised when <see cref="TrySet"/> changes the effective origin.</summary>
    public static event Action<string>? BaseUrlChanged;

    /// <summary>Normalized cloud origin.</summary>
    public static string BaseUrl
    {
        get
        {
            // Reads and writes go through Gate so derived endpoints never see a half-applied
            // change.
            lock (Gate) { return _baseUrl; }
        }
    }

    public static bool IsDefault =>
        string.Equals(BaseUrl, DefaultBaseUrl, StringComparison.OrdinalIgnoreCase);

    public static string ApiV1BaseUrl => BaseUrl + "/api/v1";

    /// <summary>
    /// WebSocket base URI for cloud link.
    /// </summary>
    public static Uri WebSocketBaseUri
    {
        get
        {
            lock (Gate)
            {
                // _baseUrl is only ever the default or validator output, so it always parses as
                // absolute.
                Uri absolute = new Uri(_baseUrl);
                string wsScheme = absolute.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
                    ? "wss"
                    : "ws";
                // Any base path and query are dropped, so the WebSocket base is scheme, host and
                // port only.
                UriBuilder authority = new UriBuilder(absolute)
                {
                    Scheme = wsScheme,
                    Path = string.Empty,
                    Query = string.Empty
                };

                // Port -1 keeps the builder from printing an explicit :443 or :80 that was implied
                // by the original scheme.
                if (absolute.IsDefaultPort)
                    authority.Port = -1;

                // UriBuilder renders an empty path as "/". Trimming keeps callers' path
                // concatenation from doubling it.
                return new Uri(authority.ToString().TrimEnd('/'));
            }
        }
    }

    public static string MqttHost
    {
        get
        {
            lock (Gate)
                return new Uri(_baseUrl).Host;
        }
    }

    /// <summary>Restore from a persisted value (invalid / empty → default).</summary>
    public static void Initialize(string? persisted)
    {
        string normalized;
        // The validation error is discarded. A bad persisted value silently falls back to the
        // default rather than failing startup.
        if (ServerUrlValidator.TryNormalize(persisted, out string n, out ServerUrlError _))
        {
            normalized = n;
        }
        else
        {
            normalized = DefaultBaseUrl;
        }

        lock (Gate)
            _baseUrl = normalized;
    }

    /// <summary>
    /// Sets the cloud base URI.
    /// </summary>
    /// <param name="input">User-entered Settings text.</param>
    /// <param name="normalized">Canonical origin on success.</param>
    /// <param name="error">Structured validation error.</param>
    /// <param name="changed">True when the effective server origin changed.</param>
    /// <returns>True when validated and applied.</returns>
    public static bool TrySet(
        string? input,
        out string normalized,
        out ServerUrlError error,
        out bool changed)
    {
        changed = false;
        if (!ServerUrlValidator.TryNormalize(input, out normalized, out error))
        {
            // On failure, normalized reports the origin still in effect, not the rejected input.
            normalized = BaseUrl;
            return false;
        }

        lock (Gate)
        {
            // Comparison ignores case. A change only in letter case counts as no change, raises no
            // event and keeps the stored value.
            if (string.Equals(_baseUrl, normalized, StringComparison.OrdinalIgnoreCase))
                return true;

            _baseUrl = normalized;
            changed = true;
        }

        // Raised after leaving the lock, so handlers never run while Gate is held. They only fire
        // when the value actually changed.
        BaseUrlChanged?.Invoke(normalized);
        return true;
    }

    /// <summary>Test hook — restores the default origin.</summary>
    public static void ResetForTests()
    {
        lock (Gate)
            _baseUrl = DefaultBaseUrl;
    }
}
