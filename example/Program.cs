// Runs each public job of the library once against the host given as the first argument.
// Usage: dotnet run --project example -- HOST [msk_KEY]
using Mode.Metrics;

// The host argument is required, and the indexer throws when the program is started with no
// arguments.
var host = args[0];
var localKey = args.Length > 1 ? args[1] : "msk_example";
// HttpLogs set to "all" is the same setting JobTests uses before CompleteRequest produces an
// http_request event.
var client = new MetricsClient(new MetricsOptions { Key = "example_key", Host = host, HttpLogs = "all" });

client.Register(new { plan = "pro" });
client.RegisterOnce(new { plan = "free", first_seen = "2026-12-24" });
// Registered and then removed on the next line, so the test of this pair expects no later event to
// carry "temporary".
client.Register(new { temporary = true });
client.Unregister("temporary");
// The api_key property is expected to be removed from the sent properties, while the groups map
// travels with the event.
client.Capture("user-1", "signed_up", new { source = "ad", api_key = "hidden" },
    new CaptureOptions { Groups = new Dictionary<string, string> { ["company"] = "acme" } });
client.Identify("user-1", new PersonProperties { Set = new { name = "Ada" }, SetOnce = new { signup = "web" }, Unset = ["legacy"] });
client.Set("user-1", new { email = "ada@example.com" });
client.SetOnce("user-1", new { first_plan = "pro" });
client.Unset("user-1", ["old_plan"]);
client.Alias("user-1", "anon-42");
client.GroupIdentify("company", "acme", new PersonProperties { Set = new { seats = 12 } });
client.CaptureException(new InvalidOperationException("payment failed"), "user-1");

var request = new HttpRequestInfo
{
    Method = "POST",
    Path = "/checkout",
    Host = "shop.example",
    Url = "https://shop.example/checkout?token=secret&step=2",
    Cookie = "mode_metrics=" + Uri.EscapeDataString("{\"distinct_id\":\"user-1\",\"session\":[\"session-7\"]}"),
    Headers = new Dictionary<string, string> { ["User-Agent"] = "Mozilla/5.0", ["Referer"] = "https://shop.example/cart" },
};
// Inside this scope a capture with a null distinct id takes the id and session from the request's
// mode_metrics cookie. RegisterForSession properties join captures made here.
client.WithContext(RequestScope.FromRequest(request), () =>
{
    client.RegisterForSession(new { cart = "3 items" });
    client.Capture(null!, "checkout_started");
    client.CompleteRequest(request, 200, 12.5, "text/html", 2048);
});
// Flushing here matters, because OptOut below also discards events that are still queued.
await client.FlushAsync();

client.OptOut();
client.Capture("user-1", "not_sent_while_opted_out");
client.OptIn();
// Reset clears the registered super properties, so "after_reset" is sent without plan.
client.Reset();
client.Capture("user-1", "after_reset");

var local = new MetricsClient(new MetricsOptions { Key = localKey, Host = host, LocalFlags = true });
// Three runs: the main client asks the service, the msk_ client answers from fetched definitions,
// and Remote = true makes that same client ask the service.
foreach (var (name, metrics, options) in new[] { ("remote", client, new FlagOptions()), ("local", local, new FlagOptions()), ("local client, Remote = true", local, new FlagOptions { Remote = true }) })
{
    Console.WriteLine($"{name} flags: {(await metrics.FlagsAsync("user-1", options)).ToJsonString()}");
    Console.WriteLine($"{name} flag pricing-page: {await metrics.FlagAsync("pricing-page", "user-1", options)}");
    // The payload can be null, so its JSON is only printed when one exists.
    Console.WriteLine($"{name} payload new-checkout: {(await metrics.FlagPayloadAsync("new-checkout", "user-1", options))?.ToJsonString()}");
}

await client.FlushAsync();
await client.ShutdownAsync();
await local.ShutdownAsync();
// DroppedCount counts items lost to a full queue, a refused batch or an over-capacity answer.
Console.WriteLine($"dropped: {client.DroppedCount}");
