using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Cylenor;

/// <summary>Privacy-preserving HTTP profiles. Proxy environment variables are ignored for every
/// request, automatic cookies stay disabled and redirects are never followed automatically.</summary>
internal static class PrivacyHttp
{
    private static readonly IPAddress ResolverBootstrapAddress = IPAddress.Parse("1.1.1.1");

    /// <summary>Name resolution is strictly encrypted DNS over the IP literal 1.1.1.1, so the
    /// provider DNS server never sees a cleartext query and endpoint validation cannot hang in
    /// UDP/TCP fallbacks.</summary>
    internal static HttpClient SecureClient { get; } = new(new SocketsHttpHandler
    {
        UseProxy = false,
        UseCookies = false,
        AllowAutoRedirect = false,
        ConnectTimeout = TimeSpan.FromSeconds(22),
        PooledConnectionLifetime = TimeSpan.FromMinutes(3),
        ConnectCallback = ConnectViaEncryptedDnsAsync
    })
    {
        // This whole-request limit sits on top of the 22-second ConnectTimeout, which covers the
        // connect callback with its DNS lookups.
        Timeout = TimeSpan.FromMinutes(3)
    };

    /// <summary>Encrypted DNS lookups are small JSON responses. A tiny response cap keeps a
    /// hostile resolver endpoint from forcing oversized in-memory buffers.</summary>
    private static readonly HttpClient Resolver = new(new SocketsHttpHandler
    {
        UseProxy = false,
        UseCookies = false,
        AllowAutoRedirect = false,
        // Breaks recursion: this client connects straight to the resolver's own address.
        ConnectCallback = (request, token) =>
            ConnectAsync([ResolverBootstrapAddress], request.DnsEndPoint.Port, token),
        PooledConnectionLifetime = TimeSpan.FromMinutes(5)
    })
    {
        // A 65535-byte cap: a larger lookup body fails the buffered read instead of being held in
        // memory.
        Timeout = TimeSpan.FromSeconds(12),
        MaxResponseContentBufferSize = 64 * 1024 - 1
    };

    /// <summary>
    /// Returns a connected stream. IP literals and localhost names are handled without a query, and
    /// every other name goes through encrypted lookups first.
    /// </summary>
    private static async ValueTask<Stream> ConnectViaEncryptedDnsAsync(
        SocketsHttpConnectionContext context, CancellationToken token)
    {
        var endpoint = context.DnsEndPoint;
        // Stripping the trailing dot makes the fully qualified form "example.org." behave like
        // "example.org".
        var rawHost = endpoint.Host.TrimEnd('.');

        // Brackets are removed so an IPv6 literal such as "[::1]" parses and connects without a
        // lookup.
        if (IPAddress.TryParse(rawHost.Trim('[', ']'), out var literalAddress))
            return await ConnectAsync([literalAddress], endpoint.Port, token);

        if (rawHost.Equals("localhost", StringComparison.OrdinalIgnoreCase)
            || rawHost.EndsWith(".localhost", StringComparison.OrdinalIgnoreCase))
        {
            return await ConnectAsync([IPAddress.Loopback, IPAddress.IPv6Loopback],
                endpoint.Port, token);
        }

        // Unicode labels become their ASCII (punycode) form before querying. GetAscii throws on
        // names it cannot map.
        var host = new IdnMapping().GetAscii(rawHost);
        // Types 1 and 28 are the DNS A and AAAA record types. If either lookup throws, WhenAll
        // rethrows and the connect fails.
        var lookups = new[] { ResolveAsync(host, 1, token), ResolveAsync(host, 28, token) };
        var groups = await Task.WhenAll(lookups).ConfigureAwait(false);
        // IPv4 results come before IPv6 because the groups keep lookup order. Distinct drops
        // repeats.
        var addresses = groups.SelectMany(group => group).Distinct().ToArray();
        if (addresses.Length == 0) throw new HttpRequestException(
            "Der verschlüsselte DNS-Resolver hat keine Zieladresse geliefert.");
        return await ConnectAsync(addresses, endpoint.Port, token).ConfigureAwait(false);
    }

    private static async ValueTask<Stream> ConnectAsync(
        IPAddress[] addresses, int port, CancellationToken token)
    {
        // This constructor gives a dual-mode socket where IPv6 is available, so one socket can try
        // both address families. ConnectAsync walks the list until one address connects.
        var socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
        try
        {
            await socket.ConnectAsync(addresses, port, token).ConfigureAwait(false);
            // The stream owns the socket, so disposing the stream closes it. On failure the socket
            // is disposed here because nothing else holds it.
            return new NetworkStream(socket, ownsSocket: true);
        }
        catch
        {
            socket.Dispose();
            throw;
        }
    }

    private static async Task<IPAddress[]> ResolveAsync(
        string host, int type, CancellationToken token)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get,
            $"https://1.1.1.1/dns-query?name={Uri.EscapeDataString(host)}" +
            $"&type={type.ToString(System.Globalization.CultureInfo.InvariantCulture)}");
        request.Headers.Accept.ParseAdd("application/dns-json");

        using var response = await Resolver.SendAsync(request, token).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        var body = await response.Content.ReadAsByteArrayAsync(token).ConfigureAwait(false);
        using var document = JsonDocument.Parse(body);
        var root = document.RootElement;
        // Status 0 is the DNS NOERROR code, and TC marks a truncated answer. A missing property
        // throws from GetProperty.
        if (root.GetProperty("Status").GetInt32() != 0 || root.GetProperty("TC").GetBoolean())
            throw new HttpRequestException("Die verschlüsselte DNS-Auflösung ist fehlgeschlagen.");
        // A response without Answer yields no addresses. The caller only fails when both lookups
        // come back empty.
        if (!root.TryGetProperty("Answer", out var answers)) return [];

        var records = answers.EnumerateArray().ToArray();
        // Follow the canonical-name chain from the requested host. Unrelated records in the same
        // DNS answer cannot redirect the connection to another authority.
        var chain = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { host };
        for (var step = 0; step < 16; step++)
        {
            var alias = records.FirstOrDefault(candidate =>
                candidate.GetProperty("type").GetInt32() == 5 &&
                chain.Contains(candidate.GetProperty("name").GetString()!.TrimEnd('.')) &&
                !chain.Contains(candidate.GetProperty("data").GetString()!.TrimEnd('.')));
            if (alias.ValueKind == JsonValueKind.Undefined) break;
            chain.Add(alias.GetProperty("data").GetString()!.TrimEnd('.'));
        }

        var result = new List<IPAddress>();
        foreach (var record in records)
        {
            if (record.GetProperty("type").GetInt32() != type) continue;
            if (!chain.Contains(record.GetProperty("name").GetString()!.TrimEnd('.'))) continue;
            // The parsed address must match the queried family, so an AAAA query cannot return an
            // IPv4 address.
            if (IPAddress.TryParse(record.GetProperty("data").GetString(), out var address)
                && address.AddressFamily == (type == 1
                    ? System.Net.Sockets.AddressFamily.InterNetwork
                    : System.Net.Sockets.AddressFamily.InterNetworkV6))
            {
                result.Add(address);
            }
        }
        return result.ToArray();
    }
}

internal sealed class PrivacyNetworkException(string message, Exception? cause = null)
    : InvalidOperationException(message, cause);
