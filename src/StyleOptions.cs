/*
 * Holds the user's design settings as serializable classes. DesignOptions carries shell-wide
 * choices and a default WebsiteStyle, plus per-host WebsiteStyle overrides keyed without regard to
 * case. Each class has a Clone so callers can edit a copy, and IsEmpty is left out of JSON because
 * it is computed.
 */
using System.Text.Json.Serialization;

namespace Cylenor;

/// <summary>Web-page typography and accent-link settings.</summary>
public sealed class WebsiteStyle
{
    public WebTypeface Typeface { get; set; }
    public int TextSize { get; set; } = 100; // percent
    public bool SpaciousText { get; set; }
    public bool AccentLinks { get; set; }
    /// <summary>User CSS.</summary>
    public string Css { get; set; } = "";

    /// <summary>
    /// A shallow copy suffices because every property is a value type or an immutable string.
    /// </summary>
    public WebsiteStyle Clone() => (WebsiteStyle)MemberwiseClone();
    /// <summary>
    /// True only when every setting equals its default: TextSize 100 and Css empty or
    /// whitespace-only count as empty.
    /// </summary>
    [JsonIgnore] public bool IsEmpty =>
        Typeface == WebTypeface.Original && TextSize == 100 && !SpaciousText &&
        !AccentLinks && string.IsNullOrWhiteSpace(Css);
}

/// <summary>Browser design settings: palette, layout, glass, smart colors,
/// custom background and per-website styles.</summary>
public sealed class DesignOptions
{
    public ShellPalette Palette { get; set; }
    public SidebarLayout Sidebar { get; set; }
    public bool Compact { get; set; }
    public bool LiquidGlass { get; set; }
    public bool SmartDark { get; set; }
    public bool SmartAccent { get; set; }
    // Custom background.
    public string? BackgroundImageId { get; set; }
    /// <summary>
    /// Being internal, this is skipped by System.Text.Json by default; Clone copies the reference,
    /// so copies share the cached image.
    /// </summary>
    internal CustomBackground.CachedImage? BackgroundCache { get; set; }
    internal long BackgroundRevision { get; set; }
    /// <summary>
    /// Clone deep-copies the styles, replaces a null AllSites with a default one, drops null site
    /// entries, and rebuilds Sites with a case-insensitive comparer, so host lookups ignore case
    /// even if the source dictionary did not.
    /// </summary>
    public DesignOptions Clone() => new()
    {
        Palette = Palette, Sidebar = Sidebar, Compact = Compact,
        LiquidGlass = LiquidGlass, SmartDark = SmartDark, SmartAccent = SmartAccent,
        BackgroundImageId = BackgroundImageId, BackgroundCache = BackgroundCache,
        AllSites = AllSites?.Clone() ?? new(),
        Sites = (Sites ?? []).Where(p => p.Value is not null)
            .ToDictionary(p => p.Key, p => p.Value.Clone(), StringComparer.OrdinalIgnoreCase),
    };
    /// <summary>Appearance for every website unless a host entry below overrides.</summary>
    public WebsiteStyle AllSites { get; set; } = new();
    /// <summary>Host-specific overrides.</summary>
    public Dictionary<string, WebsiteStyle> Sites { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}
