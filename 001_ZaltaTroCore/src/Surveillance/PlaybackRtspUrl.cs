namespace ZaltaTro.Core.Surveillance;

/// <summary>A playback URL ready to open: <paramref name="Url"/> with credentials, <paramref name="MaskedUrl"/> to show.</summary>
public sealed record PreparedPlaybackUrl(string Url, string MaskedUrl);

/// <summary>
/// Prepares a recording's URL for the player: an RTSP(S) URL gets the current credentials in
/// place of any it carried (escaped, so ':' or '@' in a password cannot break the host);
/// an HTTP(S) URL is opened as it is. The masked form never shows credentials.
/// </summary>
public static class PlaybackRtspUrl
{
    /// <summary>Null for a blank or relative URL, or a scheme the player cannot open.</summary>
    public static PreparedPlaybackUrl? Prepare(string? url, string? username, string? password)
    {
        if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri))
        {
            return null;
        }

        var withoutUserInfo = new UriBuilder(uri) { UserName = string.Empty, Password = string.Empty }.Uri.AbsoluteUri;
        switch (uri.Scheme)
        {
            case "rtsp" or "rtsps":
                if (string.IsNullOrEmpty(username))
                {
                    return new PreparedPlaybackUrl(withoutUserInfo, withoutUserInfo);
                }
                var prefix = uri.Scheme + "://";
                var rest = withoutUserInfo[prefix.Length..];
                return new PreparedPlaybackUrl(
                    $"{prefix}{Uri.EscapeDataString(username)}:{Uri.EscapeDataString(password ?? string.Empty)}@{rest}",
                    $"{prefix}***:***@{rest}");
            case "http" or "https":
                return new PreparedPlaybackUrl(uri.AbsoluteUri, withoutUserInfo);
            default:
                return null;
        }
    }
}

/// <summary>
/// Whether a player that was asked to open a recording is ready to play, and if not, why, in
/// words safe to show: the credentials are cut out of the player's message.
/// </summary>
public sealed record PlaybackOpenOutcome(bool IsReady, string? Detail)
{
    /// <summary>
    /// Ready only when the open succeeded and the player reported no failure while opening.
    /// </summary>
    public static PlaybackOpenOutcome From(bool opened, string? playerMessage, string? username, string? password)
    {
        var detail = string.IsNullOrWhiteSpace(playerMessage) ? null : Redact(playerMessage.Trim(), username, password);
        return new PlaybackOpenOutcome(opened && detail is null, detail);
    }

    private static string Redact(string message, string? username, string? password)
    {
        foreach (var secret in new[] { password, username })
        {
            if (string.IsNullOrEmpty(secret)) continue;
            message = message.Replace(secret, "***", StringComparison.Ordinal)
                             .Replace(Uri.EscapeDataString(secret), "***", StringComparison.Ordinal);
        }
        return message;
    }
}
