/*
 * Maps the application's entities onto database tables and layers them over ASP.NET Core
 * Identity's user and role tables, keyed by ApplicationUser. The constructor only forwards
 * options, so the database provider and connection are chosen wherever the context is registered.
 * OnModelCreating runs Identity's own mapping first and then declares, entity by entity, the
 * foreign keys and their delete behaviour, the composite keys, and the unique or named indexes.
 * Several entities are configured across more than one builder.Entity call, and EF Core merges
 * those calls into one configuration per entity.
 */
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using Cyrerix.Models;

namespace Cyrerix.Data;

/// <summary>
/// Inheriting IdentityDbContext with ApplicationUser makes the Identity user table use that class,
/// alongside the standard role, claim, login and token tables.
/// </summary>
public class ApplicationDbContext : IdentityDbContext<ApplicationUser>
{
    public ApplicationDbContext(DbContextOptions<ApplicationDbContext> options)
        : base(options) { }

    /// <summary>
    /// The null-forgiving initialisers only silence nullable warnings, because DbContext assigns
    /// every DbSet property when it is constructed.
    /// </summary>
    public DbSet<Tenant> Tenants { get; set; } = null!;
    public DbSet<TenantUser> TenantUsers { get; set; } = null!;
    public DbSet<Site> Sites { get; set; } = null!;
    public DbSet<Sensor> Sensors { get; set; } = null!;
    public DbSet<SensorReading> SensorReadings { get; set; } = null!;
    public DbSet<SignInRecord> SignInRecords { get; set; } = null!;
    public DbSet<Cyrerix.Models.Rule> Rules { get; set; } = null!;
    public DbSet<RuleVariable> RuleVariables { get; set; } = null!;
    public DbSet<Incident> Incidents { get; set; } = null!;
    public DbSet<IncidentNote> IncidentNotes { get; set; } = null!;
    public DbSet<Person> Persons { get; set; } = null!;
    public DbSet<PersonEvent> PersonEvents { get; set; } = null!;
    public DbSet<RawRequest> RawRequests { get; set; } = null!;
    public DbSet<NormalizedEvent> NormalizedEvents { get; set; } = null!;
    public DbSet<EventSearchTerm> EventSearchTerms { get; set; } = null!;
    public DbSet<AlarmPanel> AlarmPanels { get; set; } = null!;
    public DbSet<AlarmPanelZone> AlarmPanelZones { get; set; } = null!;
    public DbSet<SensorState> SensorStates { get; set; } = null!;
    public DbSet<UserCredential> UserCredentials { get; set; } = null!;
    public DbSet<TenantApiKey> TenantApiKeys { get; set; } = null!;
    public DbSet<Geofence> Geofences { get; set; } = null!;
    public DbSet<RuleFiring> RuleFirings { get; set; } = null!;
    public DbSet<Device> Devices { get; set; } = null!;
    public DbSet<Coordinator> Coordinators { get; set; } = null!;
    public DbSet<DeviceCommand> DeviceCommands { get; set; } = null!;
    public DbSet<Zone> Zones { get; set; } = null!;
    public DbSet<CameraClip> CameraClips { get; set; } = null!;
    public DbSet<Schedule> Schedules { get; set; } = null!;
    public DbSet<ArmingProfile> ArmingProfiles { get; set; } = null!;
    public DbSet<ArmingProfileSensor> ArmingProfileSensors { get; set; } = null!;
    public DbSet<OutboundDelivery> OutboundDeliveries { get; set; } = null!;

    protected override void OnModelCreating(ModelBuilder builder)
    {
        // This must run before the custom mapping, because it defines the Identity entities' keys
        // and tables. Without it, model building fails on the Identity types.
        base.OnModelCreating(builder);

        builder.Entity<TenantUser>()
            .HasOne(tu => tu.Tenant)
            .WithMany(t => t.Members)
            .HasForeignKey(tu => tu.TenantId);

        // WithMany() takes no lambda because ApplicationUser has no collection of memberships, so
        // the link can only be navigated from TenantUser.
        builder.Entity<TenantUser>()
            .HasOne(tu => tu.User)
            .WithMany()
            .HasForeignKey(tu => tu.UserId);

        // Deleting a tenant deletes its sites in the same operation.
        builder.Entity<Site>()
            .HasOne(s => s.Tenant)
            .WithMany()
            .HasForeignKey(s => s.TenantId)
            .OnDelete(DeleteBehavior.Cascade);

        // Sensors may exist without a site, so SiteId is nullable.
        builder.Entity<Sensor>()
            .HasOne(s => s.Site)
            .WithMany(si => si.Sensors)
            .HasForeignKey(s => s.SiteId)
            .IsRequired(false);

        // SetNull keeps the sensors when a person is deleted and only clears their PersonId.
        builder.Entity<Sensor>()
            .HasOne(s => s.Person)
            .WithMany()
            .HasForeignKey(s => s.PersonId)
            .IsRequired(false)
            .OnDelete(DeleteBehavior.SetNull);

        builder.Entity<SensorReading>()
            .HasOne(r => r.Sensor)
            .WithMany(s => s.Readings)
            .HasForeignKey(r => r.SensorId);

        builder.Entity<Rule>()
            .HasOne(r => r.Tenant)
            .WithMany()
            .HasForeignKey(r => r.TenantId)
            .OnDelete(DeleteBehavior.Cascade);

        // Rules are removed both when their tenant goes and when their site goes. A rule with a
        // null SiteId is affected only by the tenant cascade.
        builder.Entity<Rule>()
            .HasOne(r => r.Site)
            .WithMany()
            .HasForeignKey(r => r.SiteId)
            .IsRequired(false)
            .OnDelete(DeleteBehavior.Cascade);

        // Deleting a rule also deletes every incident it raised.
        builder.Entity<Incident>()
            .HasOne(i => i.Rule)
            .WithMany(r => r.Incidents)
            .HasForeignKey(i => i.RuleId)
            .OnDelete(DeleteBehavior.Cascade);

        // NoAction tells the database to do nothing on delete. EF Core still clears the foreign
        // key on incidents it is already tracking, but incidents that are not loaded keep
        // referencing the row, which can block its deletion where foreign keys are enforced.
        builder.Entity<Incident>()
            .HasOne(i => i.Site)
            .WithMany()
            .HasForeignKey(i => i.SiteId)
            .IsRequired(false)
            .OnDelete(DeleteBehavior.NoAction);

        builder.Entity<Incident>()
            .HasOne(i => i.Sensor)
            .WithMany()
            .HasForeignKey(i => i.SensorId)
            .IsRequired(false)
            .OnDelete(DeleteBehavior.NoAction);

        builder.Entity<Incident>()
            .HasOne(i => i.Person)
            .WithMany()
            .HasForeignKey(i => i.PersonId)
            .IsRequired(false)
            .OnDelete(DeleteBehavior.NoAction);

        // The leading TenantId column means this index also serves queries that filter on tenant
        // alone, not just tenant and status together.
        builder.Entity<Incident>()
            .HasIndex(i => new { i.TenantId, i.Status })
            .HasDatabaseName("IX_Incidents_Tenant_Status");

        // Each of these event indexes puts equality columns first and Timestamp last. For example,
        // WHERE TenantId = 1 AND EventType = 'x' ORDER BY Timestamp can then be answered in index
        // order without sorting.
        builder.Entity<NormalizedEvent>()
            .HasIndex(e => new { e.TenantId, e.EventType, e.Timestamp })
            .HasDatabaseName("IX_NormalizedEvents_Tenant_Type_Timestamp");

        builder.Entity<NormalizedEvent>()
            .HasIndex(e => new { e.TenantId, e.SiteId, e.Timestamp })
            .HasDatabaseName("IX_NormalizedEvents_Tenant_Site_Timestamp");

        builder.Entity<NormalizedEvent>()
            .HasIndex(e => new { e.SensorId, e.Timestamp })
            .HasDatabaseName("IX_NormalizedEvents_SensorId_Timestamp");

        builder.Entity<NormalizedEvent>()
            .HasIndex(e => new { e.PersonId, e.Timestamp })
            .HasDatabaseName("IX_NormalizedEvents_PersonId_Timestamp");

        // The filter is raw SQL built from the property name, so it only works while the column
        // keeps that name. Rows whose SensorReadingId is null are left out of the index.
        builder.Entity<NormalizedEvent>()
            .HasIndex(e => e.SensorReadingId)
            .HasFilter(nameof(NormalizedEvent.SensorReadingId) + " IS NOT NULL")
            .HasDatabaseName("IX_NormalizedEvents_SensorReadingId");

        builder.Entity<NormalizedEvent>()
            .HasIndex(e => new { e.TenantId, e.Timestamp })
            .HasDatabaseName("IX_NormalizedEvents_Tenant_Timestamp");

        builder.Entity<NormalizedEvent>()
            .HasIndex(e => new { e.TenantId, e.Severity, e.Timestamp })
            .HasDatabaseName("IX_NormalizedEvents_Tenant_Severity_Timestamp");

        builder.Entity<NormalizedEvent>()
            .HasIndex(e => new { e.TenantId, e.Domain, e.Timestamp })
            .HasDatabaseName("IX_NormalizedEvents_Tenant_Domain_Timestamp");

        builder.Entity<NormalizedEvent>()
            .HasIndex(e => new { e.TenantId, e.SourceName, e.Timestamp })
            .HasDatabaseName("IX_NormalizedEvents_Tenant_Source_Timestamp");

        // The composite primary key stores each (tenant, kind, term) triple at most once.
        // Inserting the same triple again fails on save, or is rejected earlier if a duplicate is
        // already tracked.
        builder.Entity<EventSearchTerm>(e =>
        {
            e.ToTable("EventSearchTerms");
            e.HasKey(t => new { t.TenantId, t.Kind, t.Term });
        });

        builder.Entity<Incident>()
            .HasIndex(i => new { i.TenantId, i.TriggeredAt })
            .HasDatabaseName("IX_Incidents_Tenant_TriggeredAt");

        builder.Entity<Incident>()
            .HasIndex(i => new { i.SiteId, i.TriggeredAt })
            .HasDatabaseName("IX_Incidents_Site_TriggeredAt");

        builder.Entity<Geofence>()
            .HasIndex(g => g.TenantId)
            .HasDatabaseName("IX_Geofences_TenantId");

        // The (RuleId, FiredAt) index serves per-rule history by time. The FiredAt-only index
        // serves time ranges across all rules.
        builder.Entity<RuleFiring>()
            .HasIndex(f => new { f.RuleId, f.FiredAt })
            .HasDatabaseName("IX_RuleFirings_Rule_FiredAt");

        builder.Entity<RuleFiring>()
            .HasIndex(f => f.FiredAt)
            .HasDatabaseName("IX_RuleFirings_FiredAt");

        // Each key may appear only once within a tenant, while different tenants can use the same
        // key.
        builder.Entity<RuleVariable>()
            .HasIndex(v => new { v.TenantId, v.Key })
            .IsUnique();

        builder.Entity<Person>()
            .HasOne(p => p.Tenant)
            .WithMany()
            .HasForeignKey(p => p.TenantId);

        // A person's events are deleted along with the person.
        builder.Entity<PersonEvent>()
            .HasOne(e => e.Person)
            .WithMany(p => p.Events)
            .HasForeignKey(e => e.PersonId)
            .OnDelete(DeleteBehavior.Cascade);

        builder.Entity<AlarmPanel>()
            .HasOne(p => p.Site)
            .WithMany()
            .HasForeignKey(p => p.SiteId)
            .IsRequired(false);

        // The token is unique across all tenants, so a token value resolves to at most one panel.
        builder.Entity<AlarmPanel>()
            .HasIndex(p => p.Token)
            .IsUnique();

        // An account code is unique within a tenant, and two tenants may still reuse the same
        // code.
        builder.Entity<AlarmPanel>()
            .HasIndex(p => new { p.TenantId, p.AccountCode })
            .IsUnique();

        builder.Entity<AlarmPanelZone>()
            .HasOne(z => z.Panel)
            .WithMany(p => p.Zones)
            .HasForeignKey(z => z.PanelId)
            .OnDelete(DeleteBehavior.Cascade);

        // Deleting a sensor leaves the zone in place and only unlinks it by nulling SensorId.
        builder.Entity<AlarmPanelZone>()
            .HasOne(z => z.Sensor)
            .WithMany()
            .HasForeignKey(z => z.SensorId)
            .IsRequired(false)
            .OnDelete(DeleteBehavior.SetNull);

        // Zone numbers are unique within a panel, so zone 3 can exist on panel A and panel B, but
        // not twice on panel A.
        builder.Entity<AlarmPanelZone>()
            .HasIndex(z => new { z.PanelId, z.ZoneNumber })
            .IsUnique();

        builder.Entity<SensorState>()
            .HasOne(s => s.Panel)
            .WithMany()
            .HasForeignKey(s => s.PanelId)
            .OnDelete(DeleteBehavior.Cascade);

        // This index is not unique, so several state rows may share the same panel, partition and
        // zone number.
        builder.Entity<SensorState>()
            .HasIndex(s => new { s.PanelId, s.Partition, s.ZoneNumber });

        builder.Entity<SensorState>()
            .HasIndex(s => new { s.TenantId, s.IsActive });

        builder.Entity<TenantApiKey>(e =>
        {
            // HasOne<Tenant>() without lambdas declares the foreign key and its cascade without
            // any navigation property on either type.
            e.HasOne<Tenant>().WithMany().HasForeignKey(k => k.TenantId).OnDelete(DeleteBehavior.Cascade);
            e.HasIndex(k => k.KeyId).IsUnique();
            e.HasIndex(k => k.TenantId);
        });

        builder.Entity<Device>(e =>
        {
            e.HasOne<Tenant>().WithMany().HasForeignKey(d => d.TenantId).OnDelete(DeleteBehavior.Cascade);
            e.HasIndex(d => d.TenantId).HasDatabaseName("IX_Devices_TenantId");
            // The CoordinatorId property is stored in a column named GatewayId, which the index
            // name below follows as well.
            e.Property(d => d.CoordinatorId).HasColumnName("GatewayId");
            e.HasIndex(d => new { d.CoordinatorId, d.Address }).HasDatabaseName("IX_Devices_Gateway_Address");
        });

        // Entity class is still named "Coordinator" (since the rename from
        // Gateway) — only the table name stays "Gateways" so the existing
        // SQLite schema lines up without a physical table migration.
        builder.Entity<Coordinator>(e =>
        {
            e.ToTable("Gateways");
            e.HasOne<Tenant>().WithMany().HasForeignKey(g => g.TenantId).OnDelete(DeleteBehavior.Cascade);
            e.HasIndex(g => g.TenantId).HasDatabaseName("IX_Gateways_TenantId");
            e.HasIndex(g => g.Token).IsUnique().HasDatabaseName("IX_Gateways_Token");
        });

        builder.Entity<DeviceCommand>(e =>
        {
            // Commands are deleted along with their sensor. RequestedAt and RevertAt are indexed
            // separately so each can drive time-based lookups on its own.
            e.HasOne<Sensor>().WithMany().HasForeignKey(c => c.SensorId).OnDelete(DeleteBehavior.Cascade);
            e.HasIndex(c => new { c.SensorId, c.RequestedAt }).HasDatabaseName("IX_DeviceCommands_Sensor_RequestedAt");
            e.HasIndex(c => c.RequestedAt).HasDatabaseName("IX_DeviceCommands_RequestedAt");
            e.HasIndex(c => c.RevertAt).HasDatabaseName("IX_DeviceCommands_RevertAt");
        });

        // This call adds to the earlier Sensor relationship configuration rather than replacing
        // it.
        builder.Entity<Sensor>()
            .HasIndex(s => s.DeviceId)
            .HasDatabaseName("IX_Sensors_DeviceId");
        builder.Entity<Zone>(e =>
        {
            e.HasOne<Site>().WithMany().HasForeignKey(z => z.SiteId).OnDelete(DeleteBehavior.Cascade);
            // NOCASE collation makes the unique (SiteId, Name) index compare names
            // case-insensitively, so "Front" and "front" collide within one site.
            e.Property(z => z.Name).UseCollation("NOCASE");
            e.HasIndex(z => new { z.SiteId, z.Name }).IsUnique()
                .HasDatabaseName("IX_Zones_Site_Name");
            e.HasIndex(z => z.TenantId).HasDatabaseName("IX_Zones_TenantId");
        });

        builder.Entity<Sensor>()
            .HasIndex(s => s.ZoneId)
            .HasDatabaseName("IX_Sensors_ZoneId");

        // Indexing SensorId and CreatedAt matches the camera-page query shape.
        builder.Entity<CameraClip>(e =>
        {
            e.HasIndex(c => c.SensorId).HasDatabaseName("IX_CameraClips_SensorId");
            e.HasIndex(c => c.CreatedAt).HasDatabaseName("IX_CameraClips_CreatedAt");
        });

        // This uses the same filtered pattern as the SensorReadingId index above, so events
        // without a clip stay out of the index.
        builder.Entity<NormalizedEvent>()
            .HasIndex(e => e.CameraClipId)
            .HasFilter(nameof(NormalizedEvent.CameraClipId) + " IS NOT NULL")
            .HasDatabaseName("IX_NormalizedEvents_CameraClipId");

        builder.Entity<Schedule>(e =>
        {
            // With NOCASE, schedule names are unique per tenant regardless of letter case, and
            // different tenants can reuse a name.
            e.Property(s => s.Name).UseCollation("NOCASE");
            e.HasIndex(s => new { s.TenantId, s.Name }).IsUnique()
                .HasDatabaseName("IX_Schedules_Tenant_Name");
        });

        builder.Entity<ArmingProfile>(e =>
        {
            e.HasOne<Site>().WithMany().HasForeignKey(p => p.SiteId).OnDelete(DeleteBehavior.Cascade);
            e.Property(p => p.Name).UseCollation("NOCASE");
            // Site-scoped uniqueness lets two sites reuse the same profile name without
            // a cross-site collision.
            e.HasIndex(p => new { p.SiteId, p.Name }).IsUnique()
                .HasDatabaseName("IX_ArmingProfiles_Site_Name");
            e.HasIndex(p => p.TenantId).HasDatabaseName("IX_ArmingProfiles_TenantId");
        });

        builder.Entity<ArmingProfileSensor>(e =>
        {
            // The composite key lets a sensor appear at most once in a given profile. Because the
            // key leads with ProfileId, the separate SensorId index is what serves lookups of
            // which profiles include a sensor.
            e.HasKey(m => new { m.ProfileId, m.SensorId });
            e.HasOne<ArmingProfile>().WithMany().HasForeignKey(m => m.ProfileId).OnDelete(DeleteBehavior.Cascade);
            e.HasIndex(m => m.SensorId).HasDatabaseName("IX_ArmingProfileSensors_SensorId");
        });

        builder.Entity<OutboundDelivery>(e =>
        {
            // State comes before NextAttemptAt, so a query for one state whose attempt time has
            // passed scans a single contiguous index range.
            e.HasIndex(d => new { d.State, d.NextAttemptAt })
                .HasDatabaseName("IX_OutboundDeliveries_State_NextAttemptAt");
        });
    }
}
