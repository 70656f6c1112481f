/*
 * Injects two embedded scripts into the top page and into every frame it learns about, one acting
 * on cookie banners and one on tracking cookies by name, and also deletes matching cookies through
 * the WebView2 cookie manager. Navigation events from the WebView and each observed frame feed
 * ApplyProtection, which filters repeats by navigation ID before starting a script run.
 * Cookie-manager cleanup is driven by one dispatcher timer that navigations, resource responses
 * and settings changes all request; the waitingForResponse, cleanupRequested and deadline fields
 * keep timer-driven cleanups from overlapping and space them apart. RefreshSettings must be called
 * after the settings object changes, because the flags here are cached copies.
 */
using System.IO;
using System.Text.Json;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;

namespace Cylenor;

/// <summary>
/// Rejects cookie banners and deletes tracking cookies for the top page and every observed frame.
/// </summary>
internal sealed class CookieProtection : IDisposable
{
    private readonly CoreWebView2 core;
    private readonly BrowserSettings settings;
    private readonly DispatcherTimer cleanupTimer;
    /// <summary>
    /// Last navigation ID handled for each observed frame; null until the frame's first event, so
    /// that event always passes the inequality check in ApplyProtection.
    /// </summary>
    private readonly Dictionary<CoreWebView2Frame, ulong?> frameNavigations = [];
    /// <summary>
    /// Navigation ID last handled for the top-level document, used to skip the second of two events
    /// that report the same navigation.
    /// </summary>
    private ulong? handledNavigation;
    /// <summary>
    /// Cached copies of the settings flags; RefreshSettings compares them with the settings to
    /// detect changes and to know whether the response handler is subscribed.
    /// </summary>
    private bool rejectCookieBanners;
    private bool removeTracking;
    private bool waitingForResponse;
    private bool cleanupRequested;
    private bool disposed;
    /// <summary>
    /// Address of the current top-level web page whose cookies the timer cleans; null while the
    /// page is not a web URL, which blocks cleanup requests.
    /// </summary>
    private string? trackingCookieAddress;
    /// <summary>
    /// Environment.TickCount64 value in milliseconds before which the next timer cleanup is
    /// postponed; zero leaves only the 700 ms minimum.
    /// </summary>
    private long trackingCookieDeadline;

    internal CookieProtection(CoreWebView2 core, BrowserSettings settings, Dispatcher dispatcher)
    {
        this.core = core;
        this.settings = settings;
        rejectCookieBanners = settings.RejectCookieBanners;
        removeTracking = settings.RemoveTrackingCookies;
        // Background priority lets pending UI work on the dispatcher run before the cleanup tick.
        cleanupTimer = new(DispatcherPriority.Background, dispatcher);
        cleanupTimer.Tick += OnCleanupTimerTick;

        if (removeTracking)
        {
            // Any response may set cookies, so each one asks for a cleanup; the timer merges these
            // requests into one run.
            core.WebResourceResponseReceived += OnWebResourceResponseReceived;
        }
        core.FrameCreated += OnFrameCreated;
        // Both DOMContentLoaded and a successful NavigationCompleted can report the same
        // navigation; ApplyProtection ignores the repeat, so the earlier of the two does the work.
        core.DOMContentLoaded += (_, e) => ApplyProtection(null, e.NavigationId);
        core.NavigationCompleted += (_, e) =>
        {
            if (e.IsSuccess)
            {
                ApplyProtection(null, e.NavigationId);
            }
        };
    }

    internal static string ReadScript(string name)
    {
        using Stream stream = typeof(CookieProtection).Assembly.GetManifestResourceStream(name)!;
        using StreamReader reader = new(stream);
        // Trailing whitespace and semicolons are removed because the text is wrapped in
        // parentheses and called as a function expression, where a trailing semicolon would be a
        // syntax error.
        return reader.ReadToEnd().TrimEnd().TrimEnd(';');
    }

    private void OnFrameCreated(object? sender, CoreWebView2FrameCreatedEventArgs e) =>
        ObserveFrame(e.Frame);

    private void ObserveFrame(CoreWebView2Frame frame)
    {
        // TryAdd fails for a frame already observed, so handlers are attached only once per frame.
        if (disposed || !frameNavigations.TryAdd(frame, null))
        {
            return;
        }

        frame.FrameCreated += OnFrameCreated;
        frame.DOMContentLoaded += (_, e) => ApplyProtection(frame, e.NavigationId);
        frame.NavigationCompleted += (_, e) =>
        {
            if (e.IsSuccess)
            {
                ApplyProtection(frame, e.NavigationId);
            }
        };
        // Removing the frame on Destroyed keeps RefreshSettings from running scripts in it.
        frame.Destroyed += (_, _) => frameNavigations.Remove(frame);
    }

    private void ApplyProtection(CoreWebView2Frame? frame, ulong navigation)
    {
        if (disposed)
        {
            return;
        }

        if (frame is null)
        {
            if (handledNavigation == navigation)
            {
                return;
            }

            handledNavigation = navigation;
            string? previousAddress = trackingCookieAddress;
            trackingCookieAddress = BrowserAddress.IsWebUrl(core.Source) ? core.Source : null;
            // When the top page moves to a different address, the old address's cookies are
            // cleaned once more directly, since from here on the timer only handles the new
            // address.
            if (previousAddress is not null && previousAddress != trackingCookieAddress
                && settings.RemoveTrackingCookies)
            {
                _ = RemoveTrackingCookiesAsync(previousAddress);
            }
            // Resetting the deadline makes the first cleanup after a new navigation wait only the
            // 700 ms minimum rather than the rest of the previous 8 s spacing.
            trackingCookieDeadline = 0;
            cleanupTimer.Stop();
            RequestTrackingCookieCleanup();
        }
        else if (frameNavigations.TryGetValue(frame, out ulong? previous) && previous != navigation)
        {
            // Only frames registered by ObserveFrame get here, and only when the navigation ID
            // differs from the stored one; anything else takes the returning branch.
            frameNavigations[frame] = navigation;
        }
        else
        {
            return;
        }

        // With both features off no script runs, although the navigation is still recorded.
        if (rejectCookieBanners || removeTracking)
        {
            _ = ApplyProtectionAsync(frame);
        }
    }

    internal void RefreshSettings()
    {
        if (disposed)
        {
            return;
        }

        if (rejectCookieBanners != settings.RejectCookieBanners || removeTracking != settings.RemoveTrackingCookies)
        {
            rejectCookieBanners = settings.RejectCookieBanners;
            if (removeTracking != settings.RemoveTrackingCookies)
            {
                removeTracking = settings.RemoveTrackingCookies;
                if (removeTracking)
                {
                    core.WebResourceResponseReceived += OnWebResourceResponseReceived;
                }
                else
                {
                    core.WebResourceResponseReceived -= OnWebResourceResponseReceived;
                }
            }

            // Scripts rerun with the new flags in the top page and every known frame; iterating a
            // copy of the keys keeps the loop independent of later dictionary changes.
            _ = ApplyProtectionAsync(null);
            foreach (CoreWebView2Frame frame in frameNavigations.Keys.ToArray())
            {
                _ = ApplyProtectionAsync(frame);
            }
        }
        // This part runs even when nothing changed, so each call also re-arms or stops the cleanup
        // timer to match the current setting.
        if (settings.RemoveTrackingCookies)
        {
            RequestTrackingCookieCleanup();
        }
        else
        {
            cleanupTimer.Stop();
            trackingCookieDeadline = 0;
        }
    }

    private async Task ApplyProtectionAsync(CoreWebView2Frame? frame)
    {
        // The scripts act only in http or https documents, or in child frames at about:srcdoc or
        // about:blank; each call has its own try so a throw in one script does not stop the other,
        // and TrackingCookieNames is a JSON array, which is also a valid JavaScript array literal.
        string script = $$"""
            if (/^https?:$/.test(location.protocol) || (self !== top && /^about:(srcdoc|blank)$/.test(location.href))) {
                try { ({{CookieBannerScript.Value}})({{(rejectCookieBanners ? "true" : "false")}}); } catch {}
                try { ({{TrackingCookieScript.Value}})({{(removeTracking ? "true" : "false")}}, {{TrackingCookieNames}}); } catch {}
            }
            """;
        try
        {
            if (frame is null)
            {
                _ = await core.ExecuteScriptAsync(script);
            }
            else
            {
                _ = await frame.ExecuteScriptAsync(script);
            }
        }
        catch (Exception ex) when (IsBrowserCallFailure(ex))
        {
            // The next injected script or navigation event will retry.
        }
    }

    private void OnWebResourceResponseReceived(
        object? sender,
        CoreWebView2WebResourceResponseReceivedEventArgs e) =>
        RequestTrackingCookieCleanup();

    private void RequestTrackingCookieCleanup()
    {
        // Requests are dropped while the timer is already counting down, so many responses
        // arriving together yield one tick.
        if (disposed || !settings.RemoveTrackingCookies || trackingCookieAddress is null
            || cleanupTimer.IsEnabled)
        {
            return;
        }
        // During a running cleanup the request is only remembered; the tick's finally block
        // reissues it.
        if (waitingForResponse)
        {
            cleanupRequested = true;
            return;
        }

        // Example: a cleanup that began at tick 10,000 sets the deadline to 18,000; a request at
        // 11,000 after it finishes waits 7,000 ms, while one at 17,500 waits the 700 ms minimum.
        cleanupTimer.Interval = TimeSpan.FromMilliseconds(
            Math.Max(700, trackingCookieDeadline - Environment.TickCount64));
        cleanupTimer.Start();
    }

    private async void OnCleanupTimerTick(object? sender, EventArgs e)
    {
        cleanupTimer.Stop();
        if (disposed || trackingCookieAddress is not { } address
            || !settings.RemoveTrackingCookies)
        {
            return;
        }

        // The address captured above lets the finally block tell whether the top page moved on
        // while the cleanup was awaited.
        waitingForResponse = true;
        cleanupRequested = false;
        // Holds the next cleanup until 8 s after this one started, unless a new top-level
        // navigation resets the deadline.
        trackingCookieDeadline = Environment.TickCount64 + 8_000;
        try
        {
            await RemoveTrackingCookiesAsync(address);
        }
        finally
        {
            waitingForResponse = false;
            if (trackingCookieAddress != address || cleanupRequested)
            {
                RequestTrackingCookieCleanup();
            }
        }
    }

    private async Task RemoveTrackingCookiesAsync(string address)
    {
        try
        {
            CoreWebView2CookieManager manager = core.CookieManager;
            IReadOnlyList<CoreWebView2Cookie> cookies = await manager.GetCookiesAsync(address);
            // Disposal or the setting can change while GetCookiesAsync is pending, so both are
            // checked again before anything is deleted.
            if (disposed || !settings.RemoveTrackingCookies)
            {
                return;
            }
            foreach (CoreWebView2Cookie cookie in cookies)
            {
                if (IsTrackingCookie(cookie.Name))
                {
                    manager.DeleteCookie(cookie);
                }
            }
        }
        catch (Exception ex) when (IsBrowserCallFailure(ex))
        {
            // The next tracking response, navigation, or settings change will retry.
        }
    }

    /// <summary>
    /// Matches the fixed names exactly, or _ga_ followed by one or more uppercase letters or
    /// digits; &amp;&amp; binds tighter than ||, so "_ga_ABC123" matches while "_ga_abc" and "_ga_"
    /// do not.
    /// </summary>
    private static bool IsTrackingCookie(string name) =>
        Array.IndexOf(TrackingCookies, name) >= 0
        || name.StartsWith("_ga_", StringComparison.Ordinal)
            && name.Length > 4
            && name.AsSpan(4).IndexOfAnyExcept("ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789") < 0;

    /// <summary>
    /// Only these exception types are swallowed by the callers; any other exception propagates.
    /// </summary>
    private static bool IsBrowserCallFailure(Exception ex) =>
        ex is System.Runtime.InteropServices.COMException
            or InvalidOperationException
            or NotSupportedException;

    /// <summary>
    /// Handlers on the WebView and frames stay attached; the ones that act check disposed and
    /// return early.
    /// </summary>
    public void Dispose()
    {
        disposed = true;
        cleanupTimer.Stop();
        cleanupTimer.Tick -= OnCleanupTimerTick;
        frameNavigations.Clear();
    }

    private static readonly string[] TrackingCookies =
    [
        "_ga", "_gid", "_gat", "_gcl_au", "_fbp", "_fbc", "_clck", "_clsk", "_uetvid", "_uetsid"
    ];
    private static readonly string TrackingCookieNames = JsonSerializer.Serialize(TrackingCookies);
    /// <summary>
    /// Lazy, so each embedded script is read from the assembly once, on first injection.
    /// </summary>
    private static readonly Lazy<string> CookieBannerScript = new(() => ReadScript("Cylenor.CookieConsent.js"));
    private static readonly Lazy<string> TrackingCookieScript = new(() => ReadScript("Cylenor.TrackingCookies.js"));
}
