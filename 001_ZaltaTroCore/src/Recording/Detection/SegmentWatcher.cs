using System.Linq;

namespace ZaltaTro.Core.Recording.Detection;

/// <summary>
/// Finds the recording segments that are NEW and that ffmpeg's segment muxer has closed -- the detection pipeline's sole trigger (SurveillanceDetectionCoordinator.cs TriggerAsync).
/// </summary>
/// <remarks>
/// The newest file in the directory is excluded because it is still being written to (ffmpeg's segment muxer opens a new file at a segment boundary and leaves the previous one closed). This replaces
/// FileSystemWatcher as the trigger, which dropped or coalesced Windows events under load and could MISS the exact file-create at the segment boundary. Every analyzable file is covered exactly
/// once: each
/// listing includes the newest, so each file is judged as closed only by a LATER listing once something newer exists (touch-once-per-file is what keeps a frame-pull failure on one file from
/// re-firing every quarter second). Newly discovered files return in ORDINAL filename order, NOT timestamps: lexicographic filename order coincides with segment-start order for the one fixed
/// Camera.SavePath layout this IP fleet records, so create order and segment-start order agree.
/// </remarks>
public class SegmentWatcher
{
    /// <summary>
    /// Lists the files in a camera's recording directory, excludes the newest one (the one ffmpeg is still writing), and returns those not yet seen by
    /// <paramref name="alreadySeenFileNames"/>, in ordinal filename order (segment-start order under this fleet's fixed layout).
    /// </summary>
    /// <param name="cameraDirectory">The camera's recording directory. A missing directory yields an empty result.</param>
    /// <param name="alreadySeenFileNames">The names of closed segments the caller has already examined.</param>
    /// <param name="cancellationToken">Not used; the listing is synchronous.</param>
    /// <returns>The newly discovered closed segments, in ordinal filename order (segment-start order under this fleet's fixed layout).</returns>
    public Task<IReadOnlyList<string>> FindNewlyClosedSegmentsAsync(string cameraDirectory, ISet<string> alreadySeenFileNames, CancellationToken cancellationToken = default)
    {
        // The listing is synchronous, so any exception (DirectoryNotFoundException, UnauthorizedAccessException, IOException) propagates directly to the caller instead of
        // arriving as a faulted Task.
        if (!Directory.Exists(cameraDirectory))
        {
            // A missing directory is treated as "nothing closed yet" rather than an error. Only
            // the existence check guards this, so a directory removed between the check and the
            // listing still throws.
            return Task.FromResult<IReadOnlyList<string>>(Array.Empty<string>());
        }
        // The ordinal sort is culture-independent and deterministic, and it decides which file
        // counts as newest. It must stay ordinal, or a different file would be skipped as still
        // open.
        List<string> candidates = Directory.GetFiles(cameraDirectory)
                                           .OrderBy(path => path, StringComparer.Ordinal)
                                           .ToList();
        // The last file in ordinal order is the newest and still being written to: with fewer than two files there is no closed segment yet.
        if (candidates.Count < 2)
        {
            // A single file is the one still being written. It becomes eligible only once a later
            // listing sees a file sorting after it.
            return Task.FromResult<IReadOnlyList<string>>(Array.Empty<string>());
        }
        // Matching is by bare file name, so the caller's set must hold names rather than full
        // paths, or every segment would be returned again on each call. This method never adds to
        // the set, so recording a file as seen is the caller's job.
        return Task.FromResult<IReadOnlyList<string>>(candidates
                                                       .Take(candidates.Count - 1)
                                                       .Where(path => !alreadySeenFileNames.Contains(Path.GetFileName(path)))
                                                       .ToList());
    }
}
