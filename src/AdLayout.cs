using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;

namespace Cylenor;

/// <summary>
/// Runs the per-page layout repair script. It records the hosts of the resources a page loads and,
/// once the DOM is built (or the navigation completes), hands the blocked ones to the embedded script.
/// </summary>
internal sealed class AdLayout : IDisposable
{
    // The layout repair script.
    private static readonly Lazy<string> _layoutJs = new(() =>
    {
        using (var s = typeof(AdLayout).Assembly.GetManifestResourceStream("Cylenor.AdLayout.js"))
        using (var reader = new StreamReader(s!))
            return reader.ReadToEnd().TrimEnd().TrimEnd(';');
    });

    private readonly CoreWebView2 _core;
    private readonly AdBlocker _blocker;
    private readonly DispatcherTimer _timer;
    private ulong _navigationId;
    private bool _domReady;
    private bool _applied;
    private bool _disposed;
    private readonly HashSet<(string Host, string Context)> _hosts = new();

    public AdLayout(CoreWebView2 core, AdBlocker blocker, Dispatcher dispatcher)
    {
        _core = core;
        _blocker = blocker;
        _timer = new DispatcherTimer(DispatcherPriority.Background, dispatcher)
        {
            Interval = TimeSpan.FromMilliseconds(35),
        };
        _timer.Tick += OnTick;

        core.NavigationStarting += OnNavigationStarting;
        core.DOMContentLoaded += OnDomContentLoaded;
        core.NavigationCompleted += OnNavigationCompleted;
    }

    private void OnNavigationStarting(object? _, CoreWebView2NavigationStartingEventArgs e)
    {
        // A cancelled start leaves the current page's state alone, and a repeated start with the
        // current id keeps the hosts recorded so far.
        if (e.Cancel || e.NavigationId == _navigationId) return;
        _navigationId = e.NavigationId;
        _domReady = false;
        _applied = false;
        _hosts.Clear();
        _timer.Stop();
    }

    private void OnDomContentLoaded(object? _, CoreWebView2DOMContentLoadedEventArgs e)
    {
        if (e.NavigationId != _navigationId) return;   // A newer navigation is already under way.
        _domReady = true;
        Refresh();
    }

    // On pages where DOMContentLoaded never arrives, Completed starts the script instead.
    private void OnNavigationCompleted(object? _, CoreWebView2NavigationCompletedEventArgs e)
    {
        if (e.NavigationId != _navigationId || !e.IsSuccess) return;
        if (!_domReady)
        {
            _domReady = true;
            Refresh();
        }
    }

    // Records the host of a loaded resource and, for a new host, schedules another run.
    public void Record(Uri request, CoreWebView2WebResourceContext context)
    {
        // At 512 entries new hosts are dropped, so the set and each script argument stay bounded.
        if (_disposed || _hosts.Count >= 512) return;
        switch (context)
        {
            case CoreWebView2WebResourceContext.Document:
            case CoreWebView2WebResourceContext.Image:
            case CoreWebView2WebResourceContext.Media:
            case CoreWebView2WebResourceContext.Script:
            case CoreWebView2WebResourceContext.Other:
                break;
            default:
                return;
        }
        // A trailing dot is dropped so "host." and "host" count once; the same host under two
        // contexts gives two entries.
        if (_hosts.Add((request.IdnHost.TrimEnd('.'), context.ToString())))
            Refresh();
    }

    // Repeated calls merge in the timer, so the script runs once, 35 ms later.
    public void Refresh()
    {
        if (_disposed || !_domReady) return;
        _timer.Start();
    }

    private async void OnTick(object? _, EventArgs __)
    {
        _timer.Stop();
        if (_disposed || !_domReady) return;
        try
        {
            var source = _core.Source;
            if (!Uri.TryCreate(source, UriKind.Absolute, out var page) ||
                (page.Scheme != Uri.UriSchemeHttp && page.Scheme != Uri.UriSchemeHttps))
                return;
            var enabled = _blocker.IsLayoutEnabled(page);
            var hosts = _hosts.Where(h => _blocker.BlocksHost(h.Host, page))
                              .Select(h => new { host = h.Host, kind = h.Context }).ToArray();
            var needed = enabled && (hosts.Length > 0 || AdBlocker.IsGolemPage(page));
            // Once the script has run with true, later ticks still run it with false so it learns
            // cleanup is no longer needed.
            if (!needed && !_applied) return;        // A page without ads gets no injection and no run.
            // Serializing yields a quoted JavaScript string literal; the fragment is cut so
            // in-page anchor jumps still match.
            var url = JsonSerializer.Serialize(source.Split('#', 2)[0]);
            var args = JsonSerializer.Serialize(hosts);
            var flag = needed ? "true" : "false";
            // Set before the await so a tick arriving meanwhile sees the new state.
            _applied = needed;
            // The href check skips the call if the page changed during the 35 ms wait.
            await _core.ExecuteScriptAsync(
                $"if(location.href.split('#')[0] === {url}) {{ ({_layoutJs.Value})({args}, globalThis, {flag}); }}");
        }
        catch (Exception e) when (e is InvalidOperationException or COMException)
        {
            // Exceptions are ignored.
        }
    }

    public void Dispose()
    {
        _disposed = true;
        _timer.Stop();
        _timer.Tick -= OnTick;
    }
}
