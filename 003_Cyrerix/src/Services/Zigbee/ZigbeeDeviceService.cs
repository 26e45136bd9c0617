using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Cyrerix.Data;
using Cyrerix.Models;
using System.Security.Cryptography;

namespace Cyrerix.Services.Zigbee
{
    /// <summary>
    /// Management of Zigbee coordinators and the devices on their networks.
    /// 
    /// Tenant and site checks happen at the data layer so callers cannot forget them:
    /// <list type="bullet">
    /// <item>A device is adopted into a site, and a sensor is created there for each function the
    /// caller chose. A function is added to a device once.</item>
    /// <item>Removing a network removes its devices. Their sensors and readings stay and become
    /// placeless.</item>
    /// </list>
    /// 
    /// Sensors themselves are assigned and renamed by <see cref="SensorDataService"/>, as for any
    /// other sensor.
    /// </summary>
    public sealed class ZigbeeDeviceService
    {
        private readonly IDbContextFactory<ApplicationDbContext> _dbFactory;
        private readonly SensorDataService _data;
        private readonly ZigbeeCoordinatorHost _host;
        private readonly ILogger<ZigbeeDeviceService> _log;

        /// <summary>Friendly names have a maximum size of this many characters.</summary>
        public const int MaxNameLength = 100;

        public ZigbeeDeviceService(
            IDbContextFactory<ApplicationDbContext> dbFactory,
            SensorDataService data,
            ZigbeeCoordinatorHost host,
            ILogger<ZigbeeDeviceService> log)
        {
            _dbFactory = dbFactory;
            _data = data;
            _host = host;
            _log = log;
        }

        //  MARK: Coordinators

        /// <summary>The network of a tenant: its coordinators, their runtime state and how many
        /// devices each has.</summary>
        public async Task<List<CoordinatorView>> CoordinatorsAsync(int tenantId)
        {
            using ApplicationDbContext db = await _dbFactory.CreateDbContextAsync();

            List<Coordinator> coordinators = await db.Coordinators
                .AsNoTracking()
                .Where(g => g.TenantId == tenantId && g.Kind == CoordinatorKind.Zigbee)
                .OrderBy(g => g.Name)
                .ToListAsync();

            // Device counts come from one grouped query instead of one query per coordinator. A
            // coordinator with no devices has no group and is shown as 0.
            var counts = await db.Devices
                .Where(d => d.TenantId == tenantId && d.CoordinatorId != null)
                .GroupBy(d => d.CoordinatorId!.Value)
                .Select(g => new { g.Key, Count = g.Count() })
                .ToListAsync();

            // A coordinator with no runtime entry gets a null runtime.
            IReadOnlyList<CoordinatorRuntime> runtimes = _host.Runtimes(tenantId);

            return coordinators.Select(g => new CoordinatorView(
                g,
                runtimes.FirstOrDefault(r => r.Id == g.Id),
                counts.FirstOrDefault(c => c.Key == g.Id)?.Count ?? 0)).ToList();
        }

        /// <summary>Creates a coordinator on the machine where the app runs and opens its dongle.</summary>
        public async Task<Coordinator> CreateServerCoordinatorAsync(
            int tenantId, string name, string serialPort, int? siteId)
        {
            name = ValidName(name);
            serialPort = ValidPort(serialPort);

            using ApplicationDbContext db = await _dbFactory.CreateDbContextAsync();

            await CheckSiteAsync(db, tenantId, siteId);
            // A new coordinator has no id yet, so nothing is excluded and any server coordinator
            // on this port blocks it.
            await CheckPortFreeAsync(db, serialPort, exceptCoordinatorId: null);

            Coordinator coordinator = new()
            {
                TenantId = tenantId,
                SiteId = siteId,
                Name = name,
                Host = CoordinatorHost.Server,
                SerialPort = serialPort
            };
            db.Coordinators.Add(coordinator);
            // Saving first gives the coordinator its id, which the log uses and the host needs
            // when it reloads.
            await db.SaveChangesAsync();

            _log.LogInformation(
                "Zigbee coordinator {Coordinator} created on {Port} for tenant {TenantId}",
                coordinator.Id, serialPort, tenantId);

            // The host reloads only after the row is saved, so it can open the new dongle.
            await _host.ReloadAsync();
            return coordinator;
        }

        /// <summary>Moves a server coordinator to another serial port.</summary>
        public async Task SetSerialPortAsync(int coordinatorId, int tenantId, string serialPort)
        {
            serialPort = ValidPort(serialPort);

            using ApplicationDbContext db = await _dbFactory.CreateDbContextAsync();

            // Only server coordinators match, so an edge coordinator here gives "not found" rather
            // than a port change. Ownership failures throw UnauthorizedAccessException without
            // revealing whether the id exists.
            Coordinator coordinator = await db.Coordinators.FirstOrDefaultAsync(x =>
                x.Id == coordinatorId && x.TenantId == tenantId && x.Kind == CoordinatorKind.Zigbee
                && x.Host == CoordinatorHost.Server)
                ?? throw new UnauthorizedAccessException("Coordinator not found.");

            // An unchanged port returns early, so there is no save, no log and no host reload.
            if (coordinator.SerialPort == serialPort)
                return;

            // The coordinator itself is excluded so it does not count as holding the port it is
            // leaving.
            await CheckPortFreeAsync(db, serialPort, exceptCoordinatorId: coordinatorId);

            string previous = coordinator.SerialPort;
            coordinator.SerialPort = serialPort;
            await db.SaveChangesAsync();

            _log.LogInformation(
                "Zigbee coordinator {Coordinator} moved from {OldPort} to {Port}",
                coordinatorId, previous, serialPort);

            await _host.ReloadAsync();
        }

        /// <summary>
        /// Creates a coordinator hosted by an edge collector. Returns the coordinator and its edge
        /// secret, which is stored only as a hash and cannot be retrieved later.
        /// </summary>
        public async Task<(Coordinator Coordinator, string Secret)> CreateEdgeCoordinatorAsync(
            int tenantId, string name, int? siteId)
        {
            name = ValidName(name);

            using ApplicationDbContext db = await _dbFactory.CreateDbContextAsync();

            await CheckSiteAsync(db, tenantId, siteId);

            // The plain secret is returned once and only its hash is stored.
            string secret = NewSecret();

            Coordinator coordinator = new()
            {
                TenantId = tenantId,
                SiteId = siteId,
                Name = name,
                Host = CoordinatorHost.Edge,
                EdgeSecretHash = SensorDataService.HashEdgeSecret(secret)
            };
            db.Coordinators.Add(coordinator);
            await db.SaveChangesAsync();

            _log.LogInformation(
                "Edge Zigbee coordinator {Coordinator} created for tenant {TenantId}",
                coordinator.Id, tenantId);

            await _host.ReloadAsync();
            return (coordinator, secret);
        }

        /// <summary>Replaces the edge secret of an edge coordinator. The previous secret stops
        /// working.</summary>
        public async Task<string> RotateEdgeSecretAsync(int coordinatorId, int tenantId)
        {
            using ApplicationDbContext db = await _dbFactory.CreateDbContextAsync();

            Coordinator coordinator = await db.Coordinators.FirstOrDefaultAsync(x =>
                x.Id == coordinatorId && x.TenantId == tenantId && x.Kind == CoordinatorKind.Zigbee
                && x.Host == CoordinatorHost.Edge)
                ?? throw new UnauthorizedAccessException("Coordinator not found.");

            // Overwriting the hash is what stops the previous secret from working. The host is not
            // reloaded here.
            string secret = NewSecret();
            coordinator.EdgeSecretHash = SensorDataService.HashEdgeSecret(secret);
            await db.SaveChangesAsync();

            _log.LogInformation(
                "Edge secret of Zigbee coordinator {Coordinator} rotated", coordinatorId);

            return secret;
        }

        /// <summary>Enables or disables a coordinator.</summary>
        public async Task SetEnabledAsync(int coordinatorId, int tenantId, bool enabled)
        {
            using ApplicationDbContext db = await _dbFactory.CreateDbContextAsync();

            // The update runs in the database and does not load the entity. A count of 0 means the
            // coordinator is missing or belongs to another tenant, and both give the same error.
            int updated = await db.Coordinators
                .Where(g => g.Id == coordinatorId && g.TenantId == tenantId && g.Kind == CoordinatorKind.Zigbee)
                .ExecuteUpdateAsync(s => s.SetProperty(g => g.Enabled, enabled));

            if (updated == 0)
                throw new UnauthorizedAccessException("Coordinator not found.");

            await _host.ReloadAsync();
        }

        /// <summary>
        /// Deletes a coordinator together with its devices.
        /// 
        /// Only the devices are removed: their sensors and readings stay and become placeless.
        /// </summary>
        public async Task DeleteCoordinatorAsync(int coordinatorId, int tenantId)
        {
            using ApplicationDbContext db = await _dbFactory.CreateDbContextAsync();

            Coordinator coordinator = await db.Coordinators.FirstOrDefaultAsync(x =>
                x.Id == coordinatorId && x.TenantId == tenantId && x.Kind == CoordinatorKind.Zigbee)
                ?? throw new UnauthorizedAccessException("Coordinator not found.");

            List<int> deviceIds = await db.Devices
                .Where(d => d.CoordinatorId == coordinatorId)
                .Select(d => d.Id)
                .ToListAsync();

            using Microsoft.EntityFrameworkCore.Storage.IDbContextTransaction tx =
                await db.Database.BeginTransactionAsync();

            // deviceIds was read before the transaction opened, so a device that joins this
            // coordinator in between is not in the list and its sensors are not detached here.
            IQueryable<Sensor> sensors = db.Sensors.Where(s => s.DeviceId != null && deviceIds.Contains(s.DeviceId.Value));

            // Detaching sensors before the devices are deleted keeps them and their readings;
            // clearing Feature too means a later adoption of a new device cannot clash with a
            // leftover function key.
            await sensors.ExecuteUpdateAsync(s => s.SetProperty(x => x.DeviceId, (int?)null).SetProperty(x => x.Feature, (string?)null));
            await db.Devices.Where(d => d.CoordinatorId == coordinatorId).ExecuteDeleteAsync();
            db.Coordinators.Remove(coordinator);

            // The sensor and device changes above run straight away inside the transaction, but
            // the coordinator removal only happens here; the commit that follows makes all three
            // land together.
            await db.SaveChangesAsync();
            await tx.CommitAsync();

            _log.LogInformation(
                "Zigbee coordinator {Coordinator} deleted with {Count} device(s)",
                coordinatorId, deviceIds.Count);

            // The host reloads only after the commit, so it never sees a coordinator whose devices
            // are half gone. Each removed device is reloaded as well so the host drops any state
            // it holds for it.
            await _host.ReloadAsync();
            foreach (int deviceId in deviceIds)
                await _host.ReloadDeviceAsync(deviceId);
        }

        //  MARK: Devices

        /// <summary>The Zigbee devices of a tenant, ordered by status and name, with their times
        /// marked as UTC.</summary>
        public async Task<List<Device>> DevicesAsync(int tenantId)
        {
            using ApplicationDbContext db = await _dbFactory.CreateDbContextAsync();

            List<Device> devices = await db.Devices
                .AsNoTracking()
                .Where(d => d.TenantId == tenantId && d.Protocol == DeviceProtocol.Zigbee)
                .OrderBy(d => d.Status)
                .ThenBy(d => d.Name)
                .ToListAsync();

            foreach (Device d in devices)
            {
                // The stored times come back with an unspecified kind. They are marked as UTC
                // without any conversion.
                d.CreatedAt = DateTime.SpecifyKind(d.CreatedAt, DateTimeKind.Utc);
                if (d.LastSeen is DateTime last)
                    d.LastSeen = DateTime.SpecifyKind(last, DateTimeKind.Utc);
            }

            return devices;
        }

        /// <summary>The sensors a device reports. Only the sensors on the tenant's sites are
        /// returned.</summary>
        public async Task<List<Sensor>> DeviceSensorsAsync(int deviceId, int tenantId)
        {
            using ApplicationDbContext db = await _dbFactory.CreateDbContextAsync();

            // Ownership is checked through the sensor's site, so sensors already detached or moved
            // to another tenant's site are left out.
            return await db.Sensors.AsNoTracking()
                .Where(s => s.DeviceId == deviceId && s.Site.TenantId == tenantId)
                .OrderBy(s => s.Feature)
                .ToListAsync();
        }

        /// <summary>The sensors a device's features can be turned into, based on its interview and
        /// model.</summary>
        public static IReadOnlyList<FeatureSuggestion> Suggestions(Device device)
            => ZigbeeFeatures.Suggest(ZigbeeInterview.Parse(device.InterviewJson), device.Model);

        /// <summary>
        /// Adds a device to a place, naming it and creating a sensor for each function the caller
        /// chose. Each sensor gets its own token and the site as its owner; the batch is created in
        /// one transaction.
        /// 
        /// A sensor whose type matches the suggestion for its function gets that suggestion's
        /// output settings.
        /// </summary>
        public async Task<List<Sensor>> AdoptAsync(
            int tenantId, int deviceId, int siteId, string deviceName,
            IReadOnlyList<AdoptFeature> features)
        {
            deviceName = ValidName(deviceName);

            if (features.Count == 0)
                throw new ArgumentException("Choose at least one function to add.");

            foreach (AdoptFeature f in features)
            {
                // The result is dropped here; the trimmed name is taken again when the sensor is
                // built.
                ValidName(f.Name);

                // This rejects a type the function kind cannot produce before any database work
                // starts.
                if (!ZigbeeFeatures.Accepts(f.Feature.Kind, f.Type))
                    throw new ArgumentException($"A {SensorMeta.GetName(f.Type)} cannot be made from the {f.Feature.Kind} function.");
            }

            // Functions are compared by key, so two entries with the same key but different types
            // still count as a repeat.
            if (features.Select(f => f.Feature.Key).Distinct().Count() != features.Count)
                throw new ArgumentException("Each function can be added once.");

            using ApplicationDbContext db = await _dbFactory.CreateDbContextAsync();

            Device device = await db.Devices.FirstOrDefaultAsync(d =>
                d.Id == deviceId && d.TenantId == tenantId && d.Protocol == DeviceProtocol.Zigbee)
                ?? throw new UnauthorizedAccessException("Device not found.");

            await CheckSiteAsync(db, tenantId, siteId);

            // A function has one sensor; never add the same one twice

            List<string> existing = await db.Sensors
                .Where(s => s.DeviceId == deviceId)
                .Select(s => s.Feature!)
                .ToListAsync();

            // Together with the Distinct check above, this rejects a function key repeated within
            // the request as well as one already stored for the device.
            AdoptFeature? repeat = features.FirstOrDefault(f => existing.Contains(f.Feature.Key));
            if (repeat != null)
                throw new ArgumentException(repeat.Feature.Key + " has already been added.");

            IReadOnlyList<FeatureSuggestion> suggestions = Suggestions(device);

            List<Sensor> created = new();

            using Microsoft.EntityFrameworkCore.Storage.IDbContextTransaction tx =
                await db.Database.BeginTransactionAsync();

            foreach (AdoptFeature f in features)
            {
                // A suggestion applies only when its feature equals the chosen one. Its output
                // settings are copied only when the chosen type also matches, otherwise OutputJson
                // stays null.
                FeatureSuggestion? suggestion = suggestions.FirstOrDefault(s => s.Feature == f.Feature);

                created.Add(new Sensor
                {
                    SiteId = siteId,
                    Name = f.Name.Trim(),
                    Type = f.Type,
                    Unit = SensorMeta.GetDefaultUnit(f.Type),
                    DeviceId = deviceId,
                    Feature = f.Feature.Key,
                    Token = Guid.NewGuid(),
                    Status = SensorStatus.Online,
                    OutputJson = suggestion?.Type == f.Type ? suggestion.Output?.ToJson() : null
                });
            }

            db.Sensors.AddRange(created);

            device.Name = deviceName;
            device.SiteId = siteId;
            device.Status = DeviceStatus.Active;

            // Sensors, device name, site and status are saved in one transaction, so a failure
            // leaves the device unadopted with no partial sensors.
            await db.SaveChangesAsync();
            await tx.CommitAsync();

            // The cache is filled only after the commit, so it never holds sensors that were
            // rolled back.
            foreach (Sensor sensor in created)
                _data.RegisterInCache(sensor, tenantId);

            await _host.ReloadDeviceAsync(deviceId);

            _log.LogInformation(
                "Zigbee device {DeviceId} ({Eui}) added to place {SiteId} with {Count} sensor(s)",
                deviceId, device.Address, siteId, created.Count);

            return created;
        }

        /// <summary>Removes a device from its network.</summary>
        public Task<string> RemoveAsync(int deviceId, int tenantId)
            => _host.RemoveDeviceAsync(deviceId, tenantId);

        //  MARK: Internal

        /// <summary>Rejects a site the tenant does not own. Throws UnauthorizedAccessException.</summary>
        internal static async Task CheckSiteAsync(
            ApplicationDbContext db, int tenantId, int? siteId)
        {
            // A null siteId means no site and is always accepted.
            if (siteId is int id && !await db.Sites.AnyAsync(s => s.Id == id && s.TenantId == tenantId))
                throw new UnauthorizedAccessException(
                    "The selected place does not belong to your organisation.");
        }

        /// <summary>Trims and validates a friendly name. Throws ArgumentException.</summary>
        internal static string ValidName(string? name)
        {
            // A null name is treated as empty and rejected. The limit is applied after trimming,
            // so " a " passes as "a".
            name = name?.Trim() ?? "";
            if (name.Length == 0 || name.Length > MaxNameLength)
                throw new ArgumentException($"Names must be 1–{MaxNameLength} characters.");

            return name;
        }

        private static string ValidPort(string? serialPort)
        {
            serialPort = serialPort?.Trim() ?? "";
            // Control characters are rejected, so the port string cannot carry line breaks into
            // logs or device paths. It allows up to 200 characters.
            if (serialPort.Length == 0 || serialPort.Length > 200 || serialPort.Any(char.IsControl))
                throw new ArgumentException("Enter the serial port of the dongle, e.g. COM4 or /dev/serial/by-id/usb-…");

            return serialPort;
        }

        private static async Task CheckPortFreeAsync(
            ApplicationDbContext db, string serialPort, int? exceptCoordinatorId)
        {
            // Two server coordinators cannot share one dongle
            bool taken = await db.Coordinators.AnyAsync(g =>
                g.Host == CoordinatorHost.Server && g.SerialPort == serialPort
                && g.Id != exceptCoordinatorId);

            if (taken)
                throw new ArgumentException($"{serialPort} is already used by another coordinator on this server.");
        }

        internal static string NewSecret()
        {
            // 256 random bits, base64url without padding
            return Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))
                .TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }
    }
}
