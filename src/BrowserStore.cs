using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace Cylenor;

/// <summary>
/// The profile data of the normal window, kept in one ProfileCipher envelope. A store that could
/// not read its file never writes, so data it cannot open is never replaced by defaults.
/// </summary>
public sealed class BrowserStore : IDisposable
{
    const string Purpose = "store";
    const int SaveDelay = 1500;
    readonly string _root, _file;
    readonly SynchronizationContext? _context = SynchronizationContext.Current;
    readonly Timer _timer;
    Profile _data = new();
    bool _pending, _disposed;

    public BrowserStore(string profileRoot)
    {
        _root = profileRoot;
        _file = Path.Combine(profileRoot, "browser-data.cylenor");
        // The timer only schedules: the write runs on the creating thread's context when there is
        // one, so it never serializes lists the UI is changing.
        _timer = new Timer(_ =>
        {
            if (_context is null) Flush(); else _context.Post(_ => Flush(), null);
        });
        try
        {
            if (File.Exists(_file))
            {
                var plaintext = ProfileCipher.Decrypt(File.ReadAllBytes(_file), Purpose);
                try { _data = JsonSerializer.Deserialize<Profile>(plaintext) ?? new(); }
                finally { CryptographicOperations.ZeroMemory(plaintext); }
            }
            // Explicit nulls in the JSON override the initializers. Design.Clone rebuilds Sites
            // with case-insensitive keys, which deserialization drops.
            var s = _data.Settings ??= new();
            s.BlockedDomains ??= []; s.AllowedDomains ??= []; s.AllowedSites ??= [];
            s.Privacy ??= new(); s.Performance ??= new(); s.Ai ??= new();
            s.Ai.Bases ??= []; s.Ai.Keys ??= []; s.Ai.Models ??= [];
            s.Design = (s.Design ?? new()).Clone();
            (_data.Session ??= new()).Tabs ??= [];
            _data.Bookmarks ??= []; _data.Shortcuts ??= [];
            var w = _data.Workspace ??= new();
            w.Notes ??= []; w.Clips ??= []; w.Board ??= "";
            IsProfileReady = true;
        }
        catch (Exception ex)
        {
            LastError = "Die Profildaten konnten nicht geöffnet werden. Sie sind beschädigt oder " +
                $"gehören zu einem anderen Windows-Konto. ({ex.Message})";
        }
    }

    public bool IsProfileReady { get; }
    /// <summary>The start-up error, or the error of the last failed save.</summary>
    public string? LastError { get; private set; }
    public BrowserSettings Settings => _data.Settings;
    public SessionState Session => _data.Session;
    public List<Bookmark> Bookmarks => _data.Bookmarks;
    public List<Bookmark> Shortcuts => _data.Shortcuts;
    public WorkspaceState Workspace => _data.Workspace;
    public long BlockedTotal => _data.BlockedTotal;

    /// <summary>Called per blocked request, so it only counts and schedules a save.</summary>
    public void RecordBlocked()
    {
        _data.BlockedTotal++;
        SaveSoon();
    }

    /// <summary>Calls within the delay share one write.</summary>
    public void SaveSoon()
    {
        if (!IsProfileReady || _disposed || _pending) return;
        _pending = true;
        _timer.Change(SaveDelay, Timeout.Infinite);
    }

    /// <summary>Writes everything now: sealed, staged, then moved over the old file.</summary>
    public void Flush()
    {
        if (!IsProfileReady || _disposed) return;
        lock (_timer)
        {
            _pending = false;
            try
            {
                var plaintext = JsonSerializer.SerializeToUtf8Bytes(_data);
                byte[] encrypted;
                try { encrypted = ProfileCipher.Encrypt(plaintext, Purpose); }
                finally { CryptographicOperations.ZeroMemory(plaintext); }
                Directory.CreateDirectory(_root);
                PortableBackup.WriteAtomically(_file, encrypted);
                LastError = null;
            }
            catch (Exception ex)
            {
                LastError = $"Die Profildaten konnten nicht gespeichert werden. ({ex.Message})";
            }
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _timer.Dispose();
        Flush();
        _disposed = true;
    }

    sealed class Profile
    {
        public BrowserSettings Settings { get; set; } = new();
        public SessionState Session { get; set; } = new();
        public List<Bookmark> Bookmarks { get; set; } = [];
        public List<Bookmark> Shortcuts { get; set; } = [];
        public WorkspaceState Workspace { get; set; } = new();
        public long BlockedTotal { get; set; }
    }
}
