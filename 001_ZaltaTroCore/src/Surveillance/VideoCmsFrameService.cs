namespace ZaltaTro.Core.Surveillance;

/// <summary>
/// One frame decoded to raw pixels by the platform's decoder: interleaved BGR(A) bytes,
/// <paramref name="BytesPerPixel"/> per pixel, row by row.
/// </summary>
public sealed record DecodedFrame(byte[] Pixels, int Width, int Height, int BytesPerPixel);

/// <summary>
/// What one tile's snapshot came to: the JPEG when it shows real video, otherwise the status
/// that names why not and a message for the operator.
/// </summary>
public sealed record VideoCmsFrameOutcome(int TileIndex, VideoCmsFrameStatus Status, byte[]? Jpeg, string Message)
{
    public bool IsSuccess => Status == VideoCmsFrameStatus.Ok;
}

/// <summary>
/// Produces multi-view snapshot frames: fetches a camera's JPEG through the supplied fetch
/// delegate, refuses a header that advertises an over-sized image before decoding
/// (<see cref="JpegImageGuard"/>), decodes it with the platform's decoder, and checks the
/// pixels for real picture content (<see cref="FrameContentInspector"/>), so a blank frame is
/// reported as such instead of shown as video.
/// </summary>
public sealed class VideoCmsFrameService
{
    private readonly Func<int, CancellationToken, Task<byte[]>> _fetchSnapshot;
    private readonly Func<byte[], DecodedFrame?> _decode;
    private readonly double _minStdDev;

    /// <param name="fetchSnapshot">Fetches a camera's JPEG snapshot by device id.</param>
    /// <param name="decode">Decodes JPEG bytes to pixels; null when the bytes do not decode.</param>
    /// <param name="minStdDev">The content threshold; <see cref="FrameContentInspector.MinStdDev"/> when null.</param>
    public VideoCmsFrameService(
        Func<int, CancellationToken, Task<byte[]>> fetchSnapshot,
        Func<byte[], DecodedFrame?> decode,
        double? minStdDev)
    {
        _fetchSnapshot = fetchSnapshot;
        _decode = decode;
        _minStdDev = minStdDev ?? FrameContentInspector.MinStdDev;
    }

    /// <summary>
    /// The snapshot of <paramref name="deviceId"/> for tile <paramref name="tileIndex"/>. A
    /// device that cannot be reached or times out is an outcome, not an exception; only the
    /// caller's own cancellation throws.
    /// </summary>
    public async Task<VideoCmsFrameOutcome> GetSnapshotFrameAsync(int tileIndex, int deviceId, CancellationToken cancellationToken)
    {
        byte[] jpeg;
        try
        {
            jpeg = await _fetchSnapshot(deviceId, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or CameraException or TimeoutException
                                   || (ex is OperationCanceledException && !cancellationToken.IsCancellationRequested))
        {
            return new VideoCmsFrameOutcome(tileIndex, VideoCmsFrameStatus.NvrUnreachable, null,
                $"Camera {deviceId} did not answer: {ex.Message}");
        }

        if (jpeg is null || jpeg.Length == 0 || !JpegImageGuard.IsWithinDecodeBounds(jpeg))
        {
            return new VideoCmsFrameOutcome(tileIndex, VideoCmsFrameStatus.FrameHasNoContent, null,
                $"Camera {deviceId} returned no usable JPEG.");
        }

        var frame = _decode(jpeg);
        if (frame is null)
        {
            return new VideoCmsFrameOutcome(tileIndex, VideoCmsFrameStatus.FrameHasNoContent, null,
                $"Camera {deviceId} returned a frame that does not decode.");
        }

        var check = FrameContentInspector.Inspect(frame.Pixels, frame.BytesPerPixel, _minStdDev);
        return check.HasContent
            ? new VideoCmsFrameOutcome(tileIndex, VideoCmsFrameStatus.Ok, jpeg, string.Empty)
            : new VideoCmsFrameOutcome(tileIndex, VideoCmsFrameStatus.FrameHasNoContent, null,
                $"Camera {deviceId} returned a blank frame.");
    }
}
