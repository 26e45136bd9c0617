using System.Collections.Concurrent;
using System.Diagnostics;
using LiteDB;
using Cyrerix.Models;

namespace Cyrerix.Services;

/// <summary>
/// Owns the LiteDB database that stores camera images (<c>blobs.db</c>).
/// </summary>
/// <remarks>
/// Also hosts the aggregates computed from the stored images, both of which are derived state
/// rather than stored state, and both of which are rebuildable from the images alone: the
/// per-sensor statistics (<see cref="CountBySiteId"/>, <see cref="GetHourlyCountsBySiteId"/>) and
/// the "most recent picture of each sensor" table (<see cref="GetLatestMetaBySensorId"/>).
/// </remarks>
public sealed class BlobStorageService : IAsyncDisposable, IDisposable
{
    /// <summary>
    /// The rollup keeps counts for 15 days back from the current hour; queries that start earlier
    /// fall back to counting the images themselves.
    /// </summary>
    internal static readonly TimeSpan RollupSpan = TimeSpan.FromDays(15);
    /// <summary>
    /// Detection hits cover only 25 hours, so hourly counts older than that carry zero matching
    /// pictures even when they lie inside the rollup.
    /// </summary>
    private static readonly TimeSpan HitsSpan = TimeSpan.FromHours(25);

    /// <summary>
    /// Guards the in-memory rollup, the detection hits and the latest-picture table against
    /// concurrent updates. Taken in every entry point that reads or changes them.
    /// </summary>
    private readonly Lock _rollupLock = new();

    /// <summary>Serialises the one-time check and rebuild of the disk index.</summary>
    private readonly Lock _indexLock = new();

    /// <summary>
    /// Held for reading by every database operation and for writing by <see cref="Dispose"/>, so
    /// the database is never disposed underneath a running operation.
    /// </summary>
    private readonly ReaderWriterLockSlim _gate = new();
    private volatile bool _disposed;

    private readonly LiteDatabase _db;
    private readonly ILiteCollection<CameraImage> _images;
    private readonly ILiteCollection<CameraImageDetections> _detections;
    private readonly ILiteCollection<CameraImageIndexEntry> _index;

    private readonly ConcurrentDictionary<int, CameraImageMeta> _latest = new();

    private Dictionary<(int SiteId, int SensorId), Dictionary<DateTime, int>>? _hourly;
    private DateTime _rollupFrom;

    private Dictionary<int, Dictionary<DateTime, (int Matching, int BestRank)>>? _hits;
    private DateTime _hitsFrom;

    private TimeSpan? _pendingRebuild;

    internal int RebuildSliceSize { get; init; } = 5000;

    // Registers the entity mappings with the global mapper once, before any collection is opened.
    static BlobStorageService()
    {
        // Serialising a sample instance makes the global mapper build and cache the mapping for
        // each type.
        BsonMapper.Global.ToDocument(new CameraImage());
        // Items holds one element so that the item type is mapped too, which an empty list would
        // not do.
        BsonMapper.Global.ToDocument(new CameraImageDetections { Items = [new()] });
        BsonMapper.Global.ToDocument(new CameraImageIndexEntry());
    }

    public BlobStorageService(IConfiguration config, IHostEnvironment env)
    {
        string path = DataPaths.Resolve(
            config.GetValue<string>("BlobStorage:Path") ?? "blobs.db",
            DataPaths.DataDirFrom(config, env.ContentRootPath));

        // 'Connection=shared': the database file is not held exclusively by this process.
        _db = new LiteDatabase($"Filename={path};Connection=shared");
        // Dates are read back as UTC, matching the DateTime.UtcNow stamps and the Kind that HourOf
        // keeps. Mixed kinds would put rollup keys and query bounds in different hours.
        _db.UtcDate = true;

        _images = _db.GetCollection<CameraImage>("camera_images");
        _images.EnsureIndex(x => x.SensorId);
        _images.EnsureIndex(x => x.SiteId);
        _images.EnsureIndex(x => x.TenantId);
        _images.EnsureIndex(x => x.Timestamp);

        _detections = _db.GetCollection<CameraImageDetections>("image_detections");
        _detections.EnsureIndex(x => x.SensorId);
        _detections.EnsureIndex(x => x.Timestamp);

        // The rollup's disk index. Reached through its own collection rather than the image query -
        // the point of keeping one is that loading it reads no image bytes.
        _index = _db.GetCollection<CameraImageIndexEntry>("camera_image_index");
        _index.EnsureIndex(x => x.Timestamp);
        _index.EnsureIndex(x => x.SensorId);

        RunBlobMigrations();
    }

    /// <summary>
    /// One-time tasks, each recorded by name in the '_migrations' collection of this database.
    /// </summary>
    private void RunBlobMigrations()
    {
        ILiteCollection<BsonDocument> migrations = _db.GetCollection<BsonDocument>("_migrations");
        migrations.EnsureIndex("name", "$.name", unique: true);

        static void Once(ILiteCollection<BsonDocument> migrations, string name, Action action)
        {
            // A migration runs only if its name has not been recorded yet; the unique index on
            // name means it can be recorded only once.
            if (migrations.Exists(Query.EQ("name", name)))
                return;

            // The name is recorded only after the action returns, so an action that throws runs
            // again on the next start.
            action();

            migrations.Insert(
                new BsonDocument
                {
                    ["name"] = name,
                    ["appliedAt"] = DateTime.UtcNow,
                });
        }

        // This runs once per database file and empties the image collection. The index and verdict
        // collections are left as they are; the index check below notices the mismatch and
        // rebuilds the index.
        Once(migrations, "delete_all_camera_images_2026_04", () => _images.DeleteAll());
    }

    /// <summary>Checks the database is openable and readable, for the health check.</summary>
    public void Ping() => Use(() => _db.GetCollectionNames());

    /// <returns>The id LiteDB assigned to the new image.</returns>
    public int Add(
        int sensorId,
        int siteId,
        int tenantId,
        string sensorName,
        SensorType sensorType,
        byte[] data,
        string contentType,
        int width,
        int height)
    {
        var doc = new CameraImage
        {
            SensorId = sensorId,
            SiteId = siteId,
            TenantId = tenantId,
            SensorName = sensorName,
            SensorType = sensorType,
            Timestamp = DateTime.UtcNow,
            Data = data,
            ContentType = contentType,
            Width = width,
            Height = height,
        };

        // The insert and the in-memory updates share one hold of the rollup lock. A rollup load in
        // between would otherwise miss this picture or count it twice.
        lock (_rollupLock)
        {
            int id = Use(() =>
            {
                _images.Insert(doc);
                _index.Upsert(IndexEntryOf(doc));
                // An image replaced under its own id must not keep the tags of the one it replaced.
                if (_detections.Delete(doc.Id))
                    _hits = null;
                return doc.Id;
            });

            // Has no effect until the rollup has been loaded; the load then counts this picture
            // from the disk index.
            Track(doc.SiteId, doc.SensorId, doc.Timestamp);

            var meta = new CameraImageMeta(id, doc.SensorId, doc.Timestamp);
            // Keeps whichever picture is newer. A stale entry never replaces a newer one, whatever
            // order the writers finish in.
            _latest.AddOrUpdate(doc.SensorId, meta, (_, old) => old.Timestamp > meta.Timestamp ? old : meta);

            return id;
        }
    }

    public CameraImage? GetById(int id) =>
        Use(() => _images.FindById(id));

    /// <summary>
    /// Header fields only - the image bytes are not read.
    /// </summary>
    public CameraImageInfo? GetMetaById(int id) => Use(() =>
        _images.Query()
            .Where(x => x.Id == id)
            .Select(x => new { x.Id, x.SensorId, x.SiteId, x.TenantId, x.SensorName, x.Timestamp, x.Width, x.Height })
            .FirstOrDefault() is { } row
        ? new CameraImageInfo(row.Id, row.SensorId, row.SiteId, row.TenantId, row.SensorName, row.Timestamp, row.Width, row.Height)
        : null);

    public bool Update(CameraImage image)
    {
        lock (_rollupLock)
        {
            bool updated = Use(() =>
            {
                // The update may change the sensor, the site or the timestamp. The index entry is
                // rewritten so it keeps matching the image.
                bool found = _images.Update(image);
                if (found)
                    _index.Upsert(IndexEntryOf(image));
                return found;
            });
            // Every derived table is dropped rather than adjusted, because the old values of the
            // changed fields are not known here. Each table is rebuilt on its next use.
            _latest.Clear();
            _hourly = null;
            _hits = null;
            return updated;
        }
    }

    public CameraImage? GetLatestBySensorId(int sensorId)
    {
        CameraImageMeta? latest = GetLatestMetaBySensorId(sensorId);
        return latest == null ? null : GetById(latest.Id);
    }

    public CameraImageMeta? GetLatestMetaBySensorId(int sensorId)
    {
        // This fast path takes no lock; ConcurrentDictionary allows reads alongside writers.
        if (_latest.TryGetValue(sensorId, out var latest))
            return latest;

        // Loading the rollup fills the table from the disk index, image bytes unread.
        PrepareIndex();
        lock (_rollupLock)
            Rollup();

        if (_latest.TryGetValue(sensorId, out latest))
            return latest;

        // A sensor whose newest picture is older than the rollup horizon is not in the table after
        // the load. Its pictures are read from the images instead, without their bytes.
        var newest = GetMetaBySensorId(sensorId).LastOrDefault();
        if (newest == null)
            return null;

        // Another caller may have added a newer picture in the meantime; the newer timestamp wins.
        return _latest.AddOrUpdate(sensorId, newest, (_, old) => old.Timestamp > newest.Timestamp ? old : newest);
    }

    public List<CameraImageMeta> GetMetaBySensorId(int sensorId, DateTime? since = null) => Use(() =>
    {
        // Ordering is done in memory after ToList, so the result is oldest first whatever order
        // the database returns rows in.
        return _images.Query()
            .Where(x => x.SensorId == sensorId && (since == null || x.Timestamp >= since))
            .Select(x => new { x.Id, x.SensorId, x.Timestamp })
            .ToList()
            .OrderBy(x => x.Timestamp)
            .Select(x => new CameraImageMeta(x.Id, x.SensorId, x.Timestamp))
            .ToList();
    });

    public List<SensorReadingEntry> GetEntriesBySensorId(int sensorId, int limit = 10000) => Use(() =>
    {
        return _images.Query()
            .Where(x => x.SensorId == sensorId)
            .OrderByDescending(x => x.Timestamp)
            .Select(x => new { x.Id, x.Timestamp, x.SensorId, x.SensorName, x.SensorType })
            .Limit(limit)
            .ToList()
            .Select(x => new SensorReadingEntry
            {
                Id = x.Id,
                Timestamp = x.Timestamp,
                SensorId = x.SensorId,
                SensorName = x.SensorName,
                SensorType = x.SensorType,
                Value = 0,
                Unit = "",
                IsImage = true,
            })
            .ToList();
    });

    public SensorReadingEntry? GetLatestEntryBySensorId(int sensorId) => Use(() =>
    {
        var img = _images.Query()
            .Where(x => x.SensorId == sensorId)
            .OrderByDescending(x => x.Timestamp)
            .Limit(1)
            .FirstOrDefault();

        if (img == null)
            return null;

        return ToEntry(img);
    });

    /// <summary>
    /// Every picture timestamp on or after <paramref name="since"/>, oldest first, bytes left
    /// unread.
    /// </summary>
    public List<DateTime> GetTimestampsBySensorId(int sensorId, DateTime since) => Use(() =>
    {
        return _images.Query()
            .Where(x => x.SensorId == sensorId && x.Timestamp >= since)
            .Select(x => new { x.Timestamp })
            .ToList()
            .OrderBy(x => x.Timestamp)
            .Select(x => x.Timestamp)
            .ToList();
    });

    public List<CameraImageMeta> GetMetaBySensorId(int sensorId, DateTime from, DateTime to) => Use(() =>
    {
        return _images.Query()
            .Where(x => x.SensorId == sensorId && x.Timestamp >= from && x.Timestamp < to)
            .Select(x => new { x.Id, x.SensorId, x.Timestamp })
            .ToList()
            .OrderBy(x => x.Timestamp)
            .Select(x => new CameraImageMeta(x.Id, x.SensorId, x.Timestamp))
            .ToList();
    });

    public List<SensorReadingEntry> GetEntriesBySiteId(int siteId, int limit = 10000) => Use(() =>
    {
        return _images.Query()
            .Where(x => x.SiteId == siteId)
            .OrderByDescending(x => x.Timestamp)
            .Select(x => new { x.Id, x.Timestamp, x.SensorId, x.SensorName, x.SensorType })
            .Limit(limit)
            .ToList()
            .Select(x => new SensorReadingEntry
            {
                Id = x.Id,
                Timestamp = x.Timestamp,
                SensorId = x.SensorId,
                SensorName = x.SensorName,
                SensorType = x.SensorType,
                Value = 0,
                Unit = "",
                IsImage = true,
            })
            .ToList();
    });

    /// <returns>The number of images deleted.</returns>
    public int DeleteOlderThan(DateTime cutoffUtc)
    {
        lock (_rollupLock)
        {
            // Images, index entries and verdicts are all pruned by the same cutoff and under the
            // same lock, so the three collections stay in step.
            int removed = Use(() => _images.DeleteMany(x => x.Timestamp < cutoffUtc));
            Use(() => _index.DeleteMany(x => x.Timestamp < cutoffUtc));
            Use(() => _detections.DeleteMany(x => x.Timestamp < cutoffUtc));
            // The in-memory tables are adjusted only when an image was actually removed.
            if (removed > 0)
            {
                ForgetOlderThan(cutoffUtc);
                ForgetHitsOlderThan(cutoffUtc);

                // A ConcurrentDictionary may be enumerated while entries are being removed from
                // it.
                foreach ((int sensorId, CameraImageMeta latest) in _latest)
                {
                    if (latest.Timestamp < cutoffUtc)
                        _latest.TryRemove(sensorId, out _);
                }
            }

            return removed;
        }
    }

    public int DeleteBySensorId(int sensorId)
    {
        lock (_rollupLock)
        {
            var removed = Use(() => _images.DeleteMany(x => x.SensorId == sensorId));
            Use(() => _index.DeleteMany(x => x.SensorId == sensorId));
            Use(() => _detections.DeleteMany(x => x.SensorId == sensorId));

            // Both lookups are safe when the sensor is not present. The hits table may still be
            // unbuilt (null).
            _hits?.Remove(sensorId);
            _latest.TryRemove(sensorId, out _);
            if (removed > 0 && _hourly != null)
            {
                // The keys are copied with ToList first, because removing entries while
                // enumerating the dictionary would throw.
                foreach ((int siteId, _) in _hourly.Keys.Where(k => k.SensorId == sensorId).ToList())
                    _hourly.Remove((siteId, sensorId));
            }
            return removed;
        }
    }

    public bool AddDetections(CameraImageDetections detections)
    {
        lock (_rollupLock)
        {
            return Use(() =>
            {
                // Tags for an image that does not exist are not stored.
                if (!_images.Exists(Query.EQ("_id", detections.ImageId)))
                    return false;

                // 'Upsert', not 'Insert': a re-tagged image replaces its verdict.
                var replaced = _hits is null ? null : _detections.FindById(detections.ImageId);
                _detections.Upsert(detections);

                // Left unbuilt, there is nothing to update: the next build counts this verdict along
                // with all the others.
                if (_hits is null)
                    return true;

                // A verdict already counted for this image - a re-tag - is recounted on the next
                // build rather than applied incrementally.
                if (replaced is not { Items.Count: > 0 })
                {
                    int rank = RankOf(detections);
                    // The picture time comes from the index, not from the verdict. Verdicts with
                    // no items (rank -1) and pictures from before the hits horizon are not
                    // counted.
                    if (rank >= 0
                        && _index.FindById(detections.ImageId) is { } indexed
                        && indexed.Timestamp >= _hitsFrom)
                        TrackHit(_hits, detections.SensorId, indexed.Timestamp, rank);
                }
                else
                    _hits = null;

                return true;
            });
        }
    }

    public Dictionary<int, CameraImageDetections> GetDetections(IReadOnlyCollection<int> imageIds, int tenantId)
    {
        if (imageIds.Count == 0)
            return new();

        // Duplicate ids are removed before the query. Verdicts from other tenants are filtered out
        // after the fetch.
        var ids = imageIds.Distinct().Select(id => new BsonValue(id)).ToList();
        return Use(() => _detections.Find(Query.In("_id", ids)).ToList())
            .Where(d => d.TenantId == tenantId)
            .ToDictionary(d => d.ImageId);
    }

    public long Rebuild() => Use(() => _db.Rebuild());

    /// <summary>
    /// The number of pictures a site produced on or after <paramref name="since"/> and, if given,
    /// before <paramref name="until"/>. Answered from the rollup when the span starts and ends on
    /// whole hours inside it; counted from the images otherwise.
    /// </summary>
    public int CountBySiteId(int siteId, DateTime since, DateTime? until = null)
    {
        PrepareIndex();
        lock (_rollupLock)
        {
            Dictionary<(int SiteId, int SensorId), Dictionary<DateTime, int>> hourly = Rollup();

            // The rollup is used only if the span lies inside its horizon and both ends fall on
            // whole hours. Example: a span from 10:00 uses the rollup; one from 10:30 is counted
            // from the images.
            if (since >= _rollupFrom && since == HourOf(since)
                && (until is null || until == HourOf(until.Value)))
            {
                return hourly
                    .Where(kv => kv.Key.SiteId == siteId)
                    .Sum(kv => kv.Value
                        .Where(h => h.Key >= since && (until is null || h.Key < until))
                        .Sum(h => h.Value));
            }
        }

        // This fallback runs after the rollup lock has been released.
        return Use(() => _images.Count(x => x.SiteId == siteId && x.Timestamp >= since && (until == null || x.Timestamp < until)));
    }

    /// <summary>
    /// Every sensor's picture count, per hour, from the hour of <paramref name="since"/> on - only
    /// the hours that have any. Inside the rollup horizon the counts also carry the detection hits
    /// of each hour.
    /// </summary>
    public Dictionary<int, List<HourCount>> GetHourlyCountsBySiteId(int siteId, DateTime since)
    {
        // The start is rounded down to its hour, so hours before the cutoff count whole: a start
        // of 10:40 includes everything from 10:00.
        var from = HourOf(since);

        PrepareIndex();
        lock (_rollupLock)
        {
            Dictionary<(int SiteId, int SensorId), Dictionary<DateTime, int>> hourly = Rollup();

            // Detection hits are joined only on the rollup path; the fallback below reports no
            // hits.
            if (from >= _rollupFrom)
            {
                var hits = Hits();
                return hourly
                .Where(kv => kv.Key.SiteId == siteId)
                .Select(kv => (
                    SensorId: kv.Key.SensorId,
                    Hours: ToHourCounts(
                        kv.Value.Where(h => h.Key >= from),
                        hits.GetValueOrDefault(kv.Key.SensorId))))
                .Where(x => x.Hours.Count > 0)
                .ToDictionary(x => x.SensorId, x => x.Hours);
            }
        }

        return Use(() => _images.Query()
            .Where(x => x.SiteId == siteId && x.Timestamp >= from)
            .Select(x => new { x.SensorId, x.Timestamp })
            .ToList()
            .GroupBy(x => x.SensorId)
            .ToDictionary(
                x => x.Key,
                x => ToHourCounts(
                    x.GroupBy(h => HourOf(h.Timestamp)).Select(h => KeyValuePair.Create(h.Key, h.Count())))));
    }

    /// <summary>
    /// Drops minutes, seconds and smaller units but keeps the Kind. Example: 14:37:12.5 UTC becomes
    /// 14:00:00 UTC.
    /// </summary>
    internal static DateTime HourOf(DateTime t) => new(t.Year, t.Month, t.Day, t.Hour, 0, 0, t.Kind);

    /// <summary>
    /// Materialised and ordered by hour; hours without pictures are left out.
    /// </summary>
    private static List<HourCount> ToHourCounts(
        IEnumerable<KeyValuePair<DateTime, int>> hours,
        Dictionary<DateTime, (int Matching, int BestRank)>? hits = null) => hours
        .Where(h => h.Value > 0)
        .OrderBy(h => h.Key)
        .Select(h => hits is not null && hits.TryGetValue(h.Key, out var hit)
            ? new HourCount(h.Key, h.Value, Math.Min(hit.Matching, h.Value),
                hit.BestRank < DetectionGroups.All.Count ? (DetectionGroup)hit.BestRank : null)
            : new HourCount(h.Key, h.Value, 0, null))
        .ToList();

    /// <summary>
    /// The strongest group a picture's verdict is of - the minimum of its item ranks. -1: the
    /// verdict has no items. A label of no group ranks past the last group.
    /// </summary>
    private static int RankOf(CameraImageDetections d) => d.Items.Count == 0
        ? -1
        : d.Items.Min(i => (int?)DetectionGroups.Of(i.Label) ?? DetectionGroups.All.Count);

    /// <summary>
    /// Counts one hit in the hour of <paramref name="pictureTime"/>, keeping the strongest rank
    /// seen in that hour.
    /// </summary>
    private void TrackHit(
        Dictionary<int, Dictionary<DateTime, (int Matching, int BestRank)>> hits,
        int sensorId,
        DateTime pictureTime,
        int rank)
    {
        if (!hits.TryGetValue(sensorId, out var sensorHits))
            hits[sensorId] = sensorHits = [];

        var hour = HourOf(pictureTime);
        (int Matching, int BestRank) current = sensorHits.GetValueOrDefault(hour, (0, int.MaxValue));
        sensorHits[hour] = (current.Matching + 1, Math.Min(current.BestRank, rank));
    }

    /// <summary>
    /// The detection hits per sensor and hour since the hits horizon, built on first use from the
    /// disk index and the stored verdicts, then kept up to date incrementally.
    /// </summary>
    private Dictionary<int, Dictionary<DateTime, (int Matching, int BestRank)>> Hits()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // This horizon is computed afresh on each call, so the retained span follows the clock.
        DateTime horizon = HourOf(DateTime.UtcNow) - HitsSpan;

        if (_hits != null)
        {
            // Hours that have fallen behind the horizon are dropped once an hour or so.
            if (horizon - _hitsFrom >= TimeSpan.FromHours(1))
            {
                foreach (var hours in _hits.Values)
                {
                    foreach (var hour in hours.Keys.Where(h => h < horizon).ToList())
                        hours.Remove(hour);
                }
                _hitsFrom = horizon;
            }
            return _hits;
        }

        // The hits are built from the disk index, so the index must have been checked first; see
        // PrepareIndex.
        if (!_indexVerified)
            throw new InvalidOperationException(
                $"The image index was not checked: call {nameof(PrepareIndex)}() before taking the rollup lock.");

        // Maps each image id to its picture time. Verdicts whose image is missing from the index,
        // or lies before the horizon, find no entry and are skipped.
        Dictionary<int, DateTime> pictureTimes = Use(() => _index.Find(x => x.Timestamp >= horizon)
            .ToDictionary(r => r.ImageId, r => r.Timestamp));

        var hits = new Dictionary<int, Dictionary<DateTime, (int Matching, int BestRank)>>();
        _hitsFrom = horizon;

        // One hour of verdicts at a time.
        DateTime end = HourOf(DateTime.UtcNow).AddHours(1);
        // Runs from the horizon to the end of the current hour, 26 hourly queries in all. Verdicts
        // are selected by their own timestamp, but counted at the picture's time.
        for (DateTime hour = horizon; hour < end; hour = hour.AddHours(1))
        {
            DateTime hourStart = hour;
            DateTime hourEnd = hour.AddHours(1);
            foreach (CameraImageDetections d in Use(() => _detections.Find(x => x.Timestamp >= hourStart && x.Timestamp < hourEnd).ToList()))
            {
                int rank = RankOf(d);
                if (rank >= 0 && pictureTimes.TryGetValue(d.ImageId, out DateTime pictureTime))
                    TrackHit(hits, d.SensorId, pictureTime, rank);
            }
        }

        _hits = hits;
        return hits;
    }

    /// <summary>A prune reaching into the hits' span drops them; the next use rebuilds them.</summary>
    private void ForgetHitsOlderThan(DateTime cutoffUtc)
    {
        // If the cutoff is at or before the hits horizon, the prune removed nothing that had been
        // counted.
        if (_hits == null || cutoffUtc <= _hitsFrom)
            return;

        _hits = null;
    }

    private static CameraImageIndexEntry IndexEntryOf(CameraImage image) => new()
    {
        ImageId = image.Id,
        SiteId = image.SiteId,
        SensorId = image.SensorId,
        Timestamp = image.Timestamp,
    };

    /// <summary>
    /// Rebuilds the rollup's disk index from the images once, when the two disagree, and does
    /// nothing on every later call.
    /// </summary>
    /// <remarks>
    /// Must be called before taking the rollup lock: the rebuild takes that lock itself, slice by
    /// slice.
    /// </remarks>
    private void PrepareIndex()
    {
        // Double-checked: the volatile flag lets later calls return without taking the lock.
        if (_indexVerified)
            return;

        lock (_indexLock)
        {
            if (_indexVerified)
                return;

            BuildIndexIfNeeded();
            // The flag is set only after a successful check, so a check that throws is retried on
            // the next call.
            _indexVerified = true;
        }
    }

    private volatile bool _indexVerified;

    /// <remarks>
    /// The index is considered intact when it holds as many entries as there are images and both
    /// end on the same id. Otherwise it is emptied and refilled from the images in id slices, the
    /// rollup lock taken per slice only.
    /// </remarks>
    private void BuildIndexIfNeeded()
    {
        long clock = Stopwatch.GetTimestamp();
        long from = 0;
        long to = -1;

        lock (_rollupLock)
        {
            (int images, int entries) = Use(() => (_images.Count(), _index.Count()));
            // The index is taken as intact when the counts match and the highest ids agree, or
            // when both collections are empty.
            if (images == entries)
            {
                if (images == 0 || Use(() => _images.Max().AsInt32 == _index.Max().AsInt32))
                    return;
            }

            // Any mismatch empties the whole index before it is refilled.
            Use(() => _index.DeleteAll());

            if (images > 0)
            {
                from = Use(() => _images.Min().AsInt32);
                to = Use(() => _images.Max().AsInt32);
            }
        }

        while (from <= to)
        {
            // Slices are inclusive id ranges. Example: with a slice size of 5000 and ids starting
            // at 1, the first slice covers 1 to 5000. Gaps in the ids just give smaller slices.
            long sliceTo = Math.Min(from + RebuildSliceSize - 1, to);
            // The lock is held for one slice only, so Add, deletes and queries can run between
            // slices.
            lock (_rollupLock)
            {
                var rows = Use(() => _images.Query()
                    .Where(Query.Between("_id", (int)from, (int)sliceTo))
                    .Select(x => new { x.Id, x.SiteId, x.SensorId, x.Timestamp })
                    .ToList());

                Use(() => _index.Upsert(
                    rows.Select(r => new CameraImageIndexEntry
                    {
                        ImageId = r.Id,
                        SiteId = r.SiteId,
                        SensorId = r.SensorId,
                        Timestamp = r.Timestamp,
                    }).ToList()));
            }

            // Yields between slices so that waiting callers can take the rollup lock.
            Thread.Sleep(1);
            from += RebuildSliceSize;
        }

        // The rebuild time is left for the next rollup load to report, then cleared.
        lock (_rollupLock)
            _pendingRebuild = Stopwatch.GetElapsedTime(clock);
    }

    /// <remarks>
    /// Does nothing while the rollup is unbuilt, or for pictures before its horizon.
    /// </remarks>
    private void Track(int siteId, int sensorId, DateTime timestamp)
    {
        // Pictures before the horizon are left out, so the rollup never holds hours older than its
        // start.
        if (_hourly == null || timestamp < _rollupFrom)
            return;

        if (!_hourly.TryGetValue((siteId, sensorId), out var hours))
            _hourly[(siteId, sensorId)] = hours = [];

        var hour = HourOf(timestamp);
        hours[hour] = hours.GetValueOrDefault(hour) + 1;
    }

    /// <summary>
    /// Drops the hours the prune deleted from the rollup; the hour the cutoff falls inside is
    /// recounted from the images that remain in it.
    /// </summary>
    private void ForgetOlderThan(DateTime cutoffUtc)
    {
        // If the cutoff is at or before the rollup start, nothing inside the rollup was deleted.
        if (_hourly == null || cutoffUtc <= _rollupFrom)
            return;

        var cutHour = HourOf(cutoffUtc);
        var nextHour = cutHour.AddHours(1);
        foreach (var hours in _hourly.Values)
        {
            // The cutoff's own hour is dropped as well and then recounted below. Example: with a
            // cutoff of 10:20, the 10:00 bucket is rebuilt from the images timestamped 10:20 to
            // 10:59.
            foreach (var hour in hours.Keys.Where(h => h <= cutHour).ToList())
                hours.Remove(hour);
        }

        // One query for all the sites and sensors at once.
        var rows = Use(() => _images.Query()
            .Where(Query.Between("Timestamp", cutoffUtc, nextHour))
            .Select(x => new { x.SiteId, x.SensorId, x.Timestamp })
            .ToList());

        foreach (var r in rows.Where(r => r.Timestamp < nextHour))
        {
            if (!_hourly.TryGetValue((r.SiteId, r.SensorId), out var hours))
                _hourly[(r.SiteId, r.SensorId)] = hours = [];
            hours[cutHour] = hours.GetValueOrDefault(cutHour) + 1;
        }
    }

    /// <summary>
    /// The picture counts per site, sensor and hour since the rollup horizon, loaded on first use
    /// from the disk index and kept up to date incrementally afterwards. Also fills the
    /// latest-picture table.
    /// </summary>
    private Dictionary<(int SiteId, int SensorId), Dictionary<DateTime, int>> Rollup()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        DateTime horizon = HourOf(DateTime.UtcNow) - RollupSpan;

        if (_hourly != null)
        {
            // Hours that have fallen behind the horizon are dropped once a day or so, so the map
            // cannot grow without limit.
            if (horizon - _rollupFrom >= TimeSpan.FromDays(1))
            {
                foreach (var hours in _hourly.Values)
                {
                    foreach (var hour in hours.Keys.Where(h => h < horizon).ToList())
                        hours.Remove(hour);
                }
                _rollupFrom = horizon;
            }
            return _hourly;
        }

        if (!_indexVerified)
            throw new InvalidOperationException(
                $"The image index was not checked: call {nameof(PrepareIndex)}() before taking the rollup lock.");

        long clock = Stopwatch.GetTimestamp();
        TimeSpan? rebuilt = _pendingRebuild;
        _pendingRebuild = null;

        // Reads the small index entries rather than the images, so no image bytes are loaded.
        var rows = Use(() => _index.Find(x => x.Timestamp >= horizon).ToList());

        // The map is assigned before the Track calls, because Track does nothing while it is null.
        _hourly = [];
        _rollupFrom = horizon;

        foreach (var r in rows)
            Track(r.SiteId, r.SensorId, r.Timestamp);

        // Each group has at least one row, so MaxBy never returns null here.
        foreach (var newest in rows.GroupBy(r => r.SensorId).Select(g => g.MaxBy(r => r.Timestamp)!))
        {
            var meta = new CameraImageMeta(newest.ImageId, newest.SensorId, newest.Timestamp);
            _latest.AddOrUpdate(newest.SensorId, meta, (_, old) => old.Timestamp > meta.Timestamp ? old : meta);
        }

        // The reported time includes any index rebuild carried over from BuildIndexIfNeeded.
        LastRollupLoad = new RollupLoad(
            rows.Count,
            rebuilt.HasValue,
            Stopwatch.GetElapsedTime(clock) + (rebuilt ?? TimeSpan.Zero));

        return _hourly;
    }

    /// <summary>What the last load of the rollup cost, including any index rebuild before it.</summary>
    public RollupLoad? LastRollupLoad { get; private set; }

    /// <summary>Checks the index and loads the rollup and the detection hits ahead of the first query.</summary>
    public RollupLoad? WarmUp()
    {
        // Called ahead of the rollup lock for the same reason as in the queries.
        PrepareIndex();
        lock (_rollupLock)
        {
            Rollup();
            Hits();
        }
        return LastRollupLoad;
    }

    private static SensorReadingEntry ToEntry(CameraImage i) => new()
    {
        Id = i.Id,
        Timestamp = i.Timestamp,
        SensorId = i.SensorId,
        SensorName = i.SensorName,
        SensorType = i.SensorType,
        Value = 0,
        Unit = "",
        IsImage = true,
    };

    private T Use<T>(Func<T> operation)
    {
        // Many operations may hold the read side at once. Dispose has to wait until all of them
        // have finished.
        _gate.EnterReadLock();
        try
        {
            // The disposed check is made under the gate, so the database cannot be disposed
            // between this check and the operation.
            ObjectDisposedException.ThrowIf(_disposed, this);
            return operation();
        }
        finally
        {
            _gate.ExitReadLock();
        }
    }

    public void Dispose()
    {
        // The write lock waits for every running operation to finish before the database is
        // disposed.
        _gate.EnterWriteLock();
        try
        {
            // A second Dispose returns without doing anything.
            if (_disposed)
                return;

            _disposed = true;
            _db.Dispose();
        }
        finally
        {
            _gate.ExitWriteLock();
        }
    }

    public ValueTask DisposeAsync()
    {
        Dispose();
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// What it took to load the rollup: the number of index entries read, whether the index was
    /// rebuilt first, and the total time including that rebuild.
    /// </summary>
    public sealed record RollupLoad(int Images, bool IndexRebuilt, TimeSpan Elapsed);
}
