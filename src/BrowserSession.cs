/*
 * Manages one WebView2 user-data folder per session: a shared persistent folder for normal
 * windows, or a fresh GUID-named folder under Private for private and Tor windows.
 * GetEnvironmentAsync creates the environment once and caches it. Creation prepares storage, takes
 * a lock file for private folders, starts and verifies a local Tor process when one is owned, and
 * finishes any cookie wipe left pending by a marker file. Dispose releases the lock and queues the
 * private folder for deletion. Background retries, a startup scan and a process-exit loop then
 * delete folders whose lock can be opened exclusively.
 */
using Microsoft.Web.WebView2.Core;
using System.IO;
using System.Runtime.InteropServices;

namespace Cylenor;

/// <summary>Kapselt ein WebView2-Profil und dessen Datenlöschung; anwendungsspezifische Optionen werden nicht geteilt.</summary>
public sealed class BrowserSession : IDisposable
{
    /// <summary>
    /// Static and keyed by private root, compared case-insensitively; TryAdd makes the startup scan
    /// run once per distinct root in the process.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, byte> automaticStorageMaintenance = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Private folders waiting for deletion. An entry leaves the set only when RemoveRetiredSession
    /// ends without one of its caught exceptions, so folders still in use stay queued for later
    /// attempts.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, byte> retiredSessions = new(StringComparer.OrdinalIgnoreCase);
    private readonly string storageRoot;
    private readonly string privateProfileRoot;
    private readonly string sessionFolder;
    private readonly string cookieCleanupMarker;
    /// <summary>
    /// Held open with FileShare.None for the life of a private session. DiscoverRetiredSessions
    /// treats any folder whose lease it can open exclusively as abandoned.
    /// </summary>
    private FileStream? activityLock;
    /// <summary>
    /// Cached environment creation. A faulted or cancelled task is replaced on the next call, and
    /// in Tor mode a browser process exit clears it.
    /// </summary>
    private Task<CoreWebView2Environment>? environmentTask;
    /// <summary>
    /// Hidden controller from the last successful Tor check, kept open until it is replaced or the
    /// session is disposed.
    /// </summary>
    private CoreWebView2Controller? torVerificationController;
    private Task? torRefresh;
    private readonly PrivacyTorProcess? torProcess;
    private DateTime? torVerifiedAt;
    /// <summary>
    /// Set by ClearCookiesOnExitAsync and reset only when that fails, so GetEnvironmentAsync
    /// refuses to start again during or after a wipe.
    /// </summary>
    private bool cookieCleanupInProgress;
    private bool disposed;
    internal PrivacyActivity Activity { get; } = new();
    /// <summary>
    /// Grant times, oldest first, forming the sliding window for TryRecordGrant.
    /// </summary>
    private readonly Queue<DateTime> grants = new();
    /// <summary>
    /// At process exit, retries deleting retired folders up to 15 times with 100 ms pauses, about
    /// 1.5 s in all, because browser processes may still hold files briefly.
    /// </summary>
    static BrowserSession()
        => AppDomain.CurrentDomain.ProcessExit += delegate
        {
            for (var attempt = 0; attempt < 15 && !retiredSessions.IsEmpty; attempt++)
            {
                foreach (var folder in retiredSessions.Keys) RemoveRetiredSession(folder);
                if (!retiredSessions.IsEmpty) Thread.Sleep(100);
            }
        };

    /// <summary>Erstellt ein Profil; private Sitzungen erhalten einen eigenen temporären Ordner.</summary>
    /// <param name="root">Optionaler Speicher für normale WebView2-Daten.</param>
    public BrowserSession(bool isPrivate, string? root = null, PrivacyOptions? privacy = null, bool tor = false,
        string? torExecutable = null)
    {
        if (tor && !isPrivate) throw new ArgumentException("Ein Tor-Fenster benötigt ein temporäres Profil.", nameof(isPrivate));
        IsPrivate = isPrivate;
        IsTor = tor;
        // Cloned so that later writing TorPort does not change the caller's options object.
        NetworkSettings = (privacy ?? new PrivacyOptions()).Clone();
        var storage = storageRoot = Path.GetFullPath(root ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SolviVo"));
        privateProfileRoot = Path.Combine(storage, "Private");
        cookieCleanupMarker = Path.Combine(storage, ".clear-cookies-pending");
        sessionFolder = isPrivate
            ? Path.Combine(privateProfileRoot, Guid.NewGuid().ToString("N"))
            : Path.Combine(storage, "WebView2");
        // The Tor process is given this session's folder; passing an executable without tor
        // throws.
        if (torExecutable is not null) { if (!tor) throw new ArgumentException("Ein lokaler Tor-Prozess benötigt ein Tor-Fenster."); torProcess = new PrivacyTorProcess(torExecutable, sessionFolder); }
        // The first session for a storage root starts a background scan of its Private folder.
        // EncryptedWebStorageException is swallowed there, so the constructor neither waits for
        // the scan nor fails because of it.
        if (automaticStorageMaintenance.TryAdd(privateProfileRoot, 0))
            _ = Task.Run(() => { try { EncryptedWebStorage.InPrivateContainer(storage, DiscoverRetiredSessions); } catch (EncryptedWebStorageException) { } });
    }
    /// <summary>Kennzeichnet ein temporäres InPrivate-Profil.</summary>
    public bool IsPrivate { get; }
    internal bool IsTor { get; }
    internal bool OwnsTor => torProcess is not null;
    internal DateTime? TorVerifiedAt
        => torProcess is { IsRunning: false } ? null : torVerifiedAt;
    internal PrivacyOptions NetworkSettings { get; }
    /// <summary>
    /// Returns the cached task while it has not faulted or been cancelled, including a task still
    /// pending, so concurrent callers share one creation.
    /// </summary>
    internal Task<CoreWebView2Environment> GetEnvironmentAsync()
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        if (cookieCleanupInProgress) throw new InvalidOperationException("Das Browserprofil wird gerade geschlossen.");
        if (environmentTask is { IsFaulted: false, IsCanceled: false })
            return environmentTask;
        return environmentTask = CreateEnvironmentAsync();
    }

    private async Task<CoreWebView2Environment> CreateEnvironmentAsync()
    {
        await PrepareStorageAsync();
        // CreateNew fails if a lease already exists. The null check means the lock is taken once,
        // even when creation is retried after a fault.
        if (IsPrivate && activityLock is null)
            activityLock = new FileStream(Path.Combine(sessionFolder, ".cylenor-session"), FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None);
        // Read before startup, so a marker left by an interrupted wipe is handled on this launch.
        var clearCookies = !IsPrivate && HasPendingCookieCleanup;
        // The port reported by the started process replaces the configured TorPort before the
        // environment options are built.
        if (torProcess is not null) NetworkSettings.TorPort = await torProcess.StartAsync();
        var environment = await CreateCoreEnvironmentAsync();
        if (IsTor)
        {
            var probe = await PrivacyNetwork.VerifyTorAsync(environment, NetworkSettings.TorPort).ConfigureAwait(true);
            // Dispose may have run during the await; closing the probe here keeps its controller
            // from outliving the session.
            if (disposed) { probe.Close(); throw new ObjectDisposedException(nameof(BrowserSession)); }
            torVerificationController = probe;
            torVerifiedAt = DateTime.Now;
            // After the browser process ends, the verification no longer holds, and the next
            // GetEnvironmentAsync builds a new environment.
            environment.BrowserProcessExited += delegate { torVerifiedAt = null; environmentTask = null; };
        }
        if (clearCookies)
        {
            // The marker is deleted only after the cookies are cleared, so a failure leaves it for
            // the next launch.
            await ClearProfileDataAsync(environment, new IntPtr(-3), CoreWebView2BrowsingDataKinds.Cookies).ConfigureAwait(true);
            File.Delete(cookieCleanupMarker);
        }
        return environment;
    }

    private async Task<CoreWebView2Environment> CreateCoreEnvironmentAsync()
    {
        // The checks around CreateAsync run before it and again afterwards, confirming that the
        // runtime really used the requested folder.
        EncryptedWebStorage.CheckRuntimeOverrides(sessionFolder);
        PrivacyNetwork.PrepareDns(sessionFolder, !IsTor && NetworkSettings.SecureDns);
        var environment = await CoreWebView2Environment.CreateAsync(
            browserExecutableFolder: null,
            userDataFolder: sessionFolder,
            options: PrivacyNetwork.Options(NetworkSettings, IsTor)).ConfigureAwait(true);
        EncryptedWebStorage.CheckFolder(environment.UserDataFolder, sessionFolder);
        return environment;
    }

    /// <summary>Begrenzt erteilte Berechtigungen je Profil auf window/spacing Freigaben innerhalb von <paramref name="window"/>, z. B. 3 in 30 s.</summary>
    internal bool TryRecordGrant(TimeSpan spacing, TimeSpan window)
    {
        // Example: with spacing 10 s and window 30 s, window / spacing is 3. Entries 30 s or older
        // are dropped first, then a fourth grant inside the window is refused.
        var now = DateTime.UtcNow;
        while (grants.TryPeek(out var at) && now - at >= window) grants.Dequeue();
        if (grants.Count >= window / spacing) return false;
        grants.Enqueue(now);
        return true;
    }
    /// <summary>Zeigt an, ob eine frühere Cookie-Löschung noch aussteht.</summary>
    internal bool HasPendingCookieCleanup => File.Exists(cookieCleanupMarker);
    /// <summary>Prüft die Tor-Verbindung dieses Profils erneut.</summary>
    internal async Task CheckTorAsync()
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        if (!IsTor) throw new InvalidOperationException("Dieses Fenster verwendet keine Tor-Verbindung.");
        // If no environment has completed yet or it faulted, creating it already verifies Tor, so
        // this path only awaits GetEnvironmentAsync.
        if (environmentTask is null || environmentTask.IsFaulted || !environmentTask.IsCompleted) { await GetEnvironmentAsync(); return; }
        // Concurrent checks share one running probe instead of starting another.
        if (torRefresh is { IsCompleted: false }) { await torRefresh; return; }
        // Cleared before probing, so a failed check leaves the profile reported as unverified.
        torVerifiedAt = null;
        if (torProcess is { IsRunning: false }) throw new PrivacyNetworkException("Der Tor-Prozess wurde beendet. Öffne eine neue Tor-Identität.");
        torRefresh = CheckTorWithProcessAsync(await environmentTask);
        await torRefresh;
    }
    private async Task CheckTorWithProcessAsync(CoreWebView2Environment environment)
    {
        var probe = await PrivacyNetwork.VerifyTorAsync(environment, NetworkSettings.TorPort).ConfigureAwait(true);
        if (disposed) { probe.Close(); throw new ObjectDisposedException(nameof(BrowserSession)); }
        // The previous probe is closed only after a new one has succeeded.
        torVerificationController?.Close();
        torVerificationController = probe;
        torVerifiedAt = DateTime.Now;
    }
    /// <summary>Schließt die WebViews und löscht die Cookies des normalen Profils nach dem Ende des Browserprozesses.</summary>
    /// <param name="closeWebViews">Gibt alle laufenden Controller frei.</param>
    internal async Task ClearCookiesOnExitAsync(Action closeWebViews)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        if (IsPrivate) throw new InvalidOperationException("Private Sitzungen haben ein eigenes temporäres Profil.");
        // Nothing was ever created on disk, so only the windows need closing.
        if (this.environmentTask == null && !Directory.Exists(sessionFolder)) { closeWebViews(); return; }
        // Der Marker überlebt harte Prozessende, die kein verwaltetes Dispose ausführen.
        using (var marker = new FileStream(cookieCleanupMarker, FileMode.Create, FileAccess.Write, FileShare.Read))
        {
            marker.WriteByte(1);
            // Flush(true) pushes the marker to disk before any WebView is closed.
            marker.Flush(true);
        }
        // Local copy taken before the flag is set; it shadows the field for the rest of the
        // method.
        var environmentTask = this.environmentTask;
        cookieCleanupInProgress = true;
        try
        {
            closeWebViews();
            // Waits for the old browser process to exit before a new environment opens the same
            // folder; faulted or cancelled tasks are skipped.
            if (environmentTask is { IsFaulted: false, IsCanceled: false }) await CloseBrowserProcessAsync(await environmentTask).ConfigureAwait(true);
            await PrepareStorageAsync();
            // This environment exists only for the wipe and is not stored in environmentTask. The
            // flag stays set after success, so the session cannot start again.
            var environment = await CreateCoreEnvironmentAsync();
            await ClearProfileDataAsync(environment, new IntPtr(-3), CoreWebView2BrowsingDataKinds.Cookies).ConfigureAwait(true);
            File.Delete(cookieCleanupMarker);
        }
        catch { cookieCleanupInProgress = false; throw; }
    }
    private static async Task CloseBrowserProcessAsync(CoreWebView2Environment environment)
    {
        // RunContinuationsAsynchronously keeps the awaiting code off the thread that raises the
        // event.
        var stopped = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        void ProcessExited(object? sender, CoreWebView2BrowserProcessExitedEventArgs args) => stopped.TrySetResult();
        environment.BrowserProcessExited += ProcessExited;
        try
        {
            // The handler is attached before this check, so an exit between the check and the wait
            // is not missed.
            if (!environment.GetProcessInfos().Any(info => info.Kind == CoreWebView2ProcessKind.Browser)) return;
            // After 12 s WaitAsync throws TimeoutException, which reaches the caller.
            await stopped.Task.WaitAsync(TimeSpan.FromSeconds(12)).ConfigureAwait(true);
        }
        catch (COMException exception) when (exception.HResult == unchecked((int)0x80010108)) { }
        finally { environment.BrowserProcessExited -= ProcessExited; }
    }
    /// <summary>Löscht alle Browserdaten dieses Profils.</summary>
    /// <param name="ownerHandle">Das anfordernde Fenster.</param>
    public async Task ClearSiteDataAsync(nint ownerHandle)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        // A profile never created and with no folder has nothing to clear.
        if (environmentTask is null && !Directory.Exists(sessionFolder)) return;
        var environment = await GetEnvironmentAsync();
        // Re-checked because Dispose may have run while the environment was awaited.
        ObjectDisposedException.ThrowIf(disposed, this);
        await ClearProfileDataAsync(environment, ownerHandle, CoreWebView2BrowsingDataKinds.AllProfile);
    }
    private async Task ClearProfileDataAsync(
        CoreWebView2Environment environment, nint ownerHandle, CoreWebView2BrowsingDataKinds kinds)
    {
        var options = environment.CreateCoreWebView2ControllerOptions();
        // The controller must match the session's InPrivate mode to reach the same profile, and
        // the check below confirms it before anything is cleared.
        options.IsInPrivateModeEnabled = IsPrivate;
        var controller = await environment.CreateCoreWebView2ControllerAsync(ownerHandle, options);
        try
        {
            controller.IsVisible = false;
            var profile = controller.CoreWebView2.Profile;
            if (profile.IsInPrivateModeEnabled != IsPrivate)
                throw new InvalidOperationException("Das zu löschende Profil konnte nicht überprüft werden.");
            await profile.ClearBrowsingDataAsync(kinds);
        }
        finally { controller.Close(); }
    }
    /// <inheritdoc />
    public void Dispose()
    {
        // Repeated calls do nothing.
        if (disposed) return;
        disposed = true;
        try { torVerificationController?.Close(); } catch (COMException) { }
        torVerificationController = null;
        torProcess?.Dispose();
        // Only private sessions that took the lease get their folder queued. The lock is released
        // first so deletion can proceed.
        if (activityLock is not null)
        {
            activityLock.Dispose();
            activityLock = null;
            retiredSessions.TryAdd(sessionFolder, 0);
            _ = RemoveSessionWhenReleasedAsync(sessionFolder);
        }
    }
    private static async Task RemoveSessionWhenReleasedAsync(string folder)
    {
        // Tries every 250 ms for up to 20 attempts, about 5 s, then leaves the entry for the
        // process-exit loop.
        for (var attempt = 0; attempt < 20 && retiredSessions.ContainsKey(folder); attempt++)
        { await Task.Delay(250).ConfigureAwait(false); RemoveRetiredSession(folder); }
    }
    private static void DiscoverRetiredSessions(string folder)
    {
        try
        {
            var current = new DirectoryInfo(folder);
            // Reparse points are skipped so the scan does not follow links out of the Private
            // folder.
            if (!current.Exists || current.Attributes.HasFlag(FileAttributes.ReparsePoint)) return;
            foreach (var candidate in current.EnumerateDirectories())
            {
                if (!Guid.TryParseExact(candidate.Name, "N", out _) ||
                    candidate.Attributes.HasFlag(FileAttributes.ReparsePoint)) continue;
                var lease = Path.Combine(candidate.FullName, ".cylenor-session");
                if (!File.Exists(lease) || (File.GetAttributes(lease) & FileAttributes.ReparsePoint) != 0) continue;
                // Opening with FileShare.None succeeds only when no live session holds the lease;
                // the stream is closed at once.
                try { using var probe = new FileStream(lease, FileMode.Open, FileAccess.ReadWrite, FileShare.None); }
                catch (IOException) { continue; } catch (UnauthorizedAccessException) { continue; }
                retiredSessions.TryAdd(candidate.FullName, 0);
                RemoveRetiredSession(candidate.FullName);
            }
        }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
    private static void RemoveRetiredSession(string folder)
    {
        try
        {
            var session = new DirectoryInfo(folder);
            // Only folders matching the private layout are deleted; other paths are just removed
            // from the set.
            if (Guid.TryParseExact(session.Name, "N", out _) && session.Parent?.Name == "Private")
            {
                var parent = session.Parent.Parent;
                if (parent is not null)
                    EncryptedWebStorage.InPrivateContainer(parent.FullName, _ =>
                    {
                        if (!session.Exists || session.Attributes.HasFlag(FileAttributes.ReparsePoint)) return;
                        // The contents are removed before the lease file, then the folder is
                        // deleted recursively.
                        foreach (var entry in session.EnumerateFileSystemInfos().Where(entry => entry.Name != ".cylenor-session"))
                            if (entry is DirectoryInfo directory) directory.Delete(true);
                            else entry.Delete();
                        session.Delete(true);
                    });
            }
            // Skipped whenever one of the caught exceptions occurs, so the folder stays queued for
            // another attempt.
            retiredSessions.TryRemove(folder, out _);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        catch (EncryptedWebStorageException) { }
    }
    private async Task PrepareStorageAsync()
    {
        await Task.Run(() =>
        {
            EncryptedWebStorage.CheckRuntimeOverrides(sessionFolder);
            EncryptedWebStorage.PrepareSession(storageRoot, IsPrivate ? Path.GetFileName(sessionFolder) : null);
        });
        // A private session disposed before it took its lease gets no folder cleanup from Dispose,
        // so the folder is queued here before ObjectDisposedException stops creation.
        if (disposed && IsPrivate && activityLock is null)
        {
            retiredSessions.TryAdd(sessionFolder, 0);
            _ = RemoveSessionWhenReleasedAsync(sessionFolder);
        }
        ObjectDisposedException.ThrowIf(disposed, this);
    }
}
