using System.Net.Http;
using System.Xml;
using System.Xml.Linq;

namespace ZaltaTro.Core.Surveillance;

public class CameraBatchApplyClient
{
    // Sets this client may modify. Each one is read, merged under the overlay,
    // written, and read back; an unknown name is rejected before any request.
    public static readonly IReadOnlySet<string> AllowedSetNames =
        new HashSet<string>(StringComparer.Ordinal)
        {
            "video", "img", "isp", "ae", "awb", "osd", "mask", "roi", "audio",
        };

    private readonly NvrCgiPollClient _cgi;
    private readonly CgiAuthIdWriter _writer;

    public CameraBatchApplyClient(HttpClient httpClient)
    {
        _cgi = new NvrCgiPollClient(httpClient);
        _writer = new CgiAuthIdWriter(httpClient, _cgi);
    }

    public async Task<IReadOnlyList<CameraBatchApplyResult>> ApplyBatchAsync(
        IReadOnlyCollection<CameraCredentials> cameras,
        string setName,
        XElement payload,
        CancellationToken cancellationToken = default)
    {
        // A null set name is checked as an empty string, which fails the lookup and is rejected
        // like any other unknown name.
        if (!AllowedSetNames.Contains(setName ?? string.Empty))
            throw new ArgumentException($"'{setName}' is not an allowed media.cgi set name.", nameof(setName));
        ArgumentNullException.ThrowIfNull(payload);
        if (cameras == null || cameras.Count == 0)
            throw new ArgumentException("At least one camera is required.", nameof(cameras));

        var results = new List<CameraBatchApplyResult>();
        foreach (var cam in cameras)
        {
            // Checked between cameras, so cancelling never leaves a camera halfway through.
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                results.Add(await ApplyOneAsync(cam, setName, payload, cancellationToken));
            }
            catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException
                or TaskCanceledException or XmlException)
            {
                // Only a cancellation the caller asked for stops the whole batch; any other
                // timeout fails just this camera and the loop moves on.
                if (ex is TaskCanceledException && cancellationToken.IsCancellationRequested)
                    throw;
                results.Add(new CameraBatchApplyResult(cam.DeviceIp, false, ex.Message, null, null));
            }
        }
        return results;
    }

    private async Task<CameraBatchApplyResult> ApplyOneAsync(
        CameraCredentials cam, string setName, XElement payload, CancellationToken ct)
    {
        // A read failure here throws and is turned into a failed result by the batch loop, so
        // nothing is written to that camera.
        var before = await ReadAsync(cam, setName, payload.Name, ct);
        // Without a current element the payload is sent unmerged, so fields it omits are left to
        // the camera.
        var toWrite = before == null ? payload : MergeInto(before, payload);
        var path = $"/cgi/media.cgi?set={setName}&data={Uri.EscapeDataString(NvrCgiPollClient.BuildXmlPayload(toWrite))}";
        var send = await _writer.SendSetAsync(cam.DeviceIp, path, cam.Username, cam.Password, ct);
        if (!send.Success)
            return new CameraBatchApplyResult(cam.DeviceIp, false, send.Detail, before, null);

        // The camera answers 200 even when it rejects the value, so parse
        // <retval>/<rsp_code> before trusting the request and read back.
        var operation = NvrCgiPollClient.ParseOperationResult(send.Body);
        if (!operation.Success)
        {
            return new CameraBatchApplyResult(cam.DeviceIp, false,
                $"Camera rejected the change (code {operation.Code}: {operation.Error}).", before, null);
        }

        var after = await ReadAsync(cam, setName, payload.Name, ct);
        // Readback compares only what the payload asked for, so extra fields added by the merge or
        // defaulted by the camera do not fail it.
        if (after == null || !IsSubset(payload, after))
        {
            return new CameraBatchApplyResult(cam.DeviceIp, false,
                "Readback does not match the requested values; the camera did not apply the change.", before, after);
        }
        return new CameraBatchApplyResult(cam.DeviceIp, true, "Applied and verified by readback.", before, after);
    }

    private async Task<XElement?> ReadAsync(CameraCredentials cam, string setName, XName elementName, CancellationToken ct)
    {
        var xml = await _cgi.SendDigestGetAsync(cam.DeviceIp, $"/cgi/media.cgi?get={setName}", cam.Username, cam.Password, ct);
        return XDocument.Parse(xml).Descendants(elementName).FirstOrDefault();
    }

    /// <summary>
    /// True when every attribute/element the client asked for reads back exactly,
    /// recursively. The camera may report extra defaulted fields the client never
    /// set; those do not count as a mismatch.
    /// </summary>
    internal static bool IsSubset(XElement want, XElement got)
    {
        // A missing attribute reads as null and never equals the wanted value, so it counts as a
        // mismatch.
        if (want.Attributes().Any(a => (string?)got.Attribute(a.Name) != a.Value))
            return false;
        // Leaf text the client asked for must read back exactly; empty wanted text asks for nothing.
        if (!want.HasElements && !string.IsNullOrEmpty(want.Value) && got.Value != want.Value)
            return false;
        // Each wanted child needs some got sibling of that name that matches, so repeated siblings
        // are not paired by position here.
        return want.Elements().All(w => got.Elements(w.Name).Any(g => IsSubset(w, g)));
    }

    /// <summary>
    /// Overlays <paramref name="overlay"/> onto <paramref name="baseline"/>'s shape:
    /// every attribute/element <paramref name="overlay"/> names replaces the
    /// corresponding baseline value, everything else keeps its original value.
    /// Repeated siblings of the same name pair positionally.
    /// </summary>
    internal static XElement MergeInto(XElement baseline, XElement overlay)
    {
        var merged = new XElement(baseline.Name);
        foreach (var attr in baseline.Attributes())
            merged.SetAttributeValue(attr.Name, attr.Value);
        foreach (var attr in overlay.Attributes())
            merged.SetAttributeValue(attr.Name, attr.Value);

        var overlayByName = overlay.Elements()
            .GroupBy(e => e.Name)
            .ToDictionary(g => g.Key, g => g.ToList());

        var consumed = new Dictionary<XName, int>();
        foreach (var child in baseline.Elements())
        {
            // Counts how many overlay siblings of this name are used up, so the second baseline
            // <x> merges with the second overlay <x>.
            var index = consumed.TryGetValue(child.Name, out var i) ? i : 0;
            if (overlayByName.TryGetValue(child.Name, out var matches) && index < matches.Count)
            {
                merged.Add(MergeInto(child, matches[index]));
                consumed[child.Name] = index + 1;
            }
            else
            {
                // Unmatched baseline children are copied, so the result never shares nodes with
                // the baseline tree.
                merged.Add(new XElement(child));
            }
        }
        // Overlay-only children are appended rather than dropped so a
        // caller-supplied element is never silently lost.
        foreach (var (name, matches) in overlayByName)
        {
            var used = consumed.TryGetValue(name, out var i) ? i : 0;
            for (; used < matches.Count; used++)
                merged.Add(new XElement(matches[used]));
        }

        // Text is carried only for leaf elements; overlay text wins, and empty text on both sides
        // leaves the element empty.
        if (!merged.HasElements)
        {
            var text = !string.IsNullOrEmpty(overlay.Value) ? overlay.Value : baseline.Value;
            if (!string.IsNullOrEmpty(text))
                merged.Value = text;
        }
        return merged;
    }
}
