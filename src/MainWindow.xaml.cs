/*
 * Builds the browser window's sidebar and its feature panels (AI assistant, media, privacy,
 * design), turns the design settings into the window's shared brush resources, and tracks the two
 * tabs of a split view. InitializeDesign fills missing settings, adds one sidebar button per panel
 * and hooks every event that can change the theme. A button's click runs its Show method, which
 * builds a fresh page and hands it to ShowPanel; ShowPanel records the panel key in _activePanel
 * and mounts the page. ApplyDesign reads _activePanel, the current tab and the settings, rewrites
 * the Resources entries, restyles each tab, and calls UpdateSidebar to highlight the button whose
 * key matches the shown panel. Both ApplyDesign and UpdateSidebar do nothing until _designReady is
 * set, and ApplyDesign also does nothing once _closing is set.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Win32;

namespace Cylenor;

public partial class MainWindow : Window
{
    /// <summary>
    /// Keys compare ordinally, so two keys that differ only in letter case are separate entries.
    /// </summary>
    private readonly Dictionary<string, List<ChatTurn>> _threads = new(StringComparer.Ordinal);
    /// <summary>
    /// UpdateSidebar walks these pairs: the label is hidden in the narrow rail, and the target is
    /// compared with the active panel key to pick the highlighted button.
    /// </summary>
    private readonly Dictionary<Button, (TextBlock Label, string Target)> _sidebarPages = new();
    /// <summary>
    /// Created on the first ApplyDesign pass that finds the TimeOfDay palette, then only started or
    /// stopped; the Closed handler stops it.
    /// </summary>
    private DispatcherTimer? _clockTimer;
    /// <summary>
    /// The accent of the last ApplyDesign pass. It is null before the first pass, so that pass
    /// always counts as an accent change and pushes the page style to every tab.
    /// </summary>
    private Color? _chromeAccent;
    /// <summary>
    /// _glassActive holds the last result of DesignMaterial.SetGlass. _designReady gates
    /// ApplyDesign, UpdateSidebar and QueueAccentRefresh.
    /// </summary>
    private bool _glassActive, _designReady;
    /// <summary>
    /// IsSplitPane compares a tab with these two references; ClearSplit sets both to null, which
    /// ends the split.
    /// </summary>
    private Tab? _splitLeft, _splitRight;
    private Action<Tab>? _splitEmpty;
    private GridLength _splitSavedLeft = new(1, GridUnitType.Star), _splitSavedRight = new(1, GridUnitType.Star);

    /// <summary>
    /// Imports the Win32 DwmSetWindowAttribute function from dwmapi.dll. ExactSpelling makes the
    /// runtime look up only that exact entry name, and the int result is the HRESULT the function
    /// returns.
    /// </summary>
    [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute", ExactSpelling = true)]
    private static extern int DwmSetWindowAttribute(nint window, int attribute, ref uint value, int size);
    private readonly WorkspaceState _workspace = new();
    private int _dragIndex;
    private Tab? _dragging;
    private readonly App _app;
    private readonly bool _isPrivate;
    private readonly BrowserStore _store;
    private readonly BrowserSession _session;
    private readonly AdBlocker _blocker;
    private readonly BrowserSettings _settings;
    private readonly HomeView _homeView;
    private readonly List<Tab> _tabs = [];
    private readonly List<SessionTab> _initialTabs;
    private readonly List<(string Title, string Url)> _openedTabs = [];
    private Tab? _tab;
    /// <summary>
    /// Once _closing is true, ShowPanel and ApplyDesign return at once.
    /// </summary>
    private bool _magicTor, _closing;
    private double _railWidth;
    private Tab? _closed;
    private Point _tabDrag;
    /// <summary>
    /// Key of the feature panel on screen, or null while a tab's own page or home view shows.
    /// UpdateSidebar and ApplyDesign both read it.
    /// </summary>
    private string? _activePanel;
    private long _downloadLength;
    /// <summary>
    /// While _fullScreen is true the sidebar is collapsed, and ShowPanel leaves full screen before
    /// it mounts a panel.
    /// </summary>
    private bool _fullScreen, _adsMenuOpen;
    private readonly List<string> _queuedAddresses = [];
    private WindowState _restoreState = WindowState.Maximized;
    private bool _modalOpen;
    private Action<Tab>? _performanceUpdate;
    private bool _startingUp = true;
    private readonly List<SessionTab> _closedTabs = [];
    private bool _clearingSiteData, _closeAllowed, _agentMode;
    private int _noteIndex;
    private string _workspaceSection = "Notizen";
    private double _tabWidth = 218;
    private long _blockedCount;

    internal bool IsTorWindow => _session.IsTor;

    private void ShowAssistant()
    {
        // The ChatPanel receives every control built below, and its handlers do the work. This
        // method only creates and wires the controls.
        var assistant = new ChatPanel { owner = this };
        FeaturePage page = new FeaturePage("KI-Assistent");
        // A Tor window gets only a notice. No provider, key or chat controls are created and no
        // handler is attached, so none of the assistant's handlers run there.
        if (IsTorWindow)
        {
            page.Body.Children.Add(FeaturePage.Text("KI-Verbindungen sind in diesem Tor-Fenster ausgeschaltet.", 14));
            ShowPanel("ki", page);
            return;
        }
        // The options are assigned before the provider selection at the end of the method, because
        // that selection is what first runs ProviderChanged.
        assistant.options = _settings.Ai;
        assistant.config = FeaturePage.Group(page.Body, "Verbindung");
        assistant.providers = new ComboBox
        {
            ItemsSource = AiProvider.All,
            DisplayMemberPath = "Name",
            MinHeight = 32
        };
        assistant.address = FeaturePage.Field("API-Basisadresse", "", false);
        assistant.password = new PasswordBox
        {
            MinHeight = 32,
            Padding = new Thickness(8, 4, 8, 4)
        };
        assistant.models = new ComboBox { IsEditable = true, MinHeight = 32 };
        // The captions above these controls are separate TextBlocks that are not linked to them,
        // so the names for screen readers are set here.
        AutomationProperties.SetName(assistant.providers, "KI-Anbieter");
        AutomationProperties.SetName(assistant.password, "API-Schlüssel");
        AutomationProperties.SetName(assistant.models, "Modell");
        assistant.history = new StackPanel();
        assistant.input = FeaturePage.Field("Nachricht", "", true);
        assistant.status = FeaturePage.Text("", 14);
        assistant.providers.SelectionChanged += assistant.ProviderChanged;
        assistant.address.TextChanged += assistant.AddressChanged;
        // The model box is editable. Handling focus loss as well as selection also covers a model
        // name that was typed in.
        assistant.models.LostKeyboardFocus += assistant.ModelLostFocus;
        assistant.models.SelectionChanged += assistant.ModelChanged;
        assistant.config.Children.Add(FeaturePage.Text("Anbieter", 14));
        assistant.config.Children.Add(assistant.providers);
        assistant.config.Children.Add(FeaturePage.Text("API-Basisadresse", 14));
        assistant.config.Children.Add(assistant.address);
        assistant.config.Children.Add(FeaturePage.Text("API-Schlüssel", 14));
        assistant.config.Children.Add(assistant.password);
        assistant.config.Children.Add(FeaturePage.Text("Modell", 14));
        assistant.config.Children.Add(assistant.models);
        assistant.config.Children.Add(FeaturePage.Actions(new UIElement[]
        {
            FeaturePage.ActionButton("Modelle laden", assistant.LoadModels),
            FeaturePage.ActionButton("Verbindung speichern", assistant.Save)
        }));
        StackPanel chat = FeaturePage.Group(page.Body, "Chat");
        chat.Children.Add(assistant.history);
        chat.Children.Add(FeaturePage.Text("Nachricht", 14));
        chat.Children.Add(assistant.input);
        chat.Children.Add(FeaturePage.Text("Deine Nachricht und der Verlauf dieses Chats gehen an die angezeigte API-Adresse.", 12));
        assistant.send = FeaturePage.ActionButton("Senden", assistant.Send);
        assistant.cancel = FeaturePage.ActionButton("Abbrechen", assistant.Cancel);
        // Cancel starts disabled. The ChatPanel receives the button and is the only code given a
        // reference to change that.
        assistant.cancel.IsEnabled = false;
        chat.Children.Add(FeaturePage.Actions(new UIElement[]
        {
            assistant.send,
            assistant.cancel,
            FeaturePage.ActionButton("Chat leeren", assistant.ClearHistory)
        }));
        chat.Children.Add(assistant.status);
        // Selection is set only after the handlers above are attached, so ProviderChanged
        // runs for the saved provider, or for the first one when none matches.
        assistant.providers.SelectedItem = AiProvider.All.FirstOrDefault(assistant.IsSavedProvider) ?? AiProvider.All[0];
        // The page unloads when ShowPanel puts other content into PanelMount, and Closed then lets
        // the ChatPanel react.
        page.Unloaded += assistant.Closed;
        ShowPanel("ki", page);
    }

    private void InitializeDesign()
    {
        // Fills any null setting objects first, so the code below and ApplyDesign can read Design,
        // AllSites and Sites without null checks.
        _settings.Design ??= new DesignOptions();
        _settings.Design.AllSites ??= new WebsiteStyle();
        // Per-site styles are keyed by host name with case-insensitive lookup, so "Example.org"
        // and "example.org" find the same entry.
        _settings.Design.Sites ??= new Dictionary<string, WebsiteStyle>(StringComparer.OrdinalIgnoreCase);
        // The order of these calls is the top-to-bottom order of the sidebar buttons, and each
        // target string is the key that the matching Show method passes to ShowPanel.
        AddSidebarItem("start", "Startseite", "home", ShowStart);
        AddSidebarItem("arbeit", "Arbeitsbereich", "layers", OpenWorkspace);
        AddSidebarItem("ki", "KI-Assistent", "search", ShowAssistant);
        AddSidebarItem("medien", "Medien", "play", ShowMedia);
        AddSidebarItem("datenschutz", "Datenschutz", "shield", ShowPrivacy);
        AddSidebarItem("design", "Darstellung", "settings", ShowDesignCenter);
        // This must be set after the settings defaults and sidebar items exist. ApplyDesign and
        // UpdateSidebar return early while it is false, so moving it below the SourceInitialized
        // line would skip the first theme pass.
        _designReady = true;
        // Resizing can cross the 1120-pixel threshold at which the adaptive sidebar switches
        // between wide and narrow.
        SizeChanged += (_, _) => UpdateSidebar();
        Toolbar.IsVisibleChanged += (_, _) => UpdateSidebar();
        // Showing or hiding the home view or a panel changes whether a page color feeds the
        // accent, so the smart accent is recomputed.
        HomeMount.IsVisibleChanged += (_, _) => QueueAccentRefresh();
        PanelMount.IsVisibleChanged += (_, _) => QueueAccentRefresh();
        AddHandler(BrowserView.DesignAccentChangedEvent, new RoutedEventHandler((_, _) => QueueAccentRefresh()));
        // A static event keeps a reference to this window, which is why the Closed handler below
        // removes it again.
        SystemParameters.StaticPropertyChanged += OnSystemParametersChanged;
        // The direct ApplyDesign call at the end runs before the window has a native handle. This
        // pass repeats it once the handle exists.
        SourceInitialized += (_, _) => ApplyDesign(false);
        Closed += (_, _) =>
        {
            SystemParameters.StaticPropertyChanged -= OnSystemParametersChanged;
            _clockTimer?.Stop();
        };
        ApplyDesign(false);
    }

    private void OnSystemParametersChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only a change to the system glass color or to high contrast affects the theme. The
        // redraw is queued on this window's dispatcher instead of running inside the event.
        if (e.PropertyName is "WindowGlassColor" or "HighContrast")
            Dispatcher.InvokeAsync(() => ApplyDesign(false));
    }

    private void AddSidebarItem(string target, string label, string icon, Action open)
    {
        var content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center
        };
        content.Children.Add(new Glyph { Kind = icon, Width = 17, Height = 17 });
        var text = new TextBlock
        {
            Text = label,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(11, 0, 0, 0)
        };
        content.Children.Add(text);
        var button = new Button
        {
            Style = (Style)FindResource("RailButton"),
            Content = content,
            ToolTip = label,
            Margin = new Thickness(0, 1, 0, 2),
            Padding = new Thickness(10, 0, 4, 0)
        };
        AutomationProperties.SetName(button, label);
        button.Click += (_, _) => open();
        // The label TextBlock is stored as well, so a collapsed label still leaves the tooltip and
        // the automation name to carry the text.
        _sidebarPages[button] = (text, target);
        DesignNavItems.Children.Add(button);
    }

    private void UpdateSidebar()
    {
        if (!_designReady)
            return;
        SidebarLayout layout = _settings.Design.Sidebar;
        // Wide needs all three conditions. For example, adaptive and not compact at 1200 pixels
        // gives a 170-pixel rail with labels, while at 1000 pixels, or in compact mode, the rail
        // is 48 pixels with icons only.
        bool wide = layout == SidebarLayout.Adaptive && ActualWidth >= 1120 && !_settings.Design.Compact;
        DesignSidebar.Visibility = layout == SidebarLayout.Hidden || _fullScreen ? Visibility.Collapsed : Visibility.Visible;
        DesignSidebar.Width = wide ? 170 : 48;
        // With no panel shown, the Start button is highlighted only while the current tab is on
        // its home view. On a web page no button is highlighted.
        string? current = _activePanel ?? (_tab?.AtHome == true ? "start" : null);
        foreach (var (button, (label, target)) in _sidebarPages)
        {
            label.Visibility = wide ? Visibility.Visible : Visibility.Collapsed;
            button.Height = _settings.Design.Compact ? 31 : 37;
            if (target == current)
            {
                // Resource references, not fixed brushes, so the highlight picks up the new
                // brushes each time ApplyDesign replaces these resource entries.
                button.SetResourceReference(Control.BackgroundProperty, "UiSelected");
                button.SetResourceReference(Control.ForegroundProperty, "UiSelectedText");
            }
            else
            {
                // Clearing the local values hands background and foreground back to the RailButton
                // style.
                button.ClearValue(Control.BackgroundProperty);
                button.ClearValue(Control.ForegroundProperty);
            }
        }
    }

    private void QueueAccentRefresh()
    {
        // Only the smart accent depends on page colors and panel visibility. Background priority
        // runs the pass after pending input and layout work, and each trigger queues its own pass.
        if (_designReady && _settings.Design.SmartAccent)
            Dispatcher.InvokeAsync(() => ApplyDesign(false), DispatcherPriority.Background);
    }

    private void ApplyDesign(bool force)
    {
        // The ThemeState is created before the guard because, on the first pass that gets past the
        // guard, the clock timer keeps this instance's tick handler.
        var theme = new ThemeState { owner = this };
        if (!_designReady || _closing)
            return;
        theme.design = _settings.Design;
        bool highContrast = SystemParameters.HighContrast;
        // A page color is used only when no panel is open and the current tab shows a web page
        // rather than its home view. Otherwise Accent gets null.
        string? pageColor = _activePanel == null && _tab is { AtHome: false } ? _tab.View?.DesignPageColor : null;
        theme.accent = highContrast ? SystemColors.HighlightColor : DesignMaterial.Accent(theme.design, pageColor);
        // "Original" means high contrast is off and the accent equals SkyColor.OriginalAccent. The
        // fixed greys below are then used without any tint.
        theme.original = !highContrast && theme.accent == SkyColor.OriginalAccent;
        Color chrome = theme.original ? Color.FromRgb(16, 16, 18) : DesignMaterial.Mix(Color.FromRgb(14, 15, 19), theme.accent, 0.055);
        // SetGlass is called to turn glass on, or to turn it off while it is active. Its result
        // becomes the new state, and when glass is neither wanted nor active the call is skipped.
        if (theme.design.LiquidGlass || _glassActive)
            _glassActive = DesignMaterial.SetGlass(this, theme.design.LiquidGlass, theme.design.Compact ? 75 : 99);
        // The window becomes transparent only when SetGlass reported success. If glass was
        // requested but did not take effect, the solid dark background stays.
        Brush background = _glassActive ? Brushes.Transparent : DesignMaterial.Solid(Color.FromRgb(9, 9, 11));
        if (highContrast)
            background = SystemColors.WindowBrush;
        Background = background;
        Resources["UiSurface"] = highContrast ? SystemColors.WindowBrush : theme.Surface(28, 28, 32);
        Resources["UiRaised"] = highContrast ? SystemColors.ControlBrush : theme.Surface(37, 37, 42);
        Resources["UiHover"] = highContrast ? SystemColors.ControlBrush : theme.Surface(50, 49, 55);
        Resources["UiLine"] = highContrast ? SystemColors.WindowTextBrush : theme.Surface(57, 56, 63);
        Resources["UiSelected"] = highContrast ? SystemColors.HighlightBrush : DesignMaterial.Solid(DesignMaterial.Mix(Color.FromRgb(32, 30, 36), theme.accent, 0.16));
        Resources["Text"] = highContrast ? SystemColors.WindowTextBrush : DesignMaterial.Solid(Color.FromRgb(243, 242, 244));
        Resources["Muted"] = highContrast ? SystemColors.WindowTextBrush : DesignMaterial.Solid(Color.FromRgb(179, 176, 185));
        // The same brush instance serves as Text. Line below likewise aliases UiLine.
        Resources["UiSelectedText"] = highContrast ? SystemColors.HighlightTextBrush : Resources["Text"];
        Resources["UiOnAccent"] = highContrast ? SystemColors.HighlightTextBrush : DesignMaterial.Solid(Color.FromRgb(21, 21, 25));
        Resources["Line"] = Resources["UiLine"];
        Resources["Accent"] = DesignMaterial.Solid(theme.accent);
        Resources["ChromeSurface"] = highContrast
            ? SystemColors.WindowBrush
            : theme.design.LiquidGlass ? DesignMaterial.Glass(theme.accent, _glassActive) : DesignMaterial.Solid(chrome);
        Resources["DesignRail"] = highContrast ? SystemColors.WindowBrush : DesignMaterial.Solid(DesignMaterial.Mix(chrome, theme.accent, 0.035));
        Resources["DesignEdge"] = highContrast
            ? SystemColors.WindowTextBrush
            : DesignMaterial.Solid(DesignMaterial.Mix(chrome, theme.accent, theme.design.LiquidGlass ? 0.33 : 0.13));
        Resources["DesignTabActive"] = highContrast
            ? SystemColors.HighlightBrush
            : DesignMaterial.Solid(theme.original ? Color.FromRgb(46, 37, 41) : DesignMaterial.Mix(chrome, theme.accent, 0.19));
        Resources["DesignAccentInk"] = DesignMaterial.Solid(theme.accent);
        // Requested glass that did not take effect is imitated with WPF brushes in the address bar
        // instead.
        bool glassAddress = theme.design.LiquidGlass && !_glassActive && !highContrast;
        Resources["DesignAddressEdge"] = highContrast
            ? SystemColors.WindowTextBrush
            : glassAddress ? DesignMaterial.GlassEdge() : Brushes.Transparent;
        Resources["DesignAddress"] = highContrast
            ? SystemColors.WindowBrush
            : glassAddress
                ? DesignMaterial.AddressGlass(false)
                : DesignMaterial.Solid(theme.original ? Color.FromRgb(29, 29, 32) : DesignMaterial.Mix(chrome, theme.accent, 0.075));
        Resources["DesignAddressHover"] = highContrast
            ? SystemColors.ControlBrush
            : glassAddress
                ? DesignMaterial.AddressGlass(true)
                : DesignMaterial.Solid(theme.original ? Color.FromRgb(36, 36, 39) : DesignMaterial.Mix(chrome, theme.accent, 0.13));
        Resources["DesignPageSurface"] = highContrast ? SystemColors.WindowBrush : DesignMaterial.Solid(DesignMaterial.Mix(chrome, theme.accent, 0.024));
        // Removing the key lets a DesignHomeLogo lookup fall back to any definition higher up the
        // resource tree, rather than to an accent-colored brush.
        if (theme.original)
            Resources.Remove("DesignHomeLogo");
        else
            Resources["DesignHomeLogo"] = DesignMaterial.Solid(theme.accent);
        _homeView.SetBackground(theme.design, _app.ProfileRoot, theme.accent);
        DesignTitleRow.Height = theme.design.Compact ? 37 : 47;
        TabArea.Margin = theme.design.Compact ? new Thickness(10, 1, 14, 1) : new Thickness(14, 6, 24, 1);
        DesignToolbarRow.Height = theme.design.Compact ? 36 : 50;
        DesignAddressBar.Height = theme.design.Compact ? 29 : 34;
        Toolbar.BorderBrush = (Brush)Resources["DesignEdge"];
        Toolbar.BorderThickness = new Thickness(0, 0, 0, theme.design.LiquidGlass ? 1 : 0);
        UpdateSidebar();
        // Only the TimeOfDay palette needs the minute timer. Switching away stops the timer but
        // keeps it, so a later switch back reuses the same timer and handler.
        if (theme.design.Palette == ShellPalette.TimeOfDay)
        {
            if (_clockTimer == null)
            {
                _clockTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
                _clockTimer.Tick += theme.OnClockTick;
            }
            _clockTimer.Start();
        }
        else
        {
            _clockTimer?.Stop();
        }
        bool accentChanged = _chromeAccent != theme.accent;
        _chromeAccent = theme.accent;
        // For example, an accent of (255, 128, 0) gives "#FF8000".
        string hex = $"#{theme.accent.R:X2}{theme.accent.G:X2}{theme.accent.B:X2}";
        foreach (Tab tab in _tabs)
        {
            StyleTab(tab);
            // Every tab is restyled, but page styles are refreshed only on a forced pass or after
            // an accent change, which limits work on frequent smart-accent passes.
            if (force | accentChanged)
                tab.View?.RefreshPageStyle(hex);
        }
        // Chrome is updated only when there is a current tab.
        if (_tab != null)
            UpdateChrome(false);
    }

    private void ShowDesignCenter()
    {
        string? host = null;
        Tab? tab = _tab;
        // A host is passed only for an absolute web URL on a tab that is not at home. IdnHost
        // gives the host in its ASCII (Punycode) form.
        if (tab != null && !tab.AtHome && tab.Url is { } url && Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) && BrowserAddress.IsWebUrl(url))
            host = uri.IdnHost;
        // The first callback runs when a design setting changes and forces the page styles to
        // refresh. The second returns to the current tab.
        var center = new DesignCenter(_settings.Design, host, _isPrivate, () =>
        {
            ApplyDesign(true);
            // Only a normal window persists settings. Private windows apply changes without
            // saving.
            if (!_isPrivate)
                _store.SaveSoon();
        }, () =>
        {
            if (_tab != null)
                ActivateTab(_tab);
        }, _app.ProfileRoot);
        ShowPanel("design", center);
    }

    private void ShowPanel(string key, FrameworkElement content)
    {
        // A panel needs a current tab, because every way back from a panel reactivates _tab.
        // Without a tab, or while closing, nothing is mounted and _activePanel stays as it was.
        if (_tab == null || _closing)
            return;
        if (_fullScreen)
            ExitFullScreen();
        _activePanel = key;
        if (content is FeaturePage page)
        {
            // Each Show method builds a new page, so this subscription is made once per page.
            page.BackRequested += () =>
            {
                if (_tab != null)
                    ActivateTab(_tab);
            };
        }
        // Replacing the content unloads the previous panel, which is the point at which a chat
        // panel's Closed handler runs.
        PanelMount.Content = content;
        PanelMount.Visibility = Visibility.Visible;
        ShowSelected();
    }

    private void ShowMedia()
    {
        var media = new MediaPanel { owner = this };
        media.page = new FeaturePage("Mediensteuerung");
        media.items = new StackPanel();
        media.status = FeaturePage.Text("", 14);
        media.refresh = FeaturePage.ActionButton("Player aktualisieren", media.Reload);
        media.page.Body.Children.Add(media.refresh);
        media.page.Body.Children.Add(media.status);
        media.page.Body.Children.Add(media.items);
        ShowPanel("medien", media.page);
        // The page is mounted before the first Reload, so Reload runs with media.page already in
        // PanelMount.
        media.Reload();
    }

    private void MarkTorWindow()
    {
        // Only the first TextBlock in the indicator is renamed. If the indicator has none, only
        // the tooltip changes.
        TextBlock? label = PrivateIndicator.Children.OfType<TextBlock>().FirstOrDefault();
        if (label != null)
            label.Text = "Tor";
        PrivateIndicator.ToolTip = "Temporäres Tor-Fenster";
    }

    private void ShowPrivacy()
    {
        // The callbacks, in order, apply changed settings, open a private window, open a Tor
        // window, pick a local Tor client, open the Tor download page in a new tab, and return to
        // the current tab.
        var center = new PrivacyCenter(_session, _settings, ApplyPrivacySettings,
            () => OpenWindow(false),
            () => OpenWindow(true),
            ChooseTorClient,
            () => OpenAddressInNewTab("https://www.torproject.org/download/tor/"),
            () =>
            {
                if (_tab != null)
                    ActivateTab(_tab);
            });
        ShowPanel("datenschutz", center);
    }

    private void ChooseTorClient()
    {
        var dialog = new OpenFileDialog
        {
            Title = "tor.exe aus deiner lokalen Tor-Installation auswählen",
            Filter = "Tor-Client (tor.exe)|tor.exe",
            FileName = PrivacyTorProcess.FindInstalled() ?? "tor.exe",
            CheckFileExists = true,
            AddToRecent = false
        };
        if (dialog.ShowDialog(this) != true)
            return;
        try
        {
            OpenWindow(true, dialog.FileName);
        }
        catch (ArgumentException ex)
        {
            BrowserDialog.Inform(this, "Tor-Client auswählen", ex.Message, "shield");
        }
    }

    private void OpenWindow(bool tor, string? torClient = null)
    {
        // Windows opened from here are always private, so they never save the store.
        var window = new MainWindow(_app, true, null, tor, torClient);
        if (tor)
        {
            // A Tor window opens on its privacy panel and runs the Tor check there once it has
            // loaded. The async handler is an async void event handler.
            window.Loaded += async (_, _) =>
            {
                window.ShowPrivacy();
                if (window.PanelMount.Content is PrivacyCenter center)
                    await center.CheckTorAsync();
            };
        }
        window.Show();
        window.Activate();
    }

    private void ApplyPrivacySettings()
    {
        // The blocker is refreshed before the tabs so that their refreshed cookie and ad handling
        // run after it.
        _blocker.Refresh();
        foreach (Tab tab in _tabs)
        {
            tab.View?.RefreshCookieProtection();
            tab.View?.RefreshAdLayout();
        }
        if (!_isPrivate)
            _store.SaveSoon();
        UpdateChrome(false);
    }

    private bool IsSplitPane(Tab tab) => tab == _splitLeft || tab == _splitRight;

    private void ClearSplit()
    {
        _splitLeft = _splitRight = null;
    }

    private void EndSplitClick(object sender, RoutedEventArgs e)
    {
        ClearSplit();
        ShowSelected();
    }

    private void FocusLeftPane(object sender, RoutedEventArgs e)
    {
        if (_splitLeft != null)
            FocusPane(_splitLeft);
    }

    private void FocusRightPane(object sender, RoutedEventArgs e)
    {
        if (_splitRight != null)
            FocusPane(_splitRight);
    }

    private void FocusPane(Tab tab)
    {
        // The tab is activated only in the plain split view: no panel open, not in full screen,
        // the tab is one of the two panes, and it is not already current.
        if (_activePanel == null && !_fullScreen && _tab != tab && IsSplitPane(tab))
            ActivateTab(tab);
    }

    private void UpdatePaneTitles()
    {
        // Titles are written only while both panes exist.
        if (_splitLeft == null || _splitRight == null)
            return;
        LeftPaneTitle.Content = "Links · " + _splitLeft.Title;
        RightPaneTitle.Content = "Rechts · " + _splitRight.Title;
        // The pane holding the current tab gets the accent ink, and the other pane gets the muted
        // ink.
        LeftPaneTitle.Foreground = _tab == _splitLeft ? AccentInk : MutedInk;
        RightPaneTitle.Foreground = _tab == _splitRight ? AccentInk : MutedInk;
    }

    /// <summary>
    /// The values of one ApplyDesign pass. The clock timer keeps the first instance's OnClockTick,
    /// so that handler uses only owner.
    /// </summary>
    private sealed class ThemeState
    {
        public MainWindow owner = null!;
        /// <summary>
        /// ApplyDesign sets design, accent and original before it calls Surface, which reads accent
        /// and original.
        /// </summary>
        public DesignOptions design = null!;
        public Color accent;
        public bool original;

        /// <summary>
        /// A surface grey, tinted toward the accent unless the original greys apply.
        /// </summary>
        internal Brush Surface(byte r, byte g, byte b)
        {
            // With original set, Surface(28, 28, 32) returns exactly that grey. Otherwise it
            // returns the result of DesignMaterial.Mix of that grey with the accent at 0.055.
            Color grey = Color.FromRgb(r, g, b);
            return DesignMaterial.Solid(original ? grey : DesignMaterial.Mix(grey, accent, 0.055));
        }

        /// <summary>
        /// Re-applies the design each minute, so the time-of-day accent follows the clock.
        /// </summary>
        internal void OnClockTick(object? sender, EventArgs e) => owner.ApplyDesign(false);
    }
}
