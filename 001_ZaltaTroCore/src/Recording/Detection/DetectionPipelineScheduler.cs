/*
 * Runs one detection pass over the active cameras that are currently recording, using the
 * pipeline's per-camera segment pass. Cameras are handled one after another. A failure on one
 * camera is collected and does not stop the rest, and all collected failures are thrown together
 * at the end as one AggregateException.
 */
namespace ZaltaTro.Core.Recording.Detection;

public class DetectionPipelineScheduler
{
    private readonly IActiveCameraSource _cameraSource;
    private readonly DetectionPipeline _pipeline;

    public DetectionPipelineScheduler(
        IActiveCameraSource cameraSource,
        DetectionPipeline pipeline)
    {
        _cameraSource = cameraSource;
        _pipeline = pipeline;
    }

    public async Task RunOnceAsync(CancellationToken cancellationToken = default)
    {
        var cameraIds = _cameraSource.GetActiveCameraIds();
        var failures = new List<Exception>();

        foreach (var cameraId in cameraIds)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                break;
            }

            try
            {
                var status = _cameraSource.GetStatus(cameraId);
                if (!status.IsRecording)
                {
                    continue;
                }

                await _pipeline.RunOnceForCameraAsync(cameraId, status.SegmentDirectory, cancellationToken);
            }
            catch (Exception ex)
            {
                // A cancellation caused by this pass's own token is not counted as a failure. Any
                // other exception, including a cancellation from another token, is collected.
                if (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
                {
                    failures.Add(ex);
                }
            }
        }

        if (failures.Count > 0)
        {
            throw new AggregateException("Detection pass failed for one or more cameras.", failures);
        }
    }
}
