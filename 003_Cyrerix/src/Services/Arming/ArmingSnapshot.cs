namespace Cyrerix.Services.Arming;

/// <summary>
/// The edge's whole arming state, built in one pass from the cached profiles: a reader sees either
/// the old picture or the new one, never a mix of both — which a set of independently-updated
/// single-value caches could not guarantee.
/// </summary>
public sealed class ArmingSnapshot
{
    /// <summary>The state before the first snapshot arrives: nothing known, nothing guarded.</summary>
    public static readonly ArmingSnapshot Empty = new([]);

    private readonly HashSet<int> _guarded = [];
    private readonly HashSet<int> _members = [];
    private readonly Dictionary<int, List<CachedProfile>> _bySite = [];

    public ArmingSnapshot(IEnumerable<CachedProfile> profiles)
    {
        var byId = new Dictionary<int, CachedProfile>();

        // Sorting by name here makes every per-site list come out name-ordered under the current
        // culture, ignoring case, so ForSite needs no sort of its own.
        foreach (var profile in profiles.OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            byId[profile.Id] = profile;

            if (!_bySite.TryGetValue(profile.SiteId, out var list))
                _bySite[profile.SiteId] = list = [];
            list.Add(profile);

            // Membership counts every profile, armed or not.
            _members.UnionWith(profile.SensorIds);

            // Guarded = in the armed profile and not bypassed.
            if (!profile.IsArmed) continue;
            // A sensor is guarded if any armed profile guards it, even when another armed profile
            // bypasses it.
            foreach (var sensorId in profile.SensorIds)
                if (!profile.BypassedSensorIds.Contains(sensorId))
                    _guarded.Add(sensorId);
        }

        Profiles = byId;
    }

    /// <summary>The profiles backing this picture, keyed by id.</summary>
    public IReadOnlyDictionary<int, CachedProfile> Profiles { get; }

    public bool IsSensorGuarded(int sensorId)   => _guarded.Contains(sensorId);
    public bool IsSensorInProfile(int sensorId) => _members.Contains(sensorId);

    /// <summary>
    /// An unknown site yields an empty list, never null.
    /// </summary>
    public IReadOnlyList<CachedProfile> ForSite(int siteId) =>
        _bySite.TryGetValue(siteId, out var list) ? list : [];

    /// <summary>
    /// Builds a new list on each call rather than keeping one per site.
    /// </summary>
    public IReadOnlyList<CachedProfile> ArmedForSite(int siteId) =>
        ForSite(siteId).Where(p => p.IsArmed).ToList();

    public bool IsSiteArmed(int siteId) => ForSite(siteId).Any(p => p.IsArmed);
}
