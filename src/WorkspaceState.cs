namespace Cylenor;

public sealed class WorkspaceState
{
    /// <summary>
    /// The initializers keep these non-null when a property is absent from serialized state.
    /// </summary>
    public List<QuickNote> Notes { get; set; } = [];
    public List<string> Clips { get; set; } = [];
    public string Board { get; set; } = "";
}

public sealed class QuickNote
{
    public string Title { get; set; } = "Neue Notiz";
    public string Body { get; set; } = "";
}

/// <summary>
/// A bookmark or start-page shortcut. An empty IconPng means no icon.
/// </summary>
public sealed record Bookmark(string Title, string Url)
{
    public string IconPng { get; init; } = "";
}

/// <summary>A tab of the saved session; start-page tabs have no URL.</summary>
public sealed record SessionTab(string? Url, string Title);

public sealed class SessionState
{
    public List<SessionTab> Tabs { get; set; } = [];
    public int ActiveIndex { get; set; }
}
