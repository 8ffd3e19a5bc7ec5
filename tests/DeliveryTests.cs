/*
 * Exercises the delivery path of MetricsClient through the recording transport. It covers
 * status-to-action mapping, retry delays, retrying or dropping batches, the over-capacity pause,
 * gzip from a size threshold, the bounded queue, the BeforeSend hook and definitions version
 * ordering. The Delay and Now options replace real waiting and the clock, so each test runs
 * without sleeping.
 */
using System.Text.Json.Nodes;

namespace Mode.Metrics.Tests;

public class DeliveryTests
{
    /// <summary>
    /// xUnit builds a new instance per test, so each test gets its own recording transport and
    /// request list.
    /// </summary>
    private readonly Recorder transport = new();

    /// <summary>
    /// Status 529 pauses intake. Status 0 (no response), a redirect, a timeout and a server error
    /// retry. A plain 400 drops the batch.
    /// </summary>
    [Theory]
    [InlineData(200, "done")]
    [InlineData(529, "pause")]
    [InlineData(0, "retry")]
    [InlineData(302, "retry")]
    [InlineData(408, "retry")]
    [InlineData(500, "retry")]
    [InlineData(400, "drop")]
    public void ResponseActionMapsStatuses(int status, string action)
        => Assert.Equal(action, MetricsClient.ResponseAction(status));

    /// <summary>
    /// Traced rows: Retry-After "2.5" on 429 gives 2500 ms, and "3600" on 503 is capped at 60000.
    /// On 500 the header is ignored and attempt 0 gives 1000. The unreadable "soon" falls back to
    /// attempt 1 with random 0.5, giving 2200. Attempt 9 gives 4000.
    /// </summary>
    [Theory]
    [InlineData(429, "2.5", 0, 0, 2500)]
    [InlineData(503, "3600", 0, 0, 60000)]
    [InlineData(500, "2.5", 0, 0, 1000)]
    [InlineData(429, "soon", 1, 0.5, 2200)]
    [InlineData(500, null, 9, 0, 4000)]
    public void RetryDelayHonoursRetryAfterElseTheBackoffTable(int status, string? retryAfter, int attempt, double random, double milliseconds)
        => Assert.Equal(milliseconds, MetricsClient.RetryDelay(attempt, new MetricsResponse(status, retryAfter), random).TotalMilliseconds);

    /// <summary>
    /// Both captures travel in one batch, so sends counts requests and dropped counts items. A 400
    /// drops both at once. 500, 0, 200 succeeds on the third send. Four 500s use the first send
    /// plus MaxRetries 3 and then drop both.
    /// </summary>
    [Theory]
    [InlineData(new[] { 400 }, 1, 2)]
    [InlineData(new[] { 500, 0, 200 }, 3, 0)]
    [InlineData(new[] { 500, 500, 500, 500 }, 4, 2)]
    public async Task BatchOutcomesRetryOrDrop(int[] statuses, int sends, int dropped)
    {
        var answers = new Queue<int>(statuses);
        transport.Answer = _ => new(answers.Dequeue());
        // A completed Delay removes the real waits between retries.
        var client = transport.Client(o => { o.MaxRetries = 3; o.Delay = (_, _) => Task.CompletedTask; });
        client.Capture("user-1", "a");
        client.Capture("user-1", "b");
        await client.FlushAsync();

        Assert.Equal(sends, transport.Requests.Count);
        Assert.Equal(dropped, client.DroppedCount);
        Assert.Equal(0, client.QueueCount);
    }

    [Fact]
    public async Task OverCapacityDropsTheBatchAndPausesIntakeUntilThePauseEnds()
    {
        var now = DateTimeOffset.UtcNow;
        transport.Answer = _ => new(Contract.Number("delivery", "over_cap_status"));
        // A fixed clock lets the test step past the pause exactly.
        var client = transport.Client(o => o.Now = () => now);
        client.Capture("user-1", "a");
        await client.FlushAsync();
        Assert.Equal(1, client.DroppedCount);
        Assert.True(client.Paused);

        // During the pause a capture is not queued at all.
        client.Capture("user-1", "during");
        Assert.Equal(0, client.QueueCount);
        // Advancing by exactly the pause length is enough for intake to accept events again.
        now = now.AddMilliseconds(Contract.Number("delivery", "over_cap_pause_ms"));
        client.Capture("user-1", "after");
        Assert.Equal(1, client.QueueCount);
    }

    [Fact]
    public async Task BodiesAreGzippedFromCompressMinBytes()
    {
        var client = transport.Client();
        client.Capture("user-1", "small");
        await client.FlushAsync();
        // The text alone is compress_min_bytes characters long, so this body reaches the threshold
        // while the first body does not.
        client.Capture("user-1", "large", new { text = new string('x', Contract.Number("delivery", "compress_min_bytes")) });
        await client.FlushAsync();

        // The Gzip flag is read per request in sending order. Items decompresses bodies, so the
        // second event can still be read.
        Assert.Equal([false, true], transport.Requests.Select(r => r.Gzip));
        Assert.Equal("large", transport.Items("events")[1]["event"]!.GetValue<string>());
    }

    [Fact]
    public async Task AFullQueueDropsTheOldestItem()
    {
        // With MaxQueue 2 the third capture evicts "a", the oldest, and counts one drop.
        var client = transport.Client(o => o.MaxQueue = 2);
        foreach (var name in new[] { "a", "b", "c" }) client.Capture("user-1", name);
        await client.FlushAsync();

        Assert.Equal(1, client.DroppedCount);
        Assert.Equal(["b", "c"], transport.Items("events").Select(x => x["event"]!.GetValue<string>()));
    }

    [Fact]
    public async Task BeforeSendMayDropOrRewriteButItsResultIsRevalidatedAndCleaned()
    {
        // The hook returns null for "drop". For "broken" it returns an item without the required
        // fields, which validation rejects. Otherwise it adds a secret-looking key that must be
        // stripped after the hook.
        var client = transport.Client(o => o.BeforeSend = wire =>
        {
            if (wire["event"]!.GetValue<string>() == "drop") return null;
            if (wire["event"]!.GetValue<string>() == "broken") return new JsonObject { ["event"] = "broken" };
            wire["properties"]!["auth_token"] = "t";
            return wire;
        });
        foreach (var name in new[] { "drop", "broken", "kept" }) client.Capture("user-1", name);
        await client.FlushAsync();

        var item = Assert.Single(transport.Items("events"));
        Assert.Equal("kept", item["event"]!.GetValue<string>());
        Assert.Null(item["properties"]!["auth_token"]);
    }

    [Fact]
    public async Task ALowerDefinitionsVersionIsIgnored()
    {
        var versions = new Queue<string>(["{\"version\":2,\"project_id\":\"p\",\"flags\":[{\"key\":\"f\",\"value\":\"v2\"}]}",
            "{\"version\":1,\"project_id\":\"p\",\"flags\":[{\"key\":\"f\",\"value\":\"v1\"}]}"]);
        // Each definitions request takes the next body, so the first fetch gets version 2 and the
        // poll gets version 1.
        transport.Answer = _ => new(200, null, versions.Dequeue());
        var waits = 0;
        var client = transport.Client(o =>
        {
            o.Key = "msk_test";
            o.LocalFlags = true;
            // The first wait finishes at once, so exactly one poll follows. Later waits block
            // until the token is cancelled at shutdown.
            o.Delay = (_, token) => Interlocked.Increment(ref waits) == 1 ? Task.CompletedTask : Task.Delay(Timeout.Infinite, token);
        });

        Assert.Equal("v2", (await client.FlagAsync("f", "user-1"))!.GetValue<string>());
        // A second wait means the version 1 poll has been answered and processed.
        Assert.True(SpinWait.SpinUntil(() => Volatile.Read(ref waits) == 2, 5000));
        Assert.Equal("v2", (await client.FlagAsync("f", "user-1"))!.GetValue<string>());
        // Two requests in all, both definitions fetches, so neither FlagAsync asked the service.
        Assert.Equal(2, transport.Requests.Count);
        await client.ShutdownAsync();
    }
}
