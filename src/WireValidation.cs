/*
 * Checks an outgoing event body against limits from two embedded JSON schema resources and from
 * Contract. It returns false at the first failed rule instead of throwing. Both schemas are read
 * and parsed once, when the type is first used. Event checks the identity fields, the event name,
 * the timestamp, the optional session and groups, and then each context key the schema defines.
 * The rule for a context key follows its declared type: string length, integer range, array size,
 * or string map.
 */
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Mode.Metrics;

internal static class WireValidation
{
    internal static readonly string EventSchemaRaw = Read("capture-event.schema.json");
    internal static readonly string CommonSchemaRaw = Read("common.schema.json");
    private static readonly JsonNode eventSchema = JsonNode.Parse(EventSchemaRaw)!;
    private static readonly JsonNode commonSchema = JsonNode.Parse(CommonSchemaRaw)!;
    private static readonly Regex timestamp = new(@"^\d{4}-\d{2}-\d{2}[Tt]\d{2}:\d{2}:\d{2}(?:\.\d+)?(?:[Zz]|[+-]\d{2}:\d{2})$", RegexOptions.CultureInvariant);

    private static string Read(string name)
    {
        // Without this resource, the reader constructor throws while the type is being set up.
        using var stream = typeof(WireValidation).Assembly.GetManifestResourceStream("Mode.Metrics." + name)!;
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// A non-string node, such as a number, gives null, so callers treat a wrong type the same as a
    /// missing value.
    /// </summary>
    private static string? String(JsonNode? value) => value is JsonValue json && json.TryGetValue<string>(out var text) ? text : null;
    private static bool Integer(JsonNode? value, out long number)
    {
        if (value is JsonValue json && json.TryGetValue<long>(out number)) return true;
        // Values created in memory from an int do not convert to long, so int is tried second.
        if (value is JsonValue int32 && int32.TryGetValue<int>(out var small)) { number = small; return true; }
        number = 0; return false;
    }

    private static bool StringWithin(JsonNode? value, int limit)
    {
        var text = String(value);
        // The limit counts UTF-8 bytes, so "é" uses 2 of it.
        return text is not null && Encoding.UTF8.GetByteCount(text) <= limit;
    }

    internal static bool Groups(JsonNode? value)
    {
        if (value is not JsonObject obj || obj.Count > Contract.Number("limits", "max_groups")) return false;
        var nameLimit = commonSchema["$defs"]!["string_map"]!["propertyNames"]!["maxLength"]!.GetValue<int>();
        // Every key and every value must pass ValidId. Key length is measured in bytes against the
        // schema's string_map name limit.
        return obj.All(p => Contract.ValidId(p.Key) && Encoding.UTF8.GetByteCount(p.Key) <= nameLimit && Contract.ValidId(String(p.Value)));
    }

    internal static bool Event(JsonObject body)
    {
        if (!Contract.ValidId(String(body["distinct_id"]))) return false;
        var id = String(body["event_id"]);
        // The id must be a hyphenated 36-character GUID in UUIDv7 shape. Index 14 is the version
        // digit '7', and index 19 is the variant character, one of 8, 9, a or b.
        if (id?.Length != 36 || !Guid.TryParseExact(id, "D", out _) || id[14] != '7' || !"89abAB".Contains(id[19])) return false;
        var name = String(body["event"]);
        if (string.IsNullOrWhiteSpace(name) || name.Any(char.IsControl) || Encoding.UTF8.GetByteCount(name) > Contract.Number("limits", "max_event_name_bytes")) return false;
        var instant = String(body["timestamp"]);
        // The pattern requires Z or an explicit offset, so a time without a zone fails even though
        // DateTimeOffset could parse it.
        if (instant is null || instant.Length > commonSchema["$defs"]!["timestamp"]!["maxLength"]!.GetValue<int>() || !timestamp.IsMatch(instant) || !DateTimeOffset.TryParse(instant, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out _)) return false;
        // These keys are checked only when present. A present null fails, because String returns
        // null for it.
        if (body.ContainsKey("session_id") && !Contract.ValidId(String(body["session_id"]))) return false;
        if (body.ContainsKey("groups") && !Groups(body["groups"])) return false;
        if (body["properties"] is not JsonObject || body["context"] is not JsonObject context) return false;
        // Platform must be in the Contract list. Library and library_version only need to be
        // strings.
        if (!Contract.Strings("platforms").Contains(String(context["platform"])) || String(context["library"]) is null || String(context["library_version"]) is null) return false;
        var contextProperties = eventSchema["properties"]!["context"]!["properties"]!.AsObject();
        foreach (var pair in context)
        {
            // Context keys with no schema definition pass unchecked.
            if (contextProperties[pair.Key] is not JsonObject definition) continue;
            var type = definition["type"]?.GetValue<string>();
            if (type == "string" && !StringWithin(pair.Value, definition["maxLength"]!.GetValue<int>())) return false;
            if (type == "integer" && (!Integer(pair.Value, out var number) || number < definition["minimum"]!.GetValue<long>() || number > definition["maximum"]!.GetValue<long>())) return false;
            if (type == "array" && (pair.Value is not JsonArray array || array.Count > definition["maxItems"]!.GetValue<int>() || array.Any(v => !StringWithin(v, definition["items"]!["maxLength"]!.GetValue<int>())))) return false;
            // A definition that uses $ref is checked as a string map, with the entry cap taken
            // from that same definition.
            if (definition["$ref"] is not null && !StringMap(pair.Value, definition["maxProperties"]!.GetValue<int>())) return false;
        }
        foreach (var key in new[] { "consent", "sub_ids" })
            if (body.ContainsKey(key) && !StringMap(body[key], eventSchema["properties"]![key]!["maxProperties"]!.GetValue<int>())) return false;
        if (body.ContainsKey("cookieless") && String(body["cookieless"]) is null) return false;
        return true;
    }

    /// <summary>
    /// Keys must be non-empty and within the byte limit for names. Values must be strings within
    /// the value byte limit.
    /// </summary>
    private static bool StringMap(JsonNode? value, int maxEntries)
    {
        var definition = commonSchema["$defs"]!["string_map"]!;
        return value is JsonObject obj
            && obj.Count <= maxEntries
            && obj.All(p => p.Key.Length > 0 && Encoding.UTF8.GetByteCount(p.Key) <= definition["propertyNames"]!["maxLength"]!.GetValue<int>() && StringWithin(p.Value, definition["additionalProperties"]!["maxLength"]!.GetValue<int>()));
    }
}
