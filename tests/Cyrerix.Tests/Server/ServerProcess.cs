/*
 * Starts the built server with the dotnet host on a data directory and waits until it answers. Run
 * builds the process, passing settings as environment variables. StartAsync picks loopback ports
 * and gathers both output streams into one log. It polls /health/live until it gets 200 or the
 * process exits. DisposeAsync kills the whole process tree.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace Cyrerix.Tests.Server;

/// <summary>The built server (Cyrerix.dll beside the tests) started as its own process on a data directory.</summary>
public sealed class ServerProcess : IAsyncDisposable
{
    private readonly Process _process;
    /// <summary>
    /// Written from the output and error callbacks, which may run on different threads, so each
    /// write and each read of Log takes the lock.
    /// </summary>
    private readonly StringWriter _log = new();

    public HttpClient Http { get; }
    public string Url { get; }
    public string Log { get { lock (_log) return _log.ToString(); } }

    private ServerProcess(Process process, string url)
    {
        _process = process;
        Url = url;
        // Redirects come back unfollowed and no cookies are kept, so callers see each response as
        // it is.
        Http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }) { BaseAddress = new Uri(url) };
    }

    /// <summary>
    /// The working directory and CYRERIX_DATA_DIR are both the data directory. Colons in setting
    /// keys become double underscores, the .NET environment form: Rules:TickSeconds becomes
    /// Rules__TickSeconds. Both streams are redirected, so the caller must read them.
    /// </summary>
    public static Process Run(string dataDir, IDictionary<string, string>? settings, params string[] args)
    {
        var psi = new ProcessStartInfo("dotnet")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            WorkingDirectory = dataDir,
        };
        psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Cyrerix.dll"));
        foreach (var a in args) psi.ArgumentList.Add(a);
        psi.Environment["CYRERIX_DATA_DIR"] = dataDir;
        foreach (var (k, v) in settings ?? new Dictionary<string, string>())
            psi.Environment[k.Replace(":", "__")] = v;
        return Process.Start(psi)!;
    }

    public static async Task<ServerProcess> StartAsync(string dataDir, IDictionary<string, string>? settings = null)
    {
        var url = $"http://127.0.0.1:{FreePort()}";
        // Each server gets its own listener ports, so tests can run side by side.
        var all = new Dictionary<string, string>
        {
            ["Urls"] = url,
            ["CyrerixSmtp:Port"] = FreePort().ToString(),
            ["CyrerixMqtt:Port"] = FreePort().ToString(),
        };
        // Caller settings override these defaults key by key.
        foreach (var (k, v) in settings ?? new Dictionary<string, string>()) all[k] = v;
        var server = new ServerProcess(Run(dataDir, all), url);
        server._process.OutputDataReceived += (_, e) => { lock (server._log) server._log.WriteLine(e.Data); };
        server._process.ErrorDataReceived += (_, e) => { lock (server._log) server._log.WriteLine(e.Data); };
        server._process.BeginOutputReadLine();
        server._process.BeginErrorReadLine();
        // Up to 300 tries 100 ms apart, about 30 s plus request time. An early exit reports its
        // code and the log, and connection failures before the server listens count as not ready
        // yet.
        for (var i = 0; i < 300; i++)
        {
            if (server._process.HasExited)
                throw new InvalidOperationException($"The server exited with {server._process.ExitCode}:\n{server.Log}");
            try
            {
                if ((await server.Http.GetAsync("/health/live")).StatusCode == HttpStatusCode.OK) return server;
            }
            catch (HttpRequestException) { }
            await Task.Delay(100);
        }
        // The process is killed before the timeout is thrown, so it does not outlive the test.
        await server.DisposeAsync();
        throw new TimeoutException("The server did not answer /health/live:\n" + server.Log);
    }

    public static int FreePort()
    {
        // Port 0 lets the system choose a free loopback port; the listener closes on return and
        // only the number is kept.
        using var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        return ((IPEndPoint)l.LocalEndpoint).Port;
    }

    public async ValueTask DisposeAsync()
    {
        if (!_process.HasExited)
        {
            _process.Kill(entireProcessTree: true);
            await _process.WaitForExitAsync();
        }
        _process.Dispose();
        Http.Dispose();
    }
}
