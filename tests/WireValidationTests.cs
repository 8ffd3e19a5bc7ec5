/*
 * Sends one real event through a recording transport and checks that it passes
 * WireValidation.Event. Each case then corrupts a single field, and both validation and
 * EnqueueBody must reject the result.
 */
using System.Text.Json.Nodes;

namespace Mode.Metrics.Tests;

public class WireValidationTests
{
    /// <summary>
    /// Each path has at most one dot. The url value is one byte over the contract limit.
    /// </summary>
    public static TheoryData<string, JsonNode?> Faults => new()
    {
        { "distinct_id", "anonymous" },
        { "event_id", Guid.NewGuid().ToString() },
        { "timestamp", "2024-01-01T00:00:00" },
        { "session_id", " " },
        { "groups", new JsonObject { ["company"] = "null" } },
        { "context.platform", "ios" },
        { "context.url", new string('u', Contract.Number("limits", "max_url_bytes") + 1) },
        { "consent", new JsonObject { ["ads"] = 1 } },
        { "cookieless", 1 },
        { "properties", null },
    };

    [Theory]
    [MemberData(nameof(Faults))]
    public async Task EventRejectsABadField(string path, JsonNode? value)
    {
        var transport = new Recorder();
        var client = transport.Client();
        client.Capture("user-1", "e");
        await client.FlushAsync();
        var wire = transport.Items("events")[0];
        Assert.True(WireValidation.Event(wire));

        var parts = path.Split('.');
        var owner = parts.Length == 2 ? wire[parts[0]]!.AsObject() : wire;
        // DeepClone keeps the case's node unparented, since a JsonNode can belong to only one
        // parent.
        owner[parts[^1]] = value?.DeepClone();
        Assert.False(WireValidation.Event(wire));
        Assert.False(client.EnqueueBody(Recorder.Route("events"), wire));
    }
}
