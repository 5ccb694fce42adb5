/*
 * Verdict on a segment's extracted frames; default value is NoFramesExtracted.
 */
namespace ZaltaTro.Core.Recording.Detection;

public enum SegmentFrameVerdict
{
    NoFramesExtracted,
    NotInspected,
    AllFramesBlank,
    SomeFramesBlank,
    Clean,
}
