/*
 * Sends one MetricsRequest over HTTP and turns the reply into a MetricsResponse holding the status
 * code, the first Retry-After value and the body text. HttpTransport owns a single HttpClient,
 * built from the caller's handler or from a default handler, and disposes it when it is disposed.
 */
using System.Net.Http.Headers;

namespace Mode.Metrics;

/// <summary>One sanitized HTTP request.</summary>
public sealed record MetricsRequest(Uri Uri, byte[] Body, bool Gzip, string UserAgent)
{ public string Method { get; init; } = "POST"; public string? Authorization { get; init; } }

/// <summary>HTTP status, optional wait interval from Retry-After, and the response body.</summary>
public sealed record MetricsResponse(int Status, string? RetryAfter = null, string? Body = null);

internal sealed class HttpTransport : IMetricsTransport, IDisposable
{
    private readonly HttpClient client;
    internal HttpTransport(HttpMessageHandler? handler = null)
    {
        // The default handler has redirects switched off, so a redirect reaches the caller as its
        // own status code instead of being followed.
        client = new HttpClient(handler ?? new HttpClientHandler { AllowAutoRedirect = false });
    }

    public async Task<MetricsResponse> SendAsync(MetricsRequest request, CancellationToken cancellationToken)
    {
        using var message = new HttpRequestMessage(new HttpMethod(request.Method), request.Uri);
        // GET requests carry no content. Other methods send the body as JSON and mark it
        // gzip-encoded when the request asks for that.
        if (request.Method != "GET")
        {
            message.Content = new ByteArrayContent(request.Body);
            message.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            if (request.Gzip) message.Content.Headers.ContentEncoding.Add("gzip");
        }
        // Headers are added without parsing, so the given values are sent as they are.
        message.Headers.TryAddWithoutValidation("User-Agent", request.UserAgent);
        if (request.Authorization is not null) message.Headers.TryAddWithoutValidation("Authorization", request.Authorization);
        using var response = await client.SendAsync(message, cancellationToken).ConfigureAwait(false);
        var retry = response.Headers.TryGetValues("Retry-After", out var values) ? values.FirstOrDefault() : null;
        // The body is read for every status, error replies included.
        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        return new((int)response.StatusCode, retry, body);
    }

    public void Dispose() => client.Dispose();
}
