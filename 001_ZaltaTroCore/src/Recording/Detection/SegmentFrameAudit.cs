using System.IO;
using ZaltaTro.Core.Surveillance;

namespace ZaltaTro.Core.Recording.Detection;

/// <summary>
/// The audit trail thrown away until the 2026-12-02 dead-detector run. One detection-pipeline pass over <b>one recording segment</b> was known to scan N frames and emit 0 detections; whether those N
/// frames were blank (phones covered) black, garbage-by-design, or never frames of the clip was undeterminable, which is why the silence was indeterminate instead of exculpatory. This is that
/// accounting: <b>how many frames were extracted, and of those how many actually carried picture</b> (see
/// <see cref="SnapshotContentVerdict"/>). A pipeline that has inspected zero frames has shown nothing, so "0 detections" over it proves nothing; genuinely empty material (covered camera, pre-dawn
/// dark) yields an all-blank audit and stays the same quiet non-event it has always been.
/// <para>
/// Immutable value. <see cref="Plus"/> returns a new audit so callers accumulate across segments without aliasing. No magic numbers live here.</para>
/// </summary>
/// <param name="Total">Frames admitted into the analysis window after the keyframe-dedupe prepass. <c>0</c> means extraction failed outright; the known cause was the 2026-12-02 bug where every
/// keyframe of a 1080p source materialised as a 10240x5392 BMP and decoding never ran at all. That must not be reported as "covered camera, all frames blank": there were no frames to cover.</param>
/// <param name="WithContent">Frames whose pixels collapsed to more than one shade; <see cref="SnapshotContentVerdict.Shown"/>.</param>
/// <param name="Blank">Decoded solid one-shade frames; <see cref="SnapshotContentVerdict.NoContent"/>.</param>
/// <param name="Undecodable">Files that could not be decoded; <see cref="SnapshotContentVerdict.Undecodable"/>.</param>
/// <param name="NotInspected">Frames fed to the model whose pixels this pipeline never decoded; <see cref="SnapshotContentVerdict.NotInspected"/>. They are counted apart because nothing is known
/// about what those pixels showed.</param>
public sealed record SegmentFrameAudit(int Total, int WithContent, int Blank, int Undecodable, int NotInspected)
{
    /// <summary>An empty audit: the honest starting point for an accumulator, and what a segment yields when no frame could be examined.</summary>
    public static readonly SegmentFrameAudit Empty = new SegmentFrameAudit(0, 0, 0, 0, 0);

    /// <summary>Frames this pipeline actually examined: the ones it decoded to a verdict (<see cref="WithContent"/> plus <see cref="Blank"/>), EXCLUDING the
    /// <see cref="SnapshotContentVerdict.Undecodable"/> and <see cref="SnapshotContentVerdict.NotInspected"/> categories that by construction examined no pixels.</summary>
    public int Inspected => WithContent + Blank;

    /// <summary>Folds one frame's <see cref="SnapshotContentVerdict"/> in, returning a NEW audit (value-immutable contract above; <c>with</c> because this is a record). Any verdict not handled
    /// here throws instead of being counted in <see cref="Total"/> without landing in a bucket.</summary>
    public SegmentFrameAudit Plus(SnapshotContentVerdict verdict) => verdict switch
    {
        SnapshotContentVerdict.Shown => this with { Total = Total + 1, WithContent = WithContent + 1 },
        SnapshotContentVerdict.NoContent => this with { Total = Total + 1, Blank = Blank + 1 },
        SnapshotContentVerdict.Undecodable => this with { Total = Total + 1, Undecodable = Undecodable + 1 },
        SnapshotContentVerdict.NotInspected => this with { Total = Total + 1, NotInspected = NotInspected + 1 },
        _ => throw new ArgumentOutOfRangeException(nameof(verdict), verdict, "Unhandled frame verdict."),
    };

    /// <summary>The segment-level verdict. <c>Blank == Inspected</c> requires <c>Inspected &gt; 0</c>, so a segment that extracted frames but decoded none is never <see cref="SegmentFrameVerdict.AllFramesBlank"/>.</summary>
    public SegmentFrameVerdict Verdict
    {
        // Each check below may assume the ones above it have failed, so the order is what makes
        // the later ones meaningful; moving a check changes which verdict a segment gets.
        get
        {
            // Nothing was extracted at all. This is reported apart from a covered camera, because
            // there were no frames to be blank.
            if (Total == 0)
            {
                // Empty yields this verdict, so an accumulator that never received a frame reads
                // as failed extraction rather than clean.
                return SegmentFrameVerdict.NoFramesExtracted;
            }
            // Frames exist but every one was undecodable or never inspected, so nothing is known
            // about their pixels. Reaching here also guarantees Inspected > 0 for the blank test
            // below.
            if (Inspected == 0)
            {
                // For example, Total=3, Undecodable=3 lands here rather than AllFramesBlank.
                return SegmentFrameVerdict.NotInspected;
            }
            // Every examined frame was one shade. For example, Total=10, Blank=6, NotInspected=4
            // gives Inspected=6, so the verdict is AllFramesBlank even though four frames were
            // never looked at.
            if (Blank == Inspected)
            {
                return SegmentFrameVerdict.AllFramesBlank;
            }
            // At least one frame showed a picture. Any blank frame among the examined ones still
            // downgrades the result from Clean, because part of the window showed nothing.
            return Blank > 0 ? SegmentFrameVerdict.SomeFramesBlank : SegmentFrameVerdict.Clean;
        }
    }

    /// <summary>True exactly when a recorder logging "frames=N detections=0" about this segment is misleading rather than informative: extraction failed, the pipeline never decoded a frame, or
    /// some or all of the decoded frames were blank. A segment whose frames all had content but on which no identifier scored is an ordinary negative, so its zero stays the quiet no-op it has
    /// always produced.</summary>
    public bool ZeroDetectionsWouldBeMisleading => Verdict is SegmentFrameVerdict.NoFramesExtracted or SegmentFrameVerdict.NotInspected or SegmentFrameVerdict.AllFramesBlank or SegmentFrameVerdict.SomeFramesBlank;

    /// <summary>One audit line carrying the camera, the segment, the numbers, and the verdict, so an incident report about a segment is answerable from the log ALONE.
    ///</summary>
    /// <param name="cameraId">The camera the segment belongs to.</param>
    /// <param name="segmentPath">The recording segment; only its file name is written.</param>
    public string Describe(string cameraId, string segmentPath) => $"camera={cameraId} segment={Path.GetFileName(segmentPath)} verdict={Verdict} " +
                                                                   $"total={Total} withContent={WithContent} blank={Blank} undecodable={Undecodable} notInspected={NotInspected}";
}
