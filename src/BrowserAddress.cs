using System.Net;

namespace Cylenor;

internal static class BrowserAddress
{
    public static bool IsWebUrl(string? value)
        => Uri.TryCreate(value, UriKind.Absolute, out var uri)
            && uri.Scheme is "http" or "https"
            && uri.Host.Length > 0
            && uri.UserInfo.Length == 0;

    public static string? Resolve(string input)
    {
        var value = input.Trim();
        if (value.Length == 0) return null;
        if (IsWebUrl(value)) return new Uri(value).AbsoluteUri;
        if (value.Contains("://", StringComparison.Ordinal)
            || value.StartsWith("javascript:", StringComparison.OrdinalIgnoreCase)
            || value.StartsWith("data:", StringComparison.OrdinalIgnoreCase)
            || value.StartsWith("file:", StringComparison.OrdinalIgnoreCase)
            || value.StartsWith("about:", StringComparison.OrdinalIgnoreCase)) return null;
        // Bare text counts as a host only with a dot, as loopback or as an IP literal, so
        // "localhost:8080" opens while "intranet" is searched.
        if (!value.Any(char.IsWhiteSpace)
            && Uri.TryCreate("https://" + value, UriKind.Absolute, out var host)
            && host.UserInfo.Length == 0
            && (host.IdnHost.Contains('.') || host.IsLoopback || IPAddress.TryParse(host.IdnHost.Trim('[', ']'), out _)))
            return host.AbsoluteUri;
        return "https://www.google.com/search?q=" + Uri.EscapeDataString(value);
    }
}
