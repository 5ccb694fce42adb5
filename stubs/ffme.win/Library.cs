// Stand-in for FFME's Library (Unosquare.FFME), which no registry here serves: the FFmpeg
// folder and its loading, handed on to the served FFmpeg.AutoGen bindings.
using FFmpeg.AutoGen;

namespace Unosquare.FFME;

public static class Library
{
    /// <summary>Folder that holds the FFmpeg shared libraries.</summary>
    public static string FFmpegDirectory { get; set; } = string.Empty;

    /// <summary>av_version_info() of the loaded libraries; null until LoadFFmpeg succeeds.</summary>
    public static string? FFmpegVersionInfo { get; private set; }

    /// <summary>Loads the FFmpeg libraries from <see cref="FFmpegDirectory"/>; false when they can't be loaded.</summary>
    public static bool LoadFFmpeg()
    {
        try
        {
            ffmpeg.RootPath = FFmpegDirectory;
            DynamicallyLoadedBindings.Initialize();
            FFmpegVersionInfo = ffmpeg.av_version_info();
            return true;
        }
        catch (Exception ex) when (ex is DllNotFoundException or NotSupportedException or EntryPointNotFoundException)
        {
            return false;
        }
    }
}
