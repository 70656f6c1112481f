namespace Cylenor;

internal sealed record PrivacyEvent(
    DateTime Time, string Host, string Kind, string Decision);

internal sealed class PrivacyActivity
{
    readonly Queue<PrivacyEvent> _events = new();
    readonly Dictionary<string, long> _blocked =
        new(StringComparer.OrdinalIgnoreCase);

    public long Blocked { get; private set; }
    public long Cleaned { get; set; }
    public long PermissionCount { get; private set; }
    public IEnumerable<PrivacyEvent> Permissions => _events.Reverse();
    public IEnumerable<KeyValuePair<string, long>> BlockedHosts =>
        _blocked.OrderByDescending(x => x.Value).Take(8);

    /// <summary>
    /// Blocked counts every block. Per-host counts only cover the first 128 distinct hosts,
    /// compared case-insensitively, and hosts added later are never tracked.
    /// </summary>
    public void Block(string host)
    {
        Blocked++;
        if (_blocked.TryGetValue(host, out var count))
            _blocked[host] = count + 1;
        else if (_blocked.Count < 128) _blocked.Add(host, 1);
    }

    /// <summary>
    /// Only the newest 64 events are kept and Permissions lists them newest first. PermissionCount
    /// still counts them all.
    /// </summary>
    public void Permission(string host, string kind, string decision)
    {
        PermissionCount++;
        if (_events.Count == 64) _events.Dequeue();
        _events.Enqueue(new(DateTime.Now, host, kind, decision));
    }
}
