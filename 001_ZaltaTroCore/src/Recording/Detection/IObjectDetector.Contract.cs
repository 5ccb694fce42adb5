/*
 * Detects objects in one image file, given a float confidence threshold.
 */
namespace ZaltaTro.Core.Recording.Detection;

public interface IObjectDetector
{
    IReadOnlyList<DetectionResult> DetectObjects(string imageFilePath, float confidenceThreshold);
}
