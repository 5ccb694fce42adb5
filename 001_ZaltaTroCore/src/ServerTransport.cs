namespace ZaltaTro.Core;

/// <summary>
/// The classifier behind the server field's <c>http://</c> warning. Three levels,
/// because two of them are not the same risk: a warning that also fires on loopback
/// trains the operator to dismiss it.
/// </summary>
public enum ServerTransportRisk
{
    /// <summary>Anything but plain HTTP. The common case; stay silent.</summary>
    Encrypted,

    /// <summary>A development server on the machine. Passwords stay here.</summary>
    PlainHttpLoopback,

    /// <summary>Plain HTTP to anywhere else. Passwords travel readable.</summary>
    PlainHttp,
}

/// <summary>
/// Why a server address cannot be used as a URL, shared so the app and the tests agree
/// on the exact reason a scheme or host is rejected.
/// </summary>
public enum ServerUrlError
{
    /// <summary>
    /// Address usable; no error.
    /// </summary>
    None,
    /// <summary>
    /// The text does not parse as a URL at all.
    /// </summary>
    NotAUrl,
    /// <summary>
    /// Parses, but the scheme is not one the app accepts.
    /// </summary>
    UnsupportedScheme,
    /// <summary>
    /// Parses with an accepted scheme, but names no host.
    /// </summary>
    MissingHost,
}
