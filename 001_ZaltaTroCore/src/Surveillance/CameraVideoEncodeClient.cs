using System.Globalization;
using System.Net.Http;
using System.Xml;
using System.Xml.Linq;

namespace ZaltaTro.Core.Surveillance;

/// <summary>One operator request to reduce a stream's load inside its current mode.</summary>
public record VideoLoadReduceRequest(string DeviceIp, string Username,
    string Password, int Channel, int StreamId, VideoLoadProfile Profile);

public record VideoLoadReduceResult(string DeviceIp, bool Success, string Detail,
    VideoEncodeStream? Before, VideoEncodeStream? After);

/// <summary>Reads and tunes the camera's encoded video streams (main/sub/third) over the
/// LAN CGI <c>?get=video</c> / <c>?set=video</c> endpoints with digest authentication.
///
/// Exposed: stream id, key interval, frame rate (fr_numerator/fr_denominator) and
/// bitrate on read; key interval and frame rate on write. Resolution and codec are
/// read only and never written.</summary>
public class CameraVideoEncodeClient
{
    private readonly NvrCgiPollClient _cgi;

    public CameraVideoEncodeClient(HttpClient httpClient) => _cgi = new NvrCgiPollClient(httpClient);

    /// <summary>Reads one channel's encode streams (main/sub/third).</summary>
    public async Task<IReadOnlyList<VideoEncodeStream>> GetStreamsAsync(string deviceIp,
        string username, string password, int channel = 0, CancellationToken cancellationToken = default)
    {
        var xml = await _cgi.SendDigestGetAsync(deviceIp, "/cgi/media.cgi?get=video", username, password, cancellationToken);
        var doc = XDocument.Parse(xml);
        var channelId = channel.ToString(CultureInfo.InvariantCulture);

        // Channels are matched by their "ch" attribute as an invariant-culture string; if there is
        // no match the call throws instead of returning an empty list.
        var channelElement = doc.Descendants("video")
            .FirstOrDefault(v => (string?)v.Attribute("ch") == channelId)
            ?? throw new InvalidOperationException($"Device at {deviceIp} reported no video channel {channel}.");

        return channelElement.Elements("venc")
            .Where(e => e.Name.LocalName == "venc")
            .Select(v => new VideoEncodeStream(
                StreamId: Int(v, "streamid").Value,
                EncType: Int(v, "enc_type"),
                KeyInterval: Int(v, "keyinterval"),
                Bitrate: Int(v, "bitrate"),
                FrNumerator: Int(v, "fr_numerator"),
                FrDenominator: Int(v, "fr_denominator"),
                Width: Int(v, "width"),
                Height: Int(v, "height")))
            .ToList();
    }

    /// <summary>Sets one stream's fields and returns the camera's mutation result.
    /// keyinterval/fr_* are left out of the payload when null.</summary>
    public async Task<NvrCgiOperationResult> SetStreamAsync(string deviceIp, string username,
        string password, int channel, int streamId, int? keyInterval, int? fpsNumerator,
        int? fpsDenominator, CancellationToken cancellationToken = default)
    {
        // Only attributes set below go into the payload; those left out are not sent to the
        // camera.
        var venc = new XElement("venc", new XAttribute("streamid", streamId));
        if (keyInterval is { } ki) venc.SetAttributeValue("keyinterval", ki);
        if (fpsNumerator is { } n) venc.SetAttributeValue("fr_numerator", n);
        if (fpsDenominator is { } d) venc.SetAttributeValue("fr_denominator", d);

        var payload = NvrCgiPollClient.BuildXmlPayload(new XElement("video",
            new XAttribute("ch", channel), venc));
        // The XML payload travels in the query string of a GET, so it must be URI-escaped as one
        // data value.
        var xml = await _cgi.SendDigestGetAsync(deviceIp,
            $"/cgi/media.cgi?set=video&data={Uri.EscapeDataString(payload)}", username, password, cancellationToken);
        return NvrCgiPollClient.ParseOperationResult(xml);
    }

    /// <summary>Carries out one request's profile and verifies it against the camera's
    /// readback. A stream above the profile's MaxFps is lowered to MaxFps/1; the key
    /// interval is written only when it differs from the current one. Resolution and
    /// codec are not written.</summary>
    private async Task<VideoLoadReduceResult> ReduceOneAsync(VideoLoadReduceRequest r, CancellationToken ct)
    {
        var streams = await GetStreamsAsync(r.DeviceIp, r.Username, r.Password, r.Channel, ct);
        var current = streams.FirstOrDefault(s => s.StreamId == r.StreamId);
        if (current is null)
            return new VideoLoadReduceResult(r.DeviceIp, false,
                $"Stream {r.StreamId} not found on channel {r.Channel}.", null, null);

        int? targetFpsNumerator = null, targetFpsDenominator = null;
        if (r.Profile.MaxFps is { } maxFps)
        {
            // When a frame-rate cap is requested but the current rate can't be read, the request
            // fails before any write rather than lowering a rate it can't compare.
            if (current.Fps is not { } curFps)
                return new VideoLoadReduceResult(r.DeviceIp, false,
                    $"Could not read the current frame rate of stream {r.StreamId}; nothing changed.", current, null);
            // Only a rate above the cap is changed; a stream already at or below MaxFps keeps its
            // own numerator and denominator, so the profile never raises a rate.
            if (curFps > maxFps)
            {
                targetFpsNumerator = maxFps;
                targetFpsDenominator = 1;
            }
        }

        // Key interval is sent only when it differs from the current value, so an unchanged field
        // stays out of the payload.
        int? targetKeyInterval = r.Profile.KeyInterval is { } ki && ki != current.KeyInterval ? ki : null;

        // With nothing to write, no set request is sent and Before and After are the same reading.
        if (targetFpsNumerator is null && targetKeyInterval is null)
            return new VideoLoadReduceResult(r.DeviceIp, true,
                "Stream already within the requested profile; nothing changed.", current, current);

        var result = await SetStreamAsync(r.DeviceIp, r.Username, r.Password, r.Channel, r.StreamId,
            keyInterval: targetKeyInterval, fpsNumerator: targetFpsNumerator,
            fpsDenominator: targetFpsDenominator,
            cancellationToken: ct);
        if (!result.Success)
            return new VideoLoadReduceResult(r.DeviceIp, false,
                $"Camera rejected the change (code {result.Code}: {result.Error}).", current, null);

        var after = await GetStreamsAsync(r.DeviceIp, r.Username, r.Password, r.Channel, ct);
        var afterStream = after.FirstOrDefault(s => s.StreamId == r.StreamId);
        // The camera reports frame rate as a numerator/denominator pair, so the readback is
        // compared as a double with a 0.01 tolerance instead of exact equality; 15/1 reads back as
        // 15.0.
        var fpsReduceOk = targetFpsNumerator is null || (afterStream?.Fps is { } f && Math.Abs(f - targetFpsNumerator.Value) < 0.01);
        var gopReduceOk = targetKeyInterval is null || afterStream?.KeyInterval == targetKeyInterval;

        // A successful set result alone is not trusted: the change counts only when the stream
        // still exists and the readback holds every value that was written.
        if (afterStream is null || !fpsReduceOk || !gopReduceOk)
            return new VideoLoadReduceResult(r.DeviceIp, false,
                "Readback does not match the requested values; the camera did not apply the change.",
                current, afterStream);

        return new VideoLoadReduceResult(r.DeviceIp, true,
            $"fps {Show(current.Fps)} -> {Show(afterStream.Fps)}, key interval {Show(current.KeyInterval)} -> {Show(afterStream.KeyInterval)}.",
            current, afterStream);
    }

    /// <summary>Runs each request in turn, isolating failures: one device's
    /// exception becomes a failed VideoLoadReduceResult for that request instead of
    /// aborting the whole batch.</summary>
    public async Task<IReadOnlyList<VideoLoadReduceResult>> ReduceLoadBatchAsync(
        IEnumerable<VideoLoadReduceRequest> requests, CancellationToken cancellationToken = default)
    {
        var results = new List<VideoLoadReduceResult>();
        foreach (var r in requests)
        {
            // Cancellation is checked between devices, so a cancelled batch throws rather than
            // returning partial results.
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                results.Add(await ReduceOneAsync(r, cancellationToken));
            }
            catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException or TaskCanceledException or XmlException)
            {
                // Cancellation the caller asked for ends the whole batch; a TaskCanceledException
                // without it, such as an HTTP timeout, counts as that one device's failure so the
                // batch goes on.
                if (ex is TaskCanceledException && cancellationToken.IsCancellationRequested) throw;
                results.Add(new VideoLoadReduceResult(r.DeviceIp, false, ex.Message, null, null));
            }
        }
        return results;
    }

    /// <summary>
    /// Frame rates print with at most two decimals; a missing value prints as a dash.
    /// </summary>
    private static string Show(double? v) => v?.ToString("0.##", CultureInfo.InvariantCulture) ?? "—";
    private static string Show(int? v) => v?.ToString(CultureInfo.InvariantCulture) ?? "—";

    private static int? Int(XElement e, string name) =>
        int.TryParse((string?)e.Attribute(name), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : null;
}
