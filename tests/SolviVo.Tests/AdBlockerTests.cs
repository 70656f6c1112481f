/*
 * Builds a fresh AdBlocker from BrowserSettings for every check and asserts ShouldBlock for listed
 * hosts, strict-mode tracking, allow lists, site exceptions and typed domains.
 */
using Cylenor;

namespace Cylenor.Tests;

public class AdBlockerTests
{
    static readonly Uri Page = new("https://news.example.org/article");

    /// <summary>
    /// The request type defaults to "Script" and the page to the news article.
    /// </summary>
    static bool Blocks(BrowserSettings settings, string request, string type = "Script", Uri? page = null)
        => new AdBlocker(settings).ShouldBlock(new Uri(request), page ?? Page, type);

    [Fact]
    public void ListedAdHostsAndTheirSubdomainsAreBlockedButTopLevelDocumentsNever()
    {
        var settings = new BrowserSettings();
        Assert.True(Blocks(settings, "https://static.criteo.com/js/ld.js"));
        Assert.True(Blocks(settings, "https://criteo.com/x.js"));
        // Blocking matches whole labels, so a host that merely ends in the same letters is not
        // blocked.
        Assert.False(Blocks(settings, "https://notcriteo.com/x.js"));
        var ad = new Uri("https://criteo.com/");
        // A top-level "Document" is never blocked, not even the ad host itself, with or without a
        // page.
        Assert.False(new AdBlocker(settings).ShouldBlock(ad, ad, "Document"));
        Assert.False(new AdBlocker(settings).ShouldBlock(ad, null, "Document"));
        settings.AdBlockEnabled = false;
        Assert.False(Blocks(settings, "https://static.criteo.com/js/ld.js"));
    }

    [Fact]
    public void TrackingListAppliesOnlyInStrictMode()
    {
        var settings = new BrowserSettings();
        Assert.False(Blocks(settings, "https://www.hotjar.com/t.js"));
        settings.Mode = BlockMode.Strict;
        Assert.True(Blocks(settings, "https://www.hotjar.com/t.js"));
    }

    [Fact]
    public void AllowedDomainsAndSiteExceptionsWin()
    {
        var settings = new BrowserSettings { AllowedDomains = ["criteo.com"] };
        Assert.False(Blocks(settings, "https://static.criteo.com/js/ld.js"));
        settings = new BrowserSettings { AllowedSites = ["news.example.org"] };
        Assert.False(Blocks(settings, "https://static.criteo.com/js/ld.js"));
        // The site exception depends on the page, not the request; the same script on another page
        // is blocked again.
        Assert.True(Blocks(settings, "https://static.criteo.com/js/ld.js", page: new Uri("https://other.example.org/")));
    }

    [Fact]
    public void TypedDomainsAreNormalizedAndInvalidOnesDropped()
    {
        Assert.True(AdBlocker.TryNormalizeDomain(" Tracker.EXAMPLE.com. ", out var domain));
        Assert.Equal("tracker.example.com", domain);
        Assert.False(AdBlocker.TryNormalizeDomain("not a domain", out _));
        Assert.False(AdBlocker.TryNormalizeDomain("https://example.com/path", out _));
        // The invalid entry is dropped and the padded one normalized, so its subdomains are
        // blocked while the parent domain is not.
        var settings = new BrowserSettings { BlockedDomains = [" Tracker.EXAMPLE.com. ", "not a domain"] };
        Assert.True(Blocks(settings, "https://cdn.tracker.example.com/x.js"));
        Assert.False(Blocks(settings, "https://example.com/x.js"));
    }
}
