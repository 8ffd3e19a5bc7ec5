/*
 * Checks the three entry points of Cleaner. They cover which property names count as secret, how
 * free text loses secret query parameters and has email addresses masked, and how nested objects
 * and arrays are filtered and masked at every depth.
 */
namespace Mode.Metrics.Tests;

public class CleanerTests
{
    [Theory]
    [InlineData("api_key", true)]
    [InlineData("$API-Key ", true)]
    [InlineData("user_password_hint", true)]
    [InlineData("token", true)]
    [InlineData("plan", false)]
    [InlineData("monkey", false)]
    public void SecretKeyMatchesSuffixesContainedWordsAndExactNames(string name, bool secret)
        => Assert.Equal(secret, Cleaner.SecretKey(name));

    /// <summary>
    /// Percent-encoded names are decoded before matching, ';' also separates parameters, and the
    /// fragment is kept. A name containing a space is left as is, a mailto link is cut to its
    /// scheme, and hosts without a dot are not masked.
    /// </summary>
    [Theory]
    [InlineData("p?token=a&b=1", "p?b=1")]
    [InlineData("/x?token=a&password=b&c=1", "/x?c=1")]
    [InlineData("/x?a=1&code=2;sig=3#f", "/x?a=1#f")]
    [InlineData("/x?%74oken=a&b=1", "/x?b=1")]
    [InlineData("/x?a=%20b", "/x?a=%20b")]
    [InlineData("/x?my password=1", "/x?my password=1")]
    [InlineData(" MailTo:ada@example.com?subject=hi", "mailto:")]
    [InlineData("write to ada.l+x@mail.example.com.", "write to [email].")]
    [InlineData("/u/ada%40example.org/", "/u/[email]/")]
    [InlineData("ada@localhost and a@b.c", "ada@localhost and a@b.c")]
    public void TextRemovesSecretParametersAndMasksEmails(string value, string expected)
        => Assert.Equal(expected, Cleaner.Text(value));

    [Fact]
    public void PropertiesDropSecretKeysAtEveryDepth()
    {
        var cleaned = Cleaner.Properties(new { user = new { name = "x", session_token = "t" }, list = new[] { "mail ada@example.com" } });
        Assert.Equal("{\"user\":{\"name\":\"x\"},\"list\":[\"mail [email]\"]}", cleaned.ToJsonString());
    }
}
