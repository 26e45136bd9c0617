using Cyrerix.Edge;
using Cyrerix.Edge.Camera;
using Cyrerix.Models;

namespace Cyrerix.Services.Clips;

public sealed record ClipRequest(
    SensorCache.Entry Camera,
    DateTime TriggerUtc,
    TimeSpan PreRoll,
    TimeSpan PostRoll,
    int? PosterImageId,
    string Reason);

/// <summary>What the occupant store says about the first finalize of an edge-uploaded clip.</summary>
public sealed record ClipUploadClaim(ClipUploadClaimStatus Status, IClipUpload? Upload = null);

/// <summary>Attributes evidence only the central probe could establish — and sent once,
/// rather than on every poll while the requested bytes accumulate.</summary>
public sealed record ClipCommit(
    DateTime? StartUtc,
    int? DurationMs,
    string VideoCodec,
    DateTime? RequestedEndUtc = null,
    string? Note = null);

/// <summary>A finalized clip resolved to a file path our process can open directly.</summary>
public sealed record ClipFile(string PhysicalPath, long Length);

public sealed record RemuxResult(bool Success, string VideoCodec, int? DurationMs, string Error);

public sealed record EdgeClipProbe(EdgeClipReadiness Readiness, string? EdgeVersion = null);

public static class ClipPolicy
{
    /// <summary>A clip started on an event can begin a little before our bytes come into being,
    /// because detection pins the camera's live-view session before it evaluates the frame.</summary>
    public const int TriggerLagAllowanceSeconds = 10;

    /// <summary>Longest trigger-to-acceptance gap the hub will treat as live evidence.
    /// Older frame times are clamped to this age.</summary>
    internal static readonly TimeSpan MaxFrameAge = TimeSpan.FromSeconds(60);

    /// <summary>A detection event: the change that made <c>kind</c> "detected", mapped to the camera's
    /// clip policy. <c>null</c> when the camera cannot or need not produce a clip for what happened.</summary>
    public static ClipRequest? ForDetection(SensorCache.Entry camera, DetectionEventPayload payload,
        ClipsOptions options, DateTime nowUtc)
    {
        if (!options.Enabled) return null;
        if (payload.Kind != "detected") return null;
        if (camera.Type != SensorType.LiveCamera) return null;

        var spec = camera.Detection;
        if (spec == null || !spec.Enabled) return null;

        var clip = spec.Clip;
        if (clip == null || !clip.Enabled) return null;

        // Future frame times collapse to now and frames older than MaxFrameAge are pinned to it,
        // so with now at 12:00:00 a frame at 11:58:30 triggers at 11:59:00.
        var frameUtc = AsUtc(payload.FrameUtc);
        var triggerUtc = frameUtc > nowUtc
            ? nowUtc
            : frameUtc < nowUtc - MaxFrameAge ? nowUtc - MaxFrameAge : frameUtc;

        // Group names are lowercased and comma-joined after the "detection: " prefix, and the bare
        // word stands alone when no groups came with the event.
        var groups = payload.Groups.Count > 0
            ? "detection: " + string.Join(", ", payload.Groups.Select(g => DetectionGroups.Name(g).ToLowerInvariant()))
            : "detection";

        return new ClipRequest(
            camera,
            triggerUtc,
            PreRoll(clip),
            PostRoll(clip),
            payload.ImageId,
            Reason: groups);
    }

    /// <summary>The span a camera with this spec must buffer so every trigger it can object to is
    /// still in its ring, plus the trigger lag allowance.</summary>
    public static TimeSpan RingWindow(ClipSpec clip)
        => PreRoll(clip)
         + TimeSpan.FromSeconds(TriggerLagAllowanceSeconds);

    /// <summary>The node-local ring that must be able to supply the pre-roll a clip on this camera
    /// will ask for.</summary>
    public static ClipRingOptions? LocalRing(DetectionSpec? spec, ClipsOptions options)
    {
        if (Window(spec, options) is not { } retention) return null;

        // The byte cap fills both the first and the last size slot, so both share one limit.
        return new ClipRingOptions(
            retention,
            options.MaxRingBytes,
            options.MaxClip,
            options.MaxRingBytes);
    }

    /// <summary>What this camera contributes to its edge node's retention.</summary>
    public static EdgeClipConfig? EdgeConfig(DetectionSpec? spec, ClipsOptions options)
    {
        if (Window(spec, options) is not { } retention) return null;

        return new EdgeClipConfig(
            RingSeconds: (int)Math.Ceiling(retention.TotalSeconds),
            MaxClipSeconds: (int)options.MaxClip.TotalSeconds);
    }

    /// <summary>The span the ring must cover for this spec, or <see langword="null"/> when the
    /// detection can never ask for a clip.</summary>
    private static TimeSpan? Window(DetectionSpec? spec, ClipsOptions options)
    {
        // These guards mirror ForDetection, so a camera gets a ring only when it could also yield
        // a clip request.
        if (!options.Enabled) return null;
        if (spec == null || !spec.Enabled) return null;
        if (spec.Clip is not { Enabled: true } clip) return null;

        // The tick is the evaluation cadence, which is also the granularity at which a trigger is
        // observed — so it is part of how stale the trigger can claim to be.
        var tick = Math.Clamp(spec.IntervalSeconds, 1, 3600);

        // Example: a 30 s pre-roll plus the 10 s lag allowance plus a 5 s tick gives a 45 s ring.
        return RingWindow(clip) + TimeSpan.FromSeconds(tick);
    }

    /// <summary>
    /// Pre-roll is held to 0..30 s, so RingWindow never exceeds 40 s whatever the spec asks.
    /// </summary>
    private static TimeSpan PreRoll(ClipSpec clip)
        => TimeSpan.FromSeconds(Math.Clamp(clip.PreRollSeconds, 0, 30));

    /// <summary>
    /// Post-roll is held to at least 5 s and at most 300 s, even when the spec asks for zero.
    /// </summary>
    private static TimeSpan PostRoll(ClipSpec clip)
        => TimeSpan.FromSeconds(Math.Clamp(clip.PostRollSeconds, 5, 300));

    /// <summary>
    /// Unspecified kinds are taken as already UTC rather than converted from local time.
    /// </summary>
    private static DateTime AsUtc(DateTime t) => t.Kind switch
    {
        DateTimeKind.Utc => t,
        DateTimeKind.Local => t.ToUniversalTime(),
        _ => DateTime.SpecifyKind(t, DateTimeKind.Utc),
    };
}
