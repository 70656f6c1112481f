/*
 * Builds a stylesheet from the global and per-site design settings for the current page and runs
 * the embedded page script with it whenever WebView2 reports new or changed content. A generation
 * counter, bumped by every navigation start and every run, ties each script reply to the newest
 * request, so only that reply can set the accent. Dispose detaches the four handlers and makes
 * pending replies be dropped.
 */
using Microsoft.Web.WebView2.Core;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace Cylenor;

/// <summary>
/// Per-site dark mode and per-site styling. After each content navigation it runs the page script with the configured
/// stylesheet and reports the accent the page detected.
/// </summary>
internal sealed class PageStyle : IDisposable
{
    /// <summary>
    /// Read once from the embedded resource and shared by all instances.
    /// </summary>
    private static readonly Lazy<string> Script = new(() =>
    {
        using var stream = typeof(PageStyle).Assembly.GetManifestResourceStream("Cylenor.PageStyle.js")!;
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    });

    private readonly CoreWebView2 core;
    private readonly BrowserSettings settings;
    private readonly Action<string?> setAccent;
    private string accent;
    private bool disposed;
    /// <summary>
    /// True when the last run sent something to style, so one more run is still sent after styling
    /// is switched off; after that, unwanted runs stop early.
    /// </summary>
    private bool styled;
    private int generation;

    internal PageStyle(CoreWebView2 core, BrowserSettings settings, string accent, Action<string?> setAccent)
    {
        this.core = core;
        this.settings = settings;
        this.accent = accent;
        this.setAccent = setAccent;
        core.NavigationStarting += NavigationStarting;
        core.DOMContentLoaded += DOMContentLoaded;
        core.NavigationCompleted += NavigationCompleted;
        core.SourceChanged += SourceChanged;
    }

    private void NavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
    {
        generation++;
        setAccent(null); // clear the top-level site's identity while the next page loads
    }
    /// <summary>
    /// A navigation can fire both this and NavigationCompleted; the later run supersedes the
    /// earlier reply.
    /// </summary>
    private void DOMContentLoaded(object? sender, CoreWebView2DOMContentLoadedEventArgs e) => _ = ApplyAsync();
    private void SourceChanged(object? sender, CoreWebView2SourceChangedEventArgs e)
    {
        if (!e.IsNewDocument && settings.Design.SmartAccent) _ = ApplyAsync();
    }
    private void NavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        if (e.IsSuccess) _ = ApplyAsync();
    }

    /// <summary>
    /// Stores the accent used for accent links and reapplies to the current page.
    /// </summary>
    internal void Refresh(string accent)
    {
        this.accent = accent;
        _ = ApplyAsync();
    }

    private async Task ApplyAsync()
    {
        if (disposed) return;
        var current = ++generation;
        try
        {
            var location = core.Source;
            if (!Uri.TryCreate(location, UriKind.Absolute, out var uri) || !BrowserAddress.IsWebUrl(uri.AbsoluteUri)) return;
            var site = uri.IdnHost.Trim('[', ']').ToLowerInvariant();
            var design = settings.Design;
            var css = new StringBuilder();
            Append(css, design.AllSites, accent);               // baseline first, so per-site rules win
            if (design.Sites.TryGetValue(site, out var own)) Append(css, own, accent);
            var wanted = design.SmartDark || design.SmartAccent || css.Length != 0;
            if (!wanted && !styled) return;                     // never styled this site: no script, no cost
            styled = wanted;
            var message = JsonSerializer.Serialize(new { host = site, dark = design.SmartDark, accent = design.SmartAccent, css = css.ToString() });
            // The script source is wrapped as a function expression and called with the settings
            // as a JSON object literal.
            var reply = await core.ExecuteScriptAsync($"({Script.Value})({message})");
            // A reply is dropped if the instance was disposed, a newer navigation or run began, or
            // the address changed while the script ran.
            if (disposed || current != generation || core.Source != location) return;
            // ExecuteScriptAsync returns its result as JSON, so a string comes back unquoted and
            // null stays null; any other JSON type throws and is ignored below.
            var detected = JsonSerializer.Deserialize<string?>(reply);
            setAccent(design.SmartAccent ? detected : null);
        }
        catch (Exception exception) when (exception is COMException or InvalidOperationException or ArgumentException or JsonException) { }
    }

    /// <summary>Appends the stylesheet for one style; empty styles add nothing. The text size is clamped.</summary>
    private static void Append(StringBuilder css, WebsiteStyle? style, string? accent)
    {
        if (style is null || style.IsEmpty) return;
        // For example 250 becomes 200% and 60 becomes 75%; exactly 100 adds no rule.
        if (style.TextSize != 100)
            css.Append("html {font-size:").Append(Math.Clamp(style.TextSize, 75, 200)).AppendLine("% !important;}");
        var face = style.Typeface switch
        {
            WebTypeface.System => "system-ui,sans-serif",
            WebTypeface.Serif => "Georgia,serif",
            WebTypeface.Monospace => "Consolas,monospace",
            _ => null,
        };
        if (face != null) css.Append("body,main,article,p,li,h1,h2,h3,h4 {font-family:").Append(face).AppendLine(" !important;}");
        if (style.SpaciousText) css.AppendLine("p,li,blockquote {line-height:1.75 !important;}");
        if (style.AccentLinks) css.Append("a:any-link {color:").Append(accent).AppendLine(" !important;}");
        // Custom CSS is appended last and unchanged, so it follows the generated rules.
        if (!string.IsNullOrWhiteSpace(style.Css)) css.AppendLine(style.Css);
    }

    public void Dispose()
    {
        disposed = true;
        core.NavigationStarting -= NavigationStarting;
        core.DOMContentLoaded -= DOMContentLoaded;
        core.NavigationCompleted -= NavigationCompleted;
        core.SourceChanged -= SourceChanged;
    }
}
