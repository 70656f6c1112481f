/*
 * Handles the browser window's keyboard shortcuts, title-bar dragging, full-screen switching, main
 * menu and close sequence for MainWindow. Key events are mapped to actions on the current tab _tab
 * and the tab list _tabs. Full-screen state in _fullScreen and _restoreState is changed only
 * through SetFullScreen, and ExitFullScreen leaves the page's own full screen first. OnClosing
 * sets _closing, which the key handlers and SaveShortcuts check so they stop acting once closing
 * has begun. Closing then either waits for an asynchronous cookie cleanup or releases the views of
 * the tabs in _tabs and the session at once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Media;
using Microsoft.Win32;

namespace Cylenor;

public partial class MainWindow : Window
{
    private void MainWindowKeyDown(object sender, KeyEventArgs e)
    {
        // Does nothing while the window is closing, when there is no current tab, or when another
        // handler already consumed the key.
        if (_closing || _tab is null || e.Handled) return;
        // While Alt is held, WPF reports Key.System and puts the real key in SystemKey, so Alt+D,
        // Alt+Left and Alt+Home can only match after this step.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        var modifiers = Keyboard.Modifiers;
        // Both flags are exact matches, so shift means Ctrl+Shift; the Tab case uses them to step
        // forward or back. With 3 tabs and index 0, Ctrl+Shift+Tab gives (0 - 1 + 3) % 3 = 2, the
        // last tab; adding Count keeps the sum from going negative.
        var ctrl = modifiers == ModifierKeys.Control;
        var shift = modifiers == (ModifierKeys.Control | ModifierKeys.Shift);
        // In the digit case, Ctrl+1 to Ctrl+8 pick index key - D1, clamped to the last tab, and
        // Ctrl+9 always picks the last tab. With 4 tabs, Ctrl+6 gives Math.Min(5, 3) = 3.
        Action? action = (key, modifiers) switch
        {
            (Key.L, ModifierKeys.Control) or (Key.D, ModifierKeys.Alt) or (Key.F6, ModifierKeys.None) => FocusAddressBar,
            (Key.D, ModifierKeys.Control) => AddBookmark,
            (Key.O, ModifierKeys.Control | ModifierKeys.Shift) => () => ShowPanel("bookmarks"),
            (Key.T, ModifierKeys.Control) => NewTab,
            (Key.T, ModifierKeys.Control | ModifierKeys.Shift) => ReopenTab,
            (Key.Tab, _) when ctrl || shift => () => ActivateTab(_tabs[(_tabs.IndexOf(_tab!) + (ctrl ? 1 : -1) + _tabs.Count) % _tabs.Count]),
            (Key.W, ModifierKeys.Control) => () => CloseTab(_tab!),
            (Key.N, ModifierKeys.Control | ModifierKeys.Shift) => () => _app.ShowBrowser(true),
            (Key.J, ModifierKeys.Control) when !_tab.AtHome && _activePanel is null => () => _tab!.View?.OpenDownloads(),
            (>= Key.D1 and <= Key.D9, ModifierKeys.Control) => () => ActivateTab(_tabs[key == Key.D9 ? _tabs.Count - 1 : Math.Min((int)key - (int)Key.D1, _tabs.Count - 1)]),
            (Key.Left, ModifierKeys.Alt) => BackClick,
            (Key.Right, ModifierKeys.Alt) => ForwardClick,
            (Key.R, ModifierKeys.Control) when _activePanel is null && !_tab.AtHome => () => _tab!.View?.Reload(),
            (Key.F5, ModifierKeys.None) when _activePanel is null && !_tab.AtHome => () => _tab!.View?.Reload(),
            (Key.F11, ModifierKeys.None) => () => { if (_fullScreen) ExitFullScreen(); else SetFullScreen(true); },
            (Key.Home, ModifierKeys.Alt) => ShowStart,
            _ => null
        };
        // Unmapped keys stay unhandled, so they reach the page or the focused control.
        if (action is null) return;
        e.Handled = true;
        // Auto-repeats are still marked handled but not run, so holding Ctrl+T or Ctrl+W acts only
        // once.
        if (!e.IsRepeat) action();
    }
    private void EscapePreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Only a plain, non-repeated Escape counts.
        if (e.Key != Key.Escape || Keyboard.Modifiers != ModifierKeys.None || _closing || _tab is null || e.IsRepeat) return;
        // Escape is used by the first case that applies: leave full screen, then leave an open
        // panel by activating the current tab, then drop address-bar focus, then stop a loading
        // page. In any other case it is not consumed and reaches the page.
        if (_fullScreen) ExitFullScreen();
        else if (_activePanel is not null) ActivateTab(_tab);
        else if (AddressBox.IsKeyboardFocused)
        {
            Keyboard.ClearFocus();
            UpdateChrome(true);
        }
        else if (_tab.View?.IsLoading == true) _tab.View.Stop();
        else return;
        e.Handled = true;
    }
    private void AddressKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // Handled is set first so Enter is not also processed by other handlers of the box.
            e.Handled = true;
            NavigateInput(AddressBox.Text);
        }
    }
    /// <summary>
    /// Selecting everything on focus lets typed input replace the shown address.
    /// </summary>
    private void AddressGotFocus(object sender, KeyboardFocusChangedEventArgs e) => AddressBox.SelectAll();
    private void AddressLostFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        UpdateChrome(true);
    }
    private void DragTitle(object sender, MouseButtonEventArgs e)
    {
        // Zeiger können als OriginalSource auf Text/Icons innerhalb einer Schaltfläche liegen.
        for (var visual = e.OriginalSource as DependencyObject;
             visual is not null && !ReferenceEquals(visual, sender);
             visual = VisualTreeHelper.GetParent(visual))
            if (visual is System.Windows.Controls.Primitives.ButtonBase or System.Windows.Controls.Primitives.TextBoxBase) return;
        // A double-click toggles maximize. DragMove is called only while the left button is
        // pressed, because WPF throws otherwise.
        if (e.ClickCount == 2) MaximizeOrRestore();
        else if (e.LeftButton == MouseButtonState.Pressed) DragMove();
    }
    private void MaximizeOrRestore()
    {
        WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    }
    private void SetFullScreen(bool value)
    {
        // Returning here keeps a second call from overwriting _restoreState with the maximized state.
        if (_fullScreen == value) return;
        _fullScreen = value;
        if (value)
        {
            // The state before full screen is saved so exiting returns the window to normal or
            // maximized, whichever it was.
            _restoreState = WindowState;
            ResizeMode = ResizeMode.NoResize;
            WindowState = WindowState.Maximized;
        }
        else
        {
            ResizeMode = ResizeMode.CanResize;
            WindowState = _restoreState;
        }
        // In full screen the tab strip and toolbar collapse and only the small FullScreenBar
        // stays.
        TabStrip.Visibility = Toolbar.Visibility = value ? Visibility.Collapsed : Visibility.Visible;
        FullScreenBar.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
        if (_tab is not null) ShowSelected();
    }
    private void ExitFullScreen()
    {
        // The page's own full screen is left before the window's.
        _tab?.View?.ExitPageFullScreen();
        SetFullScreen(false);
    }
    private void EndFullScreenClick(object sender, RoutedEventArgs e) => ExitFullScreen();
    private void NewTabClick(object sender, RoutedEventArgs e) => NewTab();
    /// <summary>
    /// These handlers forward to parameterless overloads of the same names, which the key map also
    /// uses.
    /// </summary>
    private void BackClick(object sender, RoutedEventArgs e) => BackClick();
    private void ForwardClick(object sender, RoutedEventArgs e) => ForwardClick();
    private void ReloadClick(object sender, RoutedEventArgs e)
    {
        // While a page loads, the reload button acts as stop.
        if (_tab?.View?.IsLoading == true) _tab.View.Stop();
        else _tab?.View?.Reload();
    }
    private void StarClick(object sender, RoutedEventArgs e) => AddBookmark();
    private void ShieldClick(object sender, RoutedEventArgs e) => ShowPanel("shield");
    private void MaxClick(object sender, RoutedEventArgs e) => MaximizeOrRestore();
    private void MinClick(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    private void CloseClick(object sender, RoutedEventArgs e) => Close();

    private void MenuClick(object sender, RoutedEventArgs e)
    {
        // The menu is rebuilt on every click, so its enabled states follow the current
        // _closedTabs, _openedTabs, panel and tab.
        var menu = BrowserMenus.Create(333);
        BrowserMenus.Add(menu, "Neuer Tab", "plus", NewTab, "Strg+T");
        BrowserMenus.Add(menu, "Privates Fenster", "private", () => _app.ShowBrowser(true), "Strg+Umschalt+N");
        BrowserMenus.Add(menu, "Geschlossenen Tab öffnen", "history", ReopenTab, "Strg+Umschalt+T", _closedTabs.Count > 0);
        BrowserMenus.Divide(menu);
        BrowserMenus.Add(menu, "Startseite", "home", ShowStart, "Alt+Pos1");
        // Private windows get no bookmarks entry and no recent list.
        if (!_isPrivate)
        {
            BrowserMenus.Add(menu, "Lesezeichen", "bookmark", () => ShowPanel("bookmarks"), "Strg+Umschalt+O");
            // The recent submenu is disabled when _openedTabs is empty but is still shown.
            var recentMenu = BrowserMenus.Add(menu, "Zuletzt geöffnet", "history", enabled: _openedTabs.Count > 0);
            foreach (var entry in _openedTabs)
                BrowserMenus.Add(recentMenu, entry.Title, "globe", () => OpenAddressInNewTab(entry.Url)).ToolTip = entry.Url;
        }
        // Enabled under the same conditions that Ctrl+J requires, plus an existing view.
        BrowserMenus.Add(menu, "Downloads dieser Sitzung", "download", () => _tab?.View?.OpenDownloads(), "Strg+J", _activePanel is null && _tab?.AtHome == false && _tab.View is not null);
        BrowserMenus.Divide(menu);
        var tools = BrowserMenus.Add(menu, "Werkzeuge", "tools");
        BrowserMenus.Add(tools, "Geteilte Ansicht", "sidebar", OpenSplitPicker);
        BrowserMenus.Add(tools, "Arbeitsbereich", "layers", OpenWorkspace);
        BrowserMenus.Add(tools, "KI-Assistent", "sparkle", ShowAssistant);
        BrowserMenus.Add(tools, "Mediensteuerung", "play", ShowMedia);
        BrowserMenus.Add(tools, "Teilen und Übertragen", "share", ShowMigrationPage);
        BrowserMenus.Add(menu, "Darstellung", "theme", ShowDesignCenter);
        BrowserMenus.Add(menu, "Leistung und Tabs", "speed", OpenPerformanceCenter);
        BrowserMenus.Add(menu, "Datenschutz", "shield", ShowPrivacy);
        BrowserMenus.Divide(menu);
        BrowserMenus.Add(menu, "Einstellungen", "settings", () => ShowPanel("settings"));
        BrowserMenus.OpenBelow(menu, MenuButton);
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        base.OnClosing(e);
        // A close that has been allowed goes through without any further steps.
        if (_closeAllowed) return;
        // Once _closing is set, further close requests are cancelled unless _closeAllowed is set.
        if (_clearingSiteData || _closing) { e.Cancel = true; return; }
        // Stops if the base call or another Closing handler already cancelled.
        if (e.Cancel) return;
        // The workspace is saved before _closing is set.
        AttachWorkspaceForProtectedClose();
        _closing = true;
        if (!_isPrivate && _settings.ClearCookiesOnExit)
        {
            // Das Fenster bleibt deaktiviert, bis das geschützte Schließen asynchron abgeschlossen ist.
            e.Cancel = true;
            IsEnabled = false;
            _store.Flush();
            // The task is not awaited; closing continues asynchronously while the disabled window
            // stays open.
            _ = CloseAfterCookieCleanupAsync();
        }
        else
        {
            // A copy of _tabs is iterated, so changes to _tabs while views are released do not break the loop.
            foreach (var tab in _tabs.ToArray()) DisposeView(tab);
            _session.Dispose();
            // With _isPrivate set, _store is never flushed here, as in SetStartPageMotion.
            if (!_isPrivate) _store.Flush();
        }
    }

    private void SaveShortcuts(IReadOnlyList<Bookmark> shortcuts)
    {
        // Shortcut changes that arrive during closing are dropped.
        if (_closing) return;
        // The stored list is replaced as a whole, not merged, and the input order is kept.
        _store.Shortcuts.Clear();
        _store.Shortcuts.AddRange(shortcuts);
        _store.SaveSoon();
    }
    private void SetStartPageMotion(bool enabled)
    {
        // The setting also changes in memory for a private window, but it is persisted only for a
        // normal one.
        _settings.StartPageMotion = enabled;
        if (!_isPrivate) _store.SaveSoon();
    }
    private void WindowStateChangedUpdateIcon(object? sender, EventArgs e)
    {
        // Shows the restore glyph while maximized and the maximize glyph otherwise.
        MaxIcon.Kind = WindowState == WindowState.Maximized ? "restore" : "max";
    }
    private void BringCurrentTabIntoView()
    {
        var tab = _tab;
        if (tab is null) return;
        tab.Row.BringIntoView();
    }
    private void SaveAllTabs()
    {
        // Releases the view of each tab in _tabs.
        foreach (var tab in _tabs) DisposeView(tab);
    }
    private void AttachWorkspaceForProtectedClose()
    {
        // The workspace is handed to the store before closing starts, so Flush writes it.
        SaveWorkspace();
    }

    /// <summary>
    /// Holds the state of one tab and its controls in the tab strip. Row, Select, Close, Label and
    /// Icon start as null! and must be set when the tab's row is built, before any code reads them.
    /// View may be null, so callers reach it through ?.; Title shows the start page name until
    /// another title is set.
    /// </summary>
    private sealed class Tab
    {
        public string? Url;
        public bool AtHome;
        public bool StartedAtHome;
        public bool Prewarmed;
        public bool ContentPreloadAttempted;
        public bool HasDuplicate;
        public BrowserView? View;
        public Grid Row = null!;
        public Button Select = null!;
        public Button Close = null!;
        public TextBlock Label = null!;
        public Glyph Icon = null!;
        public string Title = "Startseite";
    }
}
