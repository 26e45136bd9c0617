using System.Text.Json;
using Cyrerix.Services;

// The ways the binary runs: --version-json answers the updater and exits; no flag starts the server.
if (args.Contains("--version-json"))
{
	Console.WriteLine(JsonSerializer.Serialize(
		new { version = AppInfo.Version, edgeProtocol = AppInfo.EdgeProtocol },
		JsonSerializerOptions.Web));
	return 0;
}

var contentRoot = HostConfig.ContentRoot();
var builder = WebApplication.CreateBuilder(new WebApplicationOptions
{
	Args = args,
	ContentRootPath = contentRoot,
	EnvironmentName = HostConfig.EnvironmentName(),
});
// The server and --backup read one configuration, built one way (HostConfig).
builder.Configuration.Sources.Clear();
builder.Configuration.AddConfiguration(HostConfig.Build(contentRoot, args));

var app = builder.Build();
app.Logger.LogInformation("Cyrerix {Version} starting; data directory {DataDir}", AppInfo.Display, DataPaths.DataDir);

app.MapGet("/health/live", () => Results.Text("Healthy"));

app.Run();
return 0;
