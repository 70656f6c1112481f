/*
 * Table tests for turning typed text into an address or a search, and for removing tracking
 * parameters from links.
 */
using Cylenor;

namespace Cylenor.Tests;

public class AddressAndLinkTests
{
    /// <summary>
    /// Bare hosts get https, text with spaces or an @ becomes an escaped search, and disallowed
    /// schemes or blank input give null.
    /// </summary>
    [Theory]
    [InlineData("https://example.org/a?b=1", "https://example.org/a?b=1")]
    [InlineData("  example.org/path ", "https://example.org/path")]
    [InlineData("localhost:8080", "https://localhost:8080/")]
    [InlineData("a b", "https://www.google.com/search?q=a%20b")]
    [InlineData("user@example.org", "https://www.google.com/search?q=user%40example.org")]
    [InlineData("javascript:alert(1)", null)]
    [InlineData("file:///etc/passwd", null)]
    [InlineData("ftp://example.org", null)]
    [InlineData("   ", null)]
    public void ResolveTellsAddressesFromSearchesAndRefusesOtherSchemes(string input, string? expected)
        => Assert.Equal(expected, BrowserAddress.Resolve(input));

    /// <summary>
    /// A signed link ("sig") keeps all its parameters, even the tracking ones, and an escaped name
    /// such as "utm%5Fmedium" is still removed.
    /// </summary>
    [Theory]
    [InlineData("https://example.org/p?utm_source=x&id=5#top", "https://example.org/p?id=5#top")]
    [InlineData("https://example.org/p?utm%5Fmedium=x&fbclid=1", "https://example.org/p")]
    [InlineData("https://example.org/p?utm_source=x&sig=abc", "https://example.org/p?utm_source=x&sig=abc")]
    [InlineData("https://example.org/p?id=5", "https://example.org/p?id=5")]
    public void CleanRemovesTrackingParametersButKeepsSignedLinks(string input, string expected)
        => Assert.Equal(expected, PrivacyLinks.Clean(new Uri(input)).AbsoluteUri);
}
