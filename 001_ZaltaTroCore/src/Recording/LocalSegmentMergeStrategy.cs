/*
 * Two strategies for merging local segments; default value is ConcatDemuxerCopy.
 */
namespace ZaltaTro.Core.Recording;

public enum LocalSegmentMergeStrategy
{
    ConcatDemuxerCopy,
    FilterComplexReencode,
}
