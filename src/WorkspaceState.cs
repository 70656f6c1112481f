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
