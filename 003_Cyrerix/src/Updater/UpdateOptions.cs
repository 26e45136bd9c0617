namespace Cyrerix.Updater;

/// <summary>
/// Everything the updater needs to know, read from the "Updates" section of
/// the configuration.
/// </summary>
public sealed class UpdateOptions
{
    public const string Section = "Updates";
    public const string PublicReleaseHost = "get.cyrerix.example";
    /// <summary>
    /// The doubled braces leave a literal {channel} placeholder, filled by ResolveManifestUrl.
    /// </summary>
    public const string DefaultManifestUrl =
        $"https://{PublicReleaseHost}/channels/cyrerix-{{channel}}.json";

    public UpdateRole Role { get; set; }
    public string Channel { get; set; } = "stable";
    public string ManifestUrl { get; set; } = DefaultManifestUrl;

    /// <summary>Automatic, approve or off. Unset takes the role's default: approve for a center, automatic for an edge.</summary>
    public UpdateMode? Mode { get; set; }
    /// <summary>
    /// Local "HH:mm-HH:mm", read by UpdatePolicy.InWindow; an empty value allows any time and a
    /// malformed one throws.
    /// </summary>
    public string Window { get; set; } = "02:00-05:00";
    public int CheckIntervalMinutes { get; set; } = 240;
    public int HealthTimeoutSeconds { get; set; } = 120;
    public int KeepReleases { get; set; } = 3;
    public int KeepBackups { get; set; } = 5;
    public int MaxViewerWaitHours { get; set; } = 24;
    public int MaxJitterMinutes { get; set; } = 30;

    /// <summary>Bearer token for a manifest behind a fixed token.</summary>
    public string? AuthToken { get; set; }

    /// <summary>Hold on one exact version.</summary>
    public string? PinVersion { get; set; }

    /// <summary>The installation root, the folder holding <c>current</c> and <c>releases</c>.</summary>
    public string? InstallRoot { get; set; }

    /// <summary>The name of the service the updater restarts. Unset takes the role's service.</summary>
    public string? ServiceName { get; set; }

    public string? HealthUrl { get; set; }

    public string? StatusUrl { get; set; }

    /// <summary>
    /// An unset Mode gives an edge automatic installs and a center approval.
    /// </summary>
    public UpdateMode EffectiveMode => Mode ?? (Role == UpdateRole.Edge ? UpdateMode.Auto : UpdateMode.Approve);

    /// <summary>
    /// Windows service names and Linux unit names differ in case and form, so the default depends
    /// on the platform as well as the role.
    /// </summary>
    public string EffectiveServiceName => ServiceName ?? (OperatingSystem.IsWindows()
        ? (Role == UpdateRole.Edge ? "CyrerixEdge" : "Cyrerix")
        : (Role == UpdateRole.Edge ? "cyrerix-edge" : "cyrerix"));

    public string EffectiveHealthUrl => HealthUrl ?? (Role == UpdateRole.Edge
        ? "http://127.0.0.1:5080/edge-health"
        : "http://127.0.0.1:5000/health/ready");

    public string EffectiveStatusUrl => StatusUrl ?? (Role == UpdateRole.Edge
        ? "http://127.0.0.1:5080/edge-status"
        : "http://127.0.0.1:5000/status");

    /// <summary>The manifest address with the channel substituted in.</summary>
    public string ResolveManifestUrl() => ManifestUrl.Replace("{channel}", Channel, StringComparison.Ordinal);
}
