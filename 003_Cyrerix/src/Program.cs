/*
 * Entry point of the single binary: a command-line flag picks a tool mode that runs and exits, and
 * with no such flag it builds and runs the web server. The server path reads configuration through
 * HostConfig, registers SQLite, Identity with an API-key scheme, rate limits, WebAuthn and the
 * ingest, rule, device, clip and relay services, then builds the app. Before serving, it migrates
 * the schema (exiting on a schema that is too new, or after migration when --preflight is given)
 * and loads the sensor, token, rule and schedule caches. After that it sets up the middleware and
 * maps the endpoints. Many services are registered once as singletons and then exposed again as
 * hosted services or interfaces, so each role resolves to the same instance.
 */
using System.Text.Json;
using System.Threading.RateLimiting;
using Cyrerix.Components;
using Cyrerix.Components.Account;
using Cyrerix.Data;
using Cyrerix.Frontends;
using Cyrerix.Models;
using Cyrerix.Services;
using Cyrerix.Services.ApiKeys;
using Cyrerix.Services.Arming;
using Cyrerix.Services.Backup;
using Cyrerix.Services.Clips;
using Cyrerix.Services.Detection;
using Cyrerix.Services.Devices;
using Cyrerix.Services.Monitoring;
using Cyrerix.Services.Outbox;
using Cyrerix.Services.Schedules;
using Cyrerix.Services.Zigbee;
using Fido2NetLib;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components.Server.Circuits;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Diagnostics.HealthChecks;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;

// The ways the binary runs: --version-json answers the updater, --updater runs the updater
// service, --edge the edge box, --backup and --restore work on the data directory and exit,
// --preflight migrates a scratch copy and exits; no flag starts the server.
if (args.Contains("--version-json"))
{
	// Prints the version, the schema level, the lowest binary level the schema accepts and the
	// edge protocol as one JSON object in web casing (camelCase).
	Console.WriteLine(JsonSerializer.Serialize(
		new { version = AppInfo.Version, schemaLevel = SchemaMigrator.SchemaLevel, minBinaryLevel = SchemaMigrator.MinBinaryLevel, edgeProtocol = AppInfo.EdgeProtocol },
		JsonSerializerOptions.Web));
	// Exits before any host is built, so answering this touches neither configuration nor the
	// database.
	return 0;
}
// The flags are checked in this order and the first one found wins: given both --backup and
// --edge, the binary runs as the edge.
if (args.Contains("--updater"))
	return await Cyrerix.Updater.UpdaterHost.RunAsync(args);
if (args.Contains("--edge"))
	return await Cyrerix.Edge.EdgeHost.RunAsync(args);
if (args.Contains("--backup"))
	return BackupCommand.Run(args);
if (args.Contains("--restore"))
	return RestoreCommand.Run(args);

// One content root is used both by the builder and by HostConfig.Build, so the files and the
// configuration come from the same place.
var contentRoot = HostConfig.ContentRoot();
var builder = WebApplication.CreateBuilder(new WebApplicationOptions
{
	Args = args,
	ContentRootPath = contentRoot,
	EnvironmentName = HostConfig.EnvironmentName(),
});
// The server and --backup read one configuration, built one way (HostConfig).
builder.Configuration.Sources.Clear();
// After Clear only what HostConfig.Build returns is visible; the builder's own command-line source
// is gone too, so args reach configuration only through that call.
builder.Configuration.AddConfiguration(HostConfig.Build(contentRoot, args));
// UseSystemd and UseWindowsService each take effect only under their own service manager, so both
// can be registered.
builder.Host.UseSystemd();
// The browser files of a build (not published) run, in any environment: the framework's and wwwroot/lib.
builder.WebHost.UseStaticWebAssets();
builder.Host.UseWindowsService();

// The database: one SQLite file in the data directory; every connection gets the PRAGMAs.
var connectionString = DataPaths.ResolveSqliteConnectionString(
	builder.Configuration.GetConnectionString("DefaultConnection") ?? "Data Source=cyrerix.db", DataPaths.DataDir);
// One settings instance serves as the interceptor of every context, from the factory and from the
// scoped registration alike.
var sqliteSettings = new SqliteConnectionSettings();
void UseDatabase(DbContextOptionsBuilder options) => options.UseSqlite(connectionString).AddInterceptors(sqliteSettings);
builder.Services.AddDbContextFactory<ApplicationDbContext>(UseDatabase);
// The options lifetime is Singleton so that this scoped context can share options with the factory
// registered just above.
builder.Services.AddDbContext<ApplicationDbContext>(UseDatabase, ServiceLifetime.Scoped, ServiceLifetime.Singleton);
// Data-protection keys live in the data directory, so backup and restore carry them. The fixed
// application name keeps them readable when an update moves the content root (releases/<version>).
builder.Services.AddDataProtection().SetApplicationName("Cyrerix").PersistKeysToFileSystem(new DirectoryInfo(Path.Combine(DataPaths.DataDir, "keys")));

// The app's shell and sign-in: Blazor with interactive server rendering, Identity over the database.
builder.Services.AddRazorComponents().AddInteractiveServerComponents();
builder.Services.AddCascadingAuthenticationState();
builder.Services.AddScoped<IdentityUserAccessor>();
builder.Services.AddScoped<IdentityRedirectManager>();
// The Identity application cookie is the default scheme; the ApiKey scheme is not a default, so it
// runs only where a policy or endpoint names it.
builder.Services.AddAuthentication(options =>
	{
		options.DefaultScheme = IdentityConstants.ApplicationScheme;
		options.DefaultSignInScheme = IdentityConstants.ExternalScheme;
	})
	.AddScheme<AuthenticationSchemeOptions, ApiKeyAuthenticationHandler>(ApiKeyAuthenticationHandler.SchemeName, null)
	.AddIdentityCookies();
// Users can sign in without confirming their email, but no two accounts may share an address.
builder.Services.AddIdentityCore<ApplicationUser>(options =>
	{
		options.SignIn.RequireConfirmedAccount = false;
		options.User.RequireUniqueEmail = true;
	})
	.AddEntityFrameworkStores<ApplicationDbContext>()
	.AddSignInManager()
	.AddDefaultTokenProviders()
	.AddClaimsPrincipalFactory<TenantClaimsPrincipalFactory>();
builder.Services.ConfigureApplicationCookie(options =>
{
	options.LoginPath = "/Account/Login";
	options.LogoutPath = "/Account/Logout";
});
// The Editor policy needs an authenticated user and a TenantEditorRequirement;
// TenantEditorHandler, registered below, decides that requirement.
builder.Services.AddAuthorizationBuilder()
	.AddPolicy(TenantPolicies.Editor, policy => policy.RequireAuthenticatedUser().AddRequirements(new TenantEditorRequirement()))
	.AddApiPolicies();
builder.Services.AddSingleton<IAuthorizationHandler, TenantEditorHandler>();
builder.Services.AddRateLimiter(options =>
{
	// Every policy's rejection answers 429.
	options.RejectionStatusCode = StatusCodes.Status429TooManyRequests;
	// A fixed window per key: the client address, or the edge's token for the edge link.
	static RateLimitPartition<string> FixedWindow(string? key, int permits, TimeSpan window) =>
		RateLimitPartition.GetFixedWindowLimiter(key ?? "unknown", _ => new FixedWindowRateLimiterOptions { PermitLimit = permits, Window = window });
	// With 20 permits a minute, the 21st sign-in request from one address within the same minute
	// is refused. Requests with no remote address all share the "unknown" partition.
	options.AddPolicy("auth", ctx => FixedWindow(ctx.Connection.RemoteIpAddress?.ToString(), 20, TimeSpan.FromMinutes(1)));
	options.AddPolicy("registration", ctx => FixedWindow(ctx.Connection.RemoteIpAddress?.ToString(), 10, TimeSpan.FromMinutes(10)));
	options.AddPolicy<string, ApiRateLimiterPolicy>("api");
	options.AddPolicy<string, TenantRateLimiterPolicy>("ingest-api");
	options.AddPolicy(EdgeUpdateEndpoints.RateLimitPolicy, ctx => FixedWindow(ctx.Connection.RemoteIpAddress?.ToString(), 60, TimeSpan.FromMinutes(1)));
	// The edge-connect limit is keyed by the token in the route, so it holds for that token
	// whatever address connects; a route without a token falls into "unknown".
	options.AddPolicy(BridgeFrontend.EdgeConnectRateLimitPolicy, ctx => FixedWindow(ctx.Request.RouteValues["token"]?.ToString(),
		BridgeFrontend.EdgeConnectPermits, BridgeFrontend.EdgeConnectWindow));
});
// The WebAuthn relying party is the public origin of AppBaseUrl.
var publicOrigin = new Uri(PublicUrl.Base(builder.Configuration) ?? "https://localhost");
builder.Services.AddSingleton(new Fido2(new Fido2Configuration
{
	ServerDomain = publicOrigin.Host,
	ServerName = "Cyrerix",
	Origins = new HashSet<string> { publicOrigin.GetLeftPart(UriPartial.Authority) },
}));
builder.Services.AddSingleton<WebAuthnChallengeStore>();
builder.Services.AddSingleton<SmtpMailer>();
builder.Services.AddSingleton<SmtpEmailSender>();
// Resolves to the same SmtpEmailSender singleton, not a second instance.
builder.Services.AddSingleton<IEmailSender<ApplicationUser>>(sp => sp.GetRequiredService<SmtpEmailSender>());
builder.Services.AddSingleton<RegistrationPolicy>();
builder.Services.AddSingleton<BotTrap>();
builder.Services.AddSingleton<RecoveryCodeTempStore>();
builder.Services.AddSingleton<DeletionCodeStore>();
// One notifier per circuit: the shell subscribes to it, Blazor calls it as the circuit handler.
builder.Services.AddScoped<ReconnectNotifier>();
// Blazor's CircuitHandler and the shell's subscription get the same scoped ReconnectNotifier
// within a circuit.
builder.Services.AddScoped<CircuitHandler>(sp => sp.GetRequiredService<ReconnectNotifier>());
// These options take effect through UseForwardedHeaders, the first middleware below.
builder.Services.Configure<Microsoft.AspNetCore.Builder.ForwardedHeadersOptions>(o => ProxyConfiguration.Configure(o, builder.Configuration));

// Shared state and the data service every page and port reads through.
builder.Services.AddSingleton(TimeProvider.System);
builder.Services.AddSingleton<SensorCache>();
builder.Services.AddSingleton<TenantTokenCache>();
builder.Services.AddSingleton<SiteBucketCache>();
builder.Services.AddSingleton<SiteCountCache>();
builder.Services.AddSingleton<TenantTimeZones>();
builder.Services.AddSingleton<TenantLocks>();
builder.Services.AddSingleton<ServiceLiveness>();
builder.Services.AddSingleton<CyrerixMetrics>();
builder.Services.AddSingleton<DiskSpaceMonitor>();
builder.Services.AddSingleton<ListenerStatus>();
builder.Services.AddSingleton<LatestSnapshotCache>();
builder.Services.AddSingleton<BlobStorageService>();
builder.Services.AddHostedService<BlobRollupWarmup>();
builder.Services.AddSingleton<SensorDataService>();
builder.Services.AddSingleton<ZoneService>();
builder.Services.AddSingleton<GraphConverter>();
builder.Services.AddSingleton<SensorUpdateService>();
builder.Services.AddSingleton<SnapshotUpdateService>();
builder.Services.AddSingleton<ClipUpdateService>();
builder.Services.AddSingleton<IncidentUpdateService>();
builder.Services.AddSingleton<PersonUpdateService>();
builder.Services.AddSingleton<ArmingUpdateService>();
builder.Services.AddSingleton<DeviceCommandUpdateService>();
builder.Services.AddHostedService<UpdateNotifier>();
builder.Services.AddSingleton<HeartbeatService>();
// The same instance is both injectable and a hosted service, so consumers share state with its
// background loop; the later singleton-plus-hosted pairs follow this pattern.
builder.Services.AddHostedService(sp => sp.GetRequiredService<HeartbeatService>());
builder.Services.AddSingleton<WriteBuffer>();
builder.Services.AddHostedService(sp => sp.GetRequiredService<WriteBuffer>());
builder.Services.AddHostedService<CyrerixWorker>();
builder.Services.AddScoped<TenantAccess>();
builder.Services.AddScoped<TenantClock>();
builder.Services.AddScoped<UiErrors>();
builder.Services.AddScoped<SystemAccess>();
builder.Services.AddScoped<EventFilterState>();

// Ingest: the per-tenant limiter, the listeners and the pipeline they feed.
builder.Services.AddSingleton<IngestRateLimiter>();
builder.Services.AddSingleton<IdempotencyCache>();
builder.Services.AddSingleton<EventNormalizationService>();
builder.Services.AddSingleton<SensorLimitTracker>();
builder.Services.AddScoped<EventIngestionService>();
builder.Services.AddSingleton<SnapshotIngestService>();
builder.Services.AddScoped<ProvisioningService>();
// The SIA TCP listener is added only when CyrerixTcp:Enabled is true, which is false by default.
if (builder.Configuration.GetValue("CyrerixTcp:Enabled", false))
	builder.Services.AddHostedService<SiaTcpFrontend>();
builder.Services.AddHostedService<SmtpFrontend>();
builder.Services.AddSingleton<MqttFrontend>();
builder.Services.AddHostedService(sp => sp.GetRequiredService<MqttFrontend>());
// MqttFrontend is one of three IDeviceTransport registrations, with HttpDeviceTransport and
// ZigbeeCoordinatorHost below.
builder.Services.AddSingleton<IDeviceTransport>(sp => sp.GetRequiredService<MqttFrontend>());
builder.Services.Configure<ApiKeyOptions>(builder.Configuration.GetSection(ApiKeyOptions.Section));
builder.Services.AddSingleton<ApiKeyService>();
builder.Services.AddSingleton<ApiKeyUsageTracker>();
// Swagger services are registered only in Development, matching UseSwagger in the pipeline.
if (builder.Environment.IsDevelopment())
{
	builder.Services.AddEndpointsApiExplorer();
	builder.Services.AddSwaggerGen(ProvisioningSwagger.Configure);
}

// Rules, schedules, arming, outbound actions.
builder.Services.AddSingleton<RuleCache>();
builder.Services.AddSingleton<NotificationService>();
builder.Services.AddSingleton<RuleActionExecutor>();
builder.Services.AddSingleton<RuleEvaluationEngine>();
builder.Services.AddScoped<RuleDryRun>();
builder.Services.AddScoped<RuleEditorLookups>();
builder.Services.AddSingleton<OutboundActionQueue>();
builder.Services.AddHostedService(sp => sp.GetRequiredService<OutboundActionQueue>());
builder.Services.AddHostedService<RuleScheduler>();
builder.Services.AddSingleton<ScheduleCache>();
builder.Services.AddSingleton<ScheduleService>();
builder.Services.AddHostedService<ScheduleTransitionService>();
builder.Services.AddSingleton<ArmingCache>();
builder.Services.AddSingleton<ArmingEventQueue>();
builder.Services.AddSingleton<ArmingService>();
builder.Services.AddHostedService<ArmingEventDispatcher>();
builder.Services.AddSingleton<RetentionService>();
builder.Services.AddHostedService(sp => sp.GetRequiredService<RetentionService>());
builder.Services.AddSingleton(OutboxOptions.From(builder.Configuration));
builder.Services.AddSingleton<OutboxStore>();
builder.Services.AddSingleton<IOutboundDeliverer, OutboundDeliverer>();
builder.Services.AddHostedService<OutboxWorker>();
// Two URL policies: the unkeyed one for general use, and a keyed one built from OutputsSection
// that is resolved by OutputHttpClient.PolicyKey.
builder.Services.AddSingleton(sp => new OutboundUrlPolicy(sp.GetRequiredService<IConfiguration>()));
builder.Services.AddKeyedSingleton(OutputHttpClient.PolicyKey,
	(sp, _) => new OutboundUrlPolicy(sp.GetRequiredService<IConfiguration>(), OutboundUrlPolicy.OutputsSection));
// The webhook and output clients open connections through PinnedConnectAsync rather than the
// default connect.
builder.Services.AddHttpClient(RuleActionExecutor.WebhookClientName)
	.ConfigurePrimaryHttpMessageHandler(() => new SocketsHttpHandler { ConnectCallback = OutboundUrlPolicy.PinnedConnectAsync });
builder.Services.AddHttpClient(OutputHttpClient.ClientName)
	.ConfigurePrimaryHttpMessageHandler(() => new SocketsHttpHandler { ConnectCallback = OutboundUrlPolicy.PinnedConnectAsync });
// Heartbeat pings give up after 10 s; the "updates" client keeps HttpClient's default timeout of
// 100 s.
builder.Services.AddHttpClient(HeartbeatPinger.ClientName, c => c.Timeout = TimeSpan.FromSeconds(10));
builder.Services.AddHttpClient("updates");

// Backup and monitoring.
builder.Services.AddHostedService<DataDirectoryLock>();
builder.Services.AddSingleton<BackupStatusStore>();
builder.Services.AddHostedService<BackupService>();
builder.Services.AddSingleton<AdminHealthAlertSender>();
builder.Services.AddSingleton<IHealthAlertSender>(sp => sp.GetRequiredService<AdminHealthAlertSender>());
builder.Services.AddHostedService<HealthWatcher>();
builder.Services.AddHostedService<HeartbeatPinger>();
// Only the "cyrerix" check carries the ready tag, so /health/ready runs that check alone while
// /health runs all three.
builder.Services.AddHealthChecks()
	.AddCheck<CyrerixHealthCheck>("cyrerix", tags: ["ready"])
	.AddCheck<OutboxHealthCheck>("outbox")
	.AddCheck<LoopLivenessHealthCheck>("loops");

// Cameras, detection, devices and Zigbee.
builder.Services.AddDetectionRuntime(builder.Configuration);
builder.Services.AddDetectionPipeline();
builder.Services.AddSingleton<BridgeConnectionManager>();
builder.Services.AddSingleton<IEdgeClipLink>(sp => sp.GetRequiredService<BridgeConnectionManager>());
builder.Services.AddSingleton<CameraAddressPolicy>();
builder.Services.AddSingleton<LocalEdgeService>();
builder.Services.AddSingleton<ILocalClipCameras>(sp => sp.GetRequiredService<LocalEdgeService>());
builder.Services.AddHostedService(sp => sp.GetRequiredService<LocalEdgeService>());
builder.Services.Configure<ClipsOptions>(builder.Configuration.GetSection(ClipsOptions.Section));
builder.Services.AddSingleton<IClipFileStore, ClipFileStore>();
builder.Services.AddSingleton<IClipRemuxer, FfmpegClipRemuxer>();
builder.Services.AddSingleton<IClipStore, ClipStore>();
builder.Services.AddSingleton<ClipRecorder>();
builder.Services.AddSingleton<IClipRecorder>(sp => sp.GetRequiredService<ClipRecorder>());
builder.Services.AddHostedService(sp => sp.GetRequiredService<ClipRecorder>());
builder.Services.AddSingleton<HttpRelayHub>();
builder.Services.AddSingleton<IHttpRelay>(sp => sp.GetRequiredService<HttpRelayHub>());
builder.Services.AddSingleton<HttpRelayService>();
builder.Services.AddSingleton<OutputStateStore>();
builder.Services.AddSingleton<OutputHttpClient>();
builder.Services.AddSingleton<OutputStatePoller>();
builder.Services.AddHostedService(sp => sp.GetRequiredService<OutputStatePoller>());
builder.Services.AddSingleton<IDeviceTransport, HttpDeviceTransport>();
builder.Services.AddSingleton<IZigbeeCoordinatorFactory, EmberZNetCoordinatorFactory>();
builder.Services.AddSingleton<ZigbeeCoordinatorHost>();
// Zigbee is the last IDeviceTransport registered, so a single injected IDeviceTransport resolves
// to it, while IEnumerable<IDeviceTransport> yields all three.
builder.Services.AddSingleton<IDeviceTransport>(sp => sp.GetRequiredService<ZigbeeCoordinatorHost>());
builder.Services.AddHostedService(sp => sp.GetRequiredService<ZigbeeCoordinatorHost>());
builder.Services.AddSingleton<ZigbeeDeviceService>();
builder.Services.AddSingleton<CommandTracker>();
builder.Services.AddHostedService(sp => sp.GetRequiredService<CommandTracker>());
builder.Services.AddSingleton<DeviceControlService>();
builder.Services.AddHostedService(sp => sp.GetRequiredService<DeviceControlService>());
builder.Services.AddHostedService<DeviceRevertService>();

// Registrations are fixed from here on; everything below configures the built app.
var app = builder.Build();
app.Logger.LogInformation("Cyrerix {Version} starting; data directory {DataDir}", AppInfo.Display, DataPaths.DataDir);
// Before anything loads ONNX Runtime: a GPU build from Detection:NativeLibraryPath, if set.
DetectionRuntime.ConfigureNativeLibrary(app.Configuration[$"{DetectionOptions.Section}:NativeLibraryPath"], app.Logger);

// Migration uses a scope because the context is scoped, and it finishes before any cache loads or
// any hosted service starts.
using (var scope = app.Services.CreateScope())
{
	try
	{
		SchemaMigrator.Run(scope.ServiceProvider.GetRequiredService<ApplicationDbContext>(),
			scope.ServiceProvider.GetRequiredService<IDbContextFactory<ApplicationDbContext>>(), app.Logger);
	}
	catch (SchemaTooNewException ex)
	{
		app.Logger.LogCritical("{Message}", ex.Message);
		// A schema newer than this binary stops the process with a distinct exit code, and the
		// host never runs.
		return SchemaMigrator.ExitSchemaTooNew;
	}
}
// The check comes after migration, so "PREFLIGHT OK" means the migration succeeded; no cache is
// loaded and no listener starts.
if (args.Contains("--preflight"))
{
	Console.WriteLine("PREFLIGHT OK");
	return 0;
}
var dbFactory = app.Services.GetRequiredService<IDbContextFactory<ApplicationDbContext>>();
// The caches are loaded in turn and awaited before app.Run, so hosted services and the first
// requests find them filled.
await app.Services.GetRequiredService<SensorCache>().LoadAsync(dbFactory);
await app.Services.GetRequiredService<TenantTokenCache>().LoadAsync(dbFactory);
await app.Services.GetRequiredService<RuleCache>().LoadAllAsync();
await app.Services.GetRequiredService<ScheduleCache>().LoadAllAsync();

// Forwarded headers come first so that later stages (the rate-limit partitions by address and the
// API-key HTTPS check) see the client's address and scheme.
app.UseForwardedHeaders();
app.UseWebSockets();
app.MapStaticAssets();
app.UseAuthentication();
app.UseAuthorization();
// The rate limiter runs after authentication, so policies can key on the signed-in caller.
app.UseRateLimiter();
app.UseAntiforgery();
if (app.Environment.IsDevelopment())
{
	app.UseSwagger();
	app.UseSwaggerUI(o =>
	{
		o.RoutePrefix = "api-docs";
		o.SwaggerEndpoint($"/swagger/{ProvisioningSwagger.DocName}/swagger.json", "Cyrerix Provisioning API");
	});
}

// Answers "Healthy" without running any check, as long as the process serves requests.
app.MapGet("/health/live", () => Results.Text("Healthy"));
app.MapHealthChecks("/health/ready", new HealthCheckOptions { Predicate = c => c.Tags.Contains("ready") });
app.MapHealthChecks("/health", new HealthCheckOptions { ResponseWriter = HealthWatcher.WriteHealthAsync });
// Reports the version and whether any live viewers are active through the bridges.
app.MapGet("/status", (BridgeConnectionManager bridges) => Results.Json(new Dictionary<string, object>
{
	["version"] = AppInfo.Version,
	["live_viewers"] = bridges.AnyLiveViewers,
}));
app.MapRazorComponents<App>().AddInteractiveServerRenderMode();
app.MapAdditionalIdentityEndpoints();
app.MapIngestEndpoints();
app.MapProvisioningApi();
app.MapSnapshotEndpoints();
app.MapEdgeUpdateEndpoints();
app.MapBridgeEndpoints();
app.MapCoordinatorEndpoints();
app.MapHttpRelayEndpoints();
app.MapClipUploadEndpoints();
app.MapClipEndpoints();

// Blocks until shutdown; the process then exits with 0.
app.Run();
return 0;
