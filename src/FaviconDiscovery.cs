/*
 * Looks up a page's small icon under one nine-second deadline. It fetches the HTML, ranks the icon
 * links declared in its head, adds the site-root /favicon.ico, and tries each candidate until one
 * normalizes into an acceptable string. FetchAsync does every download itself: it vets each
 * redirect hop and caps body size. Resolve and Allowed filter every URL, and DataImage decodes
 * inline data: images locally. A failing candidate is skipped, and null means nothing usable was
 * found.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using HtmlAgilityPack;

namespace Cylenor;

/// <summary>
/// Probes a page for its link-declared shortcut image.
/// </summary>
internal static class FaviconDiscovery
{
    /// <summary>
    /// Automatic redirects are off so FetchAsync can vet each Location itself; no cookies are kept,
    /// and at most three connections are opened per server.
    /// </summary>
    private static readonly HttpClient Client = new(new HttpClientHandler {
        AllowAutoRedirect = false,
        AutomaticDecompression = DecompressionMethods.All,
        UseCookies = false,
        MaxConnectionsPerServer = 3
    });
    /// <summary>
    /// A page longer than PageLimit is truncated, while an icon longer than IconLimit is rejected
    /// outright.
    /// </summary>
    private const int PageLimit = 160 * 1024;
    private const int IconLimit = 256 * 1024;

    internal static string? BareHost(Uri uri) => uri.IdnHost.StartsWith("www.", StringComparison.OrdinalIgnoreCase)
        ? uri.IdnHost[4..] : uri.IdnHost;

    public static Task<string?> FindAsync(Uri page) => FindAsync(page, null);

    internal static async Task<string?> FindAsync(Uri page, HttpClient? transport)
    {
        // A single deadline covers the page and all candidate fetches; when it fires, requests
        // throw OperationCanceledException, which Recoverable accepts.
        var limit = new CancellationTokenSource(TimeSpan.FromSeconds(9));
        try
        {
            var candidates = new List<Uri>();
            try
            {
                if (await FetchAsync(page, true, transport ?? Client, limit.Token).ConfigureAwait(false) is
                    { } document)
                {
                    // The final post-redirect URL replaces page, so links and /favicon.ico resolve
                    // against the host that actually served the HTML.
                    page = document.Item1;
                    candidates.AddRange(Declared(page, document.Item2));
                }
            }
            catch (Exception ex) when (Recoverable(ex) || ex.GetType() == typeof(Exception))
            {
                // HtmlAgilityPack throws a plain Exception for nesting deeper than the limit.
            }

            // A matching icon link is preferred; these are unlabeled fallbacks.
            candidates.Add(new Uri(page, "/favicon.ico"));
            foreach (var icon in candidates.Distinct())
            {
                if (limit.IsCancellationRequested) break;
                try
                {
                    // data: URIs can only come from link hrefs; a null from either path moves on
                    // to the next candidate.
                    var bytes = icon.Scheme == "data"
                        ? DataImage(icon)
                        : (await FetchAsync(icon, false, transport ?? Client, limit.Token).ConfigureAwait(false))?.Item2;
                    if (bytes == null) continue;
                    using var source = new MemoryStream(bytes, 0, bytes.Length, false, true);
                    // The SVG normalizer runs on the same bytes only when the raster path returns
                    // null.
                    var image = ShortcutIcon.NormalizeImage(source) ?? SvgFavicon.Normalize(bytes);
                    // The normalized image must be 1 to 16,384 characters. Anything else moves on
                    // to the next candidate.
                    if (image != null && image.Length is > 0 and <= ShortcutIcon.MaxSavedChars)
                        return image;
                }
                catch (Exception ex) when (Recoverable(ex) || ShortcutIcon.IsImageError(ex))
                {
                    // One bad candidate must not discard the remaining shortcuts.
                }
            }

            return null;
        }
        finally
        {
            limit.Dispose();
        }
    }

    /// <summary>Ranks only icon links, scoping relative URLs to their declared base and
    /// never accepting a body-only link that renderers ignore.</summary>
    /// <returns>Candidate URLs in rendering preference order.</returns>
    private static IEnumerable<Uri> Declared(Uri page, byte[] bytes)
    {
        using var stream = new MemoryStream(bytes, false);
        // Markup nested deeper than 128 levels throws the plain Exception that FindAsync's filter
        // catches.
        var document = new HtmlDocument { OptionStopperNodeName = "head", OptionMaxNestedChildNodes = 128 };
        document.Load(stream);
        var head = document.DocumentNode.SelectSingleNode("//head") ?? document.DocumentNode;
        // The base href must itself pass Allowed, and data: is refused here; if it is missing or
        // rejected, links resolve against the page.
        var address = Resolve(page, head.SelectSingleNode(".//base[@href]")?.GetAttributeValue("href", null), false) ?? page;

        var discovered = new List<(Uri Url, int Rank)>();

        foreach (var link in head.Descendants("link"))
        {
            // rel is split on whitespace and matched per token, ignoring case, so "shortcut icon"
            // counts as an icon.
            var relation = link.GetAttributeValue("rel", "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            var isIcon = relation.Contains("icon", StringComparer.OrdinalIgnoreCase);
            var touchIcon = relation.Contains("apple-touch-icon", StringComparer.OrdinalIgnoreCase)
                || relation.Contains("apple-touch-icon-precomposed", StringComparer.OrdinalIgnoreCase);
            if (!isIcon && !touchIcon) continue;
            var icon = Resolve(address, link.GetAttributeValue("href", null), true);
            // Rank 0 goes to any link with an icon token, even one that also names a touch icon;
            // touch-only links get 1.
            if (icon != null) discovered.Add((icon, isIcon ? 0 : 1));
        }

        // OrderBy is stable, so document order holds within a rank. For example, three touch icons
        // followed by four icon links yield the four icon links, then the first touch icon.
        return discovered.OrderBy(x => x.Rank).Select(x => x.Url).Distinct().Take(5);
    }

    private static Uri? Resolve(Uri origin, string? href, bool allowDataUri = false)
    {
        if (string.IsNullOrWhiteSpace(href)
            || !Uri.TryCreate(origin, WebUtility.HtmlDecode(href).Trim(), out var resolved)) return null;
        if (allowDataUri && resolved.Scheme == "data") return resolved;
        return Allowed(origin, resolved) ? resolved : null;
    }

    private static bool Allowed(Uri origin, Uri candidate) => candidate.UserInfo.Length == 0
        && (candidate.Scheme == Uri.UriSchemeHttps || candidate.Scheme == Uri.UriSchemeHttp && origin.Scheme == Uri.UriSchemeHttp && origin.Authority == candidate.Authority);

    private static byte[] DataImage(Uri candidate)
    {
        var text = candidate.OriginalString;
        var comma = text.IndexOf(',');
        if (comma < 0 || !text.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase)
            || text.Length > PageLimit) return null!;

        var header = text[..comma];
        var payload = Uri.UnescapeDataString(text[(comma + 1)..]);
        if (header.EndsWith(";base64", StringComparison.OrdinalIgnoreCase))
            return Convert.FromBase64String(payload);

        return header.StartsWith("data:image/svg+xml", StringComparison.OrdinalIgnoreCase)
            ? Encoding.UTF8.GetBytes(payload) : null!;
    }

    /// <summary>Follows a bounded same-host redirect chain with status, type and size checks.</summary>
    private static async Task<(Uri, byte[])?> FetchAsync(Uri address, bool html, HttpClient transport, CancellationToken token)
    {
        var maximum = html ? PageLimit : IconLimit;
        // At most four requests are made: three redirects can be followed, and a fourth redirect
        // ends in null.
        for (var hop = 0; hop < 4; hop++)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, address);
            request.Headers.UserAgent.ParseAdd("SolviVo/1.1");
            request.Headers.Accept.ParseAdd(html ? "text/html, application/xhtml+xml" : "image/*");
            using var response = await transport.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
            if ((int)response.StatusCode is >= 300 and < 400 && response.Headers.Location is { } redirect
                && Uri.TryCreate(address, redirect, out var next) && Allowed(address, next)
                && (next.Authority == address.Authority || html && SameHost(address, next)))
            {
                address = next;
                continue;
            }
            if (!response.IsSuccessStatusCode) return null;
            var contentType = response.Content.Headers.ContentType?.MediaType;
            if (html && contentType is not ("text/html" or "application/xhtml+xml" or null)
                || !html && response.Content.Headers.ContentLength is > IconLimit)
                return null;
            using var source = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
            using var target = new MemoryStream();
            var copied = new byte[8192];
            // Reads arrive in 8 KiB chunks. A 200 KiB page read in full chunks stops after twenty,
            // at exactly 163,840 bytes. An icon that ends exactly at 262,144 bytes is kept.
            while (target.Length <= maximum)
            {
                var read = await source.ReadAsync(copied, token).ConfigureAwait(false);
                if (read == 0) break;
                int remaining = maximum - (int)target.Length;
                if (read > remaining && !html) return null;
                target.Write(copied, 0, Math.Min(remaining, read));
                if (read > remaining || html && target.Length == maximum) break;
            }
            return (address, target.ToArray());
        }
        return null;
    }

    private static bool Recoverable(Exception ex) => ex is HttpRequestException or OperationCanceledException
        or IOException or WebException;

    private static bool SameHost(Uri a, Uri b) =>
        a.IsDefaultPort && b.IsDefaultPort && FaviconDiscovery.BareHost(a) == FaviconDiscovery.BareHost(b);
}
