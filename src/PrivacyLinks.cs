namespace Cylenor;

internal static class PrivacyLinks
{
    internal static Uri Clean(Uri uri)
    {
        // Query includes the leading '?', so a bare "?" is left alone.
        if (uri.Scheme is not ("http" or "https") ||
            uri.Query.Length < 2) return uri;
        var address = uri.AbsoluteUri;
        var query = address.IndexOf('?');
        var end = address.IndexOf('#', query);
        if (end < 0) end = address.Length;
        var values = address[(query + 1)..end]
            .Split('&', StringSplitOptions.None);
        var kept = new List<string>(values.Length);
        foreach (var value in values)
        {
            // Keys are unescaped and lowercased, so "UTM_Source" and "utm%5Fsource" both match.
            var key = Uri.UnescapeDataString(
                value.Split('=', 2)[0]).ToLowerInvariant();
            // Links with signature or auth parameters are returned whole, because changing their
            // query can invalidate them.
            if (key is "sig" or "signature" or "token" or "state" or
                "access_token" or "id_token" or "code" or "hmac" ||
                key.StartsWith("x-amz-", StringComparison.Ordinal) ||
                key.StartsWith("x-goog-", StringComparison.Ordinal))
                return uri;
            if (key.StartsWith("utm_", StringComparison.Ordinal) ||
                key is "fbclid" or "twclid" or "mc_cid" or "mc_eid" or
                    "gclid" or "dclid" or "msclkid")
                continue;
            kept.Add(value);
        }
        // Returns the original instance when nothing was removed. "…/p?utm_source=x&id=5#top"
        // becomes "…/p?id=5#top"; if no parameter remains, the '?' is dropped.
        if (kept.Count == values.Length) return uri;
        return new Uri(address[..query] +
            (kept.Count > 0 ? "?" + string.Join('&', kept) : "") +
            address[end..]);
    }
}
