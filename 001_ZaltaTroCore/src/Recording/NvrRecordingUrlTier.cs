/*
 * Three tiers for an NVR recording URL; default value is Backend.
 */
namespace ZaltaTro.Core.Recording;

public enum NvrRecordingUrlTier
{
    Backend,
    Onvif,
    FallbackStream1,
}
