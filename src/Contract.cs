/*
 * Loads two embedded JSON resources once, when the type is first used, and answers typed lookups
 * against them. Rule values come from sdk.json and event names from events.json. Text, Number and
 * Strings convert the node that At reaches, so every path passed to them must exist in the file.
 */
using System.Reflection;
using System.Text.Json.Nodes;

namespace Mode.Metrics;

internal static class Contract {
    internal static readonly JsonObject Root = Read("sdk.json");

    private static JsonObject Read(string name) {
        using var stream = typeof(Contract).Assembly.GetManifestResourceStream("Mode.Metrics." + name)!;
        return JsonNode.Parse(stream)!.AsObject();
    }

    private static readonly JsonObject Events = Read("events.json");

    /// <summary>
    /// Each key indexes the node before it, so a missing key partway along makes the next step
    /// throw.
    /// </summary>
    internal static JsonNode At(params string[] path) {
        JsonNode result = Root;
        foreach (var key in path) {
            result = result[key]!;
        }
        return result;
    }

    internal static string Text(params string[] path) => At(path).GetValue<string>();
    internal static int Number(params string[] path) => At(path).GetValue<int>();
    internal static string[] Strings(params string[] path) => [.. At(path).AsArray().Select(x => x!.GetValue<string>())];
    internal static JsonArray EventEntries => Events["events"]!.AsArray();

    /// <summary>
    /// Matching ignores a leading '$', so Event("x") finds "$x"; Single throws unless exactly one
    /// entry matches.
    /// </summary>
    internal static string Event(string name) =>
        Events["events"]!.AsArray().Select(x => x!["name"]!.GetValue<string>()).Single(x => x.TrimStart('$') == name);

    /// <summary>
    /// Candidates are the reserved property keys plus the http_log event's property keys, with
    /// duplicates removed, matched the same way as in Event.
    /// </summary>
    internal static string Property(string name) =>
        At("reserved_properties").AsObject().Select(x => x.Key)
            .Concat(At("event_properties", Event("http_log")).AsObject().Select(x => x.Key))
            .Distinct()
            .Single(x => x.TrimStart('$') == name);

    internal static bool ValidId(string? value) =>
        value is not null
        && !string.IsNullOrWhiteSpace(value)
        && System.Text.Encoding.UTF8.GetByteCount(value) <= Number("limits", "max_id_bytes")
        && !value.Any(char.IsControl)
        && !Strings("placeholder_ids").Contains(value.Trim().ToLowerInvariant());

    /// <summary>
    /// Cuts only at whole runes, so no UTF-8 sequence is split: with maxBytes 2, "héllo" becomes
    /// "h" because 'é' needs two more bytes.
    /// </summary>
    internal static string LimitText(string value, int maxBytes) {
        if (System.Text.Encoding.UTF8.GetByteCount(value) <= maxBytes) {
            return value;
        }
        var result = new System.Text.StringBuilder();
        var bytes = 0;
        foreach (var rune in value.EnumerateRunes()) {
            if (bytes + rune.Utf8SequenceLength > maxBytes) {
                break;
            }
            result.Append(rune);
            bytes += rune.Utf8SequenceLength;
        }
        return result.ToString();
    }

    internal static string Library => Text("server", "library_prefix") + "dotnet";
    /// <summary>
    /// Returns the name unchanged, but only if the platforms list holds it exactly once; otherwise
    /// Single throws.
    /// </summary>
    internal static string Platform(string name) => Strings("platforms").Single(x => x == name);
}
