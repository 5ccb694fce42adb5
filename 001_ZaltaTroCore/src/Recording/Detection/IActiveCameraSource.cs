/*
 * Lists active camera ids; GetStatus takes one string camera id.
 */
namespace ZaltaTro.Core.Recording.Detection;

public interface IActiveCameraSource
{
    IReadOnlyList<string> GetActiveCameraIds();
    RecordingStatus GetStatus(string cameraId);
}
