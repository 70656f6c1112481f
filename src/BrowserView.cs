using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace Cylenor;

/// <summary>
/// Shows one tab's web page in a WebView2 and drives the page helpers: request blocking and ad
/// layout, cookie protection, page style, link cleaning, permissions, sleep and the media panel.
/// The WebView2 core is created on first use in the session's profile and private mode.
/// </summary>
public sealed class BrowserView : Grid
{
    public static readonly RoutedEvent DesignAccentChangedEvent = EventManager.RegisterRoutedEvent(
        "DesignAccentChanged", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(BrowserView));

    private static readonly Lazy<string> MediaScript = new(() => CookieProtection.ReadScript("Cylenor.Media.js"));
    private static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);

    private readonly BrowserSession session;
    private readonly AdBlocker blocker;
    private readonly BrowserSettings settings;
    private readonly PrivacyPermissions permissions;
    private readonly DispatcherTimer sleepTimer = new();
    /// <summary>Media documents of the child frames, by the navigation id of their content.</summary>
    private readonly Dictionary<CoreWebView2Frame, ulong> frames = [];
    private WebView2 web = null!;
    private LoadErrorView? error;
    private Task<CoreWebView2?>? coreTask;
    private CoreWebView2? core;
    private AdLayout? adLayout;
    private PageStyle? pageStyle;
    private CookieProtection? cookieProtection;
    private string? accentHex, designPageColor, pendingAddress, failedAddress, busy, shownState;
    /// <summary>requested is the address asked for before link cleaning; initialAddress the first address of the current navigation chain.</summary>
    private Uri? requested, initialAddress, topLevelPage, preparedAddress;
    private ulong navigation, mainDocument;
    private bool loading, sleeping, crashed, withholdMedia, watchPaneFocus, backgroundPlayback, disposed;

    public BrowserView(BrowserSession session, AdBlocker blocker, BrowserSettings settings)
    {
        this.session = session;
        this.blocker = blocker;
        this.settings = settings;
        permissions = new PrivacyPermissions(this, session);
        CreateWeb();
        sleepTimer.Tick += async (_, _) =>
        {
            sleepTimer.Stop();
            if (!await SleepNowAsync()) RefreshPerformance();
        };
        GotFocus += (_, _) => { if (watchPaneFocus) ContentFocused?.Invoke(); };
        IsVisibleChanged += (_, _) =>
        {
            if (IsVisible)
            {
                busy = null;
                if (sleeping) { sleeping = false; core?.Resume(); }
            }
            RefreshPerformance();
            // Only the shown view's colour counts, so a view that comes to the front announces its
            // colour, or that it has none.
            if (IsVisible) RaiseEvent(new RoutedEventArgs(DesignAccentChangedEvent, this));
        };
    }

    public event Action? ContentFocused, PerformanceStateChanged, ResourceBlocked, CloseTabRequested;
    public event EventHandler? StateChanged;
    /// <summary>The current page and the address first requested for it, before redirects and link cleaning.</summary>
    public event Action<Uri, Uri?>? PageFaviconAvailable;
    public event Action<string>? OpenTabRequested;
    public event Action<bool>? FullScreenRequested;

    /// <summary>Makes a new, shown tab for a popup; null refuses the popup.</summary>
    public Func<BrowserView?>? CreatePopupTab { get; set; }
    public string? Address => core?.Source ?? pendingAddress;
    public string? PageTitle => core?.DocumentTitle;
    public bool IsLoading => loading;
    public bool CanGoBack => core?.CanGoBack ?? false;
    public bool CanGoForward => core?.CanGoForward ?? false;
    public bool HasLoadError => error != null;
    public bool IsSleeping => sleeping;
    /// <summary>The page's own accent as "#RRGGBB", or null.</summary>
    public string? DesignPageColor => designPageColor;
    public string PerformanceState => sleeping ? "Ruhend" : preparedAddress != null ? "Vorgeladen" : IsVisible ? "Aktiv"
        : core?.IsDocumentPlayingAudio == true ? "Spielt Medien ab" : busy ?? "Im Hintergrund";
    public bool BackgroundPlayback
    {
        get => backgroundPlayback;
        set { backgroundPlayback = value; RefreshPerformance(); }
    }

    public async Task NavigateAsync(string address)
    {
        if (disposed) return;
        // After the browser process ended, the old control cannot be used again.
        if (crashed) { ReleaseCore(); CreateWeb(); crashed = false; }
        if (core is null && coreTask is { IsCompleted: true }) coreTask = null;
        requested = Uri.TryCreate(address, UriKind.Absolute, out var asked) ? asked : null;
        var target = pendingAddress = Clean(address);
        loading = true;
        RaiseState();
        var ready = await EnsureCoreAsync();
        if (ready is null || disposed || target != pendingAddress) return;
        ready.Navigate(target);
    }

    public void GoBack() => core?.GoBack();
    public void GoForward() => core?.GoForward();
    public void Stop() => core?.Stop();

    /// <summary>After a failed load this retries the failed address.</summary>
    public void Reload()
    {
        if (HasLoadError && failedAddress != null) _ = NavigateAsync(failedAddress);
        else core?.Reload();
    }

    public void RefreshPageStyle(string accentHex)
    {
        this.accentHex = accentHex;
        pageStyle?.Refresh(accentHex);
    }

    public void RefreshCookieProtection() => cookieProtection?.RefreshSettings();
    public void RefreshAdLayout() => adLayout?.Refresh();

    /// <summary>
    /// Hidden views go to sleep after the chosen minutes (half as long while the device must save
    /// power) and, with RAM Saver or Background Limiter, run at low memory until they are shown.
    /// </summary>
    public void RefreshPerformance()
    {
        if (disposed) return;
        var options = settings.Performance;
        sleepTimer.Stop();
        if (core is { } current && !sleeping)
        {
            bool background = !IsVisible && !backgroundPlayback;
            current.MemoryUsageTargetLevel = background && (options.RamSaver || options.BackgroundLimiter)
                ? CoreWebView2MemoryUsageTargetLevel.Low : CoreWebView2MemoryUsageTargetLevel.Normal;
            if (background && options.SmartTabSleep)
            {
                var minutes = Math.Max(1, options.SleepAfterMinutes);
                if (options.AdaptivePerformance && PerformanceConditions.Current().Conserve) minutes = Math.Max(1, minutes / 2);
                sleepTimer.Interval = TimeSpan.FromMinutes(minutes);
                sleepTimer.Start();
            }
        }
        UpdateState();
    }

    public Task WarmRendererAsync() => EnsureCoreAsync();

    /// <summary>Loads the address hidden, without images or media, until ActivatePreparedContent.</summary>
    public void StartPreparedContent(Uri address)
    {
        preparedAddress = address;
        withholdMedia = true;
        _ = NavigateAsync(address.AbsoluteUri);
    }

    /// <summary>False when nothing usable was prepared; the caller then navigates itself.</summary>
    public bool ActivatePreparedContent()
    {
        bool prepared = core != null && preparedAddress != null && !HasLoadError;
        preparedAddress = null;
        withholdMedia = false;
        // Reloaded so the withheld images and media arrive.
        if (prepared) core!.Reload();
        UpdateState();
        return prepared;
    }

    /// <summary>The page's favicon as PNG, at position 0, or null when there is none or the page moved on.</summary>
    public async Task<MemoryStream?> ReadPageFaviconAsync(Uri page)
    {
        if (core is not { } current || !Uri.TryCreate(current.Source, UriKind.Absolute, out var shown) || !shown.Equals(page)) return null;
        try
        {
            using var image = await current.GetFaviconAsync(CoreWebView2FaviconImageFormat.Png);
            if (image is null) return null;
            var copy = new MemoryStream();
            await image.CopyToAsync(copy);
            copy.Position = 0;
            return copy.Length == 0 ? null : copy;
        }
        catch (Exception ex) when (ex is COMException or InvalidOperationException or IOException) { return null; }
    }

    internal async Task<List<MediaTarget>> ListMediaAsync()
    {
        var found = new List<MediaTarget>();
        if (core is null) return found;
        var documents = frames.Select(entry => ((CoreWebView2Frame?)entry.Key, entry.Value)).Prepend((null, mainDocument)).ToArray();
        foreach (var (frame, document) in documents)
        {
            try
            {
                // Each document gets at most 2 seconds, so one hung frame does not hide the rest.
                var items = (await RunMediaAsync(frame, "list", 0, "null").WaitAsync(TimeSpan.FromSeconds(2))).Deserialize<List<MediaItem>>(Web);
                // The main frame has no CoreWebView2Frame; its items carry null.
                if (items != null) found.AddRange(items.Select(item => new MediaTarget(frame!, document, item)));
            }
            catch (Exception ex) when (ex is TimeoutException or COMException or InvalidOperationException or JsonException or KeyNotFoundException) { }
        }
        return found;
    }

    /// <summary>"" on success, otherwise a German message for the user.</summary>
    internal async Task<string> MediaActionAsync(MediaTarget target, string command, object? settings)
    {
        if (!IsCurrent(target)) return "Die Seite wurde inzwischen neu geladen. Bitte aktualisiere die Liste.";
        try
        {
            var reply = await RunMediaAsync(target.Frame, command, target.Item.Id, JsonSerializer.Serialize(settings));
            // A frame's promise reply cannot be read back and counts as no error; a thrown script
            // gives no value.
            return reply.ValueKind switch
            {
                JsonValueKind.String => reply.GetString()!,
                JsonValueKind.Object => "",
                _ => "Der Player hat nicht geantwortet.",
            };
        }
        catch (Exception ex) when (ex is COMException or InvalidOperationException or JsonException or KeyNotFoundException)
        {
            return "Der Player hat nicht geantwortet.";
        }
    }

    /// <summary>True if the player's time moves on within about a second.</summary>
    internal async Task<bool> PlaybackAdvancedAsync(MediaTarget target)
    {
        if (!IsCurrent(target)) return false;
        try
        {
            var before = await RunMediaAsync(target.Frame, "time", target.Item.Id, "null");
            await Task.Delay(1000);
            var after = await RunMediaAsync(target.Frame, "time", target.Item.Id, "null");
            return before.ValueKind == JsonValueKind.Number && after.ValueKind == JsonValueKind.Number && after.GetDouble() > before.GetDouble();
        }
        catch (Exception ex) when (ex is COMException or InvalidOperationException or JsonException or KeyNotFoundException) { return false; }
    }

    /// <summary>
    /// Suspends a hidden view unless it plays sound, has background playback, or its page holds a
    /// live call, playing media or unsaved input. True if the view sleeps afterwards.
    /// </summary>
    public async Task<bool> SleepNowAsync()
    {
        if (sleeping) return true;
        if (core is not { } current || IsVisible || backgroundPlayback || current.IsDocumentPlayingAudio) return false;
        try
        {
            busy = JsonSerializer.Deserialize<string>(await current.ExecuteScriptAsync(PerformanceProbe.Query)) switch
            {
                "rtc" => "Echtzeitverbindung",
                "media" => "Spielt Medien ab",
                "form" => "Ungesicherte Eingaben",
                _ => null,
            };
            if (busy == null && core == current && !IsVisible)
            {
                // Suspending and a low memory target are not used together.
                current.MemoryUsageTargetLevel = CoreWebView2MemoryUsageTargetLevel.Normal;
                sleeping = await current.TrySuspendAsync() && core == current && !IsVisible;
            }
        }
        catch (Exception ex) when (ex is COMException or InvalidOperationException or JsonException) { }
        UpdateState();
        return sleeping;
    }

    public void OpenDownloads() => core?.OpenDefaultDownloadDialog();

    public void ExitPageFullScreen()
    {
        if (core?.ContainsFullScreenElement == true) _ = core.ExecuteScriptAsync("document.fullscreenElement && document.exitFullscreen()");
    }

    /// <summary>While on, focus in the page raises ContentFocused.</summary>
    public void WatchPaneFocus(bool watch) => watchPaneFocus = watch;

    /// <summary>Closes the controller at once, so the browser process can end.</summary>
    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        sleepTimer.Stop();
        ReleaseCore();
        Children.Clear();
        ContentFocused = PerformanceStateChanged = ResourceBlocked = CloseTabRequested = null;
        StateChanged = null;
        PageFaviconAvailable = null;
        OpenTabRequested = null;
        FullScreenRequested = null;
        CreatePopupTab = null;
    }

    private void CreateWeb()
    {
        // Hidden while an error is shown: nothing can draw over the page control.
        web = new WebView2 { Visibility = error == null ? Visibility.Visible : Visibility.Collapsed };
        Children.Insert(0, web);
    }

    private void ReleaseCore()
    {
        adLayout?.Dispose();
        pageStyle?.Dispose();
        cookieProtection?.Dispose();
        adLayout = null;
        pageStyle = null;
        cookieProtection = null;
        core = null;
        coreTask = null;
        frames.Clear();
        Children.Remove(web);
        web.Dispose();
    }

    private Task<CoreWebView2?> EnsureCoreAsync() => coreTask ??= CreateCoreAsync(null);

    /// <summary>Makes this view the target of a page's window.open.</summary>
    private async Task<bool> AttachAsNewWindowAsync(CoreWebView2NewWindowRequestedEventArgs request)
        => await (coreTask = CreateCoreAsync(request)) != null;

    /// <summary>
    /// Creates the core in the session's profile and wires it. With a popup request, the scripts
    /// go in before the core becomes the new window and the request filter after it.
    /// </summary>
    private async Task<CoreWebView2?> CreateCoreAsync(CoreWebView2NewWindowRequestedEventArgs? popup)
    {
        try
        {
            var environment = await session.GetEnvironmentAsync();
            if (disposed) return null;
            var options = environment.CreateCoreWebView2ControllerOptions();
            options.IsInPrivateModeEnabled = session.IsPrivate;
            await web.EnsureCoreWebView2Async(environment, options);
            var created = web.CoreWebView2;
            if (disposed || created is null) return null;
            created.Settings.IsBuiltInErrorPageEnabled = false;
            await created.AddScriptToExecuteOnDocumentCreatedAsync(PerformanceProbe.Install);
            if (disposed) return null;
            // Subscribed before the helpers, so they see a cleaned navigation as already cancelled.
            created.NavigationStarting += (_, e) =>
            {
                var cleaned = Clean(e.Uri);
                if (cleaned != e.Uri)
                {
                    e.Cancel = true;
                    requested = e.IsRedirected ? initialAddress : Uri.TryCreate(e.Uri, UriKind.Absolute, out var asked) ? asked : null;
                    Dispatcher.InvokeAsync(() => { if (core == created) created.Navigate(cleaned); });
                    return;
                }
                navigation = e.NavigationId;
                topLevelPage = Uri.TryCreate(e.Uri, UriKind.Absolute, out var page) ? page : null;
                if (!e.IsRedirected) { initialAddress = requested ?? topLevelPage; requested = null; }
                loading = true;
                sleeping = false;
                busy = null;
                ClearLoadError();
                RaiseState();
            };
            accentHex ??= Hex(TryFindResource("DesignAccentInk") is SolidColorBrush accent ? accent.Color : DesignMaterial.Accent(settings.Design, null));
            cookieProtection = new CookieProtection(created, settings, Dispatcher);
            adLayout = new AdLayout(created, blocker, Dispatcher);
            pageStyle = new PageStyle(created, settings, accentHex, SetPageColor);
            created.PermissionRequested += permissions.Requested;
            created.WebResourceRequested += (_, e) => OnResourceRequested(created, e);
            created.ContentLoading += (_, e) => mainDocument = e.NavigationId;
            created.SourceChanged += (_, _) => RaiseState();
            created.DocumentTitleChanged += (_, _) => RaiseState();
            created.HistoryChanged += (_, _) => RaiseState();
            created.NavigationCompleted += (_, e) =>
            {
                // Completions of cancelled or replaced navigations leave the current one alone.
                if (e.NavigationId != navigation) return;
                loading = false;
                // A page the server answered, such as a 404 page, is shown as it came.
                if (!e.IsSuccess && e.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled && e.HttpStatusCode == 0)
                    ShowLoadError("Diese Seite ist nicht erreichbar", Describe(e.WebErrorStatus));
                else if (e.IsSuccess) AnnounceFavicon(created);
                RaiseState();
                UpdateState();
            };
            // A navigation that turns into a download ends unsuccessfully just before this; the page
            // stays, and the download runs in WebView2's own list.
            created.DownloadStarting += (_, _) => { ClearLoadError(); RaiseState(); };
            created.FaviconChanged += (_, _) => AnnounceFavicon(created);
            created.NewWindowRequested += OnNewWindowRequested;
            created.WindowCloseRequested += (_, _) => CloseTabRequested?.Invoke();
            created.ContainsFullScreenElementChanged += (_, _) => FullScreenRequested?.Invoke(created.ContainsFullScreenElement);
            created.IsDocumentPlayingAudioChanged += (_, _) => UpdateState();
            created.FrameCreated += (_, e) => Track(e.Frame);
            created.ProcessFailed += (_, e) =>
            {
                if (e.ProcessFailedKind is not (CoreWebView2ProcessFailedKind.BrowserProcessExited or CoreWebView2ProcessFailedKind.RenderProcessExited)) return;
                // A core whose browser process ended is not touched again; the retry makes a new one.
                if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.BrowserProcessExited) { crashed = true; core = null; }
                ShowLoadError("Die Seite wurde unerwartet beendet", "Der Browserprozess dieser Seite ist abgestürzt. Lade die Seite erneut.");
            };
            if (popup != null) popup.NewWindow = created;
            created.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All, CoreWebView2WebResourceRequestSourceKinds.All);
            core = created;
            RefreshPerformance();
            return created;
        }
        catch (Exception ex) when (ex is EncryptedWebStorageException or PrivacyNetworkException)
        {
            ShowLoadError("Der Browser konnte nicht starten", ex.Message);
        }
        catch (WebView2RuntimeNotFoundException)
        {
            ShowLoadError("WebView2 fehlt", "Die Microsoft Edge WebView2-Laufzeit ist nicht installiert. Installiere sie und starte Cylenor neu.");
        }
        catch (Exception ex) when (ex is InvalidOperationException or ObjectDisposedException or COMException or ArgumentException or IOException or UnauthorizedAccessException)
        {
            ShowLoadError("Der Browser konnte nicht starten", "Die Browserkomponente ließ sich nicht öffnen. Versuche es erneut.");
        }
        return null;
    }

    /// <summary>Blocks listed ads and trackers, and images and media while content is only prepared.</summary>
    private void OnResourceRequested(CoreWebView2 source, CoreWebView2WebResourceRequestedEventArgs e)
    {
        if (!Uri.TryCreate(e.Request.Uri, UriKind.Absolute, out var request)) return;
        adLayout?.Record(request, e.ResourceContext);
        if (blocker.ShouldBlock(request, topLevelPage, e.ResourceContext.ToString()))
        {
            e.Response = source.Environment.CreateWebResourceResponse(null, 403, "Blocked", "");
            session.Activity.Block(request.IdnHost);
            ResourceBlocked?.Invoke();
        }
        else if (withholdMedia && e.ResourceContext is CoreWebView2WebResourceContext.Image or CoreWebView2WebResourceContext.Media)
            e.Response = source.Environment.CreateWebResourceResponse(null, 403, "Withheld", "");
    }

    /// <summary>
    /// Plain links to web pages open as tabs; sized, positioned, named or non-web windows become
    /// popup tabs holding the new window.
    /// </summary>
    private async void OnNewWindowRequested(object? sender, CoreWebView2NewWindowRequestedEventArgs e)
    {
        var deferral = e.GetDeferral();
        try
        {
            e.Handled = true;
            if (BrowserAddress.IsWebUrl(e.Uri) && !e.WindowFeatures.HasPosition && !e.WindowFeatures.HasSize && string.IsNullOrEmpty(e.Name))
                OpenTabRequested?.Invoke(Clean(e.Uri));
            else if (CreatePopupTab?.Invoke() is { } popup)
                await popup.AttachAsNewWindowAsync(e);
        }
        finally { deferral.Complete(); }
    }

    private void Track(CoreWebView2Frame frame)
    {
        frames[frame] = 0;
        frame.ContentLoading += (_, e) => frames[frame] = e.NavigationId;
        frame.FrameCreated += (_, e) => Track(e.Frame);
        frame.Destroyed += (_, _) => frames.Remove(frame);
    }

    /// <summary>True while the target's frame and document are still the ones it was listed from.</summary>
    private bool IsCurrent(MediaTarget target) => core != null && (target.Frame is null
        ? target.Document == mainDocument
        : frames.TryGetValue(target.Frame, out var document) && document == target.Document);

    /// <summary>
    /// Runs the media script in a frame, or in the main frame with a user gesture so play and
    /// picture-in-picture are allowed, and returns its JSON reply.
    /// </summary>
    private async Task<JsonElement> RunMediaAsync(CoreWebView2Frame? frame, string command, int id, string options)
    {
        var current = core ?? throw new InvalidOperationException();
        var script = $"({MediaScript.Value})({JsonSerializer.Serialize(command)}, {id}, {options})";
        if (frame != null) return JsonSerializer.Deserialize<JsonElement>(await frame.ExecuteScriptAsync(script));
        var reply = await current.CallDevToolsProtocolMethodAsync("Runtime.evaluate",
            JsonSerializer.Serialize(new { expression = script, awaitPromise = true, userGesture = true, returnByValue = true }));
        var result = JsonSerializer.Deserialize<JsonElement>(reply).GetProperty("result");
        return result.TryGetProperty("value", out var value) ? value : default;
    }

    /// <summary>Removes tracking parameters when link cleaning is on, counting each cleaned link.</summary>
    private string Clean(string address)
    {
        if (!settings.Privacy.CleanLinks || !Uri.TryCreate(address, UriKind.Absolute, out var uri)) return address;
        var cleaned = PrivacyLinks.Clean(uri);
        if (ReferenceEquals(cleaned, uri)) return address;
        session.Activity.Cleaned++;
        return cleaned.AbsoluteUri;
    }

    private void AnnounceFavicon(CoreWebView2 source)
    {
        if (BrowserAddress.IsWebUrl(source.Source)) PageFaviconAvailable?.Invoke(new Uri(source.Source), initialAddress);
    }

    private void SetPageColor(string? color)
    {
        if (color == designPageColor) return;
        designPageColor = color;
        RaiseEvent(new RoutedEventArgs(DesignAccentChangedEvent, this));
    }

    /// <summary>Shows the error view instead of the page; the page control is hidden, since nothing draws over it.</summary>
    private void ShowLoadError(string title, string message)
    {
        if (disposed) return;
        failedAddress = topLevelPage?.AbsoluteUri ?? pendingAddress;
        loading = false;
        if (error != null) Children.Remove(error);
        error = new LoadErrorView(title, message, Uri.TryCreate(failedAddress, UriKind.Absolute, out var failed) ? failed.Host : "", Reload);
        Children.Add(error);
        web.Visibility = Visibility.Collapsed;
        RaiseState();
    }

    private void ClearLoadError()
    {
        if (error == null) return;
        Children.Remove(error);
        error = null;
        web.Visibility = Visibility.Visible;
    }

    private static string Describe(CoreWebView2WebErrorStatus status) => status switch
    {
        CoreWebView2WebErrorStatus.HostNameNotResolved => "Die Adresse wurde nicht gefunden. Prüfe die Schreibweise und deine Internetverbindung.",
        CoreWebView2WebErrorStatus.CertificateCommonNameIsIncorrect or CoreWebView2WebErrorStatus.CertificateExpired
            or CoreWebView2WebErrorStatus.ClientCertificateContainsErrors or CoreWebView2WebErrorStatus.CertificateRevoked
            or CoreWebView2WebErrorStatus.CertificateIsInvalid => "Das Zertifikat der Website ist nicht gültig. Die Verbindung wurde nicht aufgebaut.",
        CoreWebView2WebErrorStatus.Timeout => "Die Website hat nicht rechtzeitig geantwortet.",
        _ => "Die Verbindung zur Website ist fehlgeschlagen. Prüfe deine Internetverbindung.",
    };

    private static string Hex(Color color) => $"#{color.R:X2}{color.G:X2}{color.B:X2}";

    private void RaiseState() => StateChanged?.Invoke(this, EventArgs.Empty);

    private void UpdateState()
    {
        var state = PerformanceState;
        if (state == shownState) return;
        shownState = state;
        PerformanceStateChanged?.Invoke();
    }
}
