/*
 * Scrubs analytics values of secrets and personal details, and reads the embedded JSON contract
 * that supplies the rules. Cleaner.Properties serializes an object to a JSON tree, and Value walks
 * that tree. It drops keys whose normalized names match the contract's secret lists and passes
 * every string through Text. Text reduces contact-scheme strings to the bare scheme, strips secret
 * parameters (again after percent-decoding if a '%' is present) and then masks email addresses.
 * Contract parses both resources once, when the type is initialized, and each rule lookup walks
 * the parsed tree by path.
 */
using System.Globalization;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System;
using System.Linq;

namespace Mode.Metrics;

public static class Cleaner
{
    static string LowerAscii(string value) => string.Concat(value.Select(c => c is >= 'A' and <= 'Z' ? (char)(c + 32) : c));
    /// <summary>
    /// For example, " $Api-Key " normalizes to "api_key", so key spelling and case variants hit the
    /// same list entries.
    /// </summary>
    static string Normal(string value) => LowerAscii(value.Trim().TrimStart('$')).Replace('-', '_');
    /// <summary>
    /// A name is secret if its normalized form ends with a listed suffix, contains a listed
    /// fragment or equals a listed name. Null is never secret.
    /// </summary>
    public static bool SecretKey(string value) => value != null && (Contract.Strings("privacy", "secret_property", "suffixes").Any(x => Normal(value).EndsWith(x, StringComparison.Ordinal)) || Contract.Strings("privacy", "secret_property", "contains").Any(Normal(value).Contains) || Contract.Strings("privacy", "secret_property", "exact").Contains(Normal(value)));
    static bool SecretParameter(string value) => SecretKey(value) || Contract.Strings("privacy", "secret_param_extra").Contains(Normal(value));
    static bool NameCharacter(char c) => char.IsAsciiLetterOrDigit(c) || "_-.[]$%".Contains(c);
    static string? StripParameters(string value)
    {
        // Null means nothing was removed, so callers keep their own text.
        if (!value.Contains('=')) return null;
        var parts = new List<(char?, string)>(); int start = 0; char? delim = null;
        // Splits at every '?', '&', '#' or ';', pairing each piece with the delimiter before it.
        // The first piece's delimiter is null.
        for (int pos = 0; pos < value.Length; pos++) if ("?&#;".Contains(value[pos])) { parts.Add((delim, value[start..pos])); delim = value[pos]; start = pos + 1; }
        parts.Add((delim, value[start..]));
        var output = new StringBuilder(); bool changed = false, drop = false; char? divider = null;
        foreach (var (d, part) in parts)
        {
            // Pieces without '=' get an empty name and are always kept.
            var equal = part.IndexOf('='); var name = equal >= 0 ? part[..equal].TrimStart() : "";
            // A secret piece after '&' or ';' vanishes along with its delimiter. A secret piece
            // after '?' or '#', or in first position, passes its delimiter on to the next '&'
            // piece. With "token" listed as secret, "/p?token=x&a=1" becomes "/p?a=1".
            if (name.Length > 0 && name.All(NameCharacter) && SecretParameter(name)) { changed = true; if (d != null && d is not ('?' or '#')) continue; drop = true; divider = d; continue; }
            var separator = drop && d == '&' ? divider : d;
            if (separator != null) output.Append(separator);
            drop = false; output.Append(part);
        }
        return changed ? output.ToString() : null;
    }
    internal static string PercentDecode(string value)
    {
        var bytes = Encoding.UTF8.GetBytes(value); using var output = new MemoryStream();
        for (int i = 0; i < bytes.Length; i++)
        {
            // Only a '%' followed by two hex digits is decoded. Decoding byte by byte lets
            // "%C3%A9" rebuild one two-byte character.
            if (bytes[i] == '%' && i + 2 < bytes.Length && byte.TryParse(Encoding.ASCII.GetString(bytes, i + 1, 2), NumberStyles.AllowHexSpecifier, null, out var decoded)) { output.WriteByte(decoded); i += 2; }
            else output.WriteByte(bytes[i]);
        }
        return Encoding.UTF8.GetString(output.ToArray());
    }
    static bool Local(char c) => char.IsAsciiLetterOrDigit(c) || "._%+-".Contains(c);
    static bool Domain(char c) => char.IsAsciiLetterOrDigit(c) || ".-".Contains(c);
    static string MaskEmails(string value)
    {
        var output = new StringBuilder(); int last = 0; int pos = 0;
        while (pos < value.Length)
        {
            // Marker is the width of the '@' or "%40" found here, or 0.
            var marker = value[pos] == '@' ? 1 : value.AsSpan(pos).StartsWith("%40") ? 3 : 0;
            if (marker == 0) { pos++; continue; }
            // The backward scan stops at last, so text already copied or masked is never reused as
            // a local part.
            var localStart = pos; while (localStart > last && Local(value[localStart - 1])) localStart--;
            var domainStart = pos + marker; var end = domainStart; while (end < value.Length && Domain(value[end])) end++;
            while (end > domainStart && ".-".Contains(value[end - 1])) end--;
            var domain = value[domainStart..end]; var dot = domain.LastIndexOf('.');
            if (localStart < pos && dot > 0 && domain.Length - dot - 1 >= 2 && domain[(dot + 1)..].All(char.IsAsciiLetter)) { output.Append(value[last..localStart]).Append(Contract.Text("privacy", "email_replacement")); last = end; pos = end; }
            else pos += marker;
        }
        output.Append(value[last..]);
        return output.ToString();
    }
    public static string Text(string value)
    {
        if (value == null) return "";
        var lower = LowerAscii(value.TrimStart());
        // Any value starting with a listed scheme, ignoring case and leading spaces, is replaced
        // entirely by that scheme.
        foreach (var scheme in Contract.Strings("privacy", "contact_schemes")) if (lower.StartsWith(scheme, StringComparison.Ordinal)) return scheme;
        var stripped = StripParameters(value) ?? value;
        // If the decoded text loses no parameter, the undecoded text is kept, so decoding alone
        // never changes the output.
        if (stripped.Contains('%')) stripped = StripParameters(PercentDecode(stripped)) ?? stripped;
        return MaskEmails(stripped);
    }
    internal static JsonNode? Value(JsonNode? value)
    {
        if (value is JsonObject raw) { var output = new JsonObject(); foreach (var pair in raw) if (!SecretKey(pair.Key)) output[pair.Key] = Value(pair.Value); return output; }
        if (value is JsonArray array) return new JsonArray(array.Select(Value).ToArray());
        if (value is JsonValue scalar && scalar.TryGetValue<string>(out var text)) return JsonValue.Create(Text(text));
        // Cloning gives the result its own nodes, since a JsonNode can belong to only one parent.
        return value?.DeepClone();
    }
    /// <summary>
    /// Anything that does not serialize to a JSON object yields an empty object.
    /// </summary>
    internal static JsonObject Properties(object? value) => value == null ? [] : Value(JsonSerializer.SerializeToNode(value)) as JsonObject ?? [];
}

static class Contract
{
    internal static readonly JsonObject Root = Read("sdk.json"); static readonly JsonObject Events = Read("events.json");
    internal static JsonArray EventEntries => Events["events"]!.AsArray();
    static JsonObject Read(string name) { using var stream = typeof(Contract).Assembly.GetManifestResourceStream("Mode.Metrics." + name)!; return JsonNode.Parse(stream)!.AsObject(); }
    /// <summary>
    /// A missing step throws instead of returning null.
    /// </summary>
    internal static JsonNode At(params string[] path) { JsonNode? node = Root; foreach (var part in path) node = node![part]; return node!; }
    internal static string Text(params string[] path) => At(path).GetValue<string>();
    internal static int Number(params string[] path) => At(path).GetValue<int>();
    internal static string[] Strings(params string[] path) => At(path).AsArray().Select(x => x!.GetValue<string>()).ToArray();
    /// <summary>
    /// Names are compared without their leading '$'. Single throws if the name matches zero or
    /// several events.
    /// </summary>
    internal static string Event(string name) => Events["events"]!.AsArray().Select(x => x!["name"]!.GetValue<string>()).Single(x => x.TrimStart('$') == name);
    /// <summary>
    /// Looks in both the reserved property keys and the keys of the http_log event's properties.
    /// </summary>
    internal static string Property(string name) => At("reserved_properties").AsObject().Select(x => x.Key).Concat(At("event_properties", Event("http_log")).AsObject().Select(x => x.Key)).Distinct().Single(x => x.TrimStart('$') == name);
    /// <summary>
    /// An ID must be non-blank, within the byte limit, free of control characters, and not a listed
    /// placeholder once trimmed and lowercased.
    /// </summary>
    internal static bool ValidId(string? value) => value != null && !string.IsNullOrWhiteSpace(value) && Encoding.UTF8.GetByteCount(value) <= Number("limits", "max_id_bytes") && !value.Any(char.IsControl) && !Strings("placeholder_ids").Contains(value.Trim().ToLowerInvariant());
    internal static string LimitText(string value, int maxBytes)
    {
        if (Encoding.UTF8.GetByteCount(value) <= maxBytes) return value;
        var builder = new StringBuilder(); int bytes = 0;
        // Cuts only at whole runes. With "aé" and a limit of 2, 'a' uses 1 byte and 'é' would
        // reach 3, so the result is "a".
        foreach (var rune in value.EnumerateRunes()) { if (bytes + rune.Utf8SequenceLength > maxBytes) break; builder.Append(rune.ToString()); bytes += rune.Utf8SequenceLength; }
        return builder.ToString();
    }
    internal static string Library => Text("server", "library_prefix") + "dotnet";
    internal static string Platform(string name) => Strings("platforms").Single(x => x == name);
}
