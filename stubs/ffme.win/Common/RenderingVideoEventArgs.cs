// Stand-in for FFME's RenderingVideoEventArgs (Unosquare.FFME.Common): the arguments of
// MediaElement.RenderingVideo. The stand-in renders no frames, so it carries nothing.
namespace Unosquare.FFME.Common;

public class RenderingVideoEventArgs : EventArgs
{
}
