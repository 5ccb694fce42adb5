// Stand-in for FFME's MediaElement (Unosquare.FFME), a video renderer that no registry here serves:
// a plain WPF control with the members the app calls. It keeps the player's state (open, playing,
// position, speed) and raises its events, but decodes and draws no video.
using System.Windows;
using System.Windows.Controls;
using Unosquare.FFME.Common;

namespace Unosquare.FFME;

public class MediaElement : Control
{
    private static readonly TimeSpan FrameStep = TimeSpan.FromMilliseconds(40);

    public event EventHandler<MediaFailedEventArgs>? MediaFailed;
    public event RoutedEventHandler? MediaOpened;
    public event RoutedEventHandler? MediaEnded;

    /// <summary>Raised once per rendered video frame; never raised here, as nothing is rendered.</summary>
#pragma warning disable CS0067 // never raised: the stand-in renders nothing
    public event EventHandler<RenderingVideoEventArgs>? RenderingVideo;
#pragma warning restore CS0067

    public Uri? Source { get; private set; }
    public bool IsOpen { get; private set; }
    public bool IsPlaying { get; private set; }
    public TimeSpan Position { get; set; }
    public double SpeedRatio { get; set; } = 1.0;

    /// <summary>Length of the open media; null while unknown (nothing is decoded here).</summary>
    public TimeSpan? NaturalDuration { get; private set; }

    /// <summary>Name of the hardware decoder in use; null, as nothing is decoded here.</summary>
    public string? VideoHardwareDecoder => null;

    /// <summary>Bit rate of the stream being decoded; 0, as nothing is decoded here.</summary>
    public long DecodingBitRate => 0;

    /// <summary>Whether the player is waiting for data; never, as nothing is read here.</summary>
    public bool IsBuffering => false;

    /// <summary>Packets read but not yet decoded; none here.</summary>
    public int PacketBufferCount => 0;

    public Task<bool> Open(Uri uri)
    {
        if (!uri.IsAbsoluteUri)
        {
            MediaFailed?.Invoke(this, new MediaFailedEventArgs(
                new ArgumentException("The media address must be absolute.", nameof(uri))));
            return Task.FromResult(false);
        }
        Source = uri;
        IsOpen = true;
        IsPlaying = false;
        Position = TimeSpan.Zero;
        MediaOpened?.Invoke(this, new RoutedEventArgs());
        return Task.FromResult(true);
    }

    public Task<bool> Play()
    {
        IsPlaying = IsOpen;
        return Task.FromResult(IsOpen);
    }

    public Task<bool> Pause()
    {
        IsPlaying = false;
        return Task.FromResult(IsOpen);
    }

    public Task<bool> Stop()
    {
        bool wasOpen = IsOpen;
        IsPlaying = false;
        Position = TimeSpan.Zero;
        if (wasOpen)
        {
            MediaEnded?.Invoke(this, new RoutedEventArgs());
        }
        return Task.FromResult(wasOpen);
    }

    public Task<bool> Close()
    {
        bool wasOpen = IsOpen;
        Source = null;
        IsOpen = false;
        IsPlaying = false;
        Position = TimeSpan.Zero;
        NaturalDuration = null;
        return Task.FromResult(wasOpen);
    }

    public Task<bool> StepForward()
    {
        Position += FrameStep;
        return Task.FromResult(IsOpen);
    }

    public Task<bool> StepBackward()
    {
        Position = Position > FrameStep ? Position - FrameStep : TimeSpan.Zero;
        return Task.FromResult(IsOpen);
    }
}
