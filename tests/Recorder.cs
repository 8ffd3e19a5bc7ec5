/*
 * A test transport that stands in for HTTP. Each request is recorded and answered synchronously by
 * the Answer delegate, which by default returns 200 with an empty object. Body undoes gzip and
 * parses the envelope, and Items gathers the batch arrays sent to one contract route. Client
 * builds a MetricsClient wired to this recorder.
 */
using System.IO.Compression;
using System.Text.Json.Nodes;

namespace Mode.Metrics.Tests;

/// <summary>A caller-supplied transport that records each request and answers through Answer.</summary>
internal sealed class Recorder : IMetricsTransport
{
    /// <summary>
    /// Guarded by its own lock in both SendAsync and Requests.
    /// </summary>
    private readonly List<MetricsRequest> requests = [];
    public Func<MetricsRequest, MetricsResponse> Answer { get; set; } = _ => new(200, null, "{}");

    public Task<MetricsResponse> SendAsync(MetricsRequest request, CancellationToken cancellationToken)
    {
        lock (requests) requests.Add(request);
        return Task.FromResult(Answer(request));
    }

    /// <summary>
    /// Returns a copy, so callers can enumerate it while more requests are added.
    /// </summary>
    public List<MetricsRequest> Requests { get { lock (requests) return [.. requests]; } }

    /// <summary>
    /// Route paths come from the contract, the same source the client's routes are compared
    /// against.
    /// </summary>
    public static string Route(string name) => Contract.Text("routes", name);

    public static JsonObject Body(MetricsRequest request)
    {
        Stream stream = new MemoryStream(request.Body);
        if (request.Gzip) stream = new GZipStream(stream, CompressionMode.Decompress);
        return JsonNode.Parse(stream)!.AsObject();
    }

    /// <summary>Every batch item sent to the named route, in sending order.</summary>
    public List<JsonObject> Items(string route) => [.. Requests
        .Where(r => r.Uri.AbsolutePath == Route(route))
        .SelectMany(r => Body(r)["batch"]!.AsArray().Select(x => x!.AsObject()))];

    public MetricsClient Client(Action<MetricsOptions>? configure = null)
    {
        var options = new MetricsOptions { Key = "test_key", Host = "http://localhost:5081", Transport = this };
        // configure runs after the defaults, so a test may replace Key, Host or even Transport.
        configure?.Invoke(options);
        return new MetricsClient(options);
    }
}
