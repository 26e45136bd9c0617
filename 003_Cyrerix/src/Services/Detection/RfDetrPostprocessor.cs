namespace Cyrerix.Services.Detection;

/// <summary>
/// Decodes RF-DETR's two tensors: <c>logits</c> <c>[1, Q, C]</c> (sigmoid per class, no softmax) and
/// <c>boxes</c> <c>[1, Q, 4]</c> as normalised <c>(cx, cy, w, h)</c>.
///
/// Candidates are selected by logit against the floor — sigmoid is monotonic — ordered by score
/// descending, then flat index ascending, and at most <see cref="TopK"/> are kept; only those are
/// passed through the sigmoid. There is no NMS. Boxes are converted to corners and clamped to
/// the image; a non-finite box is dropped.
/// </summary>
public sealed class RfDetrPostprocessor
{
    public const int DefaultTopK = 100;
    public const float DefaultScoreFloor = 0.25f;

    private readonly IReadOnlyDictionary<int, string> _classes;
    private readonly float _logitFloor;
    // Reused across frames — no per-frame list allocation on the inference thread. Holds this frame's
    // (logit, flat index) candidates above the floor.
    private readonly List<(float Logit, int Flat)> _candidates = [];

    /// <param name="classes">Emitted class ids (sidecar ClassTable keys) to their names. An id not in
    /// the table is never emitted.</param>
    /// <param name="topK">The most detections kept per frame.</param>
    /// <param name="scoreFloor">Exclusive score floor, applied as a logit floor before the sigmoid; both
    /// transforms are strictly increasing, so the selected set is exactly sigmoid(logit) &gt; <paramref name="scoreFloor"/>.</param>
    public RfDetrPostprocessor(IReadOnlyDictionary<int, string> classes, int topK = DefaultTopK,
        float scoreFloor = DefaultScoreFloor)
    {
        if (topK < 1) throw new ArgumentOutOfRangeException(nameof(topK));
        if (scoreFloor is not (>= 0f and < 1f)) throw new ArgumentOutOfRangeException(nameof(scoreFloor));

        _classes = classes;
        TopK = topK;
        ScoreFloor = scoreFloor;
        // Inverse sigmoid of the floor: 0.25 gives ln(0.25 / 0.75) ≈ −1.0986. A floor of 0 selects
        // every finite logit; NaN fails v > floor and is dropped.
        _logitFloor = scoreFloor <= 0f ? float.NegativeInfinity : MathF.Log(scoreFloor / (1f - scoreFloor));
    }

    public int TopK { get; }
    public float ScoreFloor { get; }

    /// <summary>
    /// Decodes one frame. <paramref name="boxes"/> must be <c>Q × 4</c> cxcywh, <paramref name="logits"/>
    /// <c>Q × numClasses</c>; flat index <c>q · numClasses + c</c> reads box <c>q</c> and class <c>c</c>.
    /// </summary>
    public List<Detection> Decode(ReadOnlySpan<float> boxes, ReadOnlySpan<float> logits, int queries, int numClasses)
    {
        // Zero queries is allowed and yields an empty list.
        if (queries < 0 || numClasses < 1) throw new ArgumentOutOfRangeException(nameof(queries));
        if (boxes.Length < queries * 4)
            throw new ArgumentException($"Expected {queries}×4 box values, got {boxes.Length}.", nameof(boxes));
        if (logits.Length < queries * numClasses)
            throw new ArgumentException($"Expected {queries}×{numClasses} logits, got {logits.Length}.", nameof(logits));

        var candidates = _candidates;
        candidates.Clear();

        for (var qi = 0; qi < queries; qi++)
        {
            var row = logits.Slice(qi * numClasses, numClasses);
            var baseFlat = qi * numClasses;
            for (var ci = 0; ci < numClasses; ci++)
            {
                var v = row[ci];
                // Unmapped ids are dropped here, not searched for and discarded afterwards.
                if (!(v > _logitFloor) || !_classes.ContainsKey(ci)) continue;
                candidates.Add((v, baseFlat + ci));
            }
        }

        // Score descending, then flat index ascending.
        candidates.Sort(static (a, b) => a.Logit != b.Logit ? b.Logit.CompareTo(a.Logit) : a.Flat.CompareTo(b.Flat));

        var keep = Math.Min(TopK, candidates.Count);
        var detections = new List<Detection>(keep);
        // Candidates rejected below do not use up a slot; the scan continues until TopK detections
        // are kept or the candidates run out.
        for (var ti = 0; ti < candidates.Count && detections.Count < keep; ti++)
        {
            var (logit, flat) = candidates[ti];
            var q = flat / numClasses;
            var classId = flat % numClasses;
            var score = Sigmoid(logit);
            // A logit just above the floor can round to exactly ScoreFloor after the sigmoid, and
            // the floor is exclusive.
            if (score <= ScoreFloor) continue;                 // float rounding at the floor

            var b = boxes.Slice(q * 4, 4);
            var cx = b[0];
            var cy = b[1];
            var w = b[2];
            var h = b[3];
            if (!(float.IsFinite(cx) && float.IsFinite(cy) && float.IsFinite(w) && float.IsFinite(h)))
                continue;                                       // an NaN/Inf box never becomes a detection

            // Corners are clamped separately, so a box partly outside the image is trimmed and one
            // wholly outside collapses to zero width or height on an edge.
            detections.Add(new Detection(_classes[classId], classId, score,
                X1: Clamp01(cx - w / 2), Y1: Clamp01(cy - h / 2),
                X2: Clamp01(cx + w / 2), Y2: Clamp01(cy + h / 2)));
        }

        return detections;
    }

    internal static float Sigmoid(float logit) =>
        1f / (1f + MathF.Exp(-Math.Clamp(logit, -88f, 88f)));      // beyond ±88 the result is 1/0 anyway

    private static float Clamp01(float v) => Math.Clamp(v, 0f, 1f);
}
