/*
 * Parses a flag definitions bundle into keyed flag objects, hashed cohort memberships and a set of
 * flag keys that cannot be answered locally, then evaluates flags against a request holding
 * distinct_id, groups and person or group properties. Evaluate is the entry point: it returns null
 * when the bundle is absent, a requested flag is unknown or missing, or Lower meets an unsupported
 * character. Otherwise Answer passes each flag through Value, which checks dependencies
 * recursively, then property filters, a SHA-256 rollout bucket and a weighted variant pick.
 * Results are deep-cloned into a flags object and a payloads object. Canonical JSON and number
 * text give stable strings for dependency comparison and payload keys.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Buffers.Binary;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Mode.Metrics;

// Linked cohorts must be pre-hashed ids with their ordered matching definitions;
// property, non-finite and unsupported bundles mean remote fallback instead of a guess.
internal sealed class FlagDefinitions
{
    /// <summary>
    /// Bundle version from a non-negative integer field; zero when it is missing or does not fit a
    /// ulong.
    /// </summary>
    internal ulong Version { get; }
    /// <summary>
    /// Project id with only A to Z lowered; it is mixed into every cohort member hash.
    /// </summary>
    readonly string projectId;
    /// <summary>
    /// Flags in bundle order, holding only objects with a string key, so Key never yields null for
    /// them; dependency lookups take the first flag with a matching key.
    /// </summary>
    readonly List<JsonObject> flags = new();
    /// <summary>
    /// Cohort name to hashed member ids; a row list that is not an array becomes an empty set.
    /// </summary>
    readonly Dictionary<string, HashSet<string>> cohorts = new(StringComparer.Ordinal);
    /// <summary>
    /// Keys of flags that are unreadable or depend, directly or through a chain, on such a flag;
    /// one entry blocks every whole-bundle answer.
    /// </summary>
    readonly HashSet<string> unknown = new(StringComparer.Ordinal);
    /// <summary>
    /// Operators accepted for person and group filters; any other operator makes the flag
    /// unreadable.
    /// </summary>
    static readonly string[] Operators = { "exact", "is_not", "icontains", "not_icontains",
        "gt", "gte", "lt", "lte", "is_set", "is_not_set" };
    /// <summary>
    /// Cohort filter operators; exact acts like in.
    /// </summary>
    static readonly string[] CohortOperators = { "in", "not_in", "exact" };
    /// <summary>
    /// Plain integer text with an optional minus, applied to raw JSON number text in U64 and
    /// NumberText.
    /// </summary>
    static readonly Regex Integer = new("^-?[0-9]+$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Decimal strings such as 5, 5., .5 or 1e-3 with an optional sign.
    /// </summary>
    static readonly Regex DecimalText = new(
        @"^[+-]?([0-9]+\.?[0-9]*|\.[0-9]+)([eE][+-]?[0-9]+)?$",
        RegexOptions.CultureInvariant);
    static readonly Regex NotFinite = new(@"^[+-]?(inf|infinity|nan)$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Hashes are reduced modulo this, so rollout is in hundredths of a percent: 2500 admits
    /// buckets 0 to 2499.
    /// </summary>
    const ulong Buckets = 10_000;
    /// <summary>
    /// Deepest dependency nesting evaluated; a flag with dependencies at this depth fails them.
    /// </summary>
    const int MaxDepth = 8;
    /// <summary>
    /// Appended to the hash input for variant choice so the variant bucket is independent of the
    /// rollout bucket.
    /// </summary>
    const string VariantSalt = ".variant";
    FlagDefinitions(ulong version, string projectId) { Version = version; this.projectId = projectId; }

    // Build a bundle with its cohort memberships. Unreadable optional paths are isolated;
    // property/depth/unsupported answers remain non-local and are later treated as misses.
    internal static FlagDefinitions? Parse(JsonNode? body)
    {
        // A non-object body, a non-string project_id or a non-array flags field rejects the whole
        // bundle.
        if (body is not JsonObject root || Text(root["project_id"]) is not { } projectId
            || root["flags"] is not JsonArray flags) return null;
        var definitions = new FlagDefinitions(U64(root["version"]) ?? 0, AsciiLower(projectId));
        // Entries without a string key are dropped.
        foreach (var node in flags) if (node is JsonObject flag && Text(flag["key"]) != null)
            definitions.flags.Add(flag);
        // Non-string member ids are skipped.
        if (root["cohorts"] is JsonObject cohorts) foreach (var (id, rows) in cohorts)
            definitions.cohorts[id] = rows is JsonArray values
                ? values.Select(Text).OfType<string>().ToHashSet(StringComparer.Ordinal)
                : new HashSet<string>(StringComparer.Ordinal);

        // Isolate damaged optional paths; circular dependency reachability is fixed-point closure.
        foreach (var flag in definitions.flags) if (!Readable(flag)) definitions.unknown.Add(Key(flag));
        // Repeats until a pass adds nothing, so a chain where A depends on B and B on unreadable C
        // marks both A and B whatever their list order. Dependencies on keys absent from the
        // bundle are not marked here; they evaluate false later.
        bool changed = true;
        while (changed)
        {
            changed = false;
            foreach (var flag in definitions.flags)
            {
                if (definitions.unknown.Contains(Key(flag))) continue;
                if (List(flag, "depends_on").Any(d => Text(d?["flag"]) is { } key && definitions.unknown.Contains(key)))
                { definitions.unknown.Add(Key(flag)); changed = true; }
            }
        }
        return definitions;
    }

    // With a name, only that flag may be evaluated locally; all definitions remain in scope for
    // dependencies. Unbounded all-flags requests are local only without isolated unknown paths.
    // Non-finite or unsupported bundle data aborts local answering but not remote fallback.
    internal static JsonObject? Evaluate(FlagDefinitions? definitions, string? only,
        JsonObject request)
    {
        // Only NotSupportedException, raised by Lower, becomes null; other exceptions propagate.
        try
        {
            if (definitions == null) return null;
            // Without a name, a single unknown flag makes the whole answer null.
            if (only == null)
                return definitions.unknown.Count == 0 ? definitions.Answer(null, request) : null;
            // A named flag missing from the bundle also yields null rather than false.
            return definitions.unknown.Contains(only)
                || !definitions.flags.Any(f => Key(f) == only)
                    ? null : definitions.Answer(only, request);
        }
        catch (NotSupportedException) { return null; }
    }

    /// <summary>
    /// Evaluates each selected flag with a fresh ancestor path. With a name it stops after the
    /// first flag of that key; without one, duplicate keys are all evaluated and the later result
    /// overwrites the earlier.
    /// </summary>
    JsonObject Answer(string? only, JsonObject request)
    {
        var flags = new JsonObject();
        var payloads = new JsonObject();
        foreach (var flag in this.flags) if (only == null || Key(flag) == only)
        {
            var value = Value(flag, request, 0, new());
            // Only truthy final values expose their variant or authored payload.
            if (PayloadFor(flag, value, out var payload)) payloads[Key(flag)] = payload?.DeepClone();
            flags[Key(flag)] = value?.DeepClone();
            if (only != null) break;
        }
        return new JsonObject { ["flags"] = flags, ["payloads"] = payloads };
    }

    // active=false means false even with defaults/dependencies outside its conditions. Depth is
    // bounded and per-evaluation flag-name ancestor cycles fail false instead of recursive cost.
    JsonNode? Value(JsonObject flag, JsonObject request, int depth, List<string> path)
    {
        // Only an explicit JSON false disables; a missing active counts as active.
        if (flag["active"] is JsonValue active && active.GetValueKind() == JsonValueKind.False)
            return JsonValue.Create(false);
        var variants = List(flag, "variants");
        var conditions = List(flag, "conditions");
        // A flag with no conditions and no variants returns its stored value directly, before
        // dependencies or rollout are checked.
        if (conditions.Count == 0 && variants.Count == 0 && Present(flag["value"]))
            return flag["value"];
        // Depends included, evaluate declaration order, first winning set controls distribution.
        if (!DependenciesHold(flag, request, depth, path)) return JsonValue.Create(false);
        string? group = Text(flag["group_type"]);
        // Group flags bucket on the request's key for that group type, others on distinct_id; a
        // missing or empty id gives false.
        string? id = group != null ? Text((request["groups"] as JsonObject)?[group])
            : Text(request["distinct_id"]);
        if (string.IsNullOrEmpty(id)) return JsonValue.Create(false);
        // No conditions acts as one empty set, which matches every request at full rollout.
        var sets = conditions.Count == 0 ? new List<JsonNode> { new JsonObject() } : conditions;
        // One bucket per flag and id is shared by all sets, so an id admitted at rollout 3000 also
        // passes the rollout of any set with a higher limit.
        ulong bucket = Bucket(Key(flag), id, "");
        foreach (var node in sets) if (node is JsonObject set)
        {
            // An empty properties list matches; otherwise every filter must match.
            bool properties = List(set, "properties").All(filter =>
                filter is JsonObject f && Matches(f, flag, request));
            // A missing rollout means all buckets; values above 10000 are capped.
            ulong rollout = Math.Min(U64(set["rollout"]) ?? Buckets, Buckets);
            if (!properties || bucket >= rollout) continue;
            // A forced variant applies only if the flag declares a variant with that key;
            // otherwise the weighted pick runs.
            if (Text(set["variant"]) is { } forced
                && variants.Any(v => Text(v?["key"]) == forced)) return JsonValue.Create(forced);
            var pool = List(set, "variants");
            // Set-level variants replace the flag's only when both lists are non-empty; with no
            // usable weight the result is true instead of a variant key.
            string? wanted = PickVariant(Key(flag), id, variants.Count > 0 && pool.Count > 0 ? pool : variants);
            return wanted == null ? JsonValue.Create(true) : JsonValue.Create(wanted);
        }
        return JsonValue.Create(false);
    }

    /// <summary>
    /// Evaluates each dependency recursively with the same path list, pushing this flag before and
    /// popping after, so sibling branches may reach one flag while a cycle back to an ancestor
    /// fails. Example: A depends on B and B on A; B's check on A finds A in the path, so that A is
    /// false, then B and the outer A are false.
    /// </summary>
    bool DependenciesHold(JsonObject flag, JsonObject request, int depth, List<string> path)
    {
        var depends = List(flag, "depends_on");
        if (depends.Count == 0) return true;
        if (depth >= MaxDepth || path.Contains(Key(flag))) return false;
        path.Add(Key(flag));
        bool result = depends.All(entry =>
        {
            string? wanted = Text(entry?["flag"]);
            // Only the first flag with the key is used; a missing one fails the dependency.
            if (flags.FirstOrDefault(f => Key(f) == wanted) is not { } target) return false;
            var got = Value(target, request, depth + 1, path);
            var expected = entry?["value"];
            // Without an expected value any result except JSON false passes, including strings and
            // null.
            if (!Present(expected)) return !IsFalse(got);
            // Any other value, including numbers or undefined, compares JSON-by-JSON.
            return JsonText(got) == JsonText(expected);
        });
        // All stops at the first failing entry, and the pop runs after it either way.
        path.RemoveAt(path.Count - 1);
        return result;
    }

    /// <summary>
    /// Dispatches on the filter type, person by default, reading the property from
    /// person_properties or from group_properties under the filter's group type, else the flag's.
    /// </summary>
    bool Matches(JsonObject filter, JsonObject flag, JsonObject request)
    {
        string key = Text(filter["key"]) ?? "";
        string op = Text(filter["operator"]) ?? "exact";
        var value = filter["value"];
        switch (Text(filter["type"]) ?? "person")
        {
            case "cohort":
                bool inIt = InCohort(key, request);
                // Unknown cohort names count as not a member, so not_in then passes.
                return op == "not_in" ? !inIt : inIt;
            case "group":
                string? group = Text(filter["group_type"]) ?? Text(flag["group_type"]);
                var attrs = group == null ? null : (request["group_properties"] as JsonObject)?[group] as JsonObject;
                return Compare(attrs?[key], op, value);
            default:
                return Compare((request["person_properties"] as JsonObject)?[key], op, value);
        }
    }

    // Local cohorts list pre-hashed member ids; the distinct and anonymous ids are checked.
    bool InCohort(string name, JsonObject request)
    {
        if (!cohorts.TryGetValue(name, out var members)) return false;
        foreach (var id in new[] { "distinct_id", "anonymous_id" })
        {
            string? person = Text(request[id]);
            // Checks distinct_id then anonymous_id, each hashed with the lowered project id; empty
            // ids are skipped.
            if (person?.Length > 0 && members.Contains(MemberHash(projectId, person))) return true;
        }
        return false;
    }

    // 64-bit rollout/variant hash reduced to ten-thousand buckets.
    internal static ulong Bucket(string flag, string id, string salt) => BinaryPrimitives
        .ReadUInt64BigEndian(SHA256.HashData(Encoding.UTF8.GetBytes($"{flag}.{id}{salt}"))) % Buckets;

    // Cohort member identifier, computed from project id and distinct id.
    internal static string MemberHash(string projectId, string distinctId) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{projectId}:{distinctId}"))
            [..8]).ToLowerInvariant();

    // Weighted cumulative choice over non-negative integer weights; zero sum yields no variant.
    static string? PickVariant(string flag, string id, IList<JsonNode?> variants)
    {
        // Weights sum as BigInteger so large ulong weights cannot overflow; missing or non-integer
        // weights count as zero.
        var total = variants.Aggregate(BigInteger.Zero, (sum, v) => sum + (U64(v?["weight"]) ?? 0));
        if (total.IsZero) return null;
        // Scales the bucket by the total instead of dividing weights, keeping exact integers.
        // Example: weights 1 and 3 give total 4; bucket 2499 gives 9996, below 1×10000, so the
        // first variant; bucket 2600 gives 10400, so the second at 40000.
        var point = new BigInteger(Bucket(flag, id, VariantSalt)) * total;
        var threshold = BigInteger.Zero;
        foreach (var variant in variants)
        {
            // Zero-weight variants leave the threshold unchanged and are passed over.
            threshold += U64(variant?["weight"]) ?? 0;
            if (point < threshold * Buckets) return Text(variant?["key"]);
        }
        return Text(variants[^1]?["key"]);
    }

    // Payload lookup by exact stable name/bool key; bool fallback requires both value and payload.
    static bool PayloadFor(JsonObject flag, JsonNode? value, out JsonNode? payload)
    {
        payload = null;
        if (IsFalse(value)) return false;
        // String values key directly, others by canonical JSON, so true looks up "true" and 1.0
        // looks up "1.0".
        string key = Text(value) ?? JsonText(value);
        // A key stored with JSON null still counts as found.
        if (flag["payloads"] is JsonObject payloads && payloads.TryGetPropertyValue(key, out payload)) return true;
        // Otherwise a flag with both a stored value and a payload returns that single payload.
        if (Present(flag["value"]) && Present(flag["payload"])) { payload = flag["payload"]; return true; }
        return false;
    }

    // A broken optional row degrades that flag only, and only while its readable chain is reached.
    static bool Readable(JsonObject flag)
    {
        // Each structural field may be absent or null but not of another type; any failure marks
        // the flag unknown.
        if (!new[] { "variants", "conditions", "depends_on" }.All(field => NullOr<JsonArray>(flag, field)))
            return false;
        if (!VariantsReadable(List(flag, "variants"))
            || !NullOrText(flag, "group_type") || !NullOr<JsonObject>(flag, "payloads")) return false;
        // active must be a boolean when the property exists; an explicit null fails too.
        if (flag.TryGetPropertyValue("active", out var active)
            && active?.GetValueKind() is not (JsonValueKind.True or JsonValueKind.False)) return false;
        if (!List(flag, "depends_on").All(d => d is JsonObject && Text(d["flag"]) != null)) return false;
        // Each condition must be an object; a rollout key, even null, needs a non-negative
        // integer, and every filter must be known.
        return List(flag, "conditions").All(entry => entry is JsonObject c
            && (!c.ContainsKey("rollout") || U64(c["rollout"]).HasValue)
            && NullOrText(c, "variant") && NullOr<JsonArray>(c, "properties") && NullOr<JsonArray>(c, "variants")
            && VariantsReadable(List(c, "variants")) && List(c, "properties").All(KnownFilter));
    }

    /// <summary>
    /// Each variant needs a string key; rollout_percentage, when present, must be a non-negative
    /// integer.
    /// </summary>
    static bool VariantsReadable(IList<JsonNode?> variants) => variants.All(v => v is JsonObject o
        && Text(o["key"]) != null && (!o.ContainsKey("rollout_percentage") || U64(o["rollout_percentage"]).HasValue));
    /// <summary>
    /// type and operator, when present, must be strings, so an explicit null fails; defaults are
    /// person and exact, and any other type is unreadable.
    /// </summary>
    static bool KnownFilter(JsonNode? entry) =>
        entry is JsonObject f && Text(f["key"]) != null
        && (!f.ContainsKey("type") || Text(f["type"]) != null)
        && (!f.ContainsKey("operator") || Text(f["operator"]) != null)
        && NullOrText(f, "group_type") && (Text(f["operator"]) ?? "exact") is var op
        && (Text(f["type"]) ?? "person") switch
        {
            "cohort" => CohortOperators.Contains(op),
            "person" or "group" => Operators.Contains(op),
            _ => false
        };

    // Invariant lower case; dotted capital I and capital sigma abort local answering.
    static string Lower(string value) =>
        (value.Contains('İ') || value.Contains('Σ')) ? throw new NotSupportedException() : value.ToLowerInvariant();

    /// <summary>
    /// is_set tests presence with JSON null counting as absent; on an absent property only is_not,
    /// not_icontains and is_not_set pass.
    /// </summary>
    static bool Compare(JsonNode? got, string op, JsonNode? value)
    {
        bool present = Present(got);
        if (op == "is_set") return present;
        if (op == "is_not_set") return !present;
        if (!present) return op is "is_not" or "not_icontains";
        switch (op)
        {
            case "exact": case "is_not":
                // Numbers and booleans compare by their text: property 5 gives "5" and 5.0 gives
                // "5.0", so they differ under exact; objects and arrays give null and never equal.
                var have = PropertyText(got) is { } text ? Lower(text) : null;
                // An array filter value matches if any element does.
                bool any = have is not null && Wanted(value).Any(want => Lower(want) == have);
                return (op == "exact") == any;
            // Both text sides compare by invariant lower case.
            case "icontains": case "not_icontains":
                // A non-scalar property searches in an empty string; a non-scalar filter value
                // makes icontains false and not_icontains true.
                string left = Lower(PropertyText(got) ?? ""), right = PropertyText(value);
                bool contains = right is not null && left.Contains(Lower(right), StringComparison.Ordinal);
                return (op == "icontains") == contains;
            case "gt": case "lt": case "gte": case "lte":
                // Both sides must read as doubles; NaN makes every ordering false.
                if (Number(got) is not { } lhs || Number(value) is not { } rhs) return false;
                return op switch { "gt" => lhs > rhs, "gte" => lhs >= rhs,
                    "lt" => lhs < rhs, _ => lhs <= rhs };
            default: return false;
        }
    }

    /// <summary>
    /// Array elements that are not scalars are dropped; a non-scalar single value gives no
    /// candidates.
    /// </summary>
    static List<string> Wanted(JsonNode? value) => value is JsonArray values
        ? values.Select(PropertyText).OfType<string>().ToList()
        : PropertyText(value) is { } text ? new() { text } : new();
    /// <summary>
    /// Scalar JSON as text with canonical numbers; null, objects and arrays give null.
    /// </summary>
    static string? PropertyText(JsonNode? value) => value?.GetValueKind() switch
    {
        JsonValueKind.String => value.GetValue<string>(),
        JsonValueKind.True => "true",
        JsonValueKind.False => "false",
        JsonValueKind.Number => NumberText(value.ToJsonString()),
        _ => null
    };

    // Numbers and numeric strings, including infinity and NaN words, compare as doubles.
    static double? Number(JsonNode? value)
    {
        if (value == null) return null;
        var kind = value.GetValueKind();
        if (kind == JsonValueKind.Number) return double.Parse(value.ToJsonString(), NumberStyles.Float, CultureInfo.InvariantCulture);
        if (kind != JsonValueKind.String) return null;
        // Strings are trimmed first, so " 12 " reads as 12.
        string text = Trim(value.GetValue<string>());
        if (NotFinite.IsMatch(text))
        {
            string lower = text.ToLowerInvariant();
            // Both nan and -nan become NaN; infinity keeps its sign.
            if (lower.EndsWith("nan", StringComparison.Ordinal)) return double.NaN;
            return lower.StartsWith('-') ? double.NegativeInfinity : double.PositiveInfinity;
        }
        // Hex, thousands separators and other forms are rejected rather than parsed loosely.
        return DecimalText.IsMatch(text) ? double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture) : null;
    }

    // Trims ASCII control whitespace, NEL/NBSP and the Unicode space separators.
    static string Trim(string text)
    {
        static bool Space(char c) => c is >= '\t' and <= '\r' or ' ' or '\u0085' or '\u00A0' or '\u1680'
            or >= '\u2000' and <= '\u200A' or '\u2028' or '\u2029' or '\u202F' or '\u205F' or '\u3000';
        int first = 0, last = text.Length;
        while (first < last && Space(text[first])) first++;
        while (last > first && Space(text[last - 1])) last--;
        return text[first..last];
    }

    /// <summary>
    /// Integers inside the long to ulong range print unchanged; others go through double, printing
    /// shortest round-trip digits with at least ".0", plain layout up to 16 integer digits, and
    /// exponent form below 1e-4 or from 1e16.
    /// </summary>
    internal static string NumberText(string json)
    {
        // Integers within the 64-bit range print exactly.
        if (Integer.IsMatch(json) && json != "-0")
        {
            var exact = BigInteger.Parse(json, CultureInfo.InvariantCulture);
            if (exact >= long.MinValue && exact <= ulong.MaxValue)
                return exact.ToString(CultureInfo.InvariantCulture);
        }
        double number = double.Parse(json, NumberStyles.Float, CultureInfo.InvariantCulture);
        // Zero keeps its sign: -0 and 0.0 give "-0.0" and "0.0".
        if (number == 0) return double.IsNegative(number) ? "-0.0" : "0.0";
        // Shortest round-trip digits, then fixed or exponent layout with sign.
        string digits = Math.Abs(number).ToString("R", CultureInfo.InvariantCulture);
        int e = digits.IndexOf('E');
        int exponent = e < 0 ? 0 : int.Parse(digits[(e + 1)..], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture);
        string mantissa = e < 0 ? digits : digits[..e];
        int dot = mantissa.IndexOf('.');
        string whole = dot < 0 ? mantissa : mantissa[..dot];
        string combined = whole + (dot < 0 ? "" : mantissa[(dot + 1)..]);
        string trimmedLeft = combined.TrimStart('0');
        // Position of the decimal point after the first significant digit's start. Example: digits
        // "1E+20" give 20 + 1 = 21; "0.0001" gives 0 + 1 - 4 = -3.
        int decimalPoint = exponent + whole.Length - (combined.Length - trimmedLeft.Length);
        string significant = trimmedLeft.TrimEnd('0');
        int k = significant.Length, n = decimalPoint - k;
        var result = new StringBuilder(number < 0 ? "-" : "");
        // 1e15 prints as 1 with 15 zeros and ".0"; 1.5 takes the second branch; 0.0001 the third
        // as "0.0001".
        if (n >= 0 && decimalPoint <= 16) result.Append(significant).Append('0', n).Append(".0");
        else if (decimalPoint > 0 && decimalPoint <= 16) result.Append(significant, 0, decimalPoint)
            .Append('.').Append(significant, decimalPoint, k - decimalPoint);
        else if (decimalPoint > -4 && decimalPoint <= 0) result.Append("0.").Append('0', -decimalPoint).Append(significant);
        else
        {
            // Exponent form without padding: 1e20 gives "1e+20" and 1e-6 gives "1e-6".
            result.Append(significant[0]);
            if (k > 1) result.Append('.').Append(significant, 1, k - 1);
            result.Append('e').Append(decimalPoint - 1 > 0 ? "+" : "")
                .Append((decimalPoint - 1).ToString(CultureInfo.InvariantCulture));
        }
        return result.ToString();
    }

    // Canonical sorted-key JSON for fallback dependency values.
    internal static string JsonText(JsonNode? value)
    {
        var output = new StringBuilder();
        Write(value, output);
        return output.ToString();
    }

    /// <summary>
    /// Writes compact JSON with object keys in ordinal order, so {"b":1,"a":[true]} becomes
    /// {"a":[true],"b":1}; numbers use NumberText, so 1.0 and 1 stay distinct.
    /// </summary>
    static void Write(JsonNode? value, StringBuilder output)
    {
        switch (value)
        {
            case null: output.Append("null"); return;
            case JsonObject obj:
                output.Append('{');
                bool first = true;
                foreach (var (key, child) in obj.OrderBy(p => p.Key, StringComparer.Ordinal))
                {
                    if (!first) output.Append(',');
                    first = false;
                    Quote(key, output); output.Append(':'); Write(child, output);
                }
                output.Append('}');
                return;
            case JsonArray array:
                output.Append('[');
                for (int i = 0; i < array.Count; i++) { if (i > 0) output.Append(','); Write(array[i], output); }
                output.Append(']');
                return;
            default:
                switch (value.GetValueKind())
                {
                    case JsonValueKind.String: Quote(value.GetValue<string>(), output); break;
                    case JsonValueKind.True: output.Append("true"); break;
                    case JsonValueKind.False: output.Append("false"); break;
                    case JsonValueKind.Number: output.Append(NumberText(value.ToJsonString())); break;
                    // Any other value kind is written as null.
                    default: output.Append("null"); break;
                }
                return;
        }
    }

    static void Quote(string text, StringBuilder output)
    {
        output.Append('"');
        foreach (char c in text)
            switch (c)
            {
                case '"': output.Append("\\\""); break;
                case '\\': output.Append("\\\\"); break;
                case '\b': output.Append("\\b"); break;
                case '\f': output.Append("\\f"); break;
                case '\n': output.Append("\\n"); break;
                case '\r': output.Append("\\r"); break;
                case '\t': output.Append("\\t"); break;
                case '\v': output.Append("\\u000b"); break;
                default:
                    if (c < 0x20) output.Append("\\u00").Append(((int)c).ToString("x2", CultureInfo.InvariantCulture));
                    else output.Append(c);
                    break;
            }
        output.Append('"');
    }

    /// <summary>
    /// Accepts only JSON numbers written as unsigned integers that fit a ulong: 50 gives 50, while
    /// 50.0, 1e2, -1, "50" and values past the ulong range give null.
    /// </summary>
    static ulong? U64(JsonNode? value)
    {
        if (value == null || value.GetValueKind() != JsonValueKind.Number) return null;
        string text = value.ToJsonString();
        return Integer.IsMatch(text) && !text.StartsWith('-')
            && ulong.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var n) ? n : null;
    }
    /// <summary>
    /// JSON null counts as absent.
    /// </summary>
    static bool Present(JsonNode? value) => value != null && value.GetValueKind() != JsonValueKind.Null;
    /// <summary>
    /// Only JSON false; null and missing are not false.
    /// </summary>
    static bool IsFalse(JsonNode? value) => value != null && value.GetValueKind() == JsonValueKind.False;
    static string? Text(JsonNode? value) => value != null && value.GetValueKind() == JsonValueKind.String
        ? value.GetValue<string>() : null;
    static string? Key(JsonObject flag) => Text(flag["key"]);
    /// <summary>
    /// Missing, null or non-array fields read as empty, so loops over them need no checks.
    /// </summary>
    static IList<JsonNode?> List(JsonObject owner, string field) =>
        owner?[field] is JsonArray array ? array : Array.Empty<JsonNode?>();
    static bool NullOr<T>(JsonObject owner, string field) where T : JsonNode =>
        !Present(owner[field]) || owner[field] is T;
    static bool NullOrText(JsonObject owner, string field) => !Present(owner[field]) || Text(owner[field]) != null;
    /// <summary>
    /// Lowers only A to Z, leaving every other character as it is.
    /// </summary>
    static string AsciiLower(string text) => string.Concat(text.Select(c => c is >= 'A' and <= 'Z' ? (char)(c + 32) : c));
}
