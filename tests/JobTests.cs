/*
 * Drives each public job of MetricsClient against the recording transport and checks what reaches
 * the events or identity route. Most tests build a client with Recorder.Client, call the job,
 * await FlushAsync so the queue is delivered, then read the decoded batch items through
 * Recorder.Items. Flag tests script Answer to play the service instead.
 */
using System.Text.Json.Nodes;

namespace Mode.Metrics.Tests;

/// <summary>One test a public job, through MetricsClient as a caller uses it.</summary>
public class JobTests
{
    /// <summary>
    /// A fresh recorder per test, because xUnit creates one class instance per test.
    /// </summary>
    private readonly Recorder transport = new();

    [Fact]
    public async Task CaptureSendsACleanedEventWithGroups()
    {
        var client = transport.Client();
        client.Capture("user-1", "signed_up", new { source = "ad", api_key = "k" },
            new CaptureOptions { Groups = new Dictionary<string, string> { ["company"] = "acme" } });
        await client.FlushAsync();

        var request = Assert.Single(transport.Requests);
        // The client key travels inside the JSON envelope, not as a header.
        Assert.Equal("test_key", Recorder.Body(request)["key"]!.GetValue<string>());
        var item = Assert.Single(transport.Items("events"));
        Assert.Equal("signed_up", item["event"]!.GetValue<string>());
        Assert.Equal("user-1", item["distinct_id"]!.GetValue<string>());
        Assert.Equal("ad", item["properties"]!["source"]!.GetValue<string>());
        Assert.Null(item["properties"]!["api_key"]);
        Assert.Equal("acme", item["groups"]!["company"]!.GetValue<string>());
        // A plain capture with no request scope reports the "server" platform.
        Assert.Equal("server", item["context"]!["platform"]!.GetValue<string>());
        Assert.True(WireValidation.Event(item));
    }

    [Fact]
    public async Task IdentifyAndPersonPropertyCallsGoToTheIdentityRoute()
    {
        var client = transport.Client();
        // The third argument becomes anonymous_id on the identify item.
        client.Identify("user-1", new PersonProperties { Set = new { name = "Ada" } }, "anon-1");
        client.Set("user-1", new { plan = "pro" });
        client.SetOnce("user-1", new { first = "web" });
        // The empty name is left out, so only "old" is sent.
        client.Unset("user-1", ["old", ""]);
        await client.FlushAsync();

        var items = transport.Items("identity");
        // All four calls become identify items. Each carries its changes in set, set_once or unset
        // at the top level of the item.
        Assert.Equal(4, items.Count);
        Assert.All(items, x => Assert.Equal("identify", x["type"]!.GetValue<string>()));
        Assert.Equal("anon-1", items[0]["anonymous_id"]!.GetValue<string>());
        Assert.Equal("Ada", items[0]["set"]!["name"]!.GetValue<string>());
        Assert.Equal("pro", items[1]["set"]!["plan"]!.GetValue<string>());
        Assert.Equal("web", items[2]["set_once"]!["first"]!.GetValue<string>());
        Assert.Equal("[\"old\"]", items[3]["unset"]!.ToJsonString());
    }

    [Fact]
    public async Task AliasSendsBothIdsAndDropsAnInvalidOne()
    {
        var client = transport.Client();
        client.Alias("user-1", "anon-1");
        // "undefined" is refused as an id, so only the first alias is sent. previous_id holds the
        // second argument.
        client.Alias("user-1", "undefined");
        await client.FlushAsync();

        var item = Assert.Single(transport.Items("identity"));
        Assert.Equal("alias", item["type"]!.GetValue<string>());
        Assert.Equal("anon-1", item["previous_id"]!.GetValue<string>());
    }

    [Fact]
    public async Task GroupIdentifySendsTheGroupAndItsProperties()
    {
        var client = transport.Client();
        client.GroupIdentify("company", "acme", new PersonProperties { Set = new { seats = 3 } });
        await client.FlushAsync();

        var item = Assert.Single(transport.Items("identity"));
        Assert.Equal("group", item["type"]!.GetValue<string>());
        Assert.Equal("acme", item["group_key"]!.GetValue<string>());
        Assert.Equal(3, item["set"]!["seats"]!.GetValue<int>());
        // A group item is keyed by group_key and carries no distinct_id.
        Assert.Null(item["distinct_id"]);
    }

    [Fact]
    public async Task CaptureExceptionSendsTheErrorUnderTheExceptionEvent()
    {
        var client = transport.Client(o => o.Release = "1.2");
        // No distinct id is passed here, yet the event carries one that Contract.ValidId accepts.
        client.CaptureException(new InvalidOperationException("failed for ada@example.com"));
        await client.FlushAsync();

        var item = Assert.Single(transport.Items("events"));
        Assert.Equal(Contract.Event("exception"), item["event"]!.GetValue<string>());
        Assert.Equal("InvalidOperationException", item["properties"]!["type"]!.GetValue<string>());
        // The email in the exception message is masked as in Cleaner.Text.
        Assert.Equal("failed for [email]", item["properties"]!["message"]!.GetValue<string>());
        Assert.Equal("1.2", item["properties"]!["release"]!.GetValue<string>());
        Assert.True(Contract.ValidId(item["distinct_id"]!.GetValue<string>()));
    }

    [Fact]
    public async Task SuperPropertiesJoinEveryEventUntilReset()
    {
        var client = transport.Client();
        // Trace: plan "a" is registered. RegisterOnce keeps "a" but adds region "eu". Then
        // "temporary" is removed.
        client.Register(new { plan = "a", temporary = 1 });
        client.RegisterOnce(new { plan = "b", region = "eu" });
        client.Unregister("temporary");
        // The event's own region "us" wins over the registered "eu".
        client.Capture("user-1", "first", new { region = "us" });
        // Reset clears registered properties, so "second" has no plan.
        client.Reset();
        client.Capture("user-1", "second");
        await client.FlushAsync();

        var items = transport.Items("events");
        Assert.Equal("a", items[0]["properties"]!["plan"]!.GetValue<string>());
        Assert.Equal("us", items[0]["properties"]!["region"]!.GetValue<string>());
        Assert.Null(items[0]["properties"]!["temporary"]);
        Assert.Null(items[1]["properties"]!["plan"]);
    }

    [Fact]
    public async Task OptOutDiscardsQueuedAndNewEventsUntilOptIn()
    {
        var client = transport.Client();
        client.Capture("user-1", "queued");
        // OptOut also discards "queued", which was captured before it.
        client.OptOut();
        client.Capture("user-1", "while_out");
        client.OptIn();
        client.Capture("user-1", "after");
        await client.FlushAsync();

        Assert.Equal("after", Assert.Single(transport.Items("events"))["event"]!.GetValue<string>());
    }

    [Fact]
    public async Task WithContextGivesCapturesTheRequestIdentityAndProperties()
    {
        var client = transport.Client();
        // The mode_metrics cookie is found among other cookies. Route is a delegate that gives the
        // route template.
        var request = new HttpRequestInfo
        {
            Method = "POST", Path = "/pay", Host = "shop.test", Url = "https://shop.test/pay?token=t&step=2",
            Cookie = "other=1; mode_metrics=" + Uri.EscapeDataString("{\"distinct_id\":\"user-1\",\"session\":[\"s-1\"]}"),
            Headers = new Dictionary<string, string> { ["User-Agent"] = "Mozilla/5.0" },
            Route = () => "/pay/{id}",
        };
        client.WithContext(RequestScope.FromRequest(request), () =>
        {
            client.RegisterForSession(new { cart = 2 });
            // A null distinct id is filled from the cookie, and the session id from its session
            // array.
            client.Capture(null!, "paid");
        });
        await client.FlushAsync();

        var item = Assert.Single(transport.Items("events"));
        Assert.Equal("user-1", item["distinct_id"]!.GetValue<string>());
        Assert.Equal("s-1", item["session_id"]!.GetValue<string>());
        // The token parameter is stripped from the URL, while step is kept.
        Assert.Equal("https://shop.test/pay?step=2", item["context"]!["url"]!.GetValue<string>());
        Assert.Equal("/pay/{id}", item["properties"]![Contract.Property("http_route")]!.GetValue<string>());
        Assert.Equal("POST", item["properties"]![Contract.Property("http_method")]!.GetValue<string>());
        Assert.Equal(2, item["properties"]!["cart"]!.GetValue<int>());
    }

    [Fact]
    public async Task CompleteRequestLogsTheRequestCookielessWithoutAnId()
    {
        var client = transport.Client(o => o.HttpLogs = "all");
        var request = new HttpRequestInfo { Path = "/home", Headers = new Dictionary<string, string> { ["User-Agent"] = "Mozilla/5.0" } };
        // A negative duration is sent as 0.
        client.CompleteRequest(request, 404, -3, "text/html", 512);
        // This second request, a stylesheet path with no headers, produces no event.
        client.CompleteRequest(new HttpRequestInfo { Path = "/site.css" }, 200, 1);
        await client.FlushAsync();

        var item = Assert.Single(transport.Items("events"));
        Assert.Equal(Contract.Event("http_request"), item["event"]!.GetValue<string>());
        Assert.Equal(404, item["properties"]![Contract.Property("http_status")]!.GetValue<int>());
        Assert.Equal(0, item["properties"]![Contract.Property("http_duration_ms")]!.GetValue<double>());
        Assert.Equal(512, item["properties"]![Contract.Property("http_response_bytes")]!.GetValue<long>());
        // The logged request is marked cookieless "visitor" and reports the "web" platform.
        Assert.Equal("visitor", item["cookieless"]!.GetValue<string>());
        Assert.Equal("web", item["context"]!["platform"]!.GetValue<string>());
    }

    [Fact]
    public async Task RemoteFlagsAskTheService()
    {
        // Every request gets the same service answer.
        transport.Answer = _ => new(200, null, "{\"flags\":{\"beta\":\"b\"},\"payloads\":{\"beta\":{\"x\":1}}}");
        var client = transport.Client();
        var groups = new FlagOptions { Groups = new Dictionary<string, string> { ["company"] = "acme" } };

        Assert.Equal("b", (await client.FlagsAsync("user-1", groups))["beta"]!.GetValue<string>());
        Assert.Equal("b", (await client.FlagAsync("beta", "user-1"))!.GetValue<string>());
        Assert.Equal("{\"x\":1}", (await client.FlagPayloadAsync("beta", "user-1"))!.ToJsonString());
        // A key missing from the answer reads as false, not null.
        Assert.False((await client.FlagAsync("missing", "user-1"))!.GetValue<bool>());

        // Requests[0] is the FlagsAsync call, so its body carries the groups.
        var question = Recorder.Body(transport.Requests[0]);
        Assert.Equal(Recorder.Route("flags"), transport.Requests[0].Uri.AbsolutePath);
        Assert.Equal("user-1", question["distinct_id"]!.GetValue<string>());
        Assert.Equal("acme", question["groups"]!["company"]!.GetValue<string>());
    }

    [Fact]
    public async Task LocalFlagsAnswerFromDefinitionsAndRemoteAsksTheService()
    {
        // The GET for definitions and the POST question are answered differently, showing which
        // path produced each value.
        transport.Answer = r => r.Method == "GET"
            ? new(200, null, "{\"project_id\":\"p\",\"flags\":[{\"key\":\"beta\",\"value\":\"local\"}]}")
            : new(200, null, "{\"flags\":{\"beta\":\"remote\"}}");
        var client = transport.Client(o => { o.Key = "msk_test"; o.LocalFlags = true; });

        Assert.Equal("local", (await client.FlagAsync("beta", "user-1"))!.GetValue<string>());
        // A single GET after the first FlagAsync shows the value came from definitions, fetched
        // with the key as a Bearer token.
        var get = Assert.Single(transport.Requests);
        Assert.Equal("GET", get.Method);
        Assert.Equal("Bearer msk_test", get.Authorization);
        Assert.Equal(Recorder.Route("flag_definitions"), get.Uri.AbsolutePath);

        // Remote = true sends a POST question even though definitions are loaded.
        Assert.Equal("remote", (await client.FlagAsync("beta", "user-1", new FlagOptions { Remote = true }))!.GetValue<string>());
        Assert.Equal("POST", transport.Requests[^1].Method);
        await client.ShutdownAsync();
    }

    [Fact]
    public async Task FlushAsyncSendsIdentityBeforeEventsAndWaitsForDelivery()
    {
        var client = transport.Client();
        client.Capture("user-1", "one");
        client.Capture("user-1", "two");
        // Identify is called last, yet the identity batch is sent first.
        client.Identify("user-1");
        await client.FlushAsync();

        Assert.Equal(0, client.QueueCount);
        // Identity items are flushed before events, in two separate requests.
        Assert.Equal(new[] { "identity", "events" }.Select(Recorder.Route), transport.Requests.Select(r => r.Uri.AbsolutePath));
        Assert.Equal(2, transport.Items("events").Count);
    }

    [Fact]
    public async Task ShutdownAsyncDeliversTheQueueAndClosesIntake()
    {
        var client = transport.Client();
        client.Capture("user-1", "before");
        await client.ShutdownAsync();
        // After shutdown, intake is closed and this capture is never sent.
        client.Capture("user-1", "after");
        await client.FlushAsync();

        Assert.Equal("before", Assert.Single(transport.Items("events"))["event"]!.GetValue<string>());
        // Repeated calls return the same Task instance.
        Assert.Same(client.ShutdownAsync(), client.ShutdownAsync());
    }
}
