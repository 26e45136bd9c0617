using System.Diagnostics;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace Cyrerix.Services.Detection;

/// <summary>
/// One loaded RF-DETR model: the ORT session, a preallocated input tensor and the per-model
/// pre/postprocessor. Used only from the inference thread.
///
/// The input tensor is owned here and refilled per frame (<see cref="RfDetrPreprocessor"/>), so a
/// detection allocates no input buffer.
/// </summary>
internal sealed class RfDetrEngine : IDisposable
{
    private readonly InferenceSession _session;
    private readonly RfDetrPreprocessor _pre;
    private readonly RfDetrPostprocessor _post;
    private readonly float[] _input;
    private readonly OrtValue _inputValue;              // wraps _input; OrtValue itself is IDisposable
    private readonly RunOptions _runOptions = new();
    private readonly string[] _inputNames;
    private readonly string[] _outputNames;

    public string ModelId { get; }
    public IReadOnlyList<string> Classes { get; }
    public string Provider { get; }
    public string? FallbackReason { get; }
    /// <summary>The ONNX Runtime build's version.</summary>
    public string NativeVersion { get; }
    /// <summary>The session's intra‑op thread count.</summary>
    public int IntraOpThreads { get; }
    public int InputWidth => _pre.Width;
    public int InputHeight => _pre.Height;
    public LocatedModel Model { get; }

    private RfDetrEngine(LocatedModel model, DetectionSession created,
        RfDetrPreprocessor pre, RfDetrPostprocessor post,
        string inputName, string[] outputNames)
    {
        Model = model;
        _session = created.Session;
        Provider = created.Provider;
        FallbackReason = created.FallbackReason;
        NativeVersion = created.NativeVersion;
        IntraOpThreads = created.IntraOpThreads;
        ModelId = model.Sidecar.ModelId;
        Classes = model.Sidecar.ClassNames;
        _pre = pre;
        _post = post;

        _input = new float[pre.TensorLength];
        // The tensor aliases `_input`, so refilling the array needs no second copy.
        _inputValue = OrtValue.CreateTensorValueFromMemory(_input, [1, 3, pre.Height, pre.Width]);
        _inputNames = [inputName];
        _outputNames = outputNames;
    }

    /// <summary>
    /// Loads the model and checks it against <paramref name="model"/>'s sidecar. On failure the
    /// session is disposed, so no native session is left behind.
    /// </summary>
    public static RfDetrEngine Load(LocatedModel model, DetectionOptions options, ILogger? logger,
        float scoreFloor = 0.25f)
    {
        var sidecar = model.Sidecar;
        var created = DetectionRuntime.CreateSession(model.ModelPath, options, sidecar, logger);
        try
        {
            var session = created.Session;

            // Each mismatch throws InvalidDataException, which the catch below turns into a
            // disposed session before rethrowing.
            if (!session.InputMetadata.TryGetValue(sidecar.InputName, out var input))
                throw new InvalidDataException(
                    $"The model has no input \"{sidecar.InputName}\" (it has: {string.Join(", ", session.InputMetadata.Keys)}).");

            var dims = input.Dimensions;
            // Only the channel dimension is enforced, and a dynamic channel (≤ 0) is accepted;
            // batch is not checked.
            if (dims.Length != 4 || (dims[1] > 0 && dims[1] != 3))
                throw new InvalidDataException(
                    $"The model input \"{sidecar.InputName}\" is [{string.Join(", ", dims)}]; expected [1, 3, H, W].");

            // Resolution is whatever the model says; a dynamic H/W falls back to the sidecar.
            var modelHeight = dims[2] > 0 ? dims[2] : sidecar.InputHeight;
            var modelWidth = dims[3] > 0 ? dims[3] : sidecar.InputWidth;
            if (modelWidth <= 0 || modelHeight <= 0)
                throw new InvalidDataException(
                    "The model's input size is dynamic and the sidecar does not give inputWidth/inputHeight.");
            // The model's fixed size takes priority; the sidecar size is only a fallback for
            // dynamic dimensions, so a disagreement is logged rather than failing the load.
            if (sidecar.InputWidth > 0 && sidecar.InputHeight > 0
                && (sidecar.InputWidth != modelWidth || sidecar.InputHeight != modelHeight))
            {
                logger?.LogWarning(
                    "The sidecar of {Model} says {SW}×{SH} but the model takes {W}×{H}; using the model's size.",
                    sidecar.ModelId, sidecar.InputWidth, sidecar.InputHeight, modelWidth, modelHeight);
            }

            foreach (var name in new[] { sidecar.Outputs.Boxes, sidecar.Outputs.Logits })
            {
                if (!session.OutputMetadata.ContainsKey(name))
                    throw new InvalidDataException(
                        $"The model has no output \"{name}\" (it has: {string.Join(", ", session.OutputMetadata.Keys)}).");
            }

            var pre = new RfDetrPreprocessor(modelWidth, modelHeight, sidecar.Mean, sidecar.Std);
            // The same floor given to the detector is passed through, so detector and
            // postprocessor apply one threshold.
            var post = new RfDetrPostprocessor(sidecar.ClassTable, scoreFloor: scoreFloor);
            return new RfDetrEngine(model, created, pre, post,
                sidecar.InputName, [sidecar.Outputs.Boxes, sidecar.Outputs.Logits]);
        }
        catch
        {
            // Only the session is disposed here because the engine that would own it has not been
            // built yet.
            created.Session.Dispose();
            throw;
        }
    }

    /// <summary>Runs one detection (inference thread only). The result owns its own arrays.</summary>
    public DetectionFrame Run(ReadOnlyMemory<byte> jpeg)
    {
        var started = Stopwatch.GetTimestamp();
        // The returned size is the JPEG's own size, not the model's input size; the detection
        // boxes stay normalised to 0–1.
        var (w, h) = _pre.Fill(jpeg, _input);

        // Named input in; both named outputs out. The outputs own native buffers, released with `results`.
        using var results = _session.Run(
            _runOptions, _inputNames, [_inputValue], _outputNames);

        // The outputs come back in the order of _outputNames, which Load fixed as boxes then
        // logits.
        var boxes = results[0];
        var logits = results[1];
        var logitDims = logits.GetTensorTypeAndShape().Shape;
        var boxDims = boxes.GetTensorTypeAndShape().Shape;
        // Queries must agree between the two outputs, since Decode indexes box q from logit row q.
        if (logitDims.Length != 3 || boxDims.Length != 3 || boxDims[2] != 4 || logitDims[1] != boxDims[1])
            throw new InvalidDataException($"Unexpected output shapes [{string.Join(", ", boxDims)}] and [{string.Join(", ", logitDims)}].");

        var detections = _post.Decode(boxes.GetTensorDataAsSpan<float>(), logits.GetTensorDataAsSpan<float>(),
            (int)logitDims[1], (int)logitDims[2]);

        return new DetectionFrame(w, h, detections, ModelId,
            Stopwatch.GetElapsedTime(started).TotalMilliseconds);
    }

    public void Dispose()
    {
        // The tensor wrapper is released before the session; _input itself is managed memory and
        // needs no release.
        _inputValue.Dispose();
        _runOptions.Dispose();
        _session.Dispose();
    }
}
