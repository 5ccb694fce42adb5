namespace ZaltaTro.Core;

using System;

/// <summary>
/// Plaintext vs encrypted cloud transport classification for UI acknowledgement.
/// </summary>
public enum ServerTransportRisk
{
    /// <summary>HTTPS / WSS — no extra warning.</summary>
    Encrypted,

    /// <summary>HTTP to loopback (local lab) — no acknowledgement required.</summary>
    PlainHttpLoopback,

    /// <summary>HTTP to a non-loopback host — requires explicit plain-HTTP acknowledgement.</summary>
    PlainHttp
}

/// <summary>
/// Pure transport policy helpers.
/// </summary>
public static class ServerUrlTransport
{
    /// <summary>Classify a normalized `ServerEndpoint.BaseUrl` value.</summary>
    /// <param name="normalizedBaseUrl">Origin only, no path/query.</param>
    /// <returns>Transport risk bucket.</returns>
    public static ServerTransportRisk Classify(string normalizedBaseUrl)
    {
        // Anything that fails to parse falls into the strictest bucket, so it still requires
        // acknowledgement.
        if (!Uri.TryCreate(normalizedBaseUrl, UriKind.Absolute, out Uri? uri))
            return ServerTransportRisk.PlainHttp;

        if (uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            return ServerTransportRisk.Encrypted;

        // HTTP only.
        if (!uri.IsLoopback)
            return ServerTransportRisk.PlainHttp;

        return ServerTransportRisk.PlainHttpLoopback;
    }

    /// <summary>
    /// True when Settings must show the plaintext warning.
    /// </summary>
    public static bool NeedsPlainHttpConfirmation(string normalizedBaseUrl, string currentBaseUrl)
    {
        // Encrypted and loopback addresses never prompt, whatever the current value is.
        if (Classify(normalizedBaseUrl) != ServerTransportRisk.PlainHttp)
            return false;

        // Same origin already applied — avoid nagging on no-op saves.
        return !string.Equals(normalizedBaseUrl, currentBaseUrl, StringComparison.OrdinalIgnoreCase);
    }
}
