/*
 * Decides whether a browser request should be blocked, using an immutable rule set built from
 * BrowserSettings and swapped in whole by Refresh. Each check reads the current rule set once, so
 * it works against one consistent snapshot even while another thread refreshes. The order of
 * checks is fixed: blocking off, then the page being an allowed site, then allowed domains, then
 * the blocked and built-in ad lists, then tracking hosts in Strict mode and a small set of
 * exact-path requests on pages that IsGolemPage accepts. Domain lists match a host or any parent
 * domain at a dot boundary, while allowed sites match only the exact page host.
 */
using System.Net;
using System.Threading;

namespace Cylenor;

public sealed partial class AdBlocker
{
    private readonly BrowserSettings settings;
    /// <summary>
    /// Never mutated, only replaced; every read goes through Volatile.Read so a reader sees either
    /// the old or the new snapshot.
    /// </summary>
    private RuleSet ruleSet;

    public AdBlocker(BrowserSettings settings)
    {
        this.settings = settings;
        ruleSet = CreateRuleSet(settings);
    }

    /// <summary>
    /// Builds the new set from the current settings before publishing it; a check already holding
    /// the old snapshot finishes with it.
    /// </summary>
    public void Refresh() => Volatile.Write(ref ruleSet, CreateRuleSet(settings));

    public bool IsSiteAllowed(Uri page)
    {
        if (!IsWebPage(page)) return false;
        return Volatile.Read(ref ruleSet).AllowedSites.Contains(page.IdnHost.TrimEnd('.'));
    }

    internal bool IsLayoutEnabled(Uri page)
    {
        var rules = Volatile.Read(ref ruleSet);
        // True only when blocking is on, the page is http(s), and its host is not an allowed site.
        return rules.Enabled && IsWebPage(page) && !rules.AllowedSites.Contains(page.IdnHost.TrimEnd('.'));
    }

    internal static bool IsGolemPage(Uri page)
    {
        if (!IsWebPage(page)) return false;
        var host = page.IdnHost.TrimEnd('.');
        return host.Equals("golem.de", StringComparison.OrdinalIgnoreCase)
            || host.Equals("www.golem.de", StringComparison.OrdinalIgnoreCase);
    }

    public bool ShouldBlock(Uri request, Uri? page, string resourceType)
    {
        // Because && binds tighter than ||, non-http(s) requests are never blocked, and neither is
        // a "Document" request with no page or equal to the page, so the top-level page itself
        // always loads; subframe documents are still checked.
        if (!IsWebPage(request)
            || string.Equals(resourceType, "Document", StringComparison.OrdinalIgnoreCase)
            && (page is null || request.Equals(page)))
            return false;
        return ShouldBlock(request.IdnHost.TrimEnd('.'), page, request, resourceType);
    }

    /// <summary>
    /// With request and resourceType null, the final path-specific rule cannot match, so only the
    /// domain lists decide.
    /// </summary>
    internal bool BlocksHost(string host, Uri? page) => ShouldBlock(host, page, null, null);

    private bool ShouldBlock(string host, Uri? page, Uri? request, string? resourceType)
    {
        var rules = Volatile.Read(ref ruleSet);
        if (!rules.Enabled) return false;
        // An allowed site exempts every request made from that page, whatever its host.
        if (page is not null && rules.AllowedSites.Count > 0 && IsWebPage(page) && rules.AllowedSites.Contains(page.IdnHost.TrimEnd('.'))) return false;
        // Allowed domains are checked before both block lists, so allowing "cdn.example.com"
        // overrides a blocked "example.com".
        if (Contains(rules.AllowedDomains, host)) return false;
        // The built-in Ads list applies whenever blocking is on, in any mode.
        if (Contains(rules.BlockedDomains, host) || Contains(Ads, host)) return true;
        // Tracking hosts count only in Strict mode; the last clause needs both URIs, so BlocksHost
        // never reaches it.
        return rules.Mode == BlockMode.Strict && Contains(Tracking, host)
            || request is not null && page is not null && IsGolemPage(page) && IsGolemRequest(host, request, resourceType);
    }

    /// <summary>
    /// Hosts match exactly here, with no parent-domain walk, and each also needs the given resource
    /// type and path; any other host yields false.
    /// </summary>
    private static bool IsGolemRequest(string host, Uri request, string? resourceType) => host switch
    {
        "cdn.stroeerdigitalgroup.de" => resourceType == "Script"
            && request.AbsolutePath.StartsWith("/metatag/live/ctc_golem_relaunch/", StringComparison.Ordinal)
            && request.AbsolutePath.EndsWith(".js", StringComparison.Ordinal),
        "cdn-a.yieldlove.com" => resourceType == "Script" && request.AbsolutePath == "/v2/yieldlove-stroeer.js",
        "s2s.yieldlove-ad-serving.net" => (resourceType is "Fetch" or "XmlHttpRequest" or "Other"
                && request.AbsolutePath is "/openrtb2/auction" or "/cookie_sync")
            || resourceType == "Image" && request.AbsolutePath == "/setuid",
        "prod-ingestion.tracking.v2.yieldlove-ad-serving.net" => resourceType is "Fetch" or "XmlHttpRequest"
            && request.AbsolutePath is "/v2/session" or "/v2/auction",
        "api.feedad.com" => resourceType is "Fetch" or "XmlHttpRequest" or "Other"
            && request.AbsolutePath == "/1/prebid/web/bids",
        "t.visx.net" => resourceType is "Fetch" or "XmlHttpRequest" && request.AbsolutePath is "/hb_post" or "/ul_cb/hb_post"
            || resourceType == "Image" && request.AbsolutePath.StartsWith("/track/bid_timeout/", StringComparison.Ordinal),
        _ => false,
    };

    /// <summary>
    /// The "or" pattern applies only to Scheme, so this reads as absolute and (http or https).
    /// </summary>
    private static bool IsWebPage(Uri uri) => uri.IsAbsoluteUri
        && uri.Scheme is "http" or "https";

    /// <summary>
    /// A null separator splits on any whitespace, so the lists below may wrap lines freely.
    /// </summary>
    private static HashSet<string> Split(string hosts) => new(
        hosts.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The lower-case ASCII host without a trailing dot, the form requests are compared in, e.g.
    /// " Example.ORG. " gives "example.org". Anything but a host name or IPv4 address is refused.
    /// </summary>
    internal static bool TryNormalizeDomain(string? value, out string domain)
    {
        var text = value?.Trim().TrimEnd('.') ?? "";
        // IPv6 literals and other host kinds are refused; null or blank input ends with an empty
        // domain and false.
        domain = Uri.CheckHostName(text) is UriHostNameType.Dns or UriHostNameType.IPv4
            && Uri.TryCreate("http://" + text, UriKind.Absolute, out var uri) ? uri.IdnHost.ToLowerInvariant() : "";
        return domain.Length > 0;
    }

    private static HashSet<string> NormalizeDomains(IEnumerable<string> domains)
    {
        // Entries that fail normalization are dropped silently, and duplicates collapse into one.
        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var domain in domains)
            if (TryNormalizeDomain(domain, out var normalized))
                result.Add(normalized);
        return result;
    }

    /// <summary>
    /// All three lists are normalized on every build, so settings may hold entries in any case or
    /// with spaces and trailing dots.
    /// </summary>
    private static RuleSet CreateRuleSet(BrowserSettings settings) => new(settings.AdBlockEnabled,
        settings.Mode, NormalizeDomains(settings.BlockedDomains), NormalizeDomains(settings.AllowedDomains),
        NormalizeDomains(settings.AllowedSites));

    private static bool Contains(HashSet<string> domains, string host)
    {
        // Fast path for empty lists, common for the user-supplied ones.
        if (domains.Count == 0) return false;
        if (domains.Contains(host)) return true;
        // IP addresses match only as a whole, never by the parent-domain walk below.
        if (IPAddress.TryParse(host, out _)) return false;
        // For "a.b.example.com" this tries "b.example.com", "example.com", then "com"; cutting
        // only after a dot means "notexample.com" never matches "example.com".
        for (var offset = host.IndexOf('.'); offset >= 0; offset = host.IndexOf('.', offset + 1))
            if (domains.Contains(host[(offset + 1)..])) return true;
        return false;
    }

    /// <summary>
    /// Snapshot of all blocking rules; the sets are ignore-case and filled only while it is built.
    /// </summary>
    private sealed record RuleSet(bool Enabled, BlockMode Mode, HashSet<string> BlockedDomains,
        HashSet<string> AllowedDomains, HashSet<string> AllowedSites);

    /// <summary>
    /// Ad-serving hosts, blocked in every mode while blocking is on; entries also cover their
    /// subdomains.
    /// </summary>
    private static readonly HashSet<string> Ads = Split("""
        2mdn.net ad-delivery.net ad.doubleclick.net ad.gt adform.net adgrx.com
        adhese.com adition.com adkernel.com admantx.com admanmedia.com admixer.net
        adnxs.com adplugg.com adpushup.com adroll.com ads.linkedin.com ads.pinterest.com
        ads.reddit.com ads.tiktok.com ads.twitter.com ads.yahoo.com adsafeprotected.com
        adsby.bidtheatre.com adscale.de adservice.google.com adservice.google.de
        adsrvr.org adsystem.com adsymptotic.com adtech.de adtechus.com advertising.com
        advertising.apple.com amazon-adsystem.com an.yandex.ru aonetrk.com appnexus.com
        atdmt.com bannerflow.net bidr.io bidswitch.net bidtheatre.com bluekai.com
        casalemedia.com contextweb.com cpx.to criteo.com criteo.net
        crowdcontrol.network districtm.io doubleclick.net doubleverify.com
        e-planning.net emxdgt.com everesttech.net exelator.com eyeota.net flashtalking.com
        freewheel.tv fwmrm.net googleadservices.com googlesyndication.com googletagservices.com
        gumgum.com headerlift.com id5-sync.com indexww.com innovid.com insightexpressai.com
        integralads.com kargo.com lijit.com mathtag.com media.net mediamath.com
        mediavine.com moatads.com openx.net outbrain.com pagead2.googlesyndication.com
        postrelease.com pubmatic.com pubmine.com quantserve.com
        revcontent.com rfihub.com rubiconproject.com seedtag.com sharethrough.com
        simpli.fi smartadserver.com smaato.net sonobi.com sportradarserving.com spotx.tv
        spotxchange.com stickyadstv.com taboola.com teads.tv tidaltv.com tremorhub.com
        tribalfusion.com triplelift.com trk.adform.net turn.com undertone.com unrulymedia.com
        yieldlab.net yieldmo.com yieldoptimizer.com yieldpartners.com zemanta.com
        """);
    /// <summary>
    /// Analytics and tracking hosts, blocked only in Strict mode; entries also cover their
    /// subdomains.
    /// </summary>
    private static readonly HashSet<string> Tracking = Split("""
        bat.bing.com analytics.google.com analytics.tiktok.com api.amplitude.com
        api.mixpanel.com cdn.amplitude.com cdn.heapanalytics.com cdn.mxpnl.com
        cdn.segment.com clarity.ms clicktale.net collect.igodigital.com
        connect.facebook.net contentsquare.net demdex.net fullstory.com
        google-analytics.com googletagmanager.com heapanalytics.com hotjar.com
        hotjar.io kissmetrics.io mc.yandex.com mc.yandex.ru mouseflow.com
        pixel.facebook.com px.ads.linkedin.com sb.scorecardresearch.com
        script.crazyegg.com segment.io static.ads-twitter.com stats.g.doubleclick.net
        stats.wp.com tags.tiqcdn.com track.adform.net
        """);
}
