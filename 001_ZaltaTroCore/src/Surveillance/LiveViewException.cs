namespace ZaltaTro.Core.Surveillance;

/// <summary>
/// A broker refusal carrying the HTTP status the page must see — distinct from a transport
/// failure (which MediaMTX shows as 503). <see cref="WhepProxyService"/> throws it so the
/// handler can answer <b>409</b> for a camera that is not running (the gateway's own
/// contract, <c>NVR Surveillance API/gateway.md</c> §"How `not_running` is surfaced"), which
/// the page maps to the distinct "reconnecting — up to ~30 s" read. Only this class maps to
/// a status code; gateway rejections arrive as a WHEP body and stay status <c>0</c>.
/// </summary>
public sealed class LiveViewException : Exception
{
    /// <summary>
    /// The status is fixed at construction and never changes, so the proxy response code is decided
    /// where the exception is thrown.
    /// </summary>
    public LiveViewException(int statusCode, string message) : base(message) => StatusCode = statusCode;

    /// <summary>The WebView2 reads this as the proxy response status (409 / 400 / 500).</summary>
    public int StatusCode { get; }
}
