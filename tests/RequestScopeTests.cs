/*
 * Tests for RequestScope's static helpers: FromRequest derives the distinct id, session id and
 * client ip from an HttpRequestInfo, IsBot classifies user agents, and LogEvent chooses a
 * request-log event name or none. Requests come from a helper that URL-escapes JSON into a
 * mode_metrics cookie placed after another cookie.
 */
namespace Mode.Metrics.Tests;

public class RequestScopeTests
{
    private static HttpRequestInfo Request(string? cookieJson, string? header = null)
    {
        var request = new HttpRequestInfo { Cookie = cookieJson is null ? null : "a=b; mode_metrics=" + Uri.EscapeDataString(cookieJson) };
        // The header name comes from Contract.Text rather than a literal, so it follows the shared
        // contract.
        if (header is not null) request.Headers[Contract.Text("server", "headers", "distinct_id")] = header;
        return request;
    }

    /// <summary>
    /// The cases cover several rules. The cookie id is used with the first session entry. A "null"
    /// id falls back to anonymous_id. A header overrides the cookie. An "undefined" header is
    /// ignored. An empty or blank session gives no session id. Unparseable cookie JSON yields no
    /// ids.
    /// </summary>
    [Theory]
    [InlineData("{\"distinct_id\":\"u1\",\"session\":[\"s1\"]}", null, "u1", "s1")]
    [InlineData("{\"distinct_id\":\"null\",\"anonymous_id\":\"a1\"}", null, "a1", null)]
    [InlineData("{\"distinct_id\":\"u1\",\"session\":[]}", "h1", "h1", null)]
    [InlineData("{\"distinct_id\":\"u1\",\"session\":[\" \"]}", "undefined", "u1", null)]
    [InlineData("not json", null, null, null)]
    public void FromRequestReadsHeaderThenCookieAndRejectsInvalidIds(string cookie, string? header, string? distinctId, string? sessionId)
    {
        var context = RequestScope.FromRequest(Request(cookie, header));
        Assert.Equal(distinctId, context.DistinctId);
        Assert.Equal(sessionId, context.SessionId);
    }

    [Fact]
    public void FromRequestFallsBackToTheCallbackAndTrustsTheProxyWhenAsked()
    {
        // With no cookie and no header, the IdentifyRequest callback supplies the id.
        var request = Request(null);
        request.IdentifyRequest = () => "cb-1";
        request.TrustProxy = true;
        request.RemoteIp = "127.0.0.2";
        // When the proxy is trusted, the leftmost forwarded address wins; otherwise RemoteIp is
        // used.
        request.Headers["X-Forwarded-For"] = "127.0.0.9, 127.0.0.8";
        var context = RequestScope.FromRequest(request);
        Assert.Equal("cb-1", context.DistinctId);
        Assert.Equal("127.0.0.9", context.Context["ip"]!.GetValue<string>());
        request.TrustProxy = false;
        Assert.Equal("127.0.0.2", RequestScope.FromRequest(request).Context["ip"]!.GetValue<string>());
    }

    [Theory]
    [InlineData("Googlebot/2.1", true)]
    [InlineData("curl/8.0", true)]
    [InlineData("", true)]
    [InlineData(null, true)]
    [InlineData("Mozilla/5.0 (X11; Linux x86_64) Firefox/120.0", false)]
    public void IsBotMatchesThePatternAndEmptyAgents(string? agent, bool bot)
        => Assert.Equal(bot, RequestScope.IsBot(agent));

    /// <summary>
    /// The cases show that "off" logs nothing, even for bots. Lowercase OPTIONS, an
    /// uppercase-extension asset with a query, and paths under the /health prefix are skipped.
    /// "bots" logs only bot agents, and "all" logs the rest.
    /// </summary>
    [Theory]
    [InlineData("off", "GET", "/", "Googlebot", null)]
    [InlineData("all", "options", "/", "Mozilla", null)]
    [InlineData("all", "GET", "/a.CSS?v=1", "Mozilla", null)]
    [InlineData("all", "GET", "/health/live", "Mozilla", null)]
    [InlineData("bots", "GET", "/", "Googlebot", "http_log")]
    [InlineData("bots", "GET", "/", "Mozilla", null)]
    [InlineData("all", "GET", "/", "Mozilla", "http_request")]
    public void LogEventFollowsModeMethodPathAndAgent(string mode, string method, string path, string agent, string? expected)
        => Assert.Equal(expected is null ? null : Contract.Event(expected), RequestScope.LogEvent(mode, method, path, agent, ["/health"]));
}
