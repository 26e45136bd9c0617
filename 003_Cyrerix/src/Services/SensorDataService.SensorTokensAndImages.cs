using Microsoft.EntityFrameworkCore;
using Cyrerix.Data;
using Cyrerix.Models;
using Cyrerix.Services.Arming;
using Cyrerix.Services.Clips;
using Cyrerix.Services.Detection;
using System.Security.Cryptography;

namespace Cyrerix.Services
{
    public partial class SensorDataService
    {
        /// <summary>
        /// Replaces an alarm panel's bearer token. The old token is forgotten
        /// at once, so every later call that carries it fails.
        /// Returns the new token.
        /// </summary>
        public async Task<Guid> RotateAlarmPanelTokenAsync(int panelId, int tenantId)
        {
            using var db = await _dbFactory.CreateDbContextAsync();
            var panel = await db.AlarmPanels.FirstOrDefaultAsync(p =>
                p.Id == panelId && p.TenantId == tenantId)
                ?? throw new UnauthorizedAccessException("Alarm panel not found.");

            var oldToken = panel.Token;
            // The new token is saved before the old one is dropped from the cache, so a failed
            // save leaves the old token still resolving as it does in the database.
            panel.Token = Guid.NewGuid();
            await db.SaveChangesAsync();
            // Without this the cache would keep accepting the old token after rotation.
            _tokenCache.Remove(oldToken);

            _log.LogInformation(
                "Alarm panel {PanelId} token rotated: {OldToken} → {NewToken} (tenant {TenantId})",
                panelId, LogRedaction.Token(oldToken), LogRedaction.Token(panel.Token), tenantId);
            return panel.Token;
        }

        /// <summary>
        /// Drops the old token everywhere it lives: the live-camera cache, the
        /// tenant-token cache and — for a camera — the bridge's push list and
        /// any edge still streaming under it. A token change that left the old
        /// one working would not be a change.
        /// </summary>
        private async Task ForgetTokenAsync(Guid oldToken, Sensor sensor, int tenantId)
        {
            _tokenCache.Remove(oldToken);
            // The sensor is re-registered so its new token resolves from the caches.
            RegisterInCache(sensor, tenantId);

            if (_bridges is null || sensor.Type != SensorType.LiveCamera) return;
            await _bridges.DisconnectEdgeAsync(oldToken, "The camera's token was replaced.");
            // The old token is pushed an empty URL and no interval, and the new token gets the
            // current config in the next call.
            await _bridges.PushCameraConfigAsync(oldToken, "", null);
            await _bridges.PushCameraConfigAsync(sensor.Token, sensor.RtspUrl ?? "", sensor.SnapshotIntervalSeconds);
        }

        // ===== Edge secrets ==========================================
        //
        // The edge is authenticated by the small shared secret its setup QR carries, never by the
        // public sensor token. Only an ONE-WAY HASH is stored, so a database read cannot be turned
        // back into a working credential. The raw secret is returned exactly once: at creation and
        // on an explicit rotate, both of which put it straight into the QR the operator prints.

        /// <summary>Generates, stores and returns the sensor's edge secret, replacing any existing one.</summary>
        public async Task<string> RotateEdgeSecretAsync(int sensorId, int tenantId)
        {
            using var db = await _dbFactory.CreateDbContextAsync();
            var sensor = await db.Sensors.Include(s => s.Site)
                .FirstOrDefaultAsync(s => s.Id == sensorId && s.Site!.TenantId == tenantId)
                ?? throw new UnauthorizedAccessException("Sensor not found.");

            // 32 random bytes are 44 Base64 characters with one '=' of padding, so trimming it and
            // swapping '+' and '/' for '-' and '_' gives a 43-character URL-safe string that fits
            // a QR code and a URL without escaping.
            var secret = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            // Only the hash is persisted, and the raw secret exists only in the return value
            // below, so losing it means rotating again.
            sensor.EdgeSecretHash = HashEdgeSecret(secret);
            await db.SaveChangesAsync();

            // The old credentials are no use for anything now.
            var dropped = _bridges is not null && await _bridges.DisconnectEdgeAsync(sensor.Token, "The edge secret was changed.");
            _log.LogInformation("Edge secret rotated for sensor {SensorId} (tenant {TenantId}){Dropped}",
                sensorId, tenantId, dropped ? "; the connected edge was disconnected" : "");
            return secret;
        }

        /// <summary>Constant-time check of a presented secret against the stored hash.</summary>
        public async Task<bool> VerifyEdgeSecretAsync(int sensorId, string candidate)
        {
            // An empty candidate is refused before any database read.
            if (string.IsNullOrEmpty(candidate)) return false;
            using var db = await _dbFactory.CreateDbContextAsync();
            var stored = await db.Sensors.Where(s => s.Id == sensorId)
                .Select(s => s.EdgeSecretHash).FirstOrDefaultAsync();
            // A sensor that never had a secret, or does not exist, never verifies, even against an
            // empty candidate.
            if (string.IsNullOrEmpty(stored)) return false;

            // Both sides are 32-byte SHA-256 digests decoded from hex, so the comparison time does
            // not depend on where the bytes first differ.
            return CryptographicOperations.FixedTimeEquals(
                Convert.FromHexString(stored), Convert.FromHexString(HashEdgeSecret(candidate)));
        }

        /// <summary>Whether the sensor already has an edge secret.</summary>
        public async Task<bool> HasEdgeSecretAsync(int sensorId)
        {
            using var db = await _dbFactory.CreateDbContextAsync();
            return await db.Sensors.AnyAsync(s => s.Id == sensorId && s.EdgeSecretHash != null);
        }

        /// <summary>
        /// The result is 64 uppercase hex characters, the form stored in EdgeSecretHash and decoded
        /// back in the verify method.
        /// </summary>
        internal static string HashEdgeSecret(string secret) =>
            Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(secret)));

        public async Task UpdateSensorStatusAsync(int sensorId, SensorStatus status)
        {
            using var db = await _dbFactory.CreateDbContextAsync();
            var sensor = await db.Sensors.FindAsync(sensorId);
            // An unknown sensor ID is ignored without error.
            if (sensor is null) return;
            sensor.Status = status;
            sensor.LastSeen = DateTime.UtcNow;
            await db.SaveChangesAsync();
        }

        public async Task DeleteSensorAsync(int id, int tenantId)
        {
            using var db = await _dbFactory.CreateDbContextAsync();
            var sensor = await db.Sensors
                .FirstOrDefaultAsync(s => s.Id == id && s.Site.TenantId == tenantId);
            if (sensor is null) return;

            // The incident, zone, profile and sensor changes commit together or not at all.
            await using var transaction = await db.Database.BeginTransactionAsync();

            // Incidents keep their history; only their link to the sensor is cleared.
            await db.Incidents.Where(i => i.SensorId == id)
                .ExecuteUpdateAsync(s => s.SetProperty(i => i.SensorId, (int?)null));

            // 2. Delink from any panel zone automatically
            await db.AlarmPanelZones.Where(z => z.SensorId == id)
                .ExecuteUpdateAsync(s => s.SetProperty(z => z.SensorId, (int?)null));

            // 3. Remove it from every arming profile, in the SAME transaction as the
            //    sensor itself, so the two lists stay in agreement.
            var leftProfiles = await db.ArmingProfileSensors
                .Where(m => m.SensorId == id)
                .ExecuteDeleteAsync();

            // 4. Delete the sensor.
            db.Sensors.Remove(sensor);

            // ExecuteUpdate and ExecuteDelete run at once inside the transaction, while the
            // removal of the sensor only runs on this save.
            await db.SaveChangesAsync();
            await transaction.CommitAsync();

            // A sensor leaving a profile changes what that site can rely on.
            if (leftProfiles > 0 && _arming is not null && sensor.SiteId is int sid)
                await _arming.RefreshAsync(tenantId, new[] { sid });

            // Caches and stored files are cleared only after the commit, so a failed delete leaves
            // them matching the database.
            _sensorCache.Invalidate(id);
            _tokenCache.Remove(sensor.Token);
            _latestSnapshots.Remove(id);
            _latestDetections?.Remove(id);
            // A failure while deleting images is logged and does not undo the committed delete.
            try { _blobs.DeleteBySensorId(id); }
            catch (Exception ex) { _log.LogWarning(ex, "Could not delete images of sensor {SensorId}", id); }
            await DeleteClipsAsync(id);
        }

        /// <summary>
        /// Best-effort: the clips are kept under the sensor's ID, and a pile left behind would
        /// outlive the sensor. A failure is only logged; the sensor stays deleted.
        /// </summary>
        private async Task DeleteClipsAsync(int sensorId)
        {
            if (_clips is null) return;
            try { await _clips.DeleteForSensorAsync(sensorId); }
            catch (Exception ex) { _log.LogWarning(ex, "Could not delete video clips of sensor {SensorId}", sensorId); }
        }

        private async Task RegisterInCacheAsync(Sensor sensor)
        {
            // Tenant 0 stands for "not found", and it is also what FirstOrDefault returns when the
            // site or person row is missing.
            int tenantId = 0;
            if (sensor.SiteId.HasValue)
            {
                using var db = await _dbFactory.CreateDbContextAsync();
                tenantId = await db.Sites.Where(s => s.Id == sensor.SiteId)
                    .Select(s => s.TenantId).FirstOrDefaultAsync();
            }
            else if (sensor.PersonId.HasValue)
            {
                using var db = await _dbFactory.CreateDbContextAsync();
                tenantId = await db.Persons.Where(p => p.Id == sensor.PersonId)
                    .Select(p => p.TenantId).FirstOrDefaultAsync();
            }
            // A sensor with no tenant is left out of the caches, so its token will not resolve
            // from them.
            if (tenantId != 0) RegisterInCache(sensor, tenantId);
            else _log.LogWarning(
                "Sensor {SensorId} has no tenant (site/person missing) and was not cached", sensor.Id);
        }

        internal void RegisterInCache(Sensor sensor, int tenantId)
        {
            _sensorCache.Register(SensorCache.Entry.For(sensor, tenantId));
            _tokenCache.Register(sensor.Token, tenantId);
        }

        public async Task<int> AddCameraImageAsync(int sensorId, byte[] data, string contentType, int width, int height)
        {
            using var db = await _dbFactory.CreateDbContextAsync();
            var sensor = await db.Sensors.Include(s => s.Site)
                .FirstOrDefaultAsync(s => s.Id == sensorId);
            if (sensor is not null)
            {
                // The sensor's status and LastSeen are refreshed before the image is stored.
                sensor.LastSeen = DateTime.UtcNow;
                sensor.Status = SensorStatus.Online;
                await db.SaveChangesAsync();
            }

            // The bytes go to the blob layer off the request thread.
            return await Task.Run(() => _blobs.Add(
                sensorId, sensor?.SiteId ?? 0, sensor?.Site?.TenantId ?? 0,
                sensor?.Name ?? "", sensor?.Type ?? SensorType.Unknown, data, contentType, width, height));
        }

        /// <summary>
        /// The result grows with the sensor's whole image history.
        /// </summary>
        public Task<List<CameraImageMeta>> GetCameraImagesForSensorAsync(int sensorId)
        {
            // Unbounded: every stored image of the sensor. Regular pollers cap
            // at the last 24h via the method below.
            return Task.Run(() => _blobs.GetMetaBySensorId(sensorId));
        }

        /// <summary>
        /// Last 24h of image metadata, served from the blob layer.
        /// </summary>
        public Task<List<CameraImageMeta>> GetCameraImageMetaLast24hAsync(int sensorId)
        {
            // The cutoff is taken in UTC before the work moves off the calling thread. For
            // example, a call at 12:00 UTC returns images from 12:00 UTC the day before onward.
            var cutoff = DateTime.UtcNow.AddHours(-24);
            return Task.Run(() => _blobs.GetMetaBySensorId(sensorId, cutoff));
        }

        public Task<CameraImage?> GetCameraImageByIdAsync(int imageId)
        {
            return Task.Run(() => _blobs.GetById(imageId));
        }

        /// <summary>
        /// Metadata only: the newest image is what a live tile polls,
        /// so serving the blob here would re-read the file on every tick.
        /// The tile fetches the pixels once, by the returned ID.
        /// </summary>
        public Task<CameraImageMeta?> GetLatestCameraImageMetaAsync(int sensorId)
        {
            return Task.Run(() => _blobs.GetLatestMetaBySensorId(sensorId));
        }

        public Task<CameraImage?> GetLatestCameraImageAsync(int sensorId)
        {
            return Task.Run(() => _blobs.GetLatestBySensorId(sensorId));
        }

        public async Task<SensorReadingEntry?> GetLatestReadingForSensorAsync(int sensorId)
        {
            using var db = await _dbFactory.CreateDbContextAsync();
            var reading = await db.SensorReadings
                .Where(r => r.SensorId == sensorId)
                .OrderByDescending(r => r.Timestamp)
                .Select(r => new SensorReadingEntry
                {
                    Id = r.Id,
                    Timestamp = r.Timestamp,
                    SensorId = r.SensorId,
                    SensorName = r.Sensor.Name,
                    SensorType = r.Sensor.Type,
                    Value = r.Value,
                    Unit = r.Sensor.Unit,
                    IsImage = false
                })
                .FirstOrDefaultAsync();
            // Readings and images are stored apart, so both sources are asked and the newer entry
            // wins.
            var imageEntry = await Task.Run(() => _blobs.GetLatestEntryBySensorId(sensorId));

            if (reading is null) return imageEntry;
            if (imageEntry is null) return reading;
            // On an equal timestamp the image entry is returned.
            return imageEntry.Timestamp >= reading.Timestamp ? imageEntry : reading;
        }

        public async Task<Sensor?> GetSensorByTokenAsync(Guid token)
        {
            // A cache hit builds a new, untracked Sensor with only the cached fields; fields not
            // copied keep their defaults, and the site carries only its ID and tenant.
            var cached = _sensorCache.GetByToken(token);
            if (cached != null)
                return new Sensor
                {
                    Id = cached.Id, Token = cached.Token, Name = cached.Name, Type = cached.Type,
                    SiteId = cached.SiteId, PersonId = cached.PersonId, Unit = cached.Unit,
                    MonitorUptime = cached.MonitorUptime,
                    Site = cached.SiteId is int sid ? new Site { Id = sid, TenantId = cached.TenantId } : null
                };
            using var db = await _dbFactory.CreateDbContextAsync();
            var sensor = await db.Sensors.Include(s => s.Site)
                .FirstOrDefaultAsync(s => s.Token == token);
            if (sensor != null)
            {
                // A sensor without a site is cached under tenant 0.
                var tenantId = sensor.Site?.TenantId ?? 0;
                _sensorCache.Register(SensorCache.Entry.For(sensor, tenantId));
                _tokenCache.Register(token, tenantId);
            }
            return sensor;
        }

        public async Task<List<Device>> GetDevicesAsync(int tenantId)
        {
            using var db = await _dbFactory.CreateDbContextAsync();
            return await db.Devices.AsNoTracking()
                .Where(d => d.TenantId == tenantId)
                .OrderBy(d => d.Name)
                .ToListAsync();
        }

        /// <summary>
        /// Creates an MQTT device (a multi-sensor node). Its
        /// <see cref="Device.Address"/> is generated here once, as a
        /// random 12-character identifier.
        /// </summary>
        public async Task<Device> CreateMqttDeviceAsync(int tenantId, int? siteId, string name)
        {
            using var db = await _dbFactory.CreateDbContextAsync();
            // A null siteId creates a device with no site; a given one must belong to the tenant.
            if (siteId is int sid &&
                !await db.Sites.AnyAsync(s => s.Id == sid && s.TenantId == tenantId))
                throw new UnauthorizedAccessException("The selected place does not belong to your organisation.");

            var device = new Device
            {
                TenantId = tenantId,
                SiteId = siteId,
                Protocol = DeviceProtocol.Mqtt,
                Name = name.Trim(),
                Address = Guid.NewGuid().ToString("N").Substring(0, 12),
                Status = DeviceStatus.Active
            };
            db.Devices.Add(device);
            await db.SaveChangesAsync();
            return device;
        }

        /// <summary>
        /// Assigns (or, with <c>null</c>, clears) the MQTT device a generic
        /// sensor belongs to. Manages only the device link — a Zigbee
        /// sensor's device is rederived on its next reception, so those are
        /// refused here.
        /// </summary>
        public async Task AssignDeviceAsync(int sensorId, int tenantId, int? deviceId)
        {
            using var db = await _dbFactory.CreateDbContextAsync();
            var sensor = await db.Sensors
                .FirstOrDefaultAsync(s => s.Id == sensorId && s.Site!.TenantId == tenantId)
                ?? throw new UnauthorizedAccessException("Sensor not found.");

            // The Zigbee check comes first, so a Zigbee-linked sensor is refused even when only
            // clearing its device.
            if (sensor.DeviceId is int current &&
                await db.Devices.AnyAsync(d => d.Id == current && d.Protocol == DeviceProtocol.Zigbee))
                throw new UnauthorizedAccessException("This sensor belongs to a Zigbee device; manage it on the Devices page.");

            // Only an MQTT device of the same tenant can be assigned; null skips this check and
            // clears the link.
            if (deviceId is int id &&
                !await db.Devices.AnyAsync(d => d.Id == id && d.TenantId == tenantId && d.Protocol == DeviceProtocol.Mqtt))
                throw new UnauthorizedAccessException("Device not found.");

            sensor.DeviceId = deviceId;
            await db.SaveChangesAsync();
            // The cache is refreshed after the save, so it never shows a device link the database
            // lacks.
            RegisterInCache(sensor, tenantId);
        }
    }
}
