namespace ZaltaTro.Core.Recording;

/// <summary>
/// Where the resolved RTSP clip URL came from — the native protocol's own
/// URL, or the derived fallback stream1 URL.
/// </summary>
public enum RtspUrlSource
{
    /// <summary>
    /// Derived from the native protocol URL reported in FenvoRix's camera status.
    /// </summary>
    Backend,

    /// <summary>
    /// Derived locally from the device identity; used when the camera didn't report one.
    /// </summary>
    FallbackStream1,
}

/// <summary>
/// A resolved RTSP clip URL. <paramref name="Url"/> carries secrets and is for
/// internal use (e.g. open in VLC); <paramref name="MaskedUrl"/> is the only
/// version safe to display or carry in an event.
/// </summary>
public sealed record RecordingRtspUrlResult(
    string Url,
    RtspUrlSource Source,
    string MaskedUrl);

/// <summary>
/// Resolves the RTSP URL to open for a camera's clips, so the format stays in one place.
/// </summary>
public static class RecordingRtspUrl
{
    /// <summary>
    /// Prefer the native protocol's own URL reported by FenvoRix's camera status
    /// (<paramref name="backendRtspUrl"/>), re-authenticated with the current
    /// credentials — credentials travel in the URL there and may have rotated
    /// since FenvoRix's last probe.
    /// Otherwise derive <c>rtsp://user:pass@{ip}:554/stream1</c> from the
    /// device identity (ip, credentials).
    /// </summary>
    public static RecordingRtspUrlResult Resolve(
        string? backendRtspUrl, string deviceIp, string username, string password)
    {
        // Escaping keeps ':', '@' or '/' in credentials from ending the userinfo part early and
        // corrupting the host.
        var user = Uri.EscapeDataString(username);
        var pass = Uri.EscapeDataString(password);

        // Any userinfo in the backend URL is dropped and replaced with the current credentials,
        // which are always used.
        if (TrySplitBackendUrl(backendRtspUrl, out var scheme, out var hostAndPath))
        {
            return new RecordingRtspUrlResult(
                $"{scheme}://{user}:{pass}@{hostAndPath}",
                RtspUrlSource.Backend,
                $"{scheme}://***:***@{hostAndPath}");
        }

        // Port 554 and path /stream1 are fixed here; deviceIp is inserted as given, so an IPv6
        // address needs its brackets already.
        var fallback = $"{deviceIp}:554/stream1";
        return new RecordingRtspUrlResult(
            $"rtsp://{user}:{pass}@{fallback}",
            RtspUrlSource.FallbackStream1,
            $"rtsp://***:***@{fallback}");
    }

    /// <summary>
    /// Split an RTSP/RTSPS URL into its scheme and host[:port][/path], dropping
    /// any userinfo, so the callers always re-authenticate.
    /// </summary>
    private static bool TrySplitBackendUrl(
        string? url, out string scheme, out string hostAndPath)
    {
        scheme = string.Empty;
        hostAndPath = string.Empty;
        if (string.IsNullOrWhiteSpace(url))
        {
            return false;
        }

        // Trimming happens before parsing and slicing, so leading whitespace can't shift the
        // scheme-length offset.
        var trimmed = url.Trim();
        if (!Uri.TryCreate(trimmed, UriKind.Absolute, out var uri)
            || (uri.Scheme != "rtsp" && uri.Scheme != "rtsps")
            || string.IsNullOrEmpty(uri.Host))
        {
            return false;
        }

        scheme = uri.Scheme;
        // Raw text after the scheme://, userinfo dropped. Sliced from the original
        // rather than uri.Host since IPv6 hosts need their brackets back.
        var afterScheme = trimmed[(scheme.Length + 3)..];
        // The authority ends at the first '/', '?' or '#'; whatever follows, query included, is
        // kept unchanged.
        var cut = afterScheme.IndexOfAny(new[] { '/', '?', '#' });
        var authority = cut < 0 ? afterScheme : afterScheme[..cut];
        var pathAndQuery = cut < 0 ? string.Empty : afterScheme[cut..];
        // LastIndexOf is used so an unescaped '@' inside the password is still stripped along with
        // the rest of the userinfo.
        var userInfoEnd = authority.LastIndexOf('@');
        if (userInfoEnd >= 0)
        {
            authority = authority[(userInfoEnd + 1)..];
        }

        hostAndPath = authority + pathAndQuery;
        return true;
    }
}
