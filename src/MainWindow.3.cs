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
        if (rj || rh is null || e.Handled) return;
        // Alt combinations arrive as Key.System with the real key in SystemKey, so without this
        // Alt+D, Alt+Left and Alt+Home would never match.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        var modifiers = Keyboard.Modifiers;
        var ctrl = modifiers == ModifierKeys.Control;
        // This is true only for exactly Ctrl+Shift, and ctrl only for Ctrl alone, so Ctrl+Alt+Tab
        // matches neither.
        var shift = modifiers == (ModifierKeys.Control | ModifierKeys.Shift);
        Action? action = (key, modifiers) switch
        {
            (Key.L, ModifierKeys.Control) or (Key.D, ModifierKeys.Alt) or (Key.F6, ModifierKeys.None) => FocusAddress,
            (Key.D, ModifierKeys.Control) => ToggleBookmark,
            (Key.O, ModifierKeys.Control | ModifierKeys.Shift) => () => HandleAddressCommand("bookmarks"),
            (Key.T, ModifierKeys.Control) => NewTab,
            (Key.T, ModifierKeys.Control | ModifierKeys.Shift) => ReopenTab,
            (Key.Tab, _) when ctrl || shift => () => SelectTab(re[(re.IndexOf(rh!) + (ctrl ? 1 : -1) + re.Count) % re.Count]),
            (Key.W, ModifierKeys.Control) => () => CloseTab(rh!),
            (Key.N, ModifierKeys.Control | ModifierKeys.Shift) => () => qy.ShowBrowser(true),
            (Key.J, ModifierKeys.Control) when !rh.AtHome && rn is null => () => rh!.View?.OpenDownloads(),
            (>= Key.D1 and <= Key.D9, ModifierKeys.Control) => () => SelectTab(re[key == Key.D9 ? re.Count - 1 : Math.Min((int)key - (int)Key.D1, re.Count - 1)]),
            (Key.Left, ModifierKeys.Alt) => Back,
            (Key.Right, ModifierKeys.Alt) => Forward,
            (Key.R, ModifierKeys.Control) when rn is null && !rh.AtHome => () => rh!.View?.Reload(),
            (Key.F5, ModifierKeys.None) when rn is null && !rh.AtHome => () => rh!.View?.Reload(),
            (Key.F11, ModifierKeys.None) => () => { if (rp) ExitFullScreen(); else SetFullScreen(true); },
            (Key.Home, ModifierKeys.Alt) => GoHome,
            _ => null
        };
        if (action is null) return;
        // Held shortcuts are still marked handled so repeats do not reach other handlers, but the
        // action runs only on the first press.
        e.Handled = true;
        if (!e.IsRepeat) action();
    }
    private void AddressBoxKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape || Keyboard.Modifiers != ModifierKeys.None || rj || rh is null || e.IsRepeat) return;
        if (rp) ExitFullScreen();
        else if (rn is not null) SelectTab(rh);
        else if (AddressBox.IsKeyboardFocused)
        {
            Keyboard.ClearFocus();
            UpdateAddressMode(true);
        }
        else if (rh.View?.IsLoading == true) rh.View.Stop();
        else return;
        e.Handled = true;
    }
    private void AddressKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            NavigateInput(AddressBox.Text);
        }
    }
    private void AddressGotFocus(object sender, KeyboardFocusChangedEventArgs e) => AddressBox.SelectAll();
    private void AddressLostFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        UpdateAddressMode(true);
    }
    private void DragTitle(object sender, MouseButtonEventArgs e)
    {
        // Zeiger können als OriginalSource auf Text/Icons innerhalb einer Schaltfläche liegen.
        for (var visual = e.OriginalSource as DependencyObject;
             visual is not null && !ReferenceEquals(visual, sender);
             visual = VisualTreeHelper.GetParent(visual))
            if (visual is System.Windows.Controls.Primitives.ButtonBase or System.Windows.Controls.Primitives.TextBoxBase) return;
        // DragMove throws unless the left button is down, hence the check.
        if (e.ClickCount == 2) MaximizeOrRestore();
        else if (e.LeftButton == MouseButtonState.Pressed) DragMove();
    }
    private void MaximizeOrRestore()
    {
        WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    }
    private void SetFullScreen(bool value)
    {
        // Returning here keeps a second call from overwriting rs with the maximized state.
        if (rp == value) return;
        rp = value;
        if (value)
        {
            // The previous state is stored before maximizing so leaving full screen can restore
            // it.
            rs = WindowState;
            ResizeMode = ResizeMode.NoResize;
            WindowState = WindowState.Maximized;
        }
        else
        {
            ResizeMode = ResizeMode.CanResize;
            WindowState = rs;
        }
        TabStrip.Visibility = Toolbar.Visibility = value ? Visibility.Collapsed : Visibility.Visible;
        FullScreenBar.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
        if (rh is not null) UpdateNavigation(rh);
    }
    private void ExitFullScreen()
    {
        // The page's own full screen is left before the window's.
        rh?.View?.ExitPageFullScreen();
        SetFullScreen(false);
    }
    private void EndFullScreenClick(object sender, RoutedEventArgs e) => ExitFullScreen();
    private void NewTabClick(object sender, RoutedEventArgs e) => NewTab();
    private void BackClick(object sender, RoutedEventArgs e) => Back();
    private void ForwardClick(object sender, RoutedEventArgs e) => Forward();
    private void ReloadClick(object sender, RoutedEventArgs e)
    {
        // While a page loads, the reload button stops it instead.
        if (rh?.View?.IsLoading == true) rh.View.Stop();
        else rh?.View?.Reload();
    }
    private void StarClick(object sender, RoutedEventArgs e) => ToggleBookmark();
    private void ShieldClick(object sender, RoutedEventArgs e) => HandleAddressCommand("shield");
    private void MaxClick(object sender, RoutedEventArgs e) => MaximizeOrRestore();
    private void MinClick(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    private void CloseClick(object sender, RoutedEventArgs e) => Close();

    private void MenuClick(object sender, RoutedEventArgs e)
    {
        var menu = BrowserMenus.Create(333);
        BrowserMenus.Add(menu, "Neuer Tab", "plus", NewTab, "Strg+T");
        BrowserMenus.Add(menu, "Privates Fenster", "private", () => qy.ShowBrowser(true), "Strg+Umschalt+N");
        BrowserMenus.Add(menu, "Geschlossenen Tab öffnen", "history", ReopenTab, "Strg+Umschalt+T", rf.Count > 0);
        BrowserMenus.Divide(menu);
        BrowserMenus.Add(menu, "Startseite", "home", GoHome, "Alt+Pos1");
        if (!qz)
        {
            BrowserMenus.Add(menu, "Lesezeichen", "bookmark", () => HandleAddressCommand("bookmarks"), "Strg+Umschalt+O");
            // The recent submenu is disabled when rg is empty but is still shown.
            var recentMenu = BrowserMenus.Add(menu, "Zuletzt geöffnet", "history", enabled: rg.Count > 0);
            foreach (var entry in rg)
                BrowserMenus.Add(recentMenu, entry.Item1, "globe", () => OpenAddressInNewTab(entry.Item2)).ToolTip = entry.Item2;
        }
        // These conditions match the Ctrl+J guard in MainWindowKeyDown.
        BrowserMenus.Add(menu, "Downloads dieser Sitzung", "download", () => rh?.View?.OpenDownloads(), "Strg+J", rn is null && rh?.AtHome == false && rh.View is not null);
        BrowserMenus.Divide(menu);
        var tools = BrowserMenus.Add(menu, "Werkzeuge", "tools");
        BrowserMenus.Add(tools, "Geteilte Ansicht", "sidebar", OpenSplitPicker);
        BrowserMenus.Add(tools, "Arbeitsbereich", "layers", ShowWorkspace);
        BrowserMenus.Add(tools, "KI-Assistent", "sparkle", AI);
        BrowserMenus.Add(tools, "Mediensteuerung", "play", Media);
        BrowserMenus.Add(tools, "Teilen und Übertragen", "share", CastShare);
        BrowserMenus.Add(menu, "Darstellung", "theme", OpenDesignStudio);
        BrowserMenus.Add(menu, "Leistung und Tabs", "speed", OpenPerformanceCenter);
        BrowserMenus.Add(menu, "Datenschutz", "shield", PrivacyCenter);
        BrowserMenus.Divide(menu);
        BrowserMenus.Add(menu, "Einstellungen", "settings", () => HandleAddressCommand("settings"));
        BrowserMenus.OpenBelow(menu, MenuButton);
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // The base call runs first so a cancel set by Closing handlers is seen below.
        base.OnClosing(e);
        if (rt) return;
        // Once rj is set, further close requests are cancelled unless rt is set.
        if (rq || rj) { e.Cancel = true; return; }
        // A cancelled close returns before anything is saved or marked.
        if (e.Cancel) return;
        AttachWorkspaceForProtectedClose();
        rj = true;
        if (!qz && rc.ClearCookiesOnExit)
        {
            // Das Fenster bleibt deaktiviert, bis das geschützte Schließen asynchron abgeschlossen ist.
            e.Cancel = true;
            IsEnabled = false;
            // Pending data is flushed before the asynchronous close starts.
            ra.Flush();
            _ = CompleteProtectedClosingAsync();
        }
        else
        {
            // A copy of re is iterated, so changes to re while saving do not break the loop.
            foreach (var tab in re.ToArray()) SaveTabProfile(tab);
            rb.Dispose();
            // With qz set, ra is never flushed here, as in SetStartPageMotion.
            if (!qz) ra.Flush();
        }
    }

    private void SaveShortcuts(IReadOnlyList<Bookmark> shortcuts)
    {
        // After closing has begun, shortcut changes are ignored.
        if (rj) return;
        // Clearing first makes the list a full replacement, so duplicates do not build up.
        ra.Shortcuts.Clear();
        ra.Shortcuts.AddRange(shortcuts);
        ra.SaveSoon();
    }
    private void SetStartPageMotion(bool enabled)
    {
        rc.StartPageMotion = enabled;
        if (!qz) ra.SaveSoon();
    }
    private void WindowStateChangedUpdateIcon(object? sender, EventArgs e)
    {
        MaxIcon.Kind = WindowState == WindowState.Maximized ? "restore" : "max";
    }
    private void BringCurrentTabIntoView()
    {
        var tab = rh;
        if (tab is null) return;
        tab.Row.BringIntoView();
    }
    private void SaveAllTabs()
    {
        foreach (var tab in re) SaveTabProfile(tab);
    }

    private sealed class Tab
    {
        public string? Url;
        public bool AtHome;
        public bool StartedAtHome;
        public bool Prewarmed;
        public bool ContentPreloadAttempted;
        public bool HasDuplicate;
        public BrowserView? View;
        /// <summary>
        /// These controls are assigned after construction and are assumed set wherever a Tab is
        /// used.
        /// </summary>
        public Grid Row = null!;
        public Button Select = null!;
        public Button Close = null!;
        public TextBlock Label = null!;
        public Glyph Icon = null!;
        public string Title = "Startseite";
    }
}
