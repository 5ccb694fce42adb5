/*
 * Feed for the video wall, live or recording; default value is Live.
 */
namespace ZaltaTro.Core.Surveillance;

public enum VideoWallSource
{
    Live,
    Recording,
}
