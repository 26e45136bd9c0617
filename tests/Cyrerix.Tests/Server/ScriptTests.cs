/*
 * Starts a server and fetches the login page. It requests every script and stylesheet the page
 * references and expects 200 for each. It then checks that certain scripts contain the names their
 * callers use.
 */
using System.Net;
using System.Text.RegularExpressions;

namespace Cyrerix.Tests.Server;

public sealed class ScriptTests : IDisposable
{
    private readonly string _dataDir = Directory.CreateTempSubdirectory("cyrerix-").FullName;

    public void Dispose() => Directory.Delete(_dataDir, recursive: true);

    [Fact]
    public async Task TheServerServesEveryScriptThePagesLoad()
    {
        await using var server = await ServerProcess.StartAsync(_dataDir);
        var page = await server.Http.GetStringAsync("/Account/Login");
        // Takes the src or href of script and link tags ending in .js or .css, query allowed:
        // href="css/app.css?v=2" gives css/app.css?v=2.
        var files = Regex.Matches(page, "<(?:script|link)[^>]+(?:src|href)=\"([^\"]+\\.(?:js|css)[^\"]*)\"")
            .Select(m => m.Groups[1].Value).ToList();
        Assert.Contains("lib/cyrerix-flow.js", files);
        foreach (var file in files)
        {
            // The captured paths are relative, so a slash goes in front.
            var response = await server.Http.GetAsync("/" + file);
            Assert.True(response.StatusCode == HttpStatusCode.OK, $"{file}: {response.StatusCode}");
        }

        // The functions the components call by name: the page scripts' globals and the modules' exports.
        var called = new Dictionary<string, string[]>
        {
            ["/js/edge-cam.js"] = ["window.edgeCamInit", "window.edgeCamDestroy"],
            ["/lib/cyrerix-flow.js"] = ["window.cyrerixFlow", "init: init", "destroy: destroy", "exportGraph: exportGraph", "viewportCenter: viewportCenter"],
            ["/js/eternity-scroll.js"] = ["export function attach", "scrollToPage(", "dispose()"],
            ["/js/person-map.js"] = ["export function initMap", "updatePoints:", "dispose:"],
            ["/js/zone-map.js"] = ["export async function initZoneMap", "getPolygons:", "getRegions:", "setPolygons("],
            ["/lib/leaflet/leaflet.js"] = ["Leaflet 1.9"],
        };
        // A plain substring check for each name; a failure message names the file and the missing
        // text.
        foreach (var (file, names) in called)
        {
            var body = await server.Http.GetStringAsync(file);
            foreach (var name in names)
                Assert.True(body.Contains(name), $"{file} lacks {name}");
        }
    }
}
