/*
 * Where an RTSP URL came from; default value is Backend.
 */
namespace ZaltaTro.Core.Recording;

public enum RtspUrlSource
{
    Backend,
    FallbackStream1,
}
