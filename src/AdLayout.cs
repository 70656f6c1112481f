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
/// ページごとのレイアウト補正スクリプトを実行します。ページで読み込まれたリソースのホストを記録し、
/// DOM 構築完了（またはナビゲーション完了）のあと、ブロック対象のホストを埋め込みスクリプトに渡します。
/// </summary>
internal sealed class AdLayout : IDisposable
{
    // --- レイアウト補正スクリプト ---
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
    private bool _dom;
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
        _dom = false;
        _applied = false;
        _hosts.Clear();
        _timer.Stop();
    }

    private void OnDomContentLoaded(object? _, CoreWebView2DOMContentLoadedEventArgs e)
    {
        if (e.NavigationId != _navigationId) return;   // 新しい遷移はすでに動いている
        _dom = true;
        Refresh();
    }

    // DOMContentLoaded が届かなかったページでは Completed を起点にします。
    private void OnNavigationCompleted(object? _, CoreWebView2NavigationCompletedEventArgs e)
    {
        if (e.NavigationId != _navigationId || !e.IsSuccess) return;
        if (!_dom)
        {
            _dom = true;
            Refresh();
        }
    }

    // 読み込まれたリソースのホストを記録し、新しいホストなら再実行を予約します。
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

    // 重ねて呼ばれてもタイマーで合流し、35ms 後に 1 度だけ実行します。
    public void Refresh()
    {
        if (_disposed || !_dom) return;
        _timer.Start();
    }

    private async void OnTick(object? _, EventArgs __)
    {
        _timer.Stop();
        if (_disposed || !_dom) return;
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
            if (!needed && !_applied) return;        // 広告なしのページでは注入も実行もしない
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
            // 例外は無視する。
        }
    }

    public void Dispose()
    {
        _disposed = true;
        _timer.Stop();
        _timer.Tick -= OnTick;
    }
}
