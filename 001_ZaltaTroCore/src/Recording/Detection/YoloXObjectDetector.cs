/*
 * The constructor reads the model's input size once, and both Letterbox and BuildGrid size their
 * work from it. DetectObjects decodes the image file, scales it into the input tensor and runs the
 * shared session. It then walks the output rows, using the same index into the anchor list from
 * BuildGrid to turn raw offsets into boxes. Boxes that pass the threshold are grouped by class and
 * thinned with Iou, then returned in the frame's own pixels, highest confidence first. The session
 * stays open until Dispose.
 */
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using StbImageSharp;

namespace ZaltaTro.Core.Recording.Detection;

/// <summary>
/// Object detection with a YOLOX model (ONNX, COCO's 80 classes) on ONNX Runtime. A frame is
/// letterboxed into the model's input the way YOLOX was trained (scaled to fit, kept at the
/// top-left, padded with grey 114, BGR channel order, pixel values 0-255), the raw head output
/// is decoded against the 8/16/32 stride grids, and overlapping boxes of one class are merged
/// by non-maximum suppression. Boxes come back in the frame's own pixels: left, top, width,
/// height.
/// </summary>
public sealed class YoloXObjectDetector : IObjectDetector, IDisposable
{
    /// <summary>
    /// A box whose overlap with a stronger kept box of its class is above this value is dropped;
    /// exactly 0.45 is still kept.
    /// </summary>
    private const float NmsIouThreshold = 0.45f;
    private const float PadValue = 114f;
    /// <summary>
    /// The order matters: BuildGrid follows it, and the anchors must line up with the rows of the
    /// head's output.
    /// </summary>
    private static readonly int[] Strides = [8, 16, 32];

    /// <summary>
    /// Indexed by the model's class id; an id past the end is named "class" followed by the number.
    /// </summary>
    private static readonly string[] CocoClassNames =
    [
        "person", "bicycle", "car", "motorcycle", "airplane", "bus", "train", "truck", "boat", "traffic light",
        "fire hydrant", "stop sign", "parking meter", "bench", "bird", "cat", "dog", "horse", "sheep", "cow",
        "elephant", "bear", "zebra", "giraffe", "backpack", "umbrella", "handbag", "tie", "suitcase", "frisbee",
        "skis", "snowboard", "sports ball", "kite", "baseball bat", "baseball glove", "skateboard", "surfboard",
        "tennis racket", "bottle", "wine glass", "cup", "fork", "knife", "spoon", "bowl", "banana", "apple",
        "sandwich", "orange", "broccoli", "carrot", "hot dog", "pizza", "donut", "cake", "chair", "couch",
        "potted plant", "bed", "dining table", "toilet", "tv", "laptop", "mouse", "remote", "keyboard",
        "cell phone", "microwave", "oven", "toaster", "sink", "refrigerator", "book", "clock", "vase",
        "scissors", "teddy bear", "hair drier", "toothbrush",
    ];

    private readonly InferenceSession _session;
    private readonly string _inputName;
    private readonly int _inputWidth;
    private readonly int _inputHeight;

    /// <summary>Loads the model; a missing or unreadable file throws here, not on the first frame.</summary>
    public YoloXObjectDetector(string modelPath)
    {
        _session = new InferenceSession(modelPath);
        // Only the first model input is used.
        var input = _session.InputMetadata.First();
        _inputName = input.Key;
        // NCHW; a dynamic side (-1) takes YOLOX's usual 640.
        var dims = input.Value.Dimensions;
        // For example, dimensions [1,3,-1,-1] give 640×640, and [1,3,416,416] give 416×416.
        _inputHeight = dims.Length == 4 && dims[2] > 0 ? dims[2] : 640;
        _inputWidth = dims.Length == 4 && dims[3] > 0 ? dims[3] : 640;
    }

    public IReadOnlyList<DetectionResult> DetectObjects(string imageFilePath, float confidenceThreshold)
    {
        ImageResult image;
        using (var stream = File.OpenRead(imageFilePath))
        {
            // Decoded as three bytes per pixel in R, G, B order; Letterbox's pixel offsets rely on
            // this.
            image = ImageResult.FromStream(stream, ColorComponents.RedGreenBlue);
        }

        // For example, a 1920×1080 frame into 640×640 gives min(0.333, 0.593) = 0.333, so the
        // frame fills 640×360 and the rest is padding.
        var scale = Math.Min(_inputWidth / (float)image.Width, _inputHeight / (float)image.Height);
        var input = Letterbox(image, scale);

        using var outputs = _session.Run([NamedOnnxValue.CreateFromTensor(_inputName, input)]);
        var output = outputs.First().AsTensor<float>();
        // Each row holds four box values, then objectness, then one probability per class; a row
        // length of 85 leaves 80 classes.
        var anchors = output.Dimensions[1];
        var rowLength = output.Dimensions[2];
        // The flat copy is row-major for batch 1, so anchor a starts at a × rowLength.
        var predictions = output.ToArray();

        var candidates = new List<(int Class, float Score, float X, float Y, float W, float H)>();
        var grid = BuildGrid();
        // At 640×640 the grid has 6400 + 1600 + 400 = 8400 cells; if the grid and output sizes
        // differ, only the shorter count is read.
        for (var a = 0; a < anchors && a < grid.Count; a++)
        {
            var row = a * rowLength;
            var objectness = predictions[row + 4];
            // The best probability starts at 0, so a row of all zeros picks class 0 with score 0.
            var bestClass = 0;
            var bestProbability = 0f;
            for (var c = 0; c < rowLength - 5; c++)
            {
                if (predictions[row + 5 + c] > bestProbability)
                {
                    bestProbability = predictions[row + 5 + c];
                    bestClass = c;
                }
            }

            // For example, objectness 0.9 × probability 0.8 = 0.72, which passes a 0.5 threshold.
            var score = objectness * bestProbability;
            if (score < confidenceThreshold)
            {
                continue;
            }

            var (gx, gy, stride) = grid[a];
            // Stride 16, cell x 10, raw 0.5 gives a centre at (0.5 + 10) × 16 = 168 input pixels,
            // which is 504 frame pixels at scale 1/3; a raw size of 0 gives exp(0) × 16 = 16.
            var cx = (predictions[row] + gx) * stride;
            var cy = (predictions[row + 1] + gy) * stride;
            var w = MathF.Exp(predictions[row + 2]) * stride;
            var h = MathF.Exp(predictions[row + 3]) * stride;
            // Back from the letterboxed input to the frame's own pixels.
            candidates.Add((bestClass, score, (cx - w / 2) / scale, (cy - h / 2) / scale, w / scale, h / scale));
        }

        var kept = new List<DetectionResult>();
        // Suppression runs within each class only, so overlapping boxes of different classes all
        // survive.
        foreach (var byClass in candidates.GroupBy(c => c.Class))
        {
            var chosen = new List<(int Class, float Score, float X, float Y, float W, float H)>();
            foreach (var box in byClass.OrderByDescending(b => b.Score))
            {
                // This is greedy: the strongest box is always kept, and each later box is kept
                // only if no chosen box overlaps it beyond the threshold.
                if (chosen.All(k => Iou(k.X, k.Y, k.W, k.H, box.X, box.Y, box.W, box.H) <= NmsIouThreshold))
                {
                    chosen.Add(box);
                }
            }

            kept.AddRange(chosen.Select(b => new DetectionResult(
                b.Class < CocoClassNames.Length ? CocoClassNames[b.Class] : $"class{b.Class}",
                b.Score, b.X, b.Y, b.W, b.H)));
        }

        // Boxes from all classes are merged into one list, strongest first.
        return kept.OrderByDescending(d => d.Confidence).ToList();
    }

    public void Dispose() => _session.Dispose();

    /// <summary>Nearest-neighbour resize into the top-left of a grey canvas, planar BGR.</summary>
    private DenseTensor<float> Letterbox(ImageResult image, float scale)
    {
        // The NCHW shape is batch 1, three channels, then the input height and width; every cell
        // starts as padding.
        var tensor = new DenseTensor<float>([1, 3, _inputHeight, _inputWidth]);
        tensor.Fill(PadValue);
        // Truncation and the Min keep the scaled image inside the canvas.
        var resizedWidth = Math.Min(_inputWidth, (int)(image.Width * scale));
        var resizedHeight = Math.Min(_inputHeight, (int)(image.Height * scale));
        for (var y = 0; y < resizedHeight; y++)
        {
            // This is nearest neighbour: at scale 1/3, output row 5 reads source row 15, clamped
            // to the last row.
            var sourceY = Math.Min((int)(y / scale), image.Height - 1);
            for (var x = 0; x < resizedWidth; x++)
            {
                var sourceX = Math.Min((int)(x / scale), image.Width - 1);
                var p = (sourceY * image.Width + sourceX) * 3;
                // R from the source goes to channel 2 and B to channel 0; values stay 0-255 with
                // no normalisation.
                tensor[0, 0, y, x] = image.Data[p + 2];
                tensor[0, 1, y, x] = image.Data[p + 1];
                tensor[0, 2, y, x] = image.Data[p];
            }
        }
        return tensor;
    }

    /// <summary>Anchor cells in the head's output order: stride 8's grid, then 16's, then 32's.</summary>
    private List<(int X, int Y, int Stride)> BuildGrid()
    {
        var grid = new List<(int, int, int)>();
        foreach (var stride in Strides)
        {
            // Integer division sets the cell count: 640 / 32 gives 20 cells per side.
            for (var y = 0; y < _inputHeight / stride; y++)
            {
                for (var x = 0; x < _inputWidth / stride; x++)
                {
                    grid.Add((x, y, stride));
                }
            }
        }
        return grid;
    }

    private static float Iou(float ax, float ay, float aw, float ah, float bx, float by, float bw, float bh)
    {
        // Disjoint boxes clamp to zero overlap. For example, two 10×10 boxes offset by 5 in x give
        // 50 / 150 = 0.33.
        var overlapW = Math.Max(0f, Math.Min(ax + aw, bx + bw) - Math.Max(ax, bx));
        var overlapH = Math.Max(0f, Math.Min(ay + ah, by + bh) - Math.Max(ay, by));
        var overlap = overlapW * overlapH;
        var union = aw * ah + bw * bh - overlap;
        // When both boxes have zero area, the result is 0 rather than a division by zero.
        return union <= 0f ? 0f : overlap / union;
    }
}
