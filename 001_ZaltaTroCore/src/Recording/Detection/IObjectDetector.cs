/*
 * Defines one detection result (class, confidence and box) and a detector that always reports no
 * detections.
 */
namespace ZaltaTro.Core.Recording.Detection;

public record DetectionResult(
    string ClassName,
    float Confidence,
    float BoxX,
    float BoxY,
    float BoxWidth,
    float BoxHeight);

public sealed class NullObjectDetector : IObjectDetector
{
    public IReadOnlyList<DetectionResult> DetectObjects(string imageFilePath, float confidenceThreshold)
        => Array.Empty<DetectionResult>();
}
