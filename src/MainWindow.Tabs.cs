/*
 * Runs the browser window's tab strip: it builds each tab's row and buttons, activates, closes,
 * reorders and reopens tabs, and keeps the toolbar, address bar and window title in step with the
 * active tab. _tabs and TabRows.Children hold the same tabs in the same order, _tab is the active
 * one, and a non-null _activePanel shows a ManagerPane in place of the page. AddTab makes no
 * BrowserView; CreateView builds and wires one, and DisposeView removes it. View events come back
 * through SyncTab, which updates the tab, the recent-visit list and the saved session. Session
 * saving is skipped in private windows, during startup and while closing.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace Cylenor;

public partial class MainWindow : Window
{
    /// <summary>
    /// Builds the tab model and its strip row and appends it to both _tabs and TabRows, without
    /// activating it. A null url makes a home tab. Otherwise a blank title falls back to the IDN
    /// host, so url must then parse as an absolute Uri.
    /// </summary>
    private Tab AddTab(string? url, string? title = null)
    {
        var tab = new Tab
        {
            Url = url,
            AtHome = url is null,
            StartedAtHome = url is null,
            Title = url is null ? "Startseite" : string.IsNullOrWhiteSpace(title) ? new Uri(url).IdnHost : title,
            Row = new Grid { Margin = new Thickness(0, 0, 4, 0), Height = 34, Width = _tabWidth - 4, AllowDrop = true },
            Select = new Button { Style = (Style)FindResource("TabButton") },
        };
        AutomationProperties.SetAutomationId(tab.Select, "BrowserTab");

        var content = new DockPanel();
        tab.Icon = new Glyph { VerticalAlignment = VerticalAlignment.Center };
        DockPanel.SetDock(tab.Icon, Dock.Left);
        content.Children.Add(tab.Icon);
        tab.Label = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0), FontSize = 12.5 };
        content.Children.Add(tab.Label);
        tab.Select.Content = content;
        // Click activates the tab, and hovering the row lets it be preloaded. The left press
        // records where a possible drag starts, and BeginTabDrag measures from that point.
        tab.Select.Click += (_, _) => ActivateTab(tab);
        tab.Row.MouseEnter += (_, _) => PreloadHoveredTab(tab);
        tab.Select.PreviewMouseLeftButtonDown += (_, e) => _tabDrag = e.GetPosition(TabRows);
        tab.Select.PreviewMouseMove += (_, e) => BeginTabDrag(tab, e);
        // A middle click closes the tab and is marked handled, so the button does not also treat
        // it as a press.
        tab.Row.PreviewMouseDown += (_, e) => { if (e.ChangedButton == MouseButton.Middle) { e.Handled = true; CloseTab(tab); } };

        tab.Row.DragOver += (_, e) =>
        {
            // Only a drag started by BeginTabDrag sets _dragging, so any other dragged data gets no drop
            // effect.
            e.Effects = _dragging is null ? DragDropEffects.None : DragDropEffects.Move;
            e.Handled = true;
        };
        tab.Row.Drop += (_, e) =>
        {
            // Ignores drops made while no tab drag is running, and a tab dropped on itself.
            if (_dragging is not { } moved || ReferenceEquals(moved, tab))
            {
                return;
            }

            // The target index is read before the dragged tab is removed. From [A,B,C], dropping A
            // on C gives to = 2, so the result is [B,C,A]. Dropping C on A gives to = 0, so the
            // result is [C,A,B]. The dragged tab lands after a target on its right and before a
            // target on its left.
            int to = _tabs.IndexOf(tab);
            _tabs.Remove(moved);
            _tabs.Insert(to, moved);
            // TabRows.Children is reordered with the same indices as _tabs, so the two keep the same
            // order.
            TabRows.Children.Remove(moved.Row);
            TabRows.Children.Insert(to, moved.Row);
            // Activating the moved tab also saves the session, so the new order is persisted.
            ActivateTab(moved);
            e.Handled = true;
        };
        tab.Close = new Button { Style = (Style)FindResource("TabCloseButton"), Content = new Glyph { Kind = "close" }, ToolTip = "Tab schließen" };
        AutomationProperties.SetAutomationId(tab.Close, "CloseTab");
        tab.Close.Click += (_, _) => CloseTab(tab);

        tab.Row.Children.Add(tab.Select);
        tab.Row.Children.Add(tab.Close);
        // The tab is added to _tabs and TabRows at the same end, which keeps their indices aligned
        // for Drop and CloseTab.
        _tabs.Add(tab);
        TabRows.Children.Add(tab.Row);
        // Styled before it can be active, so the new row starts with the unselected look.
        StyleTab(tab);
        // Skipped while _startingUp is set. SaveSession also returns early then.
        if (!_startingUp)
        {
            SizeTabs();
            UpdateDuplicateMarkers();
        }

        return tab;
    }

    /// <summary>
    /// Maps the open panel's key to the heading label and icon that replace the active tab's own
    /// title. It gives null when no panel is open or the key is not listed.
    /// </summary>
    private (string Label, string Icon)? PanelHeading => _activePanel switch
    {
        "shield" => ("Werbeblocker", "shield"),
        "settings" => ("Einstellungen", "settings"),
        "bookmarks" => ("Lesezeichen", "bookmark"),
        "arbeit" => ("Arbeitsbereich", "layers"),
        "ki" => ("KI-Assistent", "search"),
        "medien" => ("Mediensteuerung", "play"),
        "uebertragen" => ("Teilen und Übertragen", "forward"),
        "design" => ("Darstellung", "settings"),
        "datenschutz" => ("Datenschutz", "shield"),
        "leistung" => ("Leistung und Tabs", "layers"),
        "geteilte-ansicht" => ("Geteilte Ansicht", "sidebar"),
        _ => null,
    };

    /// <summary>
    /// Restyles one row based on whether it is _tab. This is why a change of active tab must
    /// restyle both the old and the new row. Only the active row can show a panel heading, and a
    /// home tab reads "Neuer Tab".
    /// </summary>
    private void StyleTab(Tab tab)
    {
        bool active = ReferenceEquals(tab, _tab);
        (string Label, string Icon)? heading = active ? PanelHeading : null;
        string text = heading?.Label ?? (tab.AtHome ? "Neuer Tab" : tab.Title);
        tab.Select.ToolTip = text;
        tab.Select.Background = active ? Selected : Brushes.Transparent;
        tab.Label.FontWeight = active ? FontWeights.SemiBold : FontWeights.Normal;
        tab.Select.Foreground = active ? (Brush)FindResource("UiSelectedText") : MutedInk;
        if (active)
        {
            // A resource reference follows later theme changes. Clearing the value on inactive
            // rows hands the foreground back to the button style.
            tab.Close.SetResourceReference(Control.ForegroundProperty, "UiSelectedText");
        }
        else
        {
            tab.Close.ClearValue(Control.ForegroundProperty);
        }

        tab.Icon.Kind = heading?.Icon ?? (tab.AtHome ? "logo" : "globe");
        // In high-contrast mode the active icon gets no ink of its own. Otherwise home tabs use
        // the accent and page tabs the muted ink.
        tab.Icon.Ink = active && SystemParameters.HighContrast ? null : tab.AtHome ? AccentInk : MutedInk;
        tab.Label.Text = text;
        // The suffixes are added only to a plain title. A sleeping tab open twice gets a tooltip
        // of the form "Title · Ruhend · Mehrfach geöffnet".
        if (!heading.HasValue && (tab.View?.IsSleeping == true || tab.HasDuplicate))
        {
            tab.Select.ToolTip = text + (tab.View?.IsSleeping == true ? " · Ruhend" : "") + (tab.HasDuplicate ? " · Mehrfach geöffnet" : "");
        }
    }

    /// <summary>
    /// Makes tab the active one. The call is ignored while the window is closing or when the tab
    /// has already left _tabs. It also closes any open panel, so ActivateTab(_tab) is how the
    /// panel-closing paths return to the page. Split view is kept only when the tab is a split pane
    /// and is not at home.
    /// </summary>
    private void ActivateTab(Tab tab)
    {
        if (_closing || !_tabs.Contains(tab))
        {
            return;
        }

        if (_fullScreen)
        {
            ExitFullScreen();
        }

        var previous = _tab;
        if (tab.AtHome || !IsSplitPane(tab))
        {
            ClearSplit();
        }

        _tab = tab;
        _activePanel = null;
        PanelMount.Content = null;
        PanelMount.Visibility = Visibility.Collapsed;
        // The old row must be restyled here because StyleTab judges activity by _tab. Without this
        // it would keep its selected look.
        if (previous is not null)
        {
            StyleTab(previous);
        }

        ShowSelected();
        QueueBringCurrentTabIntoView();
        SaveSession();
    }

    /// <summary>
    /// Refreshes everything shown for the active tab. The home view is visible only for a home tab
    /// with no panel open.
    /// </summary>
    private void ShowSelected()
    {
        var tab = _tab;
        if (tab is null)
        {
            return;
        }

        bool home = tab.AtHome && _activePanel is null;
        HomeMount.Visibility = home ? Visibility.Visible : Visibility.Collapsed;
        StyleTab(tab);
        UpdateSplitLayout(tab);
        UpdateChrome(true);
        UpdateSidebar();
    }

    /// <summary>
    /// Creates the tab's view, stores it in tab.View, places it in grid row 1 of BrowserLayer and
    /// routes its events back to this tab. The PerformanceStateChanged handler checks tab.View !=
    /// view, so a view that has been replaced or disposed cannot restyle the tab.
    /// </summary>
    private BrowserView CreateView(Tab tab)
    {
        var view = new BrowserView(_session, _blocker, _settings);
        tab.View = view;
        Grid.SetRow(view, 1);
        view.ContentFocused += () => FocusPane(tab);
        view.PerformanceStateChanged += () =>
        {
            if (_closing || tab.View != view)
            {
                return;
            }

            StyleTab(tab);
            _performanceUpdate?.Invoke(tab);
        };
        view.StateChanged += (_, _) => SyncTab(tab);
        if (!_isPrivate)
        {
            // Favicon updates are wired only in non-private windows.
            view.PageFaviconAvailable += (page, initial) => RefreshShortcutIcons(tab, view, page, initial);
        }

        view.OpenTabRequested += OpenAddressInNewTab;
        // Private windows count blocked resources in memory and other windows in the store. An
        // open ManagerPane is updated with the same total that ShowPanel passed it on creation.
        view.ResourceBlocked += () =>
        {
            if (_isPrivate)
            {
                _blockedCount++;
            }
            else
            {
                _store.RecordBlocked();
            }

            if (PanelMount.Content is ManagerPane pane)
            {
                pane.SetBlockedCount(_isPrivate ? _blockedCount : _store.BlockedTotal);
            }
        };
        // Returns null while closing, so no popup tab is made. AddTab(null) creates a home tab, so
        // both home flags are cleared. Without this, Back and the address bar would treat the
        // popup as a start page.
        view.CreatePopupTab = () =>
        {
            if (_closing)
            {
                return null;
            }

            var popupTab = AddTab(null, null);
            popupTab.AtHome = popupTab.StartedAtHome = false;
            popupTab.Title = "Neuer Tab";
            var created = CreateView(popupTab);
            ActivateTab(popupTab);
            return created;
        };
        view.CloseTabRequested += () =>
        {
            if (!_closing)
            {
                CloseTab(tab);
            }
        };
        // Full-screen requests count only from the active tab with no panel over it.
        view.FullScreenRequested += enabled =>
        {
            if (ReferenceEquals(tab, _tab) && _activePanel is null)
            {
                SetFullScreen(enabled);
            }
        };
        BrowserLayer.Children.Add(view);
        return view;
    }

    /// <summary>
    /// Copies the view's address and title into the tab. Prewarmed tabs, tabs without a view and a
    /// closing window are skipped. Only web URLs replace tab.Url, and a blank page title keeps the
    /// old one.
    /// </summary>
    private void SyncTab(Tab tab)
    {
        if (_closing || tab.Prewarmed || tab.View is not { } view)
        {
            return;
        }

        bool changed = false;
        if (BrowserAddress.IsWebUrl(view.Address) && view.Address != tab.Url)
        {
            tab.Url = view.Address;
            changed = true;
        }

        if (!string.IsNullOrWhiteSpace(view.PageTitle) && tab.Title != view.PageTitle)
        {
            tab.Title = view.PageTitle;
            changed = true;
        }

        // The visit is recorded whenever a non-private view reports a state change while not
        // loading. RememberVisit keeps repeated calls from adding duplicates.
        if (!_isPrivate && !view.IsLoading && tab.Url is not null)
        {
            RememberVisit(tab.Title, tab.Url);
        }

        if (changed)
        {
            StyleTab(tab);
            // Duplicate markers first, so a rebuilt performance centre shows them.
            UpdateDuplicateMarkers();
            RefreshTabLists();
            SaveSession();
        }

        // The unforced chrome update leaves text the user is typing in the address box untouched.
        if (ReferenceEquals(tab, _tab))
        {
            UpdateChrome(false);
        }
    }

    /// <summary>
    /// Keeps a most-recent-first list with one entry per URL and at most 32 entries. Revisiting a
    /// URL moves it to the front with its new title. A 33rd entry pushes out the oldest.
    /// </summary>
    private void RememberVisit(string title, string url)
    {
        _openedTabs.RemoveAll(e => e.Url == url);
        _openedTabs.Insert(0, (title, url));
        if (_openedTabs.Count > 32)
        {
            _openedTabs.RemoveAt(_openedTabs.Count - 1);
        }
    }

    private void RefreshTabLists()
    {
        // The split pane titles and an open performance centre show tab titles; the centre is
        // opened again, as its close button does.
        UpdatePaneTitles();
        if (_activePanel == "leistung") OpenPerformanceCenter();
    }

    /// <summary>
    /// Writes every tab in strip order to the store's session. Home tabs are stored with a null URL
    /// and the title "Startseite". Math.Max turns an index of -1 into 0 when _tab is not in _tabs.
    /// </summary>
    private void SaveSession()
    {
        if (_isPrivate || _startingUp || _closing || _tab is null)
        {
            return;
        }

        _store.Session.Tabs = _tabs.Select(t => new SessionTab(t.AtHome ? null : t.Url, t.AtHome ? "Startseite" : t.Title)).ToList();
        _store.Session.ActiveIndex = Math.Max(0, _tabs.IndexOf(_tab));
        _store.SaveSoon();
    }

    /// <summary>
    /// force = true overwrites the address box even while it has keyboard focus. The default leaves
    /// typed text in place.
    /// </summary>
    private void UpdateChrome(bool force = false)
    {
        var tab = _tab;
        if (tab is null)
        {
            return;
        }

        bool onPage = !tab.AtHome && _activePanel is null;
        bool loading = onPage && tab.View?.IsLoading == true;

        // Back is enabled while a panel is open, since it closes the panel. On a page it is
        // enabled when the view can go back or the tab began at home, where BackClick returns it.
        BackButton.IsEnabled = _activePanel is not null || onPage && (tab.StartedAtHome || tab.View?.CanGoBack == true);
        // A home tab that still holds a view can go forward to that page, matching ForwardClick.
        ForwardButton.IsEnabled = _activePanel is null && (tab.AtHome ? tab.View is not null : tab.View?.CanGoForward == true);
        ReloadButton.IsEnabled = onPage;
        ReloadIcon.Kind = loading ? "close" : "reload";
        ReloadButton.ToolTip = loading ? "Laden abbrechen (Esc)" : "Neu laden (Strg+R)";
        LoadLine.Visibility = loading ? Visibility.Visible : Visibility.Collapsed;

        var host = !tab.AtHome && Uri.TryCreate(tab.Url, UriKind.Absolute, out var uri) ? uri : null;
        string text = _activePanel switch
        {
            "shield" => "cylenor://werbeblocker",
            "settings" => "cylenor://einstellungen",
            "bookmarks" => "cylenor://lesezeichen",
            null => tab.AtHome ? "" : tab.Url ?? "",
            _ => "cylenor://" + _activePanel,
        };
        if (force || !AddressBox.IsKeyboardFocused)
        {
            AddressBox.Text = text;
        }

        // Secure needs https, no load in progress and a view reporting no load error. A tab
        // without a view compares null to false and so is not secure.
        bool secure = host?.Scheme == "https" && !loading && tab.View?.HasLoadError == false;
        // A home tab with no panel shows "search", an open panel shows "start", and a page shows a
        // lock or a globe.
        AddressIcon.Kind = !onPage ? tab.AtHome && _activePanel is null ? "search" : "start"
            : secure ? "lock" : "globe";
        FullScreenOrigin.Text = host?.GetLeftPart(UriPartial.Authority) ?? "Cylenor Browser";

        StarButton.Visibility = onPage && !_isPrivate && host is not null ? Visibility.Visible : Visibility.Collapsed;
        bool saved = !_isPrivate && _store.Bookmarks.Any(b => b.Url == tab.Url);
        StarIcon.Ink = saved ? AccentInk : MutedInk;
        StarButton.ToolTip = saved ? "Lesezeichen entfernen (Strg+D)" : "Lesezeichen speichern (Strg+D)";

        // With blocking on, everything without a host counts as shielded, such as home tabs and
        // panels. Pages count as shielded unless the blocker allows their site.
        bool shielded = _settings.AdBlockEnabled && (host is null || !_blocker.IsSiteAllowed(host));
        ShieldIcon.Kind = shielded ? "shield" : "shield-off";
        ShieldIcon.Ink = shielded ? AccentInk : MutedInk;

        string heading = PanelHeading?.Label ?? (tab.AtHome ? "Startseite" : tab.Title);
        Title = heading + (_isPrivate ? " · Privat" : "") + " – Cylenor Browser";
    }

    private void NavigateInput(string input)
    {
        var tab = _tab;
        if (tab is null)
        {
            return;
        }

        switch (input.Trim().TrimEnd('/').ToLowerInvariant())
        {
            case "cylenor://start":
            case "cylenor://privat":
                ShowStart();
                return;
            case "cylenor://werbeblocker":
                ShowPanel("shield");
                return;
            case "cylenor://einstellungen":
                ShowPanel("settings");
                return;
            case "cylenor://lesezeichen":
                ShowPanel("bookmarks");
                return;
            case "cylenor://design":
                ShowDesignCenter();
                return;
            case "cylenor://datenschutz":
                ShowPrivacy();
                return;
            case "cylenor://leistung":
                OpenPerformanceCenter();
                return;
            case "cylenor://geteilte-ansicht":
                OpenSplitPicker();
                return;
            case "cylenor://arbeit":
                OpenWorkspace();
                return;
            case "cylenor://ki":
                ShowAssistant();
                return;
            case "cylenor://medien":
                ShowMedia();
                return;
            case "cylenor://uebertragen":
                ShowMigrationPage();
                return;
        }

        string? target = BrowserAddress.Resolve(input);
        if (target is null)
        {
            // Blank input that does not resolve is dropped silently. Only non-blank input brings
            // up the hint dialog.
            if (!string.IsNullOrWhiteSpace(input))
            {
                BrowserDialog.Inform(this, "Adresse öffnen", "Gib eine HTTP- oder HTTPS-Adresse oder einen Suchbegriff ein.", "globe");
            }

            return;
        }

        // When FocusDuplicate returns true for a home tab, that home tab is dropped if it has no
        // view. The removal does not go through CloseTab, so it is not added to _closedTabs.
        if (tab.AtHome && FocusDuplicate(target, tab))
        {
            if (tab.View is null)
            {
                _tabs.Remove(tab);
                TabRows.Children.Remove(tab.Row);
                SizeTabs();
                SaveSession();
            }

            return;
        }

        // A home tab that still holds a view from an earlier page loses that view before it takes
        // the new address.
        if (tab.AtHome && tab.View is not null)
        {
            DisposeView(tab);
        }

        tab.AtHome = false;
        tab.Url = target;
        tab.Title = new Uri(target).IdnHost;
        UpdateDuplicateMarkers();
        // Only a tab that keeps its view after these steps is navigated here. Any other tab is
        // activated with the new Url already set.
        bool hadView = tab.View is not null;
        Keyboard.ClearFocus();
        ActivateTab(tab);
        if (hadView)
        {
            tab.View!.NavigateAsync(target);
        }
    }

    /// <summary>
    /// Also handles OpenTabRequested from every view. Non-web addresses are ignored, and an address
    /// already open is focused instead of getting a second tab.
    /// </summary>
    internal void OpenAddressInNewTab(string address)
    {
        if (!BrowserAddress.IsWebUrl(address) || _closing)
        {
            return;
        }

        // While _clearingSiteData is set, addresses are queued in _queuedAddresses instead of opening tabs.
        if (_clearingSiteData)
        {
            _queuedAddresses.Add(address);
            return;
        }

        if (!FocusDuplicate(address, null))
        {
            ActivateTab(AddTab(address));
        }
    }

    private void NewTab()
    {
        ActivateTab(AddTab(null));
        FocusAddressBar();
    }

    /// <summary>
    /// Reuses the active tab if it is already at home. A page tab is never turned back into a home
    /// tab here.
    /// </summary>
    private void ShowStart()
    {
        if (_tab?.AtHome is true)
        {
            ActivateTab(_tab);
            return;
        }

        ActivateTab(AddTab(null));
    }

    /// <summary>
    /// The order matters: an open panel is closed first, a home tab does nothing, then view history
    /// is used. Only a tab that began at home returns there, keeping its view so Forward can reach
    /// the page again.
    /// </summary>
    private void BackClick()
    {
        var tab = _tab;
        if (tab is null)
        {
            return;
        }

        if (_activePanel is not null)
        {
            ActivateTab(tab);
        }
        else if (tab.AtHome)
        {
        }
        else if (tab.View is { CanGoBack: true } view)
        {
            view.GoBack();
        }
        else if (tab.StartedAtHome)
        {
            tab.AtHome = true;
            ActivateTab(tab);
        }
    }

    /// <summary>
    /// Undoes BackClick's return to home when the tab still has its view. Otherwise it moves
    /// forward in the view's history. It does nothing while a panel is open.
    /// </summary>
    private void ForwardClick()
    {
        if (_activePanel is null && _tab is { } tab)
        {
            if (tab.AtHome && tab.View is not null)
            {
                tab.AtHome = false;
                ActivateTab(tab);
            }
            else
            {
                tab.View?.GoForward();
            }
        }
    }

    /// <summary>
    /// Every close is recorded for ReopenTab, with at most 24 entries. The oldest entry, at index
    /// 0, is dropped first, and reopening takes from the end.
    /// </summary>
    private void CloseTab(Tab tab)
    {
        int index = _tabs.IndexOf(tab);
        if (index < 0)
        {
            return;
        }

        _closedTabs.Add(new SessionTab(tab.AtHome ? null : tab.Url, tab.Title));
        if (_closedTabs.Count > 24)
        {
            _closedTabs.RemoveAt(0);
        }

        // A tab in split view hands focus to the other of _splitLeft and _splitRight. A tab outside the split gives
        // null here.
        var next = IsSplitPane(tab) ? ReferenceEquals(tab, _splitLeft) ? _splitRight : _splitLeft : null;
        // The split is cleared before the pane leaves _tabs. Next then takes over as the single
        // active tab.
        if (next is not null)
        {
            ClearSplit();
        }

        _tabs.RemoveAt(index);
        TabRows.Children.Remove(tab.Row);
        DisposeView(tab);

        // Closing the last tab leaves a fresh home tab, so the index below always finds a tab.
        if (_tabs.Count == 0)
        {
            AddTab(null);
        }

        SizeTabs();
        if (ReferenceEquals(_tab, tab))
        {
            // The split partner wins. Otherwise the tab now at the closed index is chosen, or the
            // new last tab. Closing active C in [A,B,C] picks index Min(2,1) = 1, which is B.
            // Closing active A picks the new index 0, which is B.
            ActivateTab(next ?? _tabs[Math.Min(index, _tabs.Count - 1)]);
        }
        else
        {
            // Closing an inactive tab keeps the selection but still refreshes the chrome and saves
            // the smaller session.
            ShowSelected();
            SaveSession();
        }

        UpdateDuplicateMarkers();
    }

    /// <summary>
    /// Detaches the view from the tab and the layer before disposing it. It clears Prewarmed so
    /// that a later view for this tab is not skipped by SyncTab.
    /// </summary>
    private void DisposeView(Tab tab)
    {
        if (tab.View is not { } view)
        {
            return;
        }

        tab.View = null;
        tab.Prewarmed = false;
        BrowserLayer.Children.Remove(view);
        view.Dispose();
    }

    /// <summary>
    /// Reopens the most recently closed tab with its saved title. A null URL reopens a home tab.
    /// </summary>
    private void ReopenTab()
    {
        if (_closedTabs.Count == 0)
        {
            return;
        }

        var previous = _closedTabs[^1];
        _closedTabs.RemoveAt(_closedTabs.Count - 1);
        ActivateTab(AddTab(previous.Url, previous.Title));
    }

    /// <summary>
    /// Toggles the bookmark for the active page. If any bookmarks with this URL exist they are all
    /// removed; otherwise one is added at the front. Home tabs, open panels and private windows are
    /// ignored.
    /// </summary>
    private void AddBookmark()
    {
        if (_isPrivate || _activePanel is not null || _tab is not { AtHome: false, Url: { } url } tab)
        {
            return;
        }

        if (_store.Bookmarks.RemoveAll(b => b.Url == url) == 0)
        {
            _store.Bookmarks.Insert(0, new Bookmark(tab.Title, url));
        }

        _store.SaveSoon();
        UpdateChrome(false);
    }

    /// <summary>
    /// Asking for the panel that is already open closes it again. Private windows cannot open
    /// bookmarks. The pane is given the current page's host and the same blocked count that
    /// CreateView's handler keeps updating.
    /// </summary>
    private void ShowPanel(string kind)
    {
        if (_tab is null || _isPrivate && kind == "bookmarks")
        {
            return;
        }

        if (_fullScreen)
        {
            ExitFullScreen();
        }

        if (_activePanel == kind)
        {
            ActivateTab(_tab);
            return;
        }

        _activePanel = kind;
        var host = !_tab.AtHome && Uri.TryCreate(_tab.Url, UriKind.Absolute, out var uri) ? uri : null;
        var pane = new ManagerPane(kind, _isPrivate, _settings, _blocker, _store, host, _isPrivate ? _blockedCount : _store.BlockedTotal);

        pane.CloseRequested += () =>
        {
            if (_tab is { } active)
            {
                ActivateTab(active);
            }
        };

        pane.NewPrivateRequested += () => _app.ShowBrowser(true, null);
        pane.ClearSiteDataRequested += ClearSiteData;
        pane.NavigateRequested += NavigateInput;
        // Settings changes are re-applied to the view of every tab, including views that are not
        // visible.
        pane.Changed += () =>
        {
            _homeView.MotionEnabled = _settings.StartPageMotion;
            foreach (var tab in _tabs)
            {
                tab.View?.RefreshAdLayout();
                tab.View?.RefreshCookieProtection();
            }

            if (!_isPrivate)
            {
                SaveSession();
            }

            UpdateChrome(false);
        };
        PanelMount.Content = pane;
        PanelMount.Visibility = Visibility.Visible;
        ShowSelected();
    }

    private void TabAreaSizeChanged(object sender, SizeChangedEventArgs e)
    {
        SizeTabs();
        QueueBringCurrentTabIntoView();
    }

    /// <summary>
    /// Shares the strip width equally within 108 to 218 per tab. With 960 free units and 5 tabs, 5
    /// × 108 = 540 fits and each tab gets 192. With 12 tabs 1296 does not fit, the scroll buttons
    /// appear and take their width away, each tab is clamped to 108, and the viewport is capped at
    /// the free width so the strip scrolls.
    /// </summary>
    private void SizeTabs()
    {
        if (TabArea.ActualWidth <= 0 || _tabs.Count == 0)
        {
            return;
        }

        double available = Math.Max(1, Math.Floor(TabArea.ActualWidth - AddTabButton.Width));
        bool scrolls = _tabs.Count * 108.0 > available;
        ScrollTabsLeft.Visibility = ScrollTabsRight.Visibility = scrolls ? Visibility.Visible : Visibility.Collapsed;
        if (scrolls)
        {
            available = Math.Max(1, available - ScrollTabsLeft.Width - ScrollTabsRight.Width);
        }

        _tabWidth = Math.Clamp(Math.Floor(available / _tabs.Count), 108, 218);
        TabViewport.Width = Math.Min(available, _tabs.Count * _tabWidth);
        foreach (var tab in _tabs)
        {
            // Subtracting the right margin matches the _tabWidth - 4 width given to new rows in AddTab.
            tab.Row.Width = _tabWidth - tab.Row.Margin.Right;
        }
    }

    private void QueueBringCurrentTabIntoView()
    {
        if (_tab is null)
        {
            return;
        }

        // Scrolling waits until Loaded priority, so new row widths and the viewport width are laid
        // out first.
        Dispatcher.InvokeAsync(BringCurrentTabIntoView, DispatcherPriority.Loaded);
    }

    private void TabStripScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        // The 0.5 tolerance stops fractional offsets from leaving a scroll button enabled at
        // either end.
        ScrollTabsLeft.IsEnabled = e.HorizontalOffset > 0.5;
        ScrollTabsRight.IsEnabled = e.HorizontalOffset + e.ViewportWidth < e.ExtentWidth - 0.5;
    }

    private void ScrollTabStripClick(object sender, RoutedEventArgs e)
    {
        double delta = sender == ScrollTabsLeft ? -_tabWidth : _tabWidth;
        TabViewport.ScrollToHorizontalOffset(TabViewport.HorizontalOffset + delta);
    }

    private void TabStripMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (TabViewport.ScrollableWidth <= 0)
        {
            return;
        }

        // Each wheel event moves exactly one tab width, whatever the delta size. A positive delta,
        // such as rolling the wheel up, scrolls left.
        TabViewport.ScrollToHorizontalOffset(TabViewport.HorizontalOffset - Math.Sign(e.Delta) * _tabWidth);
        e.Handled = true;
    }

    private void BeginTabDrag(Tab tab, MouseEventArgs e)
    {
        // A drag needs the left button held, the tab's button holding mouse capture from the
        // press, and no other drag already running.
        if (_dragging is not null || e.LeftButton != MouseButtonState.Pressed || !tab.Select.IsMouseCaptured)
        {
            return;
        }

        // Only horizontal movement from the press point recorded in _tabDrag counts toward starting a
        // drag.
        if (Math.Abs(e.GetPosition(TabRows).X - _tabDrag.X) < SystemParameters.MinimumHorizontalDragDistance)
        {
            return;
        }

        _dragging = tab;
        try
        {
            // DoDragDrop blocks until the drop ends. The finally clears _dragging even if the drop
            // throws, so later DragOver events reject the data.
            DragDrop.DoDragDrop(tab.Select, new DataObject("Cylenor.Tab", "tab"), DragDropEffects.Move);
        }
        finally
        {
            _dragging = null;
        }
    }

    /// <summary>
    /// Full screen is left first so the address box can be seen. Selecting all its text lets typing
    /// replace the current address.
    /// </summary>
    private void FocusAddressBar()
    {
        if (_fullScreen)
        {
            ExitFullScreen();
        }

        AddressBox.Focus();
        AddressBox.SelectAll();
    }
}
