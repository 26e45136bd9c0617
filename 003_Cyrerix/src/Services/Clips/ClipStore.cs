using System.Globalization;
using Microsoft.EntityFrameworkCore;
using Cyrerix.Data;
using Cyrerix.Models;

namespace Cyrerix.Services.Clips;

/// <summary>
/// Database + file bookkeeping for recorded clips. A clip is reserved the
/// moment its span is known (<see cref="CreateAsync"/>) and is converted to
/// <see cref="ClipStatus.Ready"/> in place by <see cref="CommitAsync"/>.
/// </summary>
public sealed class ClipStore(
    IDbContextFactory<ApplicationDbContext> dbFactory,
    IClipFileStore files,
    ILogger<ClipStore> log) : IClipStore
{
    internal const int BatchSize = 500;

    /// <summary>
    /// The columns a deletion needs. One query never loads more than
    /// <see cref="BatchSize"/> of them at once: the methods that drain a table
    /// page through it instead.
    /// </summary>
    private sealed record Victim(
        int Id, int TenantId, DateTime CreatedAt, string? StorageKey, long SizeBytes)
    {
        /// <summary>
        /// A row with no stored key falls back to the computed layout, so the file can still be
        /// found and deleted.
        /// </summary>
        public string Key => StorageKey is { Length: > 0 } key
            ? key
            : KeyFor(TenantId, CreatedAt, Id);
    }

    /// <summary>
    /// The blob key layout <c>{tenant}/{yyyy-MM}/{id}.mp4</c>. The month comes
    /// from the clip's creation time, so a key computed now names the same
    /// object later.
    /// </summary>
    public static string KeyFor(CameraClip c) => KeyFor(c.TenantId, c.CreatedAt, c.Id);

    private static string KeyFor(int tenantId, DateTime createdAt, int id) =>
        string.Create(CultureInfo.InvariantCulture, $"{tenantId}/{createdAt:yyyy-MM}/{id}.mp4");

    public async Task<CameraClip> CreateAsync(CameraClip clip, CancellationToken ct = default)
    {
        await using var db = await dbFactory.CreateDbContextAsync(ct);
        db.CameraClips.Add(clip);
        // Saving fills in the generated Id on this same instance, and that Id is what KeyFor uses
        // later.
        await db.SaveChangesAsync(ct);
        return clip;
    }

    public async Task<CameraClip?> GetAsync(int id, int tenantId, CancellationToken ct = default)
    {
        await using var db = await dbFactory.CreateDbContextAsync(ct);
        // The lookup requires a tenant match as well, so an id from another tenant returns null.
        return await db.CameraClips.AsNoTracking()
            .FirstOrDefaultAsync(c => c.Id == id && c.TenantId == tenantId, ct) is { } c
            ? AsUtc(c) : null;
    }

    public async Task SetStatusAsync(
        int id, ClipStatus status, string? note, CancellationToken ct = default)
    {
        var now = DateTime.UtcNow;
        // Any status except Recording counts as finished and stamps CompletedAt. Setting Recording
        // leaves CompletedAt as it is.
        var terminal = status != ClipStatus.Recording;
        await using var db = await dbFactory.CreateDbContextAsync(ct);
        // This runs in the database without loading the row. An id with no row updates nothing and
        // raises no error.
        await db.CameraClips.Where(c => c.Id == id).ExecuteUpdateAsync(s =>
        {
            s.SetProperty(c => c.Status, status);
            s.SetProperty(c => c.Note, note);
            if (terminal) s.SetProperty(c => c.CompletedAt, (DateTime?)now);
        }, ct);
    }

    public async Task<CameraClip?> CommitAsync(
        int id, string mp4Path, ClipCommit commit, CancellationToken ct = default)
    {
        await using var db = await dbFactory.CreateDbContextAsync(ct);
        var clip = await db.CameraClips.FirstOrDefaultAsync(c => c.Id == id, ct);
        if (clip is null)
        {
            // The row went away while the file was being recorded. Delete the
            // local file rather than leaking it.
            DeleteLocal(mp4Path);
            return null;
        }

        var key = KeyFor(clip);
        // The file is stored before the row is saved, so a failed save leaves a stored file. The
        // catch below deletes it.
        clip.SizeBytes = await files.PutAsync(key, mp4Path, ct);
        clip.StorageKey = key;
        clip.Status = ClipStatus.Ready;
        // A commit field left null keeps the value already on the row.
        if (commit.StartUtc is { } start) clip.StartUtc = start;
        if (commit.DurationMs is { } duration) clip.DurationMs = duration;
        if (commit.VideoCodec is { } codec) clip.VideoCodec = codec;
        if (commit.RequestedEndUtc is { } end) clip.RequestedEndUtc = end;
        if (commit.Note is not null) clip.Note = commit.Note;
        clip.CompletedAt = DateTime.UtcNow;
        try
        {
            await db.SaveChangesAsync(ct);
        }
        catch (DbUpdateConcurrencyException)
        {
            // The row changed underneath the commit: remove the stored file
            // and report that no clip was committed.
            await DeleteFileAsync(key, ct);
            return null;
        }
        return AsUtc(clip);
    }

    public Task<int> DeleteForSensorAsync(int sensorId, CancellationToken ct = default)
        => DeleteWhereAsync(c => c.SensorId == sensorId, ct);

    public Task<int> DeleteOlderThanAsync(DateTime cutoffUtc, CancellationToken ct = default)
        => DeleteWhereAsync(c => c.CreatedAt < cutoffUtc && c.Status != ClipStatus.Recording, ct);

    public async Task<int> EnforceTotalSizeAsync(long maxBytes, CancellationToken ct = default)
    {
        if (maxBytes <= 0) return 0;

        long total;
        await using (var db = await dbFactory.CreateDbContextAsync(ct))
        {
            total = await db.CameraClips
                .Where(c => c.Status == ClipStatus.Ready)
                .SumAsync(c => c.SizeBytes, ct);
        }

        var deleted = 0;
        // The total is summed once and then lowered by the sizes of the rows deleted, not summed
        // again. Each pass re-reads the oldest Ready rows, and the rows already deleted are gone,
        // so every page starts at the next oldest. For example, with a cap of 100, a total of 250
        // and clips of 80 bytes each, two clips are deleted and the total falls to 90.
        while (total > maxBytes)
        {
            List<Victim> page;
            await using (var db = await dbFactory.CreateDbContextAsync(ct))
            {
                page = await db.CameraClips.AsNoTracking()
                    .Where(c => c.Status == ClipStatus.Ready)
                    .OrderBy(c => c.CreatedAt)
                    .ThenBy(c => c.Id)
                    .Take(BatchSize)
                    .Select(c => new Victim(c.Id, c.TenantId, c.CreatedAt, c.StorageKey, c.SizeBytes))
                    .ToListAsync(ct);
            }
            // This is also how the loop ends when the summed total can't be brought under the cap
            // by the rows that remain.
            if (page.Count == 0) break; // nothing left to trim

            // Trim the page by the sizes already in hand, trimming at least
            // one row so a cap below a single clip's weight still terminates.
            var doomed = new List<Victim>();
            foreach (var victim in page)
            {
                // The first row is always taken because the loop is entered only while the total
                // is above the cap.
                if (total <= maxBytes) break;
                doomed.Add(victim);
                total -= victim.SizeBytes;
            }

            deleted += await DeleteAsync(doomed, ct);
        }

        if (deleted > 0)
            log.LogInformation(
                "Clip storage above its cap of {MaxBytes} bytes: deleted the {Count} oldest clip(s)",
                maxBytes, deleted);
        return deleted;
    }

    public async Task<IReadOnlyList<CameraClip>> GetInterruptedAsync(CancellationToken ct = default)
    {
        await using var db = await dbFactory.CreateDbContextAsync(ct);
        var clips = await db.CameraClips.AsNoTracking()
            .Where(c => c.Status == ClipStatus.Recording)
            .OrderBy(c => c.Id)
            .ToListAsync(ct);
        return clips.Select(AsUtc).ToList();
    }

    public ClipFile? Open(CameraClip clip)
        => clip.Status == ClipStatus.Ready && clip.StorageKey is { Length: > 0 } key
            ? files.Open(key)
            : null;

    /// <summary>
    /// Shared body of the two delete-by-predicate operations: deletes the
    /// clips matching <paramref name="filter"/> a page at a time.
    /// </summary>
    private async Task<int> DeleteWhereAsync(
        System.Linq.Expressions.Expression<Func<CameraClip, bool>> filter, CancellationToken ct)
    {
        var deleted = 0;
        // Each page is read again from the lowest Id. The rows deleted by the pass before no
        // longer match, so no offset is needed.
        while (true)
        {
            List<Victim> page;
            await using (var db = await dbFactory.CreateDbContextAsync(ct))
            {
                page = await db.CameraClips.AsNoTracking()
                    .Where(filter)
                    .OrderBy(c => c.Id)
                    .Take(BatchSize)
                    .Select(c => new Victim(c.Id, c.TenantId, c.CreatedAt, c.StorageKey, c.SizeBytes))
                    .ToListAsync(ct);
            }
            if (page.Count == 0) break;
            deleted += await DeleteAsync(page, ct);
            // A page shorter than BatchSize means no more rows matched when it was read, so no
            // further query is made.
            if (page.Count < BatchSize) break; // a short page was the last one
        }
        return deleted;
    }

    /// <summary>
    /// Deletes <paramref name="clips"/>' files, the event links pointing at
    /// them and the rows: the three go together, and the file first, so a host
    /// that stops mid-way leaves a dangling row for a later pass rather than an
    /// orphaned file behind.
    /// </summary>
    private async Task<int> DeleteAsync(IReadOnlyList<Victim> clips, CancellationToken ct)
    {
        if (clips.Count == 0) return 0;
        foreach (var c in clips)
            await DeleteFileAsync(c.Key, ct);

        var ids = clips.Select(c => c.Id).ToList();
        await using var db = await dbFactory.CreateDbContextAsync(ct);
        // Event links are cleared before the clip rows are deleted, so the delete isn't blocked by
        // events that still point at them.
        await db.NormalizedEvents
            .Where(e => e.CameraClipId != null && ids.Contains(e.CameraClipId.Value))
            .ExecuteUpdateAsync(s => s.SetProperty(e => e.CameraClipId, (int?)null), ct);
        return await db.CameraClips.Where(c => ids.Contains(c.Id)).ExecuteDeleteAsync(ct);
    }

    private async Task DeleteFileAsync(string key, CancellationToken ct)
    {
        try
        {
            await files.DeleteAsync(key, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Not propagated: the row's deletion is still wanted.
            log.LogWarning(ex, "Could not delete clip file {Key}; its row is removed anyway", key);
        }
    }

    private void DeleteLocal(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            log.LogWarning(ex, "Could not delete the converted clip {Path}", path);
        }
    }

    // The dates are loaded with an Unspecified kind: mark them Utc on the way out.
    private static CameraClip AsUtc(CameraClip c)
    {
        c.RequestedStartUtc = DateTime.SpecifyKind(c.RequestedStartUtc, DateTimeKind.Utc);
        c.RequestedEndUtc = DateTime.SpecifyKind(c.RequestedEndUtc, DateTimeKind.Utc);
        c.CreatedAt = DateTime.SpecifyKind(c.CreatedAt, DateTimeKind.Utc);
        if (c.StartUtc is { } start)
            c.StartUtc = DateTime.SpecifyKind(start, DateTimeKind.Utc);
        if (c.CompletedAt is { } completed)
            c.CompletedAt = DateTime.SpecifyKind(completed, DateTimeKind.Utc);
        return c;
    }
}
