using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using Microsoft.Extensions.Logging;

namespace Cyrerix.Edge;

/// <summary>
/// Uploads one clip to the Cyrerix, body streamed as it is culled. Failure ends the upload and the capture; the
/// recording never notices. The whole attempt is bounded by the clip length plus a grace: a transfer that outlives
/// any plausible clip is reachable only by a wedged socket.
/// </summary>
internal sealed class EdgeClipUploader
{
    public const string LeadHeader = "X-Clip-Lead-Ms";
    public const string ContentType = "video/mp2t";

    /// <summary>
    /// Headroom over the clip length: a 15 s clip must not be hung up on by an upload that finishes in 20 s. The
    /// grace covers that without admitting an upload that has wedged.
    /// </summary>
    internal static readonly TimeSpan UploadGrace = TimeSpan.FromSeconds(120);

    /// <summary>
    /// The pool outlives any one clip. HttpClient wants to be shared across uploads so connections are reused.
    /// </summary>
    private static readonly HttpClient SharedHttp = new(new SocketsHttpHandler
    {
        PooledConnectionLifetime = TimeSpan.FromMinutes(5),
        ConnectTimeout = TimeSpan.FromSeconds(15),
        // Redirects off: the edge must never follow a redirect onto some other host (or downgrade to http) with the
        // X-Edge-Secret and the clip body (CWE-601).
        AllowAutoRedirect = false,
    })
    { Timeout = System.Threading.Timeout.InfiniteTimeSpan };

    private readonly Uri _url;
    private readonly Guid _token;
    private readonly string _secret;
    private readonly TimeSpan _deadline;
    private readonly ILogger _log;
    private readonly HttpClient _http;

    public EdgeClipUploader(string cyrerixUrl, Guid token, string secret, int clipId, IClipTap tap,
        TimeSpan maxClip, ILogger log, HttpClient? http = null)
    {
        _url = ClipUrl(cyrerixUrl, token, clipId);
        _token = token;
        _secret = secret;
        ClipId = clipId;
        Tap = tap;
        _deadline = maxClip + UploadGrace;
        _log = log;
        _http = http ?? SharedHttp;
    }

    public int ClipId { get; }
    public IClipTap Tap { get; }

    internal static Uri ClipUrl(string cyrerixUrl, Guid token, int clipId)
        => EdgeServerUrl.Http(cyrerixUrl, $"edge/clip/{token}/{clipId.ToString(CultureInfo.InvariantCulture)}", keepBasePath: false);

    public async Task RunAsync(CancellationToken stopping)
    {
        // The deadline covers the whole attempt, from connect to response headers, not each read.
        // A 60 s maxClip gives a 180 s budget.
        using var deadline = new CancellationTokenSource(_deadline);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(stopping, deadline.Token);

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, _url);

            request.Headers.Add("X-Edge-Secret", _secret);
            // Whole milliseconds in invariant culture, so the header reads the same on any edge
            // locale; a lead of 2.7 ms is sent as "2".
            request.Headers.Add(LeadHeader, ((long)Tap.Lead.TotalMilliseconds).ToString(CultureInfo.InvariantCulture));

            // Announced, so the Cyrerix can refuse well before the body moves: every byte does real work on its side.
            request.Headers.ExpectContinue = true;

            request.Content = new ClipTapContent(Tap);

            // ResponseHeadersRead returns once headers arrive; success is judged on the status
            // alone, after the body has been fully sent.
            using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, linked.Token);

            if (response.IsSuccessStatusCode)
            {
                _log.LogInformation("[{Token}] Clip {ClipId} uploaded: {Bytes} bytes, {Duration:0.0} s ({Outcome}{Reason}).",
                    Short, ClipId, Tap.Bytes, Tap.Duration.TotalSeconds, Tap.Outcome,
                    Tap.Reason is null ? "" : ": " + Tap.Reason);
                return;
            }

            _log.LogWarning("[{Token}] Clip {ClipId} not uploaded: the server answered {Status}.",
                Short, ClipId, (int)response.StatusCode);
        }
        catch (OperationCanceledException) when (stopping.IsCancellationRequested)
        {
            _log.LogInformation("[{Token}] Clip {ClipId} upload stopped: the edge is shutting down.", Short, ClipId);
        }
        catch (OperationCanceledException) when (deadline.IsCancellationRequested)
        {
            _log.LogWarning("[{Token}] Clip {ClipId} not uploaded: it did not finish within {Seconds:0} s.",
                Short, ClipId, _deadline.TotalSeconds);
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException)
        {
            // The inner exception usually carries the socket-level reason; the outer message alone
            // is often generic.
            _log.LogWarning("[{Token}] Clip {ClipId} not uploaded: {Error}: {Message}", Short, ClipId,
                ex.GetType().Name, (ex.InnerException ?? ex).Message);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "[{Token}] Clip {ClipId} not uploaded.", Short, ClipId);
        }

        // Reached on every path except success, including shutdown, so the tap stops feeding a
        // body nobody will read.
        Tap.Cancel();
    }

    /// <summary>
    /// The first eight hex digits of the token, enough to tell uploads apart in logs without
    /// printing the whole value.
    /// </summary>
    private string Short => _token.ToString()[..8];
}

/// <summary>
/// The ring's content, played out to the network as it is produced. A culled clip can be several gigabytes, of a
/// length not known until the cull completes, so no length is announced.
/// </summary>
internal sealed class ClipTapContent : HttpContent
{
    private readonly IClipTap _tap;
    private int _serialized;

    public ClipTapContent(IClipTap tap)
    {
        _tap = tap;
        Headers.ContentType = new MediaTypeHeaderValue(EdgeClipUploader.ContentType);
    }

    // Required by HttpContent.
    protected override Task SerializeToStreamAsync(Stream stream, TransportContext? context)
        => SerializeToStreamAsync(stream, context, CancellationToken.None);

    protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context, CancellationToken cancellationToken)
    {
        // Content is not meant to be re-serialised, and the ring's oldest seconds are gone as it is drained.
        // Uploads build a request around it once.
        if (Interlocked.Exchange(ref _serialized, 1) != 0)
        {
            throw new InvalidOperationException("A clip body can be sent only once.");
        }

        // Flushed per segment, so each goes out as soon as it is read.
        await foreach (var bytes in _tap.ReadAllAsync(cancellationToken))
        {
            // Cancellation reaches both the write and the flush, so a deadline stops a stalled
            // socket mid-segment.
            await stream.WriteAsync(bytes, cancellationToken);
            await stream.FlushAsync(cancellationToken);
        }

        // Checked only after the loop ends, because a ring that overflowed still ends its
        // enumeration normally. Throwing here fails the request, so the server never receives a
        // body that ends cleanly for a clip that lost data.
        if (_tap.Outcome == ClipTapOutcome.Overflow)
        {
            // Length-correct truncation would announce a clean clip, which this one is not.
            throw new IOException($"The clip overflowed: {_tap.Reason ?? "the upload fell too far behind"}.");
        }
    }

    protected override bool TryComputeLength(out long length)
    {
        // Returning false makes HttpClient send the body chunked, which is what permits an unknown
        // length.
        length = 0;
        return false;
    }
}
