/*
 * Stand-in for the metrics ingestion service, for running the library on this machine.
 * Usage: dotnet run --project stubs -- PORT DEFINITIONS.json
 * Listens on http://127.0.0.1:PORT/ and serves the four routes that sdk.json names: batches of
 * events and identity calls are printed one line per item; flag questions are answered from the
 * definitions file; the definitions themselves are served to a msk_ key only.
 */
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

var port = int.Parse(args[0]);
var definitionsPath = args[1];
using var stream = typeof(Program).Assembly.GetManifestResourceStream("sdk.json")!;
var routes = JsonNode.Parse(stream)!["routes"]!;
var events = routes["events"]!.GetValue<string>();
var identity = routes["identity"]!.GetValue<string>();
var flags = routes["flags"]!.GetValue<string>();
var flagDefinitions = routes["flag_definitions"]!.GetValue<string>();

using var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"stand-in ingestion service on http://127.0.0.1:{port}/");

while (true)
{
    var context = await listener.GetContextAsync();
    var request = context.Request;
    var path = request.Url!.AbsolutePath;
    var (status, answer) = (request.HttpMethod, path) switch
    {
        ("POST", var p) when p == events || p == identity => Batch(p, ReadBody(request)),
        ("POST", var p) when p == flags => (200, Answer(ReadBody(request)).ToJsonString()),
        ("GET", var p) when p == flagDefinitions => Definitions(request.Headers["Authorization"]),
        _ => (404, "{}"),
    };
    var bytes = Encoding.UTF8.GetBytes(answer);
    context.Response.StatusCode = status;
    context.Response.ContentType = "application/json";
    await context.Response.OutputStream.WriteAsync(bytes);
    context.Response.Close();
}

static JsonObject ReadBody(HttpListenerRequest request)
{
    Stream body = request.InputStream;
    if (request.Headers["Content-Encoding"] == "gzip") body = new GZipStream(body, CompressionMode.Decompress);
    using var reader = new StreamReader(body, Encoding.UTF8);
    return JsonNode.Parse(reader.ReadToEnd())!.AsObject();
}

// One line per batch item: route, event or call type, distinct id, then its properties (for an
// identity call, the fields it carries beside its type, id and timing).
static (int, string) Batch(string route, JsonObject envelope)
{
    foreach (var item in envelope["batch"]!.AsArray().OfType<JsonObject>())
    {
        var name = (item["event"] ?? item["type"])?.ToString();
        var distinctId = (item["distinct_id"] ?? item["user_id"])?.ToString() ?? "-";
        var properties = item["properties"] ?? new JsonObject(item
            .Where(p => p.Key is not ("type" or "message_id" or "timestamp" or "user_id" or "distinct_id"))
            .Select(p => KeyValuePair.Create(p.Key, p.Value?.DeepClone())));
        Console.WriteLine($"{route} {name} {distinctId} {properties.ToJsonString()}");
    }
    return (200, "{}");
}

(int, string) Definitions(string? authorization)
{
    var allowed = authorization is { } value && value.StartsWith("Bearer msk_", StringComparison.Ordinal);
    Console.WriteLine($"{flagDefinitions} {(allowed ? "served" : "refused")}");
    return allowed ? (200, File.ReadAllText(definitionsPath)) : (401, "{}");
}

// Each active flag answers its value, or true where it has none; an inactive flag answers false.
// A flag with a truthy answer and a payload returns that payload too.
JsonObject Answer(JsonObject question)
{
    Console.WriteLine($"{flags} question {question["distinct_id"]}");
    var values = new JsonObject();
    var payloads = new JsonObject();
    foreach (var flag in JsonNode.Parse(File.ReadAllText(definitionsPath))!["flags"]!.AsArray().OfType<JsonObject>())
    {
        var key = flag["key"]!.GetValue<string>();
        var active = flag["active"]?.GetValue<bool>() ?? true;
        var value = active ? flag["value"]?.DeepClone() ?? true : false;
        values[key] = value;
        if (active && flag["payload"] is { } payload && value.ToJsonString() != "false") payloads[key] = payload.DeepClone();
    }
    return new JsonObject { ["flags"] = values, ["payloads"] = payloads };
}
