/*
 * Tests local flag evaluation on parsed definition bundles. It covers parsing, unreadable flags,
 * rollout buckets, property operators, group flags, variants, dependencies, cohorts and the fall
 * back to the service. Bundle wraps flags and cohorts in a version 1 bundle, Flag picks one key's
 * value from Evaluate's answer, and Filter builds a flag whose single condition holds one property
 * filter. A null from Evaluate means local evaluation gives no answer.
 */
using System.Text.Json.Nodes;

namespace Mode.Metrics.Tests;

public class FlagDefinitionsTests
{
    /// <summary>
    /// Parse returns null for an unreadable bundle, so the ! assumes every test bundle here is
    /// readable.
    /// </summary>
    private static FlagDefinitions Bundle(string flags, string cohorts = "{}")
        => FlagDefinitions.Parse(JsonNode.Parse($"{{\"version\":1,\"project_id\":\"PROJ\",\"flags\":{flags},\"cohorts\":{cohorts}}}"))!;

    /// <summary>
    /// The result is null both when Evaluate gives no answer and when the key is absent from its
    /// flags.
    /// </summary>
    private static JsonNode? Flag(FlagDefinitions definitions, string key, string request = "{\"distinct_id\":\"user-1\"}")
        => FlagDefinitions.Evaluate(definitions, key, JsonNode.Parse(request)!.AsObject())?["flags"]?[key];

    private static JsonNode? Filter(string filter, string request)
        => Flag(Bundle($"[{{\"key\":\"f\",\"conditions\":[{{\"properties\":[{filter}]}}]}}]"), "f", request);

    /// <summary>
    /// Rejected shapes are a top-level array, a bundle without project_id, and flags given as an
    /// object instead of an array.
    /// </summary>
    [Theory]
    [InlineData("[]")]
    [InlineData("{\"flags\":[]}")]
    [InlineData("{\"project_id\":\"p\",\"flags\":{}}")]
    public void ParseRejectsAnUnreadableBundle(string body)
        => Assert.Null(FlagDefinitions.Parse(JsonNode.Parse(body)));

    [Fact]
    public void AnUnreadableFlagBlocksTheWholeAnswerAndItsDependantsButNotOthers()
    {
        // The "regex" operator makes "bad" unreadable, and "child" depends on it.
        var definitions = Bundle("[{\"key\":\"bad\",\"conditions\":[{\"properties\":[{\"key\":\"a\",\"operator\":\"regex\"}]}]},"
            + "{\"key\":\"child\",\"depends_on\":[{\"flag\":\"bad\"}]},{\"key\":\"good\",\"value\":1}]");
        // Asking for every flag (null key) gives no answer at all when any flag is unreadable. The
        // unrelated "good" still answers alone.
        Assert.Null(FlagDefinitions.Evaluate(definitions, null, new JsonObject { ["distinct_id"] = "u" }));
        Assert.Null(Flag(definitions, "child"));
        Assert.Null(Flag(definitions, "missing"));
        Assert.Equal(1, Flag(definitions, "good")!.GetValue<int>());
    }

    [Fact]
    public void RolloutAdmitsOnlyBucketsBelowTheLimit()
    {
        // The empty suffix selects the rollout bucket, where variants use ".variant".
        var bucket = FlagDefinitions.Bucket("f", "user-1", "");
        string Rollout(ulong limit) => $"[{{\"key\":\"f\",\"conditions\":[{{\"rollout\":{limit}}}]}}]";
        // A limit equal to the bucket excludes the user and bucket + 1 admits them, so a user is
        // in when bucket < rollout.
        Assert.False(Flag(Bundle(Rollout(bucket)), "f")!.GetValue<bool>());
        Assert.True(Flag(Bundle(Rollout(bucket + 1)), "f")!.GetValue<bool>());
        // An inactive flag answers false even though its value is true.
        Assert.False(Flag(Bundle("[{\"key\":\"f\",\"active\":false,\"value\":true}]"), "f")!.GetValue<bool>());
    }

    /// <summary>
    /// Rows show that string equality ignores case and an array value matches any element. 5 and
    /// 5.0 are not equal, is_not matches a missing property, and icontains on a missing property is
    /// false. gt reads the trimmed " 12 ", while "0x1" and a "nan" bound fail. A null value is not
    /// set.
    /// </summary>
    [Theory]
    [InlineData("{\"key\":\"plan\",\"value\":\"PRO\"}", "{\"plan\":\"pro\"}", true)]
    [InlineData("{\"key\":\"plan\",\"value\":[\"a\",\"pro\"]}", "{\"plan\":\"pro\"}", true)]
    [InlineData("{\"key\":\"n\",\"value\":5}", "{\"n\":5.0}", false)]
    [InlineData("{\"key\":\"plan\",\"operator\":\"is_not\",\"value\":\"pro\"}", "{}", true)]
    [InlineData("{\"key\":\"mail\",\"operator\":\"icontains\",\"value\":\"EXAMPLE\"}", "{\"mail\":\"a@example.com\"}", true)]
    [InlineData("{\"key\":\"mail\",\"operator\":\"icontains\",\"value\":\"x\"}", "{}", false)]
    [InlineData("{\"key\":\"n\",\"operator\":\"gt\",\"value\":5}", "{\"n\":\" 12 \"}", true)]
    [InlineData("{\"key\":\"n\",\"operator\":\"lte\",\"value\":5}", "{\"n\":\"0x1\"}", false)]
    [InlineData("{\"key\":\"n\",\"operator\":\"gte\",\"value\":\"nan\"}", "{\"n\":1}", false)]
    [InlineData("{\"key\":\"n\",\"operator\":\"is_set\"}", "{\"n\":null}", false)]
    [InlineData("{\"key\":\"n\",\"operator\":\"is_not_set\"}", "{}", true)]
    public void PropertyOperatorsCompareAsDocumented(string filter, string person, bool expected)
        => Assert.Equal(expected, Filter(filter, $"{{\"distinct_id\":\"u\",\"person_properties\":{person}}}")!.GetValue<bool>());

    [Fact]
    public void GroupFiltersAndGroupFlagsReadTheGroup()
    {
        // A group flag with a group property filter on tier.
        var definitions = Bundle("[{\"key\":\"f\",\"group_type\":\"company\",\"conditions\":[{\"properties\":[{\"type\":\"group\",\"key\":\"tier\",\"value\":\"gold\"}]}]}]");
        Assert.True(Flag(definitions, "f", "{\"distinct_id\":\"u\",\"groups\":{\"company\":\"acme\"},\"group_properties\":{\"company\":{\"tier\":\"gold\"}}}")!.GetValue<bool>());
        // Without a groups entry naming the company, the flag is false even though
        // group_properties hold a match.
        Assert.False(Flag(definitions, "f", "{\"distinct_id\":\"u\",\"group_properties\":{\"company\":{\"tier\":\"gold\"}}}")!.GetValue<bool>());
    }

    [Fact]
    public void VariantsFollowWeightsAndAForcedVariant()
    {
        var weighted = Bundle("[{\"key\":\"f\",\"variants\":[{\"key\":\"a\",\"weight\":1},{\"key\":\"b\",\"weight\":3}]}]");
        foreach (var id in Enumerable.Range(0, 20).Select(i => $"user-{i}"))
        {
            // The weights total 4, so "a" takes the quarter of a 10_000 bucket range below 2500.
            // Bucket 2499 gives "a" and 2500 gives "b".
            var expected = FlagDefinitions.Bucket("f", id, ".variant") * 4 < 10_000 ? "a" : "b";
            Assert.Equal(expected, Flag(weighted, "f", $"{{\"distinct_id\":\"{id}\"}}")!.GetValue<string>());
        }
        // The condition forces "b" although its weight is 0, and the payload keyed by "b" becomes
        // the flag's payload.
        var forced = Bundle("[{\"key\":\"f\",\"variants\":[{\"key\":\"a\",\"weight\":1},{\"key\":\"b\",\"weight\":0}],"
            + "\"payloads\":{\"b\":{\"x\":1}},\"conditions\":[{\"variant\":\"b\"}]}]");
        var answer = FlagDefinitions.Evaluate(forced, "f", new JsonObject { ["distinct_id"] = "u" })!;
        Assert.Equal("b", answer["flags"]!["f"]!.GetValue<string>());
        Assert.Equal("{\"x\":1}", answer["payloads"]!["f"]!.ToJsonString());
    }

    /// <summary>
    /// A dependency with a value must equal it. Without a value the dependency must be truthy. A
    /// dependency on a flag not in the bundle makes the flag false.
    /// </summary>
    [Theory]
    [InlineData("{\"flag\":\"dep\",\"value\":\"x\"}", "\"x\"", true)]
    [InlineData("{\"flag\":\"dep\",\"value\":\"x\"}", "\"y\"", false)]
    [InlineData("{\"flag\":\"dep\"}", "false", false)]
    [InlineData("{\"flag\":\"absent\"}", "true", false)]
    public void DependsOnComparesTheDependencyValue(string dependency, string value, bool expected)
        => Assert.Equal(expected, Flag(Bundle($"[{{\"key\":\"f\",\"depends_on\":[{dependency}]}},{{\"key\":\"dep\",\"value\":{value}}}]"), "f")!.GetValue<bool>());

    /// <summary>
    /// A cycle evaluates to false rather than making the answer unreadable.
    /// </summary>
    [Fact]
    public void ACircularDependencyIsFalse()
        => Assert.False(Flag(Bundle("[{\"key\":\"a\",\"depends_on\":[{\"flag\":\"b\"}]},{\"key\":\"b\",\"depends_on\":[{\"flag\":\"a\"}]}]"), "a")!.GetValue<bool>());

    [Fact]
    public void CohortsMatchHashedDistinctOrAnonymousIds()
    {
        // The cohort lists hashed member ids. The hash uses "proj" while the bundle's project_id
        // is "PROJ", and the member still matches.
        var cohort = $"{{\"beta\":[\"{FlagDefinitions.MemberHash("proj", "anon-1")}\"]}}";
        var inside = Bundle("[{\"key\":\"f\",\"conditions\":[{\"properties\":[{\"type\":\"cohort\",\"key\":\"beta\",\"operator\":\"in\"}]}]}]", cohort);
        var outside = Bundle("[{\"key\":\"f\",\"conditions\":[{\"properties\":[{\"type\":\"cohort\",\"key\":\"beta\",\"operator\":\"not_in\"}]}]}]", cohort);
        const string member = "{\"distinct_id\":\"u\",\"anonymous_id\":\"anon-1\"}";
        // Membership is found through the anonymous id even though distinct_id is "u". The default
        // request has no anonymous id, so it is not in the cohort.
        Assert.True(Flag(inside, "f", member)!.GetValue<bool>());
        Assert.False(Flag(inside, "f")!.GetValue<bool>());
        Assert.False(Flag(outside, "f", member)!.GetValue<bool>());
    }

    /// <summary>
    /// Comparing "İ" with "i" needs case folding the local evaluator does not support, so Evaluate
    /// gives no answer and the caller must ask the service.
    /// </summary>
    [Fact]
    public void UnsupportedCaseFoldingFallsBackToTheService()
        => Assert.Null(FlagDefinitions.Evaluate(Bundle("[{\"key\":\"f\",\"conditions\":[{\"properties\":[{\"key\":\"c\",\"value\":\"İ\"}]}]}]"),
            "f", JsonNode.Parse("{\"distinct_id\":\"u\",\"person_properties\":{\"c\":\"i\"}}")!.AsObject()));
}
