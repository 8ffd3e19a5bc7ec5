/*
 * Removes secrets from analytics values before they are sent. Value walks a JSON tree, drops
 * object keys that SecretKey flags and passes each string through Text. Text reduces contact links
 * to their scheme, removes secret parameters in raw and percent-decoded form, and then masks
 * e-mail addresses. All word lists and the replacement text come from Contract.
 */
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;

namespace Mode.Metrics;

/// Local data protection policy loaded from sdk.json.
public static class Cleaner {
    private static string LowerAscii(string value) => new(value.Select(c => c is >= 'A' and <= 'Z' ? (char)(c + 32) : c).ToArray());

    /// <summary>
    /// Gives the form that config lists are matched against: "$API-Key " becomes "api_key".
    /// </summary>
    private static string Normal(string value) =>
        LowerAscii(value.Trim().TrimStart('$')).Replace('-', '_');

    /// Returns whether an analytics property key must not be sent.
    public static bool SecretKey(string value) =>
        value is not null
        && (Contract.Strings("privacy", "secret_property", "suffixes").Any(x => Normal(value).EndsWith(x, StringComparison.Ordinal))
            || Contract.Strings("privacy", "secret_property", "contains").Any(Normal(value).Contains)
            || Contract.Strings("privacy", "secret_property", "exact").Contains(Normal(value)));

    private static bool SecretParameter(string value) => SecretKey(value) ||
        Contract.Strings("privacy", "secret_param_extra").Contains(Normal(value));

    private static bool NameCharacter(char c) => char.IsAsciiLetterOrDigit(c) || "_-.[]$%".Contains(c);

    /// <summary>
    /// Splits at each '?', '&amp;', '#' or ';' and keeps the separator that began each piece, so
    /// the text can be rebuilt after pieces are dropped; returns null when nothing was removed, so
    /// callers keep their own string.
    /// </summary>
    private static string? StripParameters(string value) {
        if (!value.Contains('=')) {
            return null;
        }
        var parts = new List<(char? Separator, string Value)>();
        var start = 0;
        char? separator = null;
        for (var i = 0; i < value.Length; i++) {
            if ("?&#;".Contains(value[i])) {
                parts.Add((separator, value[start..i]));
                separator = value[i];
                start = i + 1;
            }
        }
        parts.Add((separator, value[start..]));
        var result = new System.Text.StringBuilder();
        var removed = false;
        var keep = false;
        char? kept = null;
        foreach (var part in parts) {
            var equals = part.Value.IndexOf('=');
            var name = equals < 0 ? "" : part.Value[..equals].TrimStart();
            // A piece counts only if the text before its '=' is non-empty and made of name
            // characters; if "token" is secret, "p?token=a&b=1" splits into "p", "?token=a" and
            // "&b=1".
            if (name.Length > 0 && name.All(NameCharacter) && SecretParameter(name)) {
                removed = true;
                // A removed piece after '&' or ';' disappears along with its separator. A removed
                // first piece, or one after '?' or '#', passes its separator on to the next '&'
                // piece, so the example gives "p?b=1".
                if (part.Separator is not null and not '?' and not '#') {
                    continue;
                }
                keep = true;
                kept = part.Separator;
                continue;
            }
            // keep is reset only by a piece that stays, so "?token=a&password=b&c=1" still becomes
            // "?c=1" when both names are secret.
            var prefix = keep && part.Separator == '&' ? kept : part.Separator;
            if (prefix.HasValue) {
                result.Append(prefix.Value);
            }
            keep = false;
            result.Append(part.Value);
        }
        return removed ? result.ToString() : null;
    }

    private static bool Local(char c) => char.IsAsciiLetterOrDigit(c) || "._%+-".Contains(c);
    private static bool Domain(char c) => char.IsAsciiLetterOrDigit(c) || ".-".Contains(c);

    private static string MaskEmails(string value) {
        var result = new System.Text.StringBuilder();
        var copied = 0;
        for (var i = 0; i < value.Length;) {
            var marker = value[i] == '@' ? 1 : value.AsSpan(i).StartsWith("%40") ? 3 : 0;
            if (marker == 0) { i++; continue; }
            var start = i;
            // The local part is read backwards, but never before copied, so text that was already
            // replaced is not scanned again.
            while (start > copied && Local(value[start - 1])) { start--; }
            var domainStart = i + marker;
            var end = domainStart;
            while (end < value.Length && Domain(value[end])) { end++; }
            while (end > domainStart && ".-".Contains(value[end - 1])) { end--; }
            var domain = value[domainStart..end];
            var dot = domain.LastIndexOf('.');
            var valid = dot > 0 && domain.Length - dot - 1 >= 2 && domain[(dot + 1)..].All(char.IsAsciiLetter);
            if (start < i && valid) {
                result.Append(value[copied..start]).Append(Contract.Text("privacy", "email_replacement"));
                copied = end; i = end;
            } else {
                i += marker;
            }
        }
        result.Append(value[copied..]);
        return result.ToString();
    }

    /// <summary>
    /// Decodes bytes, not chars, so "%C3%A9" becomes one 'é'; a '%' that lacks two hex digits after
    /// it is copied unchanged.
    /// </summary>
    internal static string PercentDecode(string value) {
        var bytes = System.Text.Encoding.UTF8.GetBytes(value);
        using var result = new System.IO.MemoryStream();
        for (var i = 0; i < bytes.Length; i++) {
            if (bytes[i] == '%' && i + 2 < bytes.Length && byte.TryParse(System.Text.Encoding.ASCII.GetString(bytes, i + 1, 2), NumberStyles.AllowHexSpecifier, null, out var decoded)) {
                result.WriteByte(decoded);
                i += 2;
            } else { result.WriteByte(bytes[i]); }
        }
        return System.Text.Encoding.UTF8.GetString(result.ToArray());
    }

    /// Removes credentials, tokens, passwords and similar query values.
    public static string Text(string value) {
        if (value is null) {
            return "";
        }
        // Only this comparison copy is trimmed and lowercased; on a match the whole link is
        // replaced by the scheme alone.
        var raw = LowerAscii(value.TrimStart());
        foreach (var scheme in Contract.Strings("privacy", "contact_schemes")) {
            if (raw.StartsWith(scheme, StringComparison.Ordinal)) {
                return scheme;
            }
        }
        var result = StripParameters(value) ?? value;
        if (result.Contains('%')) {
            // The decoded text replaces result only when stripping it removed something, so values
            // with no secrets keep their escapes.
            result = StripParameters(PercentDecode(result)) ?? result;
        }
        return MaskEmails(result);
    }
    /// <summary>
    /// Builds a new tree: objects lose flagged keys at every depth, strings are cleaned, and other
    /// values are deep-cloned so they have no parent and can be attached.
    /// </summary>
    internal static JsonNode? Value(JsonNode? value) {
        if (value is JsonObject values) {
            var result = new JsonObject();
            foreach (var pair in values) {
                if (!SecretKey(pair.Key)) {
                    result[pair.Key] = Value(pair.Value);
                }
            }
            return result;
        }
        if (value is JsonArray items) {
            return new JsonArray([.. items.Select(Value)]);
        }
        if (value is JsonValue scalar && scalar.TryGetValue<string>(out var text)) {
            return JsonValue.Create(Text(text));
        }
        return value?.DeepClone();
    }

    /// <summary>
    /// Null, or a value that does not serialize to a JSON object, gives an empty object.
    /// </summary>
    internal static JsonObject Properties(object? value) =>
        value is null ? [] : Value(System.Text.Json.JsonSerializer.SerializeToNode(value)) as JsonObject ?? [];
}
