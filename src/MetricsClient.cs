/*
 * Queues analytics events and identity updates in memory and delivers them in batches from one
 * background loop. It also answers feature-flag questions, either from a locally cached rule set
 * or by asking the service. Public calls validate and clean their input, then Enqueue appends a
 * sequenced item under the shared lock and wakes the loop through a one-slot channel; the flush
 * timer and FlushAsync wake it the same way. ReadAsync drains the queue batch by batch, and each
 * response decides whether it sends again, pauses or drops the batch. It completes flush waiters
 * as items leave. Shutdown closes intake and flushes within a time limit, then cancels the shared
 * stop token that ends delivery, definition refreshing and in-flight requests.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;

namespace Mode.Metrics;

/// <summary>
/// Owns a background delivery task and, when it created one, the transport; ShutdownAsync or
/// DisposeAsync flushes and releases them, and repeated calls share one shutdown task.
/// </summary>
public sealed class MetricsClient : IAsyncDisposable
{
    public const string Version = "0.3.0";
    /// <summary>
    /// Guards the queue, waiters, sequence, pause time, opt-out and closed flags, registered
    /// properties and flag definitions. Enqueue reads Accepting while already holding it, which
    /// works because Monitor locks are re-entrant.
    /// </summary>
    private readonly object gate = new();
    private readonly MetricsOptions options;
    private readonly IMetricsTransport transport;
    private readonly bool ownsTransport;
    /// <summary>
    /// Items in arrival order; their sequence numbers only grow, so a flush waiter can tell whether
    /// anything queued before it is still pending.
    /// </summary>
    private readonly LinkedList<Item> queue = new();
    private readonly List<Waiter> waiters = [];
    /// <summary>
    /// One slot with DropWrite coalesces wake-ups: a write while a signal is already pending is
    /// discarded. Nothing is lost, because each wake makes the loop reread the whole queue.
    /// </summary>
    private readonly Channel<bool> signals = Channel.CreateBounded<bool>(new BoundedChannelOptions(1)
    {
        FullMode = BoundedChannelFullMode.DropWrite,
        SingleReader = true,
    });
    /// <summary>
    /// Cancelled only during shutdown; it ends the delivery loop, the definitions refresher, retry
    /// delays and every request made through SendAsync.
    /// </summary>
    private readonly CancellationTokenSource stop = new();
    private readonly Task worker;
    private readonly Timer? timer;
    private readonly Uri host;
    /// <summary>
    /// Last sequence handed out; FlushAsync records it so a flush covers exactly the items queued
    /// before the call.
    /// </summary>
    private long sequence;
    /// <summary>
    /// Changed with Interlocked because the delivery loop adds to it outside the lock.
    /// </summary>
    private long dropped;
    /// <summary>
    /// The default value lies in the past, so the client starts unpaused; Pause moves it forward
    /// after an over-capacity reply.
    /// </summary>
    private DateTimeOffset pauseUntil;
    private bool closed;
    private bool optedOut;
    private readonly bool disabled;
    private Task? shutdown;
    private readonly bool localFlags;
    /// <summary>
    /// Created once by DefinitionsLoaded and completed after the first load attempt, whether that
    /// load succeeded or not.
    /// </summary>
    private Task? definitionsLoaded;
    /// <summary>
    /// Latest parsed rule set; LoadDefinitionsAsync replaces it only with one whose Version is
    /// equal or higher.
    /// </summary>
    private FlagDefinitions? definitions;
    /// <summary>
    /// Properties merged into every captured event, with lower precedence than request-context and
    /// per-call properties.
    /// </summary>
    private JsonObject registered = [];
    public long DroppedCount => Interlocked.Read(ref dropped);
    internal int QueueCount
    {
        get
        {
            lock (gate)
            {
                return queue.Count;
            }
        }
    }

    public MetricsClient(MetricsOptions? options = null)
    {
        this.options = options?.Snapshot() ?? new MetricsOptions();
        // Clamps limits to usable values: FlushAt and MaxQueue at least 1, MaxBatchBytes between 1
        // and the contract body limit, and retries never negative. Non-positive timeouts and
        // intervals take the contract defaults.
        this.options.FlushAt = Math.Max(1, this.options.FlushAt);
        this.options.MaxQueue = Math.Max(1, this.options.MaxQueue);
        this.options.MaxBatchBytes = Math.Clamp(
            this.options.MaxBatchBytes,
            1,
            Contract.Number("limits", "max_body_bytes"));
        this.options.MaxRetries = Math.Max(0, this.options.MaxRetries);
        if (this.options.Timeout <= TimeSpan.Zero)
        {
            this.options.Timeout = TimeSpan.FromMilliseconds(
                Contract.Number("delivery", "request_timeout_ms"));
        }

        if (this.options.FlushInterval <= TimeSpan.Zero)
        {
            this.options.FlushInterval = TimeSpan.FromMilliseconds(
                Contract.Number("delivery", "flush_interval_ms"));
        }

        // Keeps the interval within the largest period System.Threading.Timer accepts, so a huge
        // configured value cannot make the timer constructor throw.
        if (this.options.FlushInterval.TotalMilliseconds > uint.MaxValue - 1)
        {
            this.options.FlushInterval = TimeSpan.FromMilliseconds(uint.MaxValue - 1);
        }

        var transportUrlIsValid = Uri.TryCreate(
            (this.options.Host ?? "").TrimEnd('/') + "/",
            UriKind.Absolute,
            out host);
        transportUrlIsValid = transportUrlIsValid
            && host.Scheme is "http" or "https"
            && string.IsNullOrEmpty(host.UserInfo)
            && string.IsNullOrEmpty(host.Query)
            && string.IsNullOrEmpty(host.Fragment);

        // Because && binds tighter than ||, the browser test disables the client only together
        // with a key starting with msk_. A disabled client starts no timer and Accepting stays
        // false, so public calls do nothing.
        disabled = this.options.Disabled || string.IsNullOrWhiteSpace(this.options.Key)
            || !transportUrlIsValid || OperatingSystem.IsBrowser()
                && this.options.Key.StartsWith("msk_", StringComparison.Ordinal);
        // Warns only when the caller did not ask for disabling, so an intentional disable stays
        // silent.
        if (!this.options.Disabled && disabled)
        {
            Log("Mode Metrics needs a key and a valid tracking host", true);
        }

        // Local definitions are refreshed at most once per second, whatever the configured
        // interval.
        if (this.options.FlagRefreshInterval < TimeSpan.FromSeconds(1))
        {
            this.options.FlagRefreshInterval = TimeSpan.FromSeconds(1);
        }

        // Local evaluation needs an enabled client, the LocalFlags option, a non-App client and a
        // key starting with msk_. Without any of these, every flag question goes to the service.
        localFlags = !disabled && this.options.LocalFlags && !this.options.App
            && this.options.Key.StartsWith("msk_", StringComparison.Ordinal);
        transport = this.options.Transport ?? new HttpTransport();
        // Only a transport created here is disposed at shutdown; a caller-supplied one stays the
        // caller's.
        ownsTransport = this.options.Transport is null;
        // The worker runs even when disabled; it then waits for signals, and any that arrive find
        // an empty queue.
        worker = Task.Run(ReadAsync);
        if (!disabled)
        {
            // Fires every FlushInterval to wake the loop, so a queue that never reaches FlushAt is
            // still sent.
            timer = new Timer(
                _ => signals.Writer.TryWrite(true),
                null,
                this.options.FlushInterval,
                this.options.FlushInterval);
        }
    }

    /// <summary>
    /// Warnings are written on the calling thread. Debug messages are written only when Debug is
    /// set, and they go through the thread pool so logging never delays the caller. A throwing
    /// logger is ignored.
    /// </summary>
    private void Log(string message, bool warning = false)
    {
        if (!warning && !options.Debug)
        {
            return;
        }

        if (warning)
        {
            WriteLog();
            return;
        }

        ThreadPool.QueueUserWorkItem(_ => WriteLog());
        void WriteLog()
        {
            try
            {
                if (options.Logger is not null)
                {
                    options.Logger(message);
                }
                else
                {
                    Console.Error.WriteLine(message);
                }
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Wraps public calls so a bad argument or a throwing helper never reaches the caller: the call
    /// is abandoned and a debug message logged.
    /// </summary>
    private void Safe(Action action)
    {
        try
        {
            action();
        }
        catch
        {
            Log("Mode Metrics dropped an invalid call");
        }
    }

    /// <summary>
    /// True only while enabled, open, opted in and not paused. Events captured during a pause are
    /// discarded, not held for later.
    /// </summary>
    private bool Accepting
    {
        get
        {
            lock (gate)
            {
                return !disabled && !closed && !optedOut && options.Now() >= pauseUntil;
            }
        }
    }

    /// <summary>
    /// Always UTC with exactly three fractional digits and a trailing Z, so a time of 14:03:04.5
    /// UTC is written as 14:03:04.500Z after the date.
    /// </summary>
    internal static string Timestamp(DateTimeOffset time) => time.UtcDateTime.ToString(
        "yyyy-MM-dd'T'HH:mm:ss.fff'Z'",
        CultureInfo.InvariantCulture);

    /// <summary>
    /// Builds a time-ordered identifier from 16 random bytes. The first six bytes hold the Unix
    /// millisecond count in big-endian order, and the version and variant bits are then forced. The
    /// result is a lowercase 8-4-4-4-12 string whose third group starts with 7.
    /// </summary>
    internal static string Uuid7(DateTimeOffset now)
    {
        var bytes = RandomNumberGenerator.GetBytes(16);
        var milliseconds = now.ToUnixTimeMilliseconds();
        // Stores the lowest byte at index 5 and shifts right each step, so byte 0 ends up with the
        // most significant of the 48 timestamp bits.
        for (var index = 5; index >= 0; index--)
        {
            bytes[index] = (byte)milliseconds;
            milliseconds >>= 8;
        }

        // The upper nibble of byte 6 becomes 7 and the top two bits of byte 8 become binary 10, so
        // the fourth group always starts with 8, 9, a or b.
        bytes[6] = (byte)((bytes[6] & 0x0f) | 0x70);
        bytes[8] = (byte)((bytes[8] & 0x3f) | 0x80);
        var value = Convert.ToHexString(bytes).ToLowerInvariant();
        return $"{value[..8]}-{value[8..12]}-{value[12..16]}-{value[16..20]}-{value[20..]}";
    }

    /// <summary>
    /// Source keys overwrite existing ones. Values are deep-cloned because a JsonNode can belong to
    /// only one parent.
    /// </summary>
    private static void Merge(JsonObject into, JsonObject source)
    {
        foreach (var pair in source)
        {
            into[pair.Key] = pair.Value?.DeepClone();
        }
    }

    public void Capture(string distinctId, string eventName, object? properties = null,
        CaptureOptions? captureOptions = null)
        => Safe(() =>
        {
            if (!Accepting)
            {
                return;
            }

            var context = RequestScope.Current;
            distinctId ??= context?.DistinctId;
            // The distinct id falls back to the current request scope. Names must be non-blank,
            // within the byte limit and free of control characters.
            if (!Contract.ValidId(distinctId)
                || string.IsNullOrWhiteSpace(eventName)
                || Encoding.UTF8.GetByteCount(eventName)
                    > Contract.Number("limits", "max_event_name_bytes")
                || eventName.Any(char.IsControl))
            {
                Log("Mode Metrics dropped an invalid id or event name");
                return;
            }

            var options = captureOptions ?? new CaptureOptions();
            // A caller-supplied event id must have the same version and variant that Uuid7
            // produces. In the default Guid string form, index 14 is the version digit and index
            // 19 the first digit of the fourth group.
            if (options.Uuid is { } id
                && (id.ToString()[14] != '7' || !"89ab".Contains(id.ToString()[19])))
            {
                return;
            }

            JsonObject body;
            lock (gate)
            {
                // Copied under the lock so concurrent Register calls cannot change the set while
                // this event is built.
                body = (JsonObject)registered.DeepClone();
            }

            // Precedence runs from low to high: registered, request context, route, then call
            // properties. With registered plan=a, context plan=b and call plan=c, the event
            // carries plan=c.
            Merge(body, Cleaner.Properties(context?.Properties));
            var route = context?.Route?.Invoke();
            if (route is not null)
            {
                body[Contract.Property("http_route")] = Cleaner.Text(route);
            }
            Merge(body, Cleaner.Properties(properties));
            // A per-call Geoip setting overrides the client default. When geoip is off the disable
            // flag is forced on; when on, the flag is removed even if a caller supplied it.
            if (!(options.Geoip ?? this.options.Geoip))
            {
                body[Contract.Property("geoip_disable")] = true;
            }
            else
            {
                body.Remove(Contract.Property("geoip_disable"));
            }

            // Starts from a copy, so the shared request context is not modified. The library,
            // version and platform fields always override caller values.
            var captureContext = context?.Context.DeepClone() as JsonObject ?? [];
            captureContext["library"] = Contract.Library;
            captureContext["library_version"] = Version;
            captureContext["platform"] = Contract.Platform(options.Platform ?? "server");
            // Only string values are cleaned and cut to their byte limits; user_agent has its own
            // limit, while url and referrer share one.
            foreach (var name in new[] { "url", "referrer", "user_agent" })
            {
                if (captureContext[name] is JsonValue value
                    && value.TryGetValue<string>(out var text))
                {
                    captureContext[name] = Contract.LimitText(Cleaner.Text(text),
                        Contract.Number("limits", name == "user_agent"
                            ? "max_user_agent_bytes" : "max_url_bytes"));
                }
            }

            var wire = new JsonObject
            {
                ["event_id"] = options.Uuid?.ToString() ?? Uuid7(this.options.Now()),
                ["event"] = eventName,
                ["distinct_id"] = distinctId,
                ["timestamp"] = Timestamp(options.Timestamp ?? this.options.Now()),
                ["properties"] = body,
                ["context"] = captureContext,
            };
            // An invalid session id drops the whole event rather than omitting the field.
            var session = options.SessionId ?? context?.SessionId;
            if (session is not null)
            {
                if (!Contract.ValidId(session))
                {
                    return;
                }

                wire["session_id"] = session;
            }

            if (options.Groups is not null)
            {
                // Too many groups, or any invalid key or value, drops the whole event.
                if (options.Groups.Count > Contract.Number("limits", "max_groups")
                    || options.Groups.Any(pair => !Contract.ValidId(pair.Key)
                        || !Contract.ValidId(pair.Value)))
                {
                    return;
                }

                wire["groups"] = JsonSerializer.SerializeToNode(options.Groups);
            }

            if (options.Cookieless)
            {
                wire["cookieless"] = "visitor";
            }

            // BeforeSend may rewrite or replace the event; returning null discards it silently.
            if (this.options.BeforeSend is not null)
            {
                wire = this.options.BeforeSend(wire);
                if (wire is null)
                {
                    return;
                }
            }

            // A caller-owned BeforeSend result may alias app state, so
            // normalise and revalidate an unaliased snapshot.
            wire = (JsonObject)wire.DeepClone();
            if (!WireValidation.Event(wire))
            {
                Log("Mode Metrics dropped an invalid event after its callback");
                return;
            }

            // A callback may replace any wire field, so re-apply every
            // invariant after it has run.
            wire["properties"] = Cleaner.Properties(wire["properties"]);
            // Geoip handling is applied again because the callback may have added or removed the
            // flag.
            if (!(options.Geoip ?? this.options.Geoip))
            {
                wire["properties"]![Contract.Property("geoip_disable")] = true;
            }
            else
            {
                wire["properties"]!.AsObject().Remove(Contract.Property("geoip_disable"));
            }
            foreach (var name in new[] { "url", "referrer", "user_agent" })
            {
                if (wire["context"]![name] is JsonValue value
                    && value.TryGetValue<string>(out var text))
                {
                    wire["context"]![name] = Cleaner.Text(text);
                }
            }
            // Rewrites the timestamp in the canonical UTC form. A value the callback left
            // unparseable throws, and Safe then drops the event.
            wire["timestamp"] = Timestamp(DateTimeOffset.Parse(wire["timestamp"]!.GetValue<string>(),
                CultureInfo.InvariantCulture));
            Enqueue(Contract.Text("routes", "events"), wire);
        });

    /// <summary>
    /// Queues a private copy, so later changes to the caller's object do not reach the queue. An
    /// event over max_event_bytes counts as dropped and is not queued. Returns false when the
    /// client is not accepting or the event is too large.
    /// </summary>
    private bool Enqueue(string route, JsonObject body)
    {
        var clone = (JsonObject)body.DeepClone();
        if (Encoding.UTF8.GetByteCount(clone.ToJsonString())
            > Contract.Number("limits", "max_event_bytes"))
        {
            Interlocked.Increment(ref dropped);
            return false;
        }

        lock (gate)
        {
            if (!Accepting)
            {
                return false;
            }

            // Pre-increment gives each item a unique, ascending sequence starting at 1.
            queue.AddLast(new Item(++sequence, route, clone));
            // Trims from the oldest end; with MaxQueue 3, a fourth item removes the first and
            // DroppedCount rises by one.
            while (queue.Count > options.MaxQueue)
            {
                queue.RemoveFirst();
                Interlocked.Increment(ref dropped);
            }

            // Trimming can remove items a flush was waiting for, so waiters are rechecked here.
            CompleteWaiters();
            // Reaching FlushAt wakes the loop early instead of waiting for the next timer tick.
            if (queue.Count >= options.FlushAt)
            {
                signals.Writer.TryWrite(true);
            }
        }

        // Called outside the lock, so a QueueChanged handler can call back into the client.
        Changed();
        return true;
    }

    private void Changed()
    {
        try
        {
            options.QueueChanged?.Invoke();
        }
        catch
        {
            // Ignore invalid lifecycle callbacks.
        }
    }

    /// <summary>
    /// Only bodies for the events route are schema-checked; other routes are queued as given. Any
    /// exception yields false instead of escaping.
    /// </summary>
    internal bool EnqueueBody(string route, JsonObject body)
    {
        try
        {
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

    /// <summary>
    /// Returns route and serialized body pairs copied under the lock, in queue order.
    /// </summary>
    internal List<KeyValuePair<string, string>> SnapshotQueue()
    {
        lock (gate)
        {
            return queue.Select(x => new KeyValuePair<string, string>(
                x.Route,
                x.Body.ToJsonString())).ToList();
        }
    }

    /// <summary>
    /// Emptying the queue releases every flush waiter, since nothing queued before them remains.
    /// </summary>
    internal void ClearQueue()
    {
        lock (gate)
        {
            queue.Clear();
            CompleteWaiters();
        }

        Changed();
    }

    internal bool Paused
    {
        get
        {
            lock (gate)
            {
                return options.Now() < pauseUntil;
            }
        }
    }

    /// <summary>
    /// Sends a raw request outside the batch queue. A disabled client answers status 0 without
    /// sending, and an over-capacity reply pauses intake and delivery just as a batch reply does.
    /// </summary>
    internal async Task<MetricsResponse> RequestAsync(string method, string route,
        byte[] body, CancellationToken cancellationToken = default)
    {
        if (disabled)
        {
            return new MetricsResponse(0);
        }

        var response = await SendAsync(route, body ?? [], cancellationToken, method)
            .ConfigureAwait(false);
        if (response.Status == Contract.Number("delivery", "over_cap_status"))
        {
            Pause();
        }

        return response;
    }

    /// <summary>
    /// Identity updates are accepted only for call types listed in the contract. Every required
    /// field, and every field supplied, must be a valid id, or the call is dropped silently. Type,
    /// message id and timestamp are added after that check, so they are never tested as ids.
    /// </summary>
    private void Identity(string type, JsonObject fields, PersonProperties? properties = null)
        => Safe(() =>
        {
            if (!Accepting || Contract.At("identity_calls")[type] is null)
            {
                return;
            }

            foreach (var name in Contract.At("identity_calls", type)["required"]!.AsArray())
            {
                // A missing field reads as null and fails ValidId; a non-string value throws, and
                // Safe drops the call.
                if (!Contract.ValidId(fields[name!.GetValue<string>()]?.GetValue<string>()))
                {
                    return;
                }
            }

            foreach (var pair in fields)
            {
                if (!Contract.ValidId(pair.Value?.GetValue<string>()))
                {
                    return;
                }
            }

            fields["type"] = type;
            fields["message_id"] = Uuid7(options.Now());
            fields["timestamp"] = Timestamp(options.Now());
            if (properties?.Set is not null)
            {
                fields["set"] = Cleaner.Properties(properties.Set);
            }

            if (properties?.SetOnce is not null)
            {
                fields["set_once"] = Cleaner.Properties(properties.SetOnce);
            }

            if (properties?.Unset is not null)
            {
                // Empty names are filtered out before the list is written.
                fields["unset"] = JsonSerializer.SerializeToNode(
                    properties.Unset.Where(x => !string.IsNullOrEmpty(x)).ToArray());
            }

            Enqueue(Contract.Text("routes", "identity"), fields);
        });

    /// <summary>
    /// The user id falls back to the request scope. Set, SetOnce and Unset all route through here
    /// with only a user id.
    /// </summary>
    public void Identify(string? distinctId, PersonProperties? properties = null,
        string? anonymousId = null)
        => Safe(() =>
        {
            var fields = new JsonObject
            {
                ["user_id"] = distinctId ?? RequestScope.Current?.DistinctId,
            };
            if (anonymousId is not null)
            {
                fields["anonymous_id"] = anonymousId;
            }
            Identity("identify", fields, properties);
        });

    /// <summary>
    /// Sends user_id and previous_id; both must be valid ids, or nothing is queued.
    /// </summary>
    public void Alias(string? distinctId, string alias)
        => Identity("alias", new JsonObject
        {
            ["user_id"] = distinctId ?? RequestScope.Current?.DistinctId,
            ["previous_id"] = alias,
        });

    public void Set(string? distinctId, object properties)
        => Identify(distinctId, new PersonProperties { Set = properties });

    public void SetOnce(string? distinctId, object properties)
        => Identify(distinctId, new PersonProperties { SetOnce = properties });

    public void Unset(string? distinctId, IEnumerable<string> names)
        => Identify(distinctId, new PersonProperties { Unset = names });

    /// <summary>
    /// The distinct id is optional here and is added only when given or found in the request scope.
    /// </summary>
    public void GroupIdentify(string groupType, string groupKey,
        PersonProperties? properties = null, string? distinctId = null)
        => Safe(() =>
        {
            var fields = new JsonObject
            {
                ["group_type"] = groupType,
                ["group_key"] = groupKey,
            };
            distinctId ??= RequestScope.Current?.DistinctId;
            if (distinctId is not null)
            {
                fields["distinct_id"] = distinctId;
            }

            Identity("group", fields, properties);
        });

    /// <summary>
    /// The error fields are written after the caller's properties, so same-named caller keys are
    /// overwritten. Without any id, a fresh Uuid7 is used so the report still passes id validation.
    /// </summary>
    public void CaptureException(Exception error, string? distinctId = null,
        object? properties = null, bool handled = true, string mechanism = "manual")
        => Safe(() =>
        {
            var body = Cleaner.Properties(properties);
            body["type"] = error.GetType().Name;
            body["message"] = Cleaner.Text(error.Message);
            body["stack"] = Cleaner.Text(error.ToString());
            body["handled"] = handled;
            body["mechanism"] = mechanism;
            if (options.Release is not null)
            {
                body["release"] = options.Release;
            }

            Capture(
                distinctId ?? RequestScope.Current?.DistinctId ?? Uuid7(options.Now()),
                Contract.Event("exception"),
                body);
        });

    /// <summary>
    /// Newer values overwrite earlier registrations with the same key.
    /// </summary>
    public void Register(object properties)
        => Safe(() =>
        {
            if (!Accepting)
            {
                return;
            }

            var values = Cleaner.Properties(properties);
            lock (gate)
            {
                Merge(registered, values);
            }
        });

    /// <summary>
    /// Keeps existing keys; with plan=a registered, RegisterOnce plan=b leaves plan=a.
    /// </summary>
    public void RegisterOnce(object properties)
        => Safe(() =>
        {
            if (!Accepting)
            {
                return;
            }

            var values = Cleaner.Properties(properties);
            lock (gate)
            {
                foreach (var pair in values)
                {
                    if (!registered.ContainsKey(pair.Key))
                    {
                        registered[pair.Key] = pair.Value?.DeepClone();
                    }
                }
            }
        });

    /// <summary>
    /// Works only inside a request scope. The merged set is assigned back to the context, so later
    /// captures in the same scope carry it.
    /// </summary>
    public void RegisterForSession(object properties)
        => Safe(() =>
        {
            if (!Accepting || RequestScope.Current is not { } context)
            {
                return;
            }

            var values = Cleaner.Properties(context.Properties);
            Merge(values, Cleaner.Properties(properties));
            context.Properties = values;
        });

    public void Unregister(string name)
        => Safe(() =>
        {
            if (!Accepting)
            {
                return;
            }

            lock (gate)
            {
                registered.Remove(name);
            }
        });

    /// <summary>
    /// Unlike the other registration calls, clears the set even when the client is not accepting.
    /// </summary>
    public void Reset()
        => Safe(() =>
        {
            lock (gate)
            {
                registered = [];
            }
        });

    /// <summary>
    /// Discards queued items and releases flush waiters. The loop also checks optedOut before each
    /// send, so a batch being retried stops.
    /// </summary>
    public void OptOut()
        => Safe(() =>
        {
            lock (gate)
            {
                optedOut = true;
                queue.Clear();
                CompleteWaiters();
            }
        });

    /// <summary>
    /// Clearing the flag does not bring back items discarded by OptOut.
    /// </summary>
    public void OptIn()
        => Safe(() =>
        {
            lock (gate)
            {
                optedOut = false;
            }
        });

    /// <summary>
    /// The using declaration ends the scope when the action returns or throws.
    /// </summary>
    public void WithContext(RequestContext context, Action action)
    {
        using var scope = RequestScope.Begin(context);
        action();
    }

    public async Task WithContextAsync(RequestContext context, Func<Task> action)
    {
        using var scope = RequestScope.Begin(context);
        await action().ConfigureAwait(false);
    }

    /// <summary>
    /// LogEvent yields null when the request should not be logged. Without a distinct id in the
    /// request scope, the event goes out cookieless under a random id.
    /// </summary>
    public void CompleteRequest(HttpRequestInfo request, int status, double durationMs,
        string? contentType = null, long? responseBytes = null,
        IEnumerable<string>? excludePaths = null)
        => Safe(() =>
        {
            var eventName = RequestScope.LogEvent(options.HttpLogs, request.Method,
                request.Path, RequestScope.Header(request.Headers, "User-Agent"),
                excludePaths);
            if (eventName is null)
            {
                return;
            }

            var properties = new JsonObject
            {
                [Contract.Property("http_status")] = status,
                [Contract.Property("http_duration_ms")] = Math.Max(0, durationMs),
                [Contract.Property("http_content_type")] = contentType ?? "",
            };
            if (responseBytes is not null)
            {
                properties[Contract.Property("http_response_bytes")] = responseBytes.Value;
            }

            var distinctId = RequestScope.Current?.DistinctId;
            Capture(
                distinctId ?? Uuid7(options.Now()),
                eventName,
                properties,
                new CaptureOptions
                {
                    Platform = "web",
                    Cookieless = distinctId is null,
                });
        });

    /// <summary>
    /// Returns a copy of the flags map, or an empty object when there is no answer or the
    /// evaluation fails.
    /// </summary>
    public async Task<JsonObject> FlagsAsync(string? distinctId,
        FlagOptions? flagOptions = null, CancellationToken cancellationToken = default)
    {
        try
        {
            var evaluated = await AnswerAsync(distinctId, flagOptions, only: null,
                cancellationToken).ConfigureAwait(false);
            return evaluated?["flags"]?.DeepClone() as JsonObject ?? [];
        }
        catch
        {
            Log("Mode Metrics could not evaluate flags");
            return [];
        }
    }

    /// <summary>
    /// Falls back to the caller's default, then to false. Exceptions also give false, without a log
    /// message.
    /// </summary>
    public async Task<JsonNode?> FlagAsync(string key, string? distinctId,
        FlagOptions? flagOptions = null, CancellationToken cancellationToken = default)
    {
        try
        {
            var evaluated = await AnswerAsync(distinctId, flagOptions, key, cancellationToken)
                .ConfigureAwait(false);
            return (evaluated?["flags"] as JsonObject)?[key]?.DeepClone()
                ?? flagOptions?.Default?.DeepClone() ?? false;
        }
        catch
        {
            return false;
        }
    }

    public async Task<JsonNode?> FlagPayloadAsync(string key, string? distinctId,
        FlagOptions? flagOptions = null, CancellationToken cancellationToken = default)
    {
        try
        {
            var evaluated = await AnswerAsync(distinctId, flagOptions, key, cancellationToken)
                .ConfigureAwait(false);
            // Payloads come from the same answer as flags; a missing payload or an error gives
            // null.
            return (evaluated?["payloads"] as JsonObject)?[key]?.DeepClone();
        }
        catch
        {
            Log("Mode Metrics could not evaluate flags");
            return null;
        }
    }

    /// <summary>
    /// Resolves the id, validates groups, and builds one question object. Local rules answer it
    /// first when enabled; the service answers otherwise. Returns null for any input, state or
    /// response that cannot produce a flags object.
    /// </summary>
    private async Task<JsonObject?> AnswerAsync(string? distinctId,
        FlagOptions? flagOptions, string? only, CancellationToken cancellationToken)
    {
        distinctId ??= RequestScope.Current?.DistinctId;
        if (!Accepting || !Contract.ValidId(distinctId))
        {
            return null;
        }

        if (flagOptions?.Groups is not null && !WireValidation.Groups(
            JsonSerializer.SerializeToNode(flagOptions.Groups)))
        {
            return null;
        }

        var question = new JsonObject
        {
            ["key"] = options.Key,
            ["distinct_id"] = distinctId,
            ["groups"] = JsonSerializer.SerializeToNode(
                flagOptions?.Groups ?? new Dictionary<string, string>()),
        };
        if (flagOptions?.PersonProperties is not null)
        {
            question["person_properties"] =
                Cleaner.Properties(flagOptions.PersonProperties);
        }

        if (flagOptions?.GroupProperties is not null)
        {
            question["group_properties"] =
                Cleaner.Properties(flagOptions.GroupProperties);
        }
        // Serialized once; the local path parses it again to give Evaluate its own object.
        var body = question.ToJsonString();
        if (localFlags)
        {
            // Remote=true skips local rules even when local evaluation is enabled.
            if (flagOptions?.Remote != true)
            {
                // The first question waits for the initial load; caller cancellation ends only
                // this wait, not the refresher.
                await DefinitionsLoaded().WaitAsync(cancellationToken).ConfigureAwait(false);
                // Rechecked because shutdown, opt-out or a pause may have happened during the
                // wait.
                if (!Accepting)
                {
                    return null;
                }
                FlagDefinitions? loaded;
                lock (gate)
                {
                    loaded = definitions;
                }
                // A null from Evaluate falls through to the remote request below.
                if (FlagDefinitions.Evaluate(loaded, only, JsonNode.Parse(body)!.AsObject())
                    is { } evaluated)
                {
                    return evaluated;
                }
            }
        }

        var response = await SendAsync(Contract.Text("routes", "flags"),
            Encoding.UTF8.GetBytes(body), cancellationToken).ConfigureAwait(false);
        if (response.Status == Contract.Number("delivery", "over_cap_status"))
        {
            Pause();
        }
        if (response.Status is < 200 or >= 300)
        {
            return null;
        }
        // A reply without a flags object counts as no answer.
        var parsed = JsonNode.Parse(response.Body ?? "{}") as JsonObject;
        return parsed?["flags"] is JsonObject ? parsed : null;
    }

    // Concurrent answers share one first-refresh await; later refreshes
    // stay off every caller, so a fresh process gets one synchronous GET.
    private Task DefinitionsLoaded()
    {
        lock (gate)
        {
            if (definitionsLoaded is null)
            {
                // RunContinuationsAsynchronously keeps waiting callers from resuming on the
                // refresher's thread when it completes the task.
                var first = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                definitionsLoaded = first.Task;
                _ = Task.Run(() => RefreshDefinitionsAsync(first));
            }
            return definitionsLoaded;
        }
    }

    /// <summary>
    /// Loads, completes the first-load task, then sleeps for the refresh interval, until shutdown.
    /// The finally block completes the task if shutdown arrives before the first load finishes, so
    /// no caller waits forever.
    /// </summary>
    private async Task RefreshDefinitionsAsync(TaskCompletionSource first)
    {
        try
        {
            while (!stop.IsCancellationRequested)
            {
                await LoadDefinitionsAsync().ConfigureAwait(false);
                first.TrySetResult();
                // Cancelling the stop token makes this delay throw, which ends the loop.
                await options.Delay(options.FlagRefreshInterval, stop.Token)
                    .ConfigureAwait(false);
            }
        }
        catch
        {
            // Shutdown ends the refresher; a failed load keeps the
            // previous snapshot and the public call still completes.
        }
        finally
        {
            first.TrySetResult();
        }
    }

    /// <summary>
    /// Fetches definitions with a GET carrying the key as a bearer token. Any failure or
    /// unparseable body leaves the current rule set in place, and a parsed set with a lower Version
    /// is ignored.
    /// </summary>
    private async Task LoadDefinitionsAsync()
    {
        try
        {
            var response = await SendAsync(Contract.Text("routes", "flag_definitions"),
                [], CancellationToken.None, method: "GET",
                authorization: "Bearer " + options.Key).ConfigureAwait(false);
            var next = response.Status is >= 200 and < 300
                ? FlagDefinitions.Parse(JsonNode.Parse(response.Body ?? ""))
                : null;
            if (next is null)
            {
                Log("Mode Metrics could not load flag definitions");
                return;
            }
            lock (gate)
            {
                if (definitions is null || next.Version >= definitions.Version)
                {
                    definitions = next;
                }
            }
        }
        catch
        {
            // Keep serving the previous snapshot; network detail never
            // reaches the customer.
            Log("Mode Metrics could not load flag definitions");
        }
    }

    /// <summary>
    /// Each body is deep-cloned because queued items keep their nodes and a node can have only one
    /// parent.
    /// </summary>
    private byte[] Envelope(IEnumerable<Item> items) => Encoding.UTF8.GetBytes(new JsonObject
    {
        ["key"] = options.Key,
        ["sent_at"] = Timestamp(options.Now()),
        ["batch"] = new JsonArray(items.Select(x => x.Body.DeepClone()).ToArray()),
    }.ToJsonString());

    /// <summary>
    /// Maps a status to an outcome: the over-capacity status pauses, 2xx is done, and statuses
    /// below 400, 5xx or listed retry statuses retry. Other 4xx drop. Status 0, used for transport
    /// failures, therefore retries.
    /// </summary>
    internal static string ResponseAction(int status)
    {
        if (status == Contract.Number("delivery", "over_cap_status"))
        {
            return "pause";
        }

        if (status is >= 200 and < 300)
        {
            return "done";
        }

        return status < 400 || status >= 500
            || Contract.At("delivery", "retry_statuses").AsArray()
                .Any(x => x!.GetValue<int>() == status)
                ? "retry" : "drop";
    }

    /// <summary>
    /// A numeric Retry-After on 429 or 503 wins, capped at max_retry_after_ms, so "2.5" waits 2500
    /// ms. Otherwise the delay doubles per attempt from the minimum, with the exponent clamped at
    /// 30, and is capped before and after jitter. With a minimum of 1000 and attempt 3, the base is
    /// 8000 ms before jitter.
    /// </summary>
    internal static TimeSpan AppRetryDelay(int attempt, MetricsResponse response, double random)
    {
        if (response.Status is 429 or 503 && double.TryParse(response.RetryAfter,
            NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds)
            && double.IsFinite(seconds) && seconds >= 0)
        {
            return TimeSpan.FromMilliseconds(Math.Min(
                seconds * 1000,
                Contract.Number("delivery", "max_retry_after_ms")));
        }

        var minimum = Contract.Number("app", "delivery", "backoff_min_ms");
        var maximum = Contract.Number("app", "delivery", "backoff_max_ms");
        var delay = Math.Min(
            maximum,
            minimum * Math.Pow(2d, Math.Clamp(attempt, 0, 30)));
        return TimeSpan.FromMilliseconds(Math.Min(
            maximum,
            delay * (1 + Math.Clamp(random, 0, 1)
                * Contract.At("delivery", "backoff_jitter").GetValue<double>())));
    }

    /// <summary>
    /// Uses the same Retry-After rule, otherwise the backoff table entry for the attempt, repeating
    /// the last entry. With an entry of 1000, jitter 0.2 and random 0.5, the wait is 1100 ms.
    /// </summary>
    internal static TimeSpan RetryDelay(int attempt, MetricsResponse response, double random)
    {
        if (response.Status is 429 or 503 && double.TryParse(response.RetryAfter,
            NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds)
            && double.IsFinite(seconds) && seconds >= 0)
        {
            return TimeSpan.FromMilliseconds(Math.Min(
                seconds * 1000,
                Contract.Number("delivery", "max_retry_after_ms")));
        }

        var values = Contract.At("delivery", "backoff_ms").AsArray();
        return TimeSpan.FromMilliseconds(values[Math.Min(attempt, values.Count - 1)]!
            .GetValue<double>() * (1 + Math.Clamp(random, 0, 1)
                * Contract.At("delivery", "backoff_jitter").GetValue<double>()));
    }

    /// <summary>
    /// Sends one request through the transport, bounded by the caller's token, shutdown and the
    /// configured timeout.
    /// </summary>
    private async Task<MetricsResponse> SendAsync(string route, byte[] bytes,
        CancellationToken cancellationToken, string method = "POST",
        string? authorization = null)
    {
        // Bodies of GET requests are never compressed; others are gzipped once they reach
        // compress_min_bytes.
        var compressed = method != "GET"
            && bytes.Length >= Contract.Number("delivery", "compress_min_bytes");
        if (compressed)
        {
            using var stream = new MemoryStream();
            using (var gzip = new System.IO.Compression.GZipStream(
                stream, System.IO.Compression.CompressionLevel.Fastest, true))
            {
                gzip.Write(bytes);
            }

            bytes = stream.ToArray();
        }

        // Linked to shutdown as well, so every request ends when the client stops.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken, stop.Token);
        timeout.CancelAfter(options.Timeout);
        // The route is appended to the host path without its trailing slash, so a host path /api/
        // with a route /x gives /api/x.
        var request = new MetricsRequest(new Uri(host,
                    host.AbsolutePath.TrimEnd('/') + route), bytes, compressed,
                options.UserAgent ?? $"{Contract.Library}/{Version}")
        {
            Method = method,
            Authorization = authorization,
        };
        // WaitAsync returns on cancellation even if the transport ignores the token.
        return await transport.SendAsync(request, timeout.Token)
            .WaitAsync(timeout.Token).ConfigureAwait(false);
    }

    /// <summary>
    /// Pausing stops new intake through Accepting and stops delivery in ReadAsync until the pause
    /// time passes.
    /// </summary>
    private void Pause()
    {
        lock (gate)
        {
            pauseUntil = options.Now().AddMilliseconds(
                Contract.Number("delivery", "over_cap_pause_ms"));
        }
    }

    /// <summary>
    /// Must be called under the lock. A waiter completes once no queued item has a sequence at or
    /// below its own. With a waiter at 5 and items 4 and 6 queued, it completes after 4 leaves.
    /// Walking backwards keeps removals from skipping entries.
    /// </summary>
    private void CompleteWaiters()
    {
        for (var index = waiters.Count - 1; index >= 0; index--)
        {
            if (!queue.Any(x => x.Sequence <= waiters[index].Sequence))
            {
                waiters[index].Completion.TrySetResult();
                waiters.RemoveAt(index);
            }
        }
    }

    /// <summary>
    /// For each wake-up, sends batches until the queue is empty, paused, opted out or shutting
    /// down. Each batch is removed from the queue once its send loop ends, whatever the outcome. On
    /// exit it clears the queue so no flush waits forever.
    /// </summary>
    private async Task ReadAsync()
    {
        try
        {
            await foreach (var _ in signals.Reader.ReadAllAsync(stop.Token).ConfigureAwait(false))
            {
                while (!stop.IsCancellationRequested)
                {
                    Item[] items;
                    byte[] envelope;
                    lock (gate)
                    {
                        // Items stay queued; the next signal after the pause retries them.
                        if (queue.Count == 0 || options.Now() < pauseUntil || optedOut)
                        {
                            break;
                        }

                        // Identity updates go first whenever any is queued. With events then an
                        // identify queued, the identify is sent first.
                        var identityRoute = Contract.Text("routes", "identity");
                        var route = queue.Any(x => x.Route == identityRoute)
                            ? identityRoute : queue.First!.Value.Route;
                        var selected = new List<Item>();
                        // Size starts at an empty envelope; each item adds its body bytes plus a
                        // comma after the first. With a 100-byte empty envelope, a limit of 1000,
                        // and items of 500 and 450, the second makes 1051 and starts the next
                        // batch.
                        var total = Envelope([]).Length;
                        foreach (var item in queue.Where(x => x.Route == route))
                        {
                            var encoded = Encoding.UTF8.GetByteCount(item.Body.ToJsonString())
                                + (selected.Count > 0 ? 1 : 0);
                            if (total + encoded > options.MaxBatchBytes)
                            {
                                // A lone item larger than the limit is still taken, so the size
                                // check below can drop it instead of blocking the queue.
                                if (selected.Count == 0)
                                {
                                    selected.Add(item);
                                }
                                break;
                            }

                            selected.Add(item);
                            total += encoded;
                            if (selected.Count == Contract.Number("limits", "max_batch_events"))
                            {
                                break;
                            }
                        }

                        items = selected.ToArray();
                    }

                    if (items.Length == 0)
                    {
                        break;
                    }

                    envelope = Envelope(items);
                    // Too large even after selection, so the batch is counted as dropped and
                    // removed without sending.
                    if (envelope.Length > options.MaxBatchBytes)
                    {
                        Interlocked.Add(ref dropped, items.Length);
                    }
                    else
                    {
                        var attempt = 0;
                        while (true)
                        {
                            lock (gate)
                            {
                                // Stops when opted out or when none of the batch is still queued,
                                // as after ClearQueue or trimming.
                                if (optedOut || !items.Any(queue.Contains))
                                {
                                    break;
                                }
                            }

                            MetricsResponse response;
                            try
                            {
                                response = await SendAsync(items[0].Route, envelope,
                                    stop.Token).ConfigureAwait(false);
                            }
                            catch (OperationCanceledException) when (stop.IsCancellationRequested)
                            {
                                throw;
                            }
                            catch
                            {
                                response = new MetricsResponse(0);
                            }

                            var action = ResponseAction(response.Status);
                            // The pause applies to the whole client, and this batch counts as
                            // dropped.
                            if (action == "pause")
                            {
                                Pause();
                                Interlocked.Add(ref dropped, items.Length);
                                break;
                            }

                            if (action != "retry")
                            {
                                // Rejected batches are logged and added to DroppedCount.
                                if (action == "drop")
                                {
                                    Log("Mode Metrics dropped a rejected batch");
                                    Interlocked.Add(ref dropped, items.Length);
                                }
                                break;
                            }

                            // App clients retry without limit. Otherwise MaxRetries 2 allows three
                            // sends: after the third retry answer, attempt is 2 and the batch is
                            // dropped.
                            if (!options.App && attempt >= options.MaxRetries)
                            {
                                Log("Mode Metrics dropped a batch after retries");
                                Interlocked.Add(ref dropped, items.Length);
                                break;
                            }

                            // The delay uses the stop token, so shutdown cuts a long Retry-After
                            // short.
                            await options.Delay(options.App
                                    ? AppRetryDelay(
                                        attempt,
                                        response,
                                        options.Random())
                                    : RetryDelay(
                                        attempt,
                                        response,
                                        options.Random()),
                                stop.Token).ConfigureAwait(false);
                            attempt++;
                        }
                    }

                    // Removal by item identity leaves anything queued during the send in place.
                    lock (gate)
                    {
                        foreach (var item in items)
                        {
                            queue.Remove(item);
                        }

                        CompleteWaiters();
                    }

                    Changed();
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Normal shutdown.
        }
        catch
        {
            Log("Mode Metrics delivery stopped");
        }
        finally
        {
            // Runs after shutdown or a crash of the loop, so pending flush calls return.
            lock (gate)
            {
                queue.Clear();
                CompleteWaiters();
            }
        }
    }

    /// <summary>
    /// Completes once everything queued before the call has left the queue, by delivery or by
    /// discarding. Caller cancellation stops only the waiting, and errors never escape.
    /// </summary>
    public Task FlushAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            lock (gate)
            {
                if (queue.Count == 0 || stop.IsCancellationRequested)
                {
                    return Task.CompletedTask;
                }

                var waiter = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                // The current sequence marks the last item this flush covers.
                waiters.Add(new Waiter(sequence, waiter));
                signals.Writer.TryWrite(true);
                return AwaitSafe(waiter.Task, cancellationToken);
            }
        }
        catch
        {
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Swallows every exception from the awaited task, including cancellation of the wait.
    /// </summary>
    private static async Task AwaitSafe(Task task, CancellationToken token)
    {
        try
        {
            await task.WaitAsync(token).ConfigureAwait(false);
        }
        catch
        {
            // A caller cancellation does not stop background delivery
            // and must not escape the public method.
        }
    }

    /// <summary>
    /// Sets closed at once so new calls are rejected, and starts one shutdown task; later calls
    /// return the same task and ignore their timeout.
    /// </summary>
    public Task ShutdownAsync(TimeSpan? timeout = null)
    {
        lock (gate)
        {
            closed = true;
            return shutdown ??= Task.Run(() => ShutdownCoreAsync(timeout ?? TimeSpan.FromMilliseconds(
                Contract.Number("delivery", "shutdown_timeout_ms"))));
        }
    }

    private async Task ShutdownCoreAsync(TimeSpan timeout)
    {
        try
        {
            try
            {
                lock (gate)
                {
                    closed = true;
                }

                timer?.Dispose();
                // A negative timeout becomes zero, which cancels the flush wait immediately.
                using var shutdown = new CancellationTokenSource(timeout > TimeSpan.Zero ? timeout : TimeSpan.Zero);
                await FlushAsync(shutdown.Token).ConfigureAwait(false);
            }
            catch
            {
                // FlushAsync already guards this, keep cancellation local.
            }
        }
        finally
        {
            // Cancelled only after the flush, so queued items get their chance first. Completing
            // the channel and awaiting the worker makes the transport idle before it is disposed.
            stop.Cancel();
            signals.Writer.TryComplete();
            await AwaitSafe(worker, CancellationToken.None).ConfigureAwait(false);
            if (ownsTransport && transport is IDisposable disposable)
            {
                disposable.Dispose();
            }
        }
    }

    /// <summary>
    /// Delegates to ShutdownAsync, so disposing after shutdown reuses the same task.
    /// </summary>
    public ValueTask DisposeAsync() => new(ShutdownAsync());

    /// <summary>
    /// A queued payload with its route and ordering sequence; a flush waiter holds the sequence it
    /// waits past.
    /// </summary>
    private sealed record Item(long Sequence, string Route, JsonObject Body);
    private sealed record Waiter(long Sequence, TaskCompletionSource Completion);
}
