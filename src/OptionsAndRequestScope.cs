using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Mode.Metrics;

/// <summary>Options for initializing a client. Optional fields default from the protocol contract, never the environment.</summary>
public sealed class MetricsOptions
{
    /// <summary>Project API key. Required.</summary>
    public string Key { get; set; } = "";
    /// <summary>Base URL of the service. Required; may include a path prefix. HTTPS is required unless debugging an explicit loopback host.</summary>
    public string Host { get; set; } = "";
    /// <summary>Emit automatically when the queue reaches this size.</summary>
    public int FlushAt { get; set; } = Contract.Number("delivery", "flush_at");
    /// <summary>Emit automatically on this interval while events are queued.</summary>
    public TimeSpan FlushInterval { get; set; } = TimeSpan.FromMilliseconds(Contract.Number("delivery", "flush_interval_ms"));
    /// <summary>Maximum in-memory events.</summary>
    public int MaxQueue { get; set; } = Contract.Number("delivery", "max_queue");
    /// <summary>Maximum uncompressed batch bytes.</summary>
    public int MaxBatchBytes { get; set; } = Contract.Number("delivery", "max_batch_bytes");
    /// <summary>Per-request timeout.</summary>
    public TimeSpan Timeout { get; set; } = TimeSpan.FromMilliseconds(Contract.Number("delivery", "request_timeout_ms"));
    /// <summary>Retry limit for retryable delivery outcomes.</summary>
    public int MaxRetries { get; set; } = Contract.Number("delivery", "max_retries");
    /// <summary>Evaluate flags locally from definitions; needs a key starting with msk_.</summary>
    public bool LocalFlags { get; set; }
    /// <summary>Wait between loads of local flag definitions; at least one second.</summary>
    public TimeSpan FlagRefreshInterval { get; set; } = TimeSpan.FromMilliseconds(Contract.Number("flags", "refresh_interval_ms"));
    /// <summary>Release identifier attached to every event.</summary>
    public string? Release { get; set; }
    /// <summary>Enable SDK diagnostic logging.</summary>
    public bool Debug { get; set; }
    /// <summary>Disable network delivery for tooling or tests.</summary>
    public bool Disabled { get; set; }
    /// <summary>Fill IP-derived event geography from the connection.</summary>
    public bool Geoip { get; set; } = Contract.At("server", "geoip_default").GetValue<bool>();
    /// <summary>Automatic request-event mode for the server middleware: off, bots, or all.</summary>
    public string HttpLogs { get; set; } = Contract.Text("server", "http_logs_default");
    /// <summary>Transform or drop an event immediately before transport. Throwing keeps the event queued.</summary>
    public Func<JsonObject, JsonObject?>? BeforeSend { get; set; }
    /// <summary>Receives sanitized diagnostics rather than raw exceptions, credentials, bodies, or visitor properties.</summary>
    public Action<string>? Logger { get; set; }
    /// <summary>Optional asynchronous delivery implementation, primarily for tests or custom hosting. It defaults to bounded HTTPS.</summary>
    public IMetricsTransport? Transport { get; set; }
    /// <summary>
    /// Clock, delay and random source are injectable so timing and jitter can be controlled.
    /// </summary>
    internal Func<DateTimeOffset> Now { get; set; } = () => DateTimeOffset.UtcNow;
    internal Func<TimeSpan, CancellationToken, Task> Delay { get; set; } = Task.Delay;
    internal Func<double> Random { get; set; } = System.Random.Shared.NextDouble;
    /// <summary>
    /// Shallow copy: delegates, the transport and other references are shared with the original
    /// options.
    /// </summary>
    internal MetricsOptions Snapshot() => (MetricsOptions)MemberwiseClone();
    internal string? UserAgent { get; set; }
    internal bool App { get; set; }
    internal Action? QueueChanged { get; set; }
}

/// <summary>Per-event overrides. Reserved keys are ignored when they appear in properties.</summary>
public sealed class CaptureOptions
{
    /// <summary>Group set as a flat object mapping group type to valid visible Group key. Extends client groups for this event.</summary>
    public IDictionary<string, string>? Groups { get; set; }
    /// <summary>Caller-assigned occurrence time. Defaults to capture time.</summary>
    public DateTimeOffset? Timestamp { get; set; }
    /// <summary>Caller-owned session identifier.</summary>
    public string? SessionId { get; set; }
    /// <summary>Caller-assigned 128-bit event UUIDv7.</summary>
    public Guid? Uuid { get; set; }
    /// <summary>Override whether IP-derived event geography is filled from the connection. Null uses client and provider defaults.</summary>
    public bool? Geoip { get; set; }
    internal string? Platform { get; set; }
    internal bool Cookieless { get; set; }
}

/// <summary>Person property patch: overwrite, write-once, and unset.</summary>
public sealed class PersonProperties
{
    /// <summary>Ordinary overwrite patch.</summary>
    public object? Set { get; set; }
    /// <summary>Write-once patch that never overwrites an existing value.</summary>
    public object? SetOnce { get; set; }
    /// <summary>Property names cleared together.</summary>
    public IEnumerable<string>? Unset { get; set; }
}

/// <summary>Options for one feature flag evaluation.</summary>
public sealed class FlagOptions
{
    /// <summary>Optional group set for this evaluation.</summary>
    public IDictionary<string, string>? Groups { get; set; }
    /// <summary>Person properties for this evaluation.</summary>
    public object? PersonProperties { get; set; }
    /// <summary>Properties grouped by group type.</summary>
    public object? GroupProperties { get; set; }
    /// <summary>Value for a missing or rejected flag.</summary>
    public JsonNode? Default { get; set; } = JsonValue.Create(false);
    /// <summary>Ask the service even when local evaluation is enabled.</summary>
    public bool Remote { get; set; }
}

/// <summary>Optional values read from the current attribution scope when the ordinary capture overload is used.</summary>
public sealed class RequestContext
{
    public string? DistinctId { get; set; }
    public string? SessionId { get; set; }
    public JsonObject Context { get; set; } = new();
    public object? Properties { get; set; }
    public Func<string>? Route { get; set; }
}

/// <summary>Framework-neutral request view. Configured headers take precedence over the cookie header.</summary>
public sealed class HttpRequestInfo
{
    public string Method { get; set; } = "GET";
    public string Path { get; set; } = "/";
    public string Host { get; set; } = "";
    public string Url { get; set; } = "";
    public string? Cookie { get; set; }
    public IDictionary<string, string> Headers { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    public string? RemoteIp { get; set; }
    public bool TrustProxy { get; set; }
    public Func<string>? IdentifyRequest { get; set; }
    public Func<string>? Route { get; set; }
}

public static class RequestScope
{
    /// <summary>Context bound to the current asynchronous control flow, if any.</summary>
    public static RequestContext? Current => current.Value;

    /// <summary>Bind context to the current asynchronous control flow. Dispose restores the previous context.</summary>
    public static IDisposable Begin(RequestContext context)
    {
        var previous = current.Value;
        current.Value = context;
        // Restore captures the context that was current at Begin, so nested scopes unwind in order
        // when disposed in reverse.
        return new Restore(() => current.Value = previous);
    }

    internal static string? Header(IDictionary<string, string> headers, string name)
        => headers.FirstOrDefault(p => string.Equals(p.Key, name, StringComparison.OrdinalIgnoreCase)).Value;
    internal static string? Valid(string? value) => Contract.ValidId(value) ? value : null;

    public static RequestContext FromRequest(HttpRequestInfo request)
    {
        var context = new RequestContext { Route = request.Route };
        try
        {
            JsonObject? cookie = null;
            foreach (var part in (request.Cookie ?? "").Split(';'))
            {
                var pair = part.Trim().Split('=', 2);
                // Only the first cookie pair with the configured name is used; a value that fails
                // to decode or parse as a JSON object leaves the cookie null and stops the search.
                if (pair.Length == 2 && pair[0] == Contract.Text("server", "cookie", "name"))
                {
                    try { cookie = JsonNode.Parse(Cleaner.PercentDecode(pair[1])) as JsonObject; }
                    catch { }
                    break;
                }
            }
            string? cookieDistinctId = null;
            // The distinct id cookie key may list alternatives separated by '|', tried in order;
            // the first valid string wins.
            foreach (var key in Contract.Text("server", "cookie", "distinct_id").Split('|'))
                if (cookie?[key] is JsonValue value && value.TryGetValue<string>(out var s) && Valid(s) is string id) { cookieDistinctId = id; break; }
            var sessionKeys = Contract.Text("server", "cookie", "session_id").Split('.');
            var session = cookie?[sessionKeys[0]] as JsonArray;
            // The session cookie key is "array.index": the first part names a JSON array in the
            // cookie and the second the element holding the session id. A missing array,
            // non-numeric or negative index, or out-of-range index leaves the cookie session id
            // null.
            string? cookieSessionId = session is not null && int.TryParse(sessionKeys[1], out var index) && index >= 0 && session.Count > index && session[index] is JsonValue entry && entry.TryGetValue<string>(out var sessionId) ? Valid(sessionId) : null;
            // A valid header overrides the cookie; the identify callback runs only when neither
            // yields a valid id, and its exceptions are swallowed.
            context.DistinctId = Valid(Header(request.Headers, Contract.Text("server", "headers", "distinct_id"))) ?? cookieDistinctId;
            if (context.DistinctId is null && request.IdentifyRequest is not null) { try { context.DistinctId = Valid(request.IdentifyRequest()); } catch { } }
            context.SessionId = Valid(Header(request.Headers, Contract.Text("server", "headers", "session_id"))) ?? cookieSessionId;
            // With TrustProxy, the first X-Forwarded-For entry is taken as the client address,
            // falling back to RemoteIp when the header is absent.
            var ip = request.TrustProxy ? Header(request.Headers, "X-Forwarded-For")?.Split(',')[0].Trim() ?? request.RemoteIp : request.RemoteIp;
            context.Context = new JsonObject {
                ["url"] = Cleaner.Text(request.Url), ["referrer"] = Cleaner.Text(Header(request.Headers, "Referer")), ["user_agent"] = Header(request.Headers, "User-Agent") ?? ""
            };
            if (!string.IsNullOrWhiteSpace(ip)) context.Context["ip"] = ip;
            context.Properties = new JsonObject {
                [Contract.Property("http_method")] = request.Method, [Contract.Property("http_path")] = Cleaner.Text(request.Path), [Contract.Property("http_host")] = Cleaner.Text(request.Host)
            };
        }
        catch { }
        return context;
    }

    private sealed class Restore(Action restore) : IDisposable
    {
        private Action? action = restore;
        /// <summary>
        /// Exchange makes Dispose idempotent: a second call finds null and does nothing, so the
        /// previous context is restored once.
        /// </summary>
        public void Dispose() => Interlocked.Exchange(ref action, null)?.Invoke();
    }
    private static readonly AsyncLocal<RequestContext?> current = new();
    /// <summary>
    /// The 100 ms match timeout bounds time spent on long or hostile user agents.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex bots = new(Contract.Text("server", "bot_pattern"), System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
    public static bool IsBot(string? userAgent)
    {
        // An empty user agent counts as a bot, and a regex timeout or other failure also reports a
        // bot rather than throwing.
        try { return string.IsNullOrEmpty(userAgent) || bots.IsMatch(userAgent); }
        catch { return true; }
    }

    /// <summary>
    /// Returns the event name to log for this request, or null to skip it.
    /// </summary>
    public static string? LogEvent(string mode, string method, string path, string? userAgent, IEnumerable<string>? excludePaths = null)
    {
        if (mode == "off" || Contract.Strings("server", "skipped_methods").Contains(method.ToUpperInvariant())) return null;
        // Query and fragment are removed before extension and prefix checks, so "/a.css?v=1"
        // counts as static.
        var cleanPath = path.Split('?', '#')[0];
        if (Contract.Strings("server", "static_extensions").Any(ext => cleanPath.EndsWith(ext, StringComparison.OrdinalIgnoreCase))) return null;
        if (excludePaths is not null && excludePaths.Any(prefix => cleanPath.StartsWith(prefix, StringComparison.Ordinal))) return null;
        // Bots are logged in every mode except off; ordinary requests only in "all".
        if (IsBot(userAgent)) return Contract.Event("http_log");
        return mode == "all" ? Contract.Event("http_request") : null;
    }
}
