/*
 * Buffers analytics events and identity updates in an in-memory queue and delivers them in batches
 * through a transport from one background loop. Capture and the identity methods validate and
 * clean their input, merge registered and request-scope properties, and enqueue a deep-cloned JSON
 * body under a lock. Reaching FlushAt, the timer, or a FlushAsync call each writes a signal that
 * wakes ReadAsync. ReadAsync takes a single-route batch sized against MaxBatchBytes, sends it with
 * retries and backoff, then removes it, which releases FlushAsync waiters whose items have all
 * left the queue. An over-cap status pauses both accepting and delivery, and ShutdownAsync closes
 * the client, flushes within a time budget, then stops the loop.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;

namespace Mode.Metrics;

/// <summary>
/// Most public calls catch their own exceptions through Safe or try/catch, so analytics failures
/// are logged or ignored rather than thrown to the caller.
/// </summary>
public sealed class MetricsClient : IAsyncDisposable
{
    public const string Version = "0.2.0";
    /// <summary>
    /// Guards queue, waiters, registered, sequence, pauseUntil, closed and optedOut; every read or
    /// write of these goes through a lock on it.
    /// </summary>
    readonly object gate = new();
    readonly MetricsOptions options;
    /// <summary>
    /// Kept in enqueue order: overflow evicts from the front, while delivery removes sent items
    /// wherever they sit.
    /// </summary>
    readonly LinkedList<Item> queue = new();
    readonly IMetricsTransport transport;
    readonly bool ownsTransport;
    /// <summary>
    /// One slot with DropWrite, so any number of wake-ups that arrive while the worker is busy
    /// collapse into a single pending signal; the bool value itself is never read.
    /// </summary>
    readonly Channel<bool> signals = Channel.CreateBounded<bool>(new BoundedChannelOptions(1) { FullMode = BoundedChannelFullMode.DropWrite, SingleReader = true });
    readonly CancellationTokenSource stop = new();
    readonly Task worker;
    readonly Timer? timer;
    readonly Uri host;
    /// <summary>
    /// Each entry holds the sequence number that was current when FlushAsync was called and
    /// completes once no queued item has a sequence at or below it.
    /// </summary>
    readonly List<Waiter> waiters = new();
    /// <summary>
    /// sequence grows by one per enqueued item; dropped is changed only through Interlocked so
    /// DroppedCount can read it without the lock.
    /// </summary>
    long sequence, dropped;
    /// <summary>
    /// Starts at the default DateTimeOffset, so the client begins unpaused until Pause moves it
    /// into the future.
    /// </summary>
    DateTimeOffset pauseUntil;
    bool closed, optedOut;
    readonly bool disabled;
    Task? shutdown;
    /// <summary>
    /// Properties from Register and RegisterOnce, copied into every event before request and call
    /// properties are merged over them.
    /// </summary>
    JsonObject registered = new();

    public MetricsClient(MetricsOptions? options = null)
    {
        // Normalizes limits: counts become at least 1, the batch size falls between 1 and the
        // contract body limit, and non-positive durations take contract defaults.
        this.options = options?.Snapshot() ?? new MetricsOptions();
        this.options.FlushAt = Math.Max(1, this.options.FlushAt);
        this.options.MaxQueue = Math.Max(1, this.options.MaxQueue);
        this.options.MaxBatchBytes = Math.Clamp(
            this.options.MaxBatchBytes,
            1,
            Contract.Number("limits", "max_body_bytes")
        );
        this.options.MaxRetries = Math.Max(0, this.options.MaxRetries);
        if (this.options.Timeout <= TimeSpan.Zero)
            this.options.Timeout = TimeSpan.FromMilliseconds(
                Contract.Number("delivery", "request_timeout_ms")
            );
        if (this.options.FlushInterval <= TimeSpan.Zero)
            this.options.FlushInterval = TimeSpan.FromMilliseconds(
                Contract.Number("delivery", "flush_interval_ms")
            );
        // System.Threading.Timer rejects periods above uint.MaxValue - 1 milliseconds, so longer
        // intervals are capped here instead of throwing in the constructor.
        if (this.options.FlushInterval.TotalMilliseconds > uint.MaxValue - 1)
            this.options.FlushInterval = TimeSpan.FromMilliseconds(uint.MaxValue - 1);
        // The host gets exactly one trailing slash so its path survives route joining, for example
        // "/ingest//" becomes "/ingest/"; only http or https with no user info, query or fragment
        // counts as valid.
        var valid = Uri.TryCreate((this.options.Host ?? "").TrimEnd('/') + "/", UriKind.Absolute, out host) &&
            (host.Scheme is "http" or "https") && host.UserInfo.Length == 0 && host.Query.Length == 0 && host.Fragment.Length == 0;
        disabled = this.options.Disabled ||
            string.IsNullOrWhiteSpace(this.options.Key) ||
            !valid ||
            (OperatingSystem.IsBrowser() && this.options.Key.StartsWith("msk_", StringComparison.Ordinal));
        // Only an implicit disable (missing key, bad host, browser rule) warns; setting Disabled
        // explicitly stays silent.
        if (!this.options.Disabled && disabled)
            Log("Mode Metrics needs a key and a valid tracking host", true);
        transport = this.options.Transport ?? new HttpTransport();
        // A transport created here is owned by the client and disposed at shutdown; a supplied one
        // is left to its caller.
        ownsTransport = this.options.Transport == null;
        // The worker starts even when disabled, but with Accepting false nothing is ever queued
        // for it.
        worker = Task.Run(ReadAsync);
        // The timer callback only posts a signal; sending happens on the worker, so a slow send
        // never blocks timer threads.
        if (!disabled) timer = new Timer(_ => signals.Writer.TryWrite(true), null, this.options.FlushInterval, this.options.FlushInterval);
    }

    public long DroppedCount => Interlocked.Read(ref dropped);
    internal int QueueCount { get { lock (gate) return queue.Count; } }

    /// <summary>
    /// Debug messages are written on the thread pool and only when Debug is set; warnings are
    /// written at once. Exceptions from the logger or stderr are swallowed.
    /// </summary>
    void Log(string message, bool warning = false)
    {
        if (!warning && !options.Debug) return;
        if (warning) LogNow();
        else ThreadPool.QueueUserWorkItem(_ => LogNow());

        void LogNow()
        {
            try
            {
                if (options.Logger != null) options.Logger(message);
                else Console.Error.WriteLine(message);
            }
            catch
            {
            }
        }
    }

    void Safe(Action action)
    {
        try { action(); }
        catch { Log("Mode Metrics dropped an invalid call"); }
    }

    /// <summary>
    /// Uses options.Now, so the pause window follows the configured clock rather than the system
    /// time.
    /// </summary>
    bool Accepting
    {
        get
        {
            lock (gate) return !disabled && !closed && !optedOut && options.Now() >= pauseUntil;
        }
    }

    /// <summary>
    /// Always UTC with exactly three fractional digits and a literal Z, formatted with the
    /// invariant culture so the output is the same under any current culture.
    /// </summary>
    internal static string Timestamp(DateTimeOffset time) => time.UtcDateTime.ToString(
        "yyyy-MM-dd'T'HH:mm:ss.fff'Z'",
        CultureInfo.InvariantCulture
    );

    /// <summary>
    /// Builds a version 7 UUID: bytes 0 to 5 hold the Unix milliseconds big-endian, byte 6 gets
    /// version nibble 7, byte 8 gets variant bits 10, and the rest stay random.
    /// </summary>
    internal static string Uuid7(DateTimeOffset now)
    {
        var bytes = RandomNumberGenerator.GetBytes(16);
        var milliseconds = now.ToUnixTimeMilliseconds();
        // Writes the lowest byte into index 5 and shifts right, so index 0 ends up with the most
        // significant of the six bytes.
        for (var index = 5; index >= 0; index--)
        {
            bytes[index] = (byte)milliseconds;
            milliseconds >>= 8;
        }
        bytes[6] = (byte)((bytes[6] & 0x0f) | 0x70);
        bytes[8] = (byte)((bytes[8] & 0x3f) | 0x80);
        var text = Convert.ToHexString(bytes).ToLowerInvariant();
        // Hex is lowercased and split 8-4-4-4-12 into the usual hyphenated UUID form.
        return $"{text[..8]}-{text.Substring(8, 4)}-{text.Substring(12, 4)}-{text.Substring(16, 4)}-{text[20..]}";
    }

    static void Merge(JsonObject into, JsonObject source)
    {
        // Later keys overwrite earlier ones; values are deep-cloned because a JsonNode can have
        // only one parent and reusing the source node would throw.
        foreach (var pair in source) into[pair.Key] = pair.Value?.DeepClone();
    }

    public void Capture(string? distinctId, string eventName, object? properties = null, CaptureOptions? captureOptions = null)
    {
        Safe(() =>
        {
            // A cheap early check; Enqueue repeats it under the lock, since closing or opting out
            // can happen in between.
            if (!Accepting) return;
            var request = RequestScope.Current;
            distinctId ??= request?.DistinctId;
            // Invalid ids, blank names, names over the byte limit, or names with control
            // characters drop the event with only a debug log.
            if (!Contract.ValidId(distinctId) || string.IsNullOrWhiteSpace(eventName) || Encoding.UTF8.GetByteCount(eventName) > Contract.Number("limits", "max_event_name_bytes") || eventName.Any(char.IsControl))
            {
                Log("Mode Metrics dropped an invalid id or event name");
                return;
            }
            var call = captureOptions ?? new CaptureOptions();
            // A caller-supplied Guid must print with '7' at index 14 (version) and one of 8, 9, a
            // or b at index 19 (variant); anything else drops the event silently.
            if (call.Uuid != null && (call.Uuid.Value.ToString()[14] != '7' || "89ab".IndexOf(call.Uuid.Value.ToString()[19]) < 0)) return;
            JsonObject item;
            // Cloned under the lock so a concurrent Register cannot change the dictionary while it
            // is being copied.
            lock (gate) item = (JsonObject)registered.DeepClone();
            // Precedence from lowest to highest: registered, request properties, route name, call
            // properties.
            Merge(item, Cleaner.Properties(request?.Properties));
            var routeName = request?.Route?.Invoke();
            if (routeName != null) item[Contract.Property("http_route")] = Cleaner.Text(routeName);
            Merge(item, Cleaner.Properties(properties));
            if (!(call.Geoip ?? options.Geoip)) item[Contract.Property("geoip_disable")] = true; else item.Remove(Contract.Property("geoip_disable"));
            var context = request?.Context.DeepClone() as JsonObject ?? new JsonObject();
            context["library"] = Contract.Library;
            context["library_version"] = Version;
            context["platform"] = Contract.Platform(call.Platform ?? "server");
            // Each of these context strings is cleaned and then cut to its contract byte limit,
            // user_agent with its own limit.
            foreach (var name in new[] { "url", "referrer", "user_agent" })
                if (context[name] is JsonValue value && value.TryGetValue<string>(out var text))
                    context[name] = Contract.LimitText(Cleaner.Text(text), Contract.Number("limits",
                        name == "user_agent" ? "max_user_agent_bytes" : "max_url_bytes"));
            var identifier = call.Uuid?.ToString() ?? Uuid7(options.Now());
            var body = new JsonObject
            {
                ["event_id"] = identifier,
                ["event"] = eventName, ["distinct_id"] = distinctId,
                ["timestamp"] = Timestamp(call.Timestamp ?? options.Now()),
                ["properties"] = item, ["context"] = context
            };
            var session = call.SessionId ?? request?.SessionId;
            if (session != null)
            {
                // An invalid session id drops the whole event rather than just omitting the field.
                if (!Contract.ValidId(session)) return;
                body["session_id"] = session;
            }
            if (call.Groups != null)
            {
                // Groups must not exceed the contract count and every key and value must be a
                // valid id, or the event is dropped.
                if (call.Groups.Count > Contract.Number("limits", "max_groups") || call.Groups.Any(p => !Contract.ValidId(p.Key) || !Contract.ValidId(p.Value))) return;
                body["groups"] = JsonSerializer.SerializeToNode(call.Groups);
            }
            if (call.Cookieless) body["cookieless"] = "visitor";
            // BeforeSend may rewrite the body or return null to drop the event.
            if (options.BeforeSend != null)
            {
                body = options.BeforeSend(body);
                if (body == null) return;
            }
            // Cloned after the callback, then checked again, because the callback can change the
            // shape or keep references to the nodes it was given.
            body = (JsonObject)body.DeepClone();
            if (!WireValidation.Event(body))
            {
                Log("Mode Metrics dropped an invalid event after its callback");
                return;
            }
            // Properties are cleaned again and the geoip flag reapplied, since the callback could
            // have added raw values or removed the flag.
            body["properties"] = Cleaner.Properties(body["properties"]);
            if (!(call.Geoip ?? options.Geoip)) body["properties"]![Contract.Property("geoip_disable")] = true; else body["properties"]!.AsObject().Remove(Contract.Property("geoip_disable"));
            foreach (var name in new[] { "url", "referrer", "user_agent" })
                if (body["context"]![name] is JsonValue value && value.TryGetValue<string>(out var text))
                    body["context"]![name] = Cleaner.Text(text);
            // Re-parses whatever timestamp the callback left and writes it back in the fixed
            // format; an unparseable value throws and Safe drops the event.
            body["timestamp"] = Timestamp(DateTimeOffset.Parse(body["timestamp"]!.GetValue<string>(), CultureInfo.InvariantCulture));
            Enqueue(Contract.Text("routes", "events"), body);
        });
    }

    bool Enqueue(string route, JsonObject body)
    {
        var item = (JsonObject)body.DeepClone();
        // The size check runs before the Accepting check, so an oversized body counts as dropped
        // even while the client is closed.
        if (Encoding.UTF8.GetByteCount(item.ToJsonString()) > Contract.Number("limits", "max_event_bytes"))
        {
            Interlocked.Increment(ref dropped);
            return false;
        }
        lock (gate)
        {
            if (!Accepting) return false;
            queue.AddLast(new Item(++sequence, route, item));
            // Evicts the oldest: with MaxQueue 3 and three queued items, a fourth removes the
            // first and adds 1 to dropped.
            while (queue.Count > options.MaxQueue) { queue.RemoveFirst(); Interlocked.Increment(ref dropped); }
            // Eviction can remove the last item a waiter was waiting on, so waiters are rechecked
            // here as well.
            CompleteWaiters();
            if (queue.Count >= options.FlushAt) signals.Writer.TryWrite(true);
        }
        // Invoked after the lock is released, so the callback can call back into QueueCount or
        // SnapshotQueue.
        Changed();
        return true;
    }

    void Changed()
    {
        try { options.QueueChanged?.Invoke(); } catch { }
    }

    internal bool EnqueueBody(string route, JsonObject body)
    {
        try
        {
            // Only the events route is shape-checked here; any exception, including from
            // validation, returns false instead of throwing.
            if (route == Contract.Text("routes", "events") && !WireValidation.Event(body))
            {
                Log("Mode Metrics dropped an invalid event");
                return false;
            }
            return Enqueue(route, body);
        }
        catch
        {
            return false;
        }
    }
    internal List<KeyValuePair<string, string>> SnapshotQueue() { lock (gate) return queue.Select(x => new KeyValuePair<string, string>(x.Route, x.Body.ToJsonString())).ToList(); }
    internal void ClearQueue() { lock (gate) { queue.Clear(); CompleteWaiters(); } Changed(); }
    internal bool Paused { get { lock (gate) return options.Now() < pauseUntil; } }

    internal async Task<MetricsResponse> RequestAsync(string method, string route, byte[] body, CancellationToken cancellationToken = default)
    {
        if (disabled) return new MetricsResponse(0);
        var response = await SendAsync(route, body ?? [], cancellationToken, method).ConfigureAwait(false);
        // An over-cap reply pauses the client just as delivery and flag calls do.
        if (response.Status == Contract.Number("delivery", "over_cap_status")) Pause();
        return response;
    }

    /// <summary>
    /// The contract lists the allowed call types and their required fields; unknown types are
    /// ignored, and every field present must be a valid id string or the call is dropped.
    /// </summary>
    void Identity(string type, JsonObject fields, PersonProperties? properties = null)
    {
        Safe(() =>
        {
            if (!Accepting || Contract.At("identity_calls")[type] == null) return;
            foreach (var required in Contract.At("identity_calls", type)["required"]!.AsArray())
            {
                if (!Contract.ValidId(fields[required!.GetValue<string>()]?.GetValue<string>())) return;
            }
            foreach (var field in fields)
            {
                if (!Contract.ValidId(field.Value?.GetValue<string>())) return;
            }
            // type, message_id and timestamp are added after the id checks, so they are not
            // validated as ids.
            fields["type"] = type;
            fields["message_id"] = Uuid7(options.Now()); fields["timestamp"] = Timestamp(options.Now());
            if (properties?.Set != null) fields["set"] = Cleaner.Properties(properties.Set);
            if (properties?.SetOnce != null) fields["set_once"] = Cleaner.Properties(properties.SetOnce);
            // Null or empty names are removed before serializing the unset list.
            if (properties?.Unset != null) fields["unset"] = JsonSerializer.SerializeToNode(properties.Unset.Where(x => !string.IsNullOrEmpty(x)).ToArray());
            Enqueue(Contract.Text("routes", "identity"), fields);
        });
    }
    public void Identify(string? distinctId, PersonProperties? properties = null, string? anonymousId = null) => Safe(() =>
    {
        var fields = new JsonObject { ["user_id"] = distinctId ?? RequestScope.Current?.DistinctId };
        if (anonymousId != null) fields["anonymous_id"] = anonymousId;
        Identity("identify", fields, properties);
    });
    /// <summary>
    /// The alias becomes previous_id and is checked like every other field.
    /// </summary>
    public void Alias(string? distinctId, string alias) => Identity("alias", new JsonObject { ["user_id"] = distinctId ?? RequestScope.Current?.DistinctId, ["previous_id"] = alias });
    public void Set(string? distinctId, object properties) => Identify(distinctId, new PersonProperties { Set = properties });
    public void SetOnce(string? distinctId, object properties) => Identify(distinctId, new PersonProperties { SetOnce = properties });
    public void Unset(string? distinctId, IEnumerable<string> names) => Identify(distinctId, new PersonProperties { Unset = names });
    public void GroupIdentify(string groupType, string groupKey, PersonProperties? properties = null, string? distinctId = null) => Safe(() =>
    {
        var fields = new JsonObject { ["group_type"] = groupType, ["group_key"] = groupKey };
        // distinct_id is optional here and is left out when neither the argument nor the request
        // scope provides one.
        if (distinctId == null) distinctId = RequestScope.Current?.DistinctId;
        if (distinctId != null) fields["distinct_id"] = distinctId;
        Identity("group", fields, properties);
    });

    public void CaptureException(Exception error, string? distinctId = null, object? properties = null, bool handled = true, string mechanism = "manual") => Safe(() =>
    {
        var item = Cleaner.Properties(properties);
        // These fixed keys overwrite any same-named keys in the caller's properties.
        item["type"] = error.GetType().Name; item["message"] = Cleaner.Text(error.Message); item["stack"] = Cleaner.Text(error.ToString()); item["handled"] = handled; item["mechanism"] = mechanism;
        if (options.Release != null) item["release"] = options.Release;
        // With no id from the caller or request, a fresh UUID is used, so each such exception gets
        // a different distinct id.
        Capture(distinctId ?? RequestScope.Current?.DistinctId ?? Uuid7(options.Now()), Contract.Event("exception"), item);
    });

    public void Register(object properties) => Safe(() =>
    {
        if (!Accepting) return;
        var item = Cleaner.Properties(properties);
        // Merge overwrites existing keys, whereas RegisterOnce below keeps them.
        lock (gate) Merge(registered, item);
    });
    public void RegisterOnce(object properties) => Safe(() =>
    {
        if (!Accepting) return;
        var item = Cleaner.Properties(properties);
        lock (gate) foreach (var value in item) if (!registered.ContainsKey(value.Key)) registered[value.Key] = value.Value?.DeepClone();
    });
    /// <summary>
    /// Stores the merged properties back on the current request context, so they apply only inside
    /// that scope; without a scope it does nothing.
    /// </summary>
    public void RegisterForSession(object properties) => Safe(() =>
    {
        if (!Accepting || RequestScope.Current is not { } context) return;
        var item = Cleaner.Properties(context.Properties);
        Merge(item, Cleaner.Properties(properties));
        context.Properties = item;
    });
    public void Unregister(string name) => Safe(() =>
    {
        if (!Accepting) return;
        lock (gate) registered.Remove(name);
    });
    /// <summary>
    /// Unlike the other register calls, Reset runs even when not accepting.
    /// </summary>
    public void Reset() => Safe(() => { lock (gate) registered = new JsonObject(); });
    public void OptOut() => Safe(() =>
    {
        // Clearing the queue also releases pending FlushAsync callers so they do not wait for
        // items that will never be sent.
        lock (gate) { optedOut = true; queue.Clear(); CompleteWaiters(); }
    });
    /// <summary>
    /// Opting back in does not restore anything cleared by OptOut.
    /// </summary>
    public void OptIn() => Safe(() => { lock (gate) optedOut = false; });
    public void WithContext(RequestContext context, Action action) { using var scope = RequestScope.Begin(context); action(); }
    public async Task WithContextAsync(RequestContext context, Func<Task> action) { using var scope = RequestScope.Begin(context); await action().ConfigureAwait(false); }

    public void CompleteRequest(HttpRequestInfo request, int status, double durationMs, string? contentType = null, long? responseBytes = null, IEnumerable<string>? excludePaths = null)
    {
        Safe(() =>
        {
            // LogEvent returns null when the request should not be logged, for example when its
            // path is excluded.
            var name = RequestScope.LogEvent(options.HttpLogs, request.Method, request.Path, RequestScope.Header(request.Headers, "User-Agent"), excludePaths);
            if (name == null) return;
            // A negative duration is recorded as 0.
            var item = new JsonObject { [Contract.Property("http_status")] = status, [Contract.Property("http_duration_ms")] = Math.Max(0, durationMs), [Contract.Property("http_content_type")] = contentType ?? "" };
            if (responseBytes != null) item[Contract.Property("http_response_bytes")] = responseBytes;
            var identifier = RequestScope.Current?.DistinctId;
            // Without a request-scope id the event gets a random id and is marked cookieless.
            Capture(identifier ?? Uuid7(options.Now()), name, item, new CaptureOptions { Platform = "web", Cookieless = identifier == null });
        });
    }

    public async Task<JsonObject> FlagsAsync(string? distinctId, FlagOptions? flagOptions = null, CancellationToken cancellationToken = default)
    {
        try
        {
            distinctId ??= RequestScope.Current?.DistinctId;
            // Closed, paused, opted-out or disabled clients and invalid ids all return an empty
            // object without a request.
            if (!Accepting || !Contract.ValidId(distinctId)) return new JsonObject();
            if (flagOptions?.Groups != null && !WireValidation.Groups(JsonSerializer.SerializeToNode(flagOptions.Groups))) return new JsonObject();
            var item = new JsonObject
            {
                ["key"] = options.Key, ["distinct_id"] = distinctId,
                ["groups"] = JsonSerializer.SerializeToNode(flagOptions?.Groups ?? new Dictionary<string, string>())
            };
            if (flagOptions?.PersonProperties != null) item["person_properties"] = Cleaner.Properties(flagOptions.PersonProperties);
            if (flagOptions?.GroupProperties != null) item["group_properties"] = Cleaner.Properties(flagOptions.GroupProperties);
            var response = await SendAsync(Contract.Text("routes", "flags"), Encoding.UTF8.GetBytes(item.ToJsonString()), cancellationToken, "POST").ConfigureAwait(false);
            if (response.Status == Contract.Number("delivery", "over_cap_status")) Pause();
            // Only a 2xx reply yields data, and then only its flags object; any other status, a
            // missing field or a parse error gives an empty object.
            return response.Status is >= 200 and < 300 ? JsonNode.Parse(response.Body ?? "{}")?["flags"]?.DeepClone() as JsonObject ?? new JsonObject() : new JsonObject();
        }
        catch
        {
            Log("Mode Metrics could not evaluate flags");
            return new JsonObject();
        }
    }

    public async Task<JsonNode?> FlagAsync(string key, string? distinctId, FlagOptions? flagOptions = null, CancellationToken cancellationToken = default)
    {
        // Falls back from the flag value to flagOptions.Default and then to false.
        try { return (await FlagsAsync(distinctId, flagOptions, cancellationToken).ConfigureAwait(false))[key]?.DeepClone() ?? flagOptions?.Default?.DeepClone() ?? JsonValue.Create(false); }
        catch { return JsonValue.Create(false); }
    }

    /// <summary>
    /// The batch holds clones because each Body is still owned by the queue.
    /// </summary>
    byte[] Envelope(IEnumerable<Item> items) => Encoding.UTF8.GetBytes(new JsonObject
    {
        ["key"] = options.Key, ["sent_at"] = Timestamp(options.Now()),
        ["batch"] = new JsonArray(items.Select(x => x.Body.DeepClone()).ToArray())
    }.ToJsonString());

    internal static string ResponseAction(int status)
    {
        if (status == Contract.Number("delivery", "over_cap_status")) return "pause";
        if (status is >= 200 and < 300) return "done";
        // Statuses 400 to 499 drop unless listed as retryable; everything else retries, including
        // status 0 from a failed send.
        return status >= 400 && status < 500 && !Contract.At("delivery", "retry_statuses").AsArray().Any(x => x!.GetValue<int>() == status) ? "drop" : "retry";
    }

    internal static TimeSpan AppRetryDelay(int attempt, MetricsResponse response, double random)
    {
        // A 429 or 503 with a finite, non-negative Retry-After in seconds wins, capped at the
        // contract maximum.
        if (response.Status is 429 or 503 && double.TryParse(response.RetryAfter, NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds) && double.IsFinite(seconds) && seconds >= 0)
            return TimeSpan.FromMilliseconds(Math.Min(seconds * 1000, Contract.Number("delivery", "max_retry_after_ms")));
        var minimum = (double)Contract.Number("app", "delivery", "backoff_min_ms");
        var maximum = (double)Contract.Number("app", "delivery", "backoff_max_ms");
        // Exponential backoff: with a 1000 ms minimum, attempt 3 gives 8000 ms, then jitter
        // multiplies it by up to 1 plus the jitter factor, capped at the maximum.
        var capped = Math.Min(maximum, minimum * Math.Pow(2, Math.Clamp(attempt, 0, 30)));
        return TimeSpan.FromMilliseconds(Math.Min(maximum, capped * (1 + (Math.Clamp(random, 0, 1) * Contract.At("delivery", "backoff_jitter").GetValue<double>()))));
    }

    internal static TimeSpan RetryDelay(int attempt, MetricsResponse response, double random)
    {
        if (response.Status is 429 or 503 && double.TryParse(response.RetryAfter, NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds) && double.IsFinite(seconds) && seconds >= 0)
            return TimeSpan.FromMilliseconds(Math.Min(seconds * 1000, Contract.Number("delivery", "max_retry_after_ms")));
        var delays = Contract.At("delivery", "backoff_ms").AsArray();
        // Attempts past the end of the table reuse its last entry, so the delay stops growing.
        var delay = delays[Math.Min(attempt, delays.Count - 1)]!.GetValue<double>();
        return TimeSpan.FromMilliseconds(delay * (1 + (Math.Clamp(random, 0, 1) * Contract.At("delivery", "backoff_jitter").GetValue<double>())));
    }

    async Task<MetricsResponse> SendAsync(string route, byte[] bytes, CancellationToken cancellationToken, string method = "POST")
    {
        // Non-GET bodies at or above the contract threshold are gzip-compressed, and the request
        // is told so.
        var compress = method != "GET" && bytes.Length >= Contract.Number("delivery", "compress_min_bytes");
        if (compress)
        {
            using var compressed = new MemoryStream();
            // leaveOpen is true and the gzip stream is disposed before ToArray, so the compressed
            // data is complete when read.
            using (var gzip = new GZipStream(compressed, CompressionLevel.Fastest, true))
                gzip.Write(bytes);
            bytes = compressed.ToArray();
        }
        // The send ends on caller cancellation, client shutdown, or after options.Timeout,
        // whichever comes first.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, stop.Token);
        timeout.CancelAfter(options.Timeout);
        // For base path "/ingest/" and route "/v1/batch", the path becomes "/ingest/v1/batch";
        // because it starts with "/", it replaces the base path instead of being resolved relative
        // to it.
        var request = new MetricsRequest(new Uri(host, host.AbsolutePath.TrimEnd('/') + route), bytes,
            compress,
            options.UserAgent ?? Contract.Library + "/" + Version) { Method = method };
        // WaitAsync makes the call return on cancellation even if the transport ignores the token.
        return await transport.SendAsync(request, timeout.Token).WaitAsync(timeout.Token).ConfigureAwait(false);
    }

    void Pause()
    {
        lock (gate) pauseUntil = options.Now().AddMilliseconds(Contract.Number("delivery", "over_cap_pause_ms"));
    }

    /// <summary>
    /// Must run under gate; it walks backwards so RemoveAt does not skip entries.
    /// </summary>
    void CompleteWaiters() { for (var index = waiters.Count - 1; index >= 0; index--) if (!queue.Any(x => x.Sequence <= waiters[index].Sequence)) { waiters[index].Completion.TrySetResult(); waiters.RemoveAt(index); } }

    async Task ReadAsync()
    {
        try
        {
            // Each signal drains the queue batch by batch until it is empty, paused or opted out.
            await foreach (var _ in signals.Reader.ReadAllAsync(stop.Token).ConfigureAwait(false))
            {
                while (!stop.IsCancellationRequested)
                {
                    Item[] batch;
                    lock (gate)
                    {
                        if (queue.Count == 0 || options.Now() < pauseUntil || optedOut) break;
                        var identityRoute = Contract.Text("routes", "identity");
                        // Identity items are sent before any other route; a batch always holds
                        // items of one route only.
                        var route = queue.Any(x => x.Route == identityRoute) ? identityRoute : queue.First!.Value.Route;
                        var selected = new List<Item>();
                        // Starts from the size of an empty envelope, so the key and sent_at are
                        // counted.
                        var size = Envelope(Array.Empty<Item>()).Length;
                        foreach (var candidate in queue.Where(x => x.Route == route))
                        {
                            // The extra byte is the comma between array elements, needed from the
                            // second item on.
                            var candidateBytes = Encoding.UTF8.GetByteCount(candidate.Body.ToJsonString()) +
                                (selected.Count > 0 ? 1 : 0);
                            if (size + candidateBytes > options.MaxBatchBytes)
                            {
                                // A single item too large for the limit is still taken so it
                                // cannot block the queue; the check below then counts it as
                                // dropped.
                                if (selected.Count == 0) selected.Add(candidate);
                                break;
                            }
                            selected.Add(candidate);
                            size += candidateBytes;
                            if (selected.Count == Contract.Number("limits", "max_batch_events")) break;
                        }
                        batch = [.. selected];
                    }
                    if (batch.Length == 0) break;
                    var bytes = Envelope(batch);
                    // The envelope is measured again because sent_at and the actual JSON can
                    // differ from the estimate.
                    if (bytes.Length > options.MaxBatchBytes)
                    {
                        Interlocked.Add(ref dropped, batch.Length);
                    }
                    else
                    {
                        for (var attempt = 0; ; attempt++)
                        {
                            // Stops retrying if opted out, or if every item in the batch has
                            // already been removed by ClearQueue, OptOut or eviction.
                            lock (gate) if (optedOut || !batch.Any(queue.Contains)) break;
                            MetricsResponse response;
                            // Cancellation from shutdown ends the loop; any other failure becomes
                            // status 0, which retries.
                            try { response = await SendAsync(batch[0].Route, bytes, stop.Token).ConfigureAwait(false); }
                            catch (OperationCanceledException) when (stop.IsCancellationRequested) { throw; }
                            catch { response = new MetricsResponse(0); }
                            var result = ResponseAction(response.Status);
                            if (result == "pause") { Pause(); Interlocked.Add(ref dropped, batch.Length); break; }
                            if (result != "retry") { if (result == "drop") Log("Mode Metrics dropped a rejected batch"); break; }
                            // App mode retries without limit; otherwise the batch is counted as
                            // dropped after MaxRetries retries.
                            if (!options.App && attempt >= options.MaxRetries) { Log("Mode Metrics dropped a batch after retries"); Interlocked.Add(ref dropped, batch.Length); break; }
                            await options.Delay(options.App ? AppRetryDelay(attempt, response, options.Random()) : RetryDelay(attempt, response, options.Random()), stop.Token).ConfigureAwait(false);
                        }
                    }
                    // Batch items are removed whatever the outcome, and any still in the queue are
                    // taken out by reference.
                    lock (gate) { foreach (var item in batch) queue.Remove(item); CompleteWaiters(); }
                    Changed();
                }
            }
        }
        catch (OperationCanceledException) { }
        catch { Log("Mode Metrics delivery stopped"); }
        finally { lock (gate) { queue.Clear(); CompleteWaiters(); } }
    }

    public Task FlushAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            lock (gate)
            {
                // Returns at once if the queue is empty or the client has stopped.
                if (queue.Count == 0 || stop.IsCancellationRequested) return Task.CompletedTask;
                var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                waiters.Add(new Waiter(sequence, completion)); signals.Writer.TryWrite(true);
                // The returned task completes when all items queued so far have left the queue or
                // the token fires; it never throws.
                return AwaitSafe(completion.Task, cancellationToken);
            }
        }
        catch { return Task.CompletedTask; }
    }
    static async Task AwaitSafe(Task task, CancellationToken token) { try { await task.WaitAsync(token).ConfigureAwait(false); } catch { } }

    /// <summary>
    /// Repeated calls return the same task, so shutdown runs only once.
    /// </summary>
    public Task ShutdownAsync(TimeSpan? timeout = null)
    {
        lock (gate)
        {
            closed = true;
            return shutdown ??= Task.Run(() => ShutdownCoreAsync(timeout ?? TimeSpan.FromMilliseconds(Contract.Number("delivery", "shutdown_timeout_ms"))));
        }
    }

    async Task ShutdownCoreAsync(TimeSpan timeout)
    {
        try
        {
            lock (gate) closed = true;
            timer?.Dispose();
            var budget = timeout > TimeSpan.Zero ? timeout : TimeSpan.Zero;
            // A zero or negative timeout gives a zero budget, so the flush wait is cancelled at
            // once.
            using (var deadline = new CancellationTokenSource(budget)) await FlushAsync(deadline.Token).ConfigureAwait(false);
        }
        catch
        {
        }
        // Cancelling stop ends any send or delay in progress, and completing the channel lets the
        // read loop exit.
        stop.Cancel(); signals.Writer.TryComplete();
        await AwaitSafe(worker, CancellationToken.None).ConfigureAwait(false);
        // Only a transport created by the constructor is disposed.
        if (ownsTransport && transport is IDisposable disposable) disposable.Dispose();
    }
    public ValueTask DisposeAsync() => new(ShutdownAsync());

    sealed record Item(long Sequence, string Route, JsonObject Body);
    /// <summary>
    /// Sequence is the highest item sequence that must leave the queue before Completion is set.
    /// </summary>
    sealed record Waiter(long Sequence, TaskCompletionSource Completion);
}
