// Stand-in for FFME's MediaFailedEventArgs (Unosquare.FFME.Common): the error of a failed open or playback.
namespace Unosquare.FFME.Common;

public class MediaFailedEventArgs : EventArgs
{
    public MediaFailedEventArgs(Exception errorException)
    {
        ErrorException = errorException;
    }

    public Exception ErrorException { get; }
}
