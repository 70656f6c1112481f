/*
 * Builds a WPF pane that shows one of three views (bookmarks, ad-blocker controls or general
 * settings), picked by a section string fixed at construction. Render clears the shared body panel
 * and rebuilds the whole chosen view from the current settings, store and blocker state, then
 * restores the scroll offset. Edits go through Mutate or Switch, which apply the change, refresh
 * the blocker and raise Changed. Mutate always re-renders; Switch re-renders only on the shield
 * view. Navigation, closing, opening a private window and clearing site data are not done here but
 * raised as events for the host.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace Cylenor;

/// <summary>Settings, bookmarks and ad blocker manager.</summary>
public sealed class ManagerPane : UserControl
{
    /// <summary>
    /// Culture used for every count shown, so 1234567 is displayed as "1.234.567".
    /// </summary>
    private static readonly CultureInfo German = CultureInfo.GetCultureInfo("de-DE");
    /// <summary>
    /// "bookmarks" and "shield" select those views; any other value falls through to the general
    /// settings view.
    /// </summary>
    private readonly string _section;
    private readonly bool _isPrivate;
    private readonly BrowserSettings _settings;
    private readonly AdBlocker _blocker;
    private readonly BrowserStore _store;
    /// <summary>
    /// Null unless the page is an absolute http or https address; null hides the "remember current
    /// page" button and the per-site filter switch.
    /// </summary>
    private readonly Uri? _activePage;
    /// <summary>
    /// Titles of the rule editors currently expanded. Render rebuilds the controls but leaves this
    /// set alone, so an expanded editor stays open after a rule is added or removed. The set is
    /// keyed by title, so editors sharing a title would open and close together.
    /// </summary>
    private readonly HashSet<string> _openRuleSections = new();
    private readonly StackPanel _body = SettingsLayout.Body();
    private readonly ScrollViewer _scroller;
    private long _blockedCount;
    /// <summary>
    /// Live counter label of the shield view; null while another view is shown, in which case
    /// SetBlockedCount only stores the value.
    /// </summary>
    private TextBlock? _counter;

    public event Action? Changed;
    public event Action? CloseRequested;
    public event Action? NewPrivateRequested;
    public event Action? ClearSiteDataRequested;
    public event Action<string>? NavigateRequested;

    public ManagerPane(
        string section,
        bool isPrivate,
        BrowserSettings settings,
        AdBlocker blocker,
        BrowserStore store,
        Uri? activePage,
        long blockedCount)
    {
        _section = section;
        _isPrivate = isPrivate;
        _settings = settings;
        _blocker = blocker;
        _store = store;
        // A relative address or a scheme such as file yields null.
        _activePage = activePage is { IsAbsoluteUri: true } page &&
                      (page.Scheme == Uri.UriSchemeHttp || page.Scheme == Uri.UriSchemeHttps) ? page : null;
        _blockedCount = blockedCount;

        SetResourceReference(BackgroundProperty, "DesignPageSurface");
        SetResourceReference(ForegroundProperty, "Text");
        UseLayoutRounding = true;
        _scroller = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Top,
            Focusable = false
        };
        _scroller.Content = _body;
        Content = _scroller;
        Render();
    }

    /// <summary>
    /// Updates the counter text in place without re-rendering, so the scroll position and expanded
    /// editors are untouched; the stored value is used by the next render.
    /// </summary>
    public void SetBlockedCount(long value)
    {
        _blockedCount = value;
        if (_counter is not null)
        {
            _counter.Text = value.ToString("N0", German);
        }
    }

    private void Render()
    {
        // The offset is read before the children are cleared and reapplied after the rebuild, so
        // re-rendering after an edit does not jump back to the top.
        double scroll = _scroller.VerticalOffset;
        _body.Children.Clear();
        // Cleared so a stale label from an earlier shield render is not updated after the view is
        // rebuilt; Shield assigns it again.
        _counter = null;
        switch (_section)
        {
            case "bookmarks": Bookmarks(); break;
            case "shield": Shield(); break;
            default: Settings(); break;
        }
        _scroller.ScrollToVerticalOffset(scroll);
    }

    private void Bookmarks()
    {
        Header("Lesezeichen", _isPrivate ? "Deine persönlichen Lesezeichen gehören zum normalen Fenster." : "Gespeicherte Seiten direkt wieder öffnen.");
        // Private windows get only a notice card and return before the bookmark list is touched.
        if (_isPrivate)
        {
            _body.Children.Add(SettingsLayout.Card(SettingsLayout.IconRow("lock", "Private Sitzung", "Lesezeichen werden hier ausgeblendet.")));
            return;
        }

        if (_activePage is not null &&
            !_store.Bookmarks.Any(b => b.Url == _activePage.AbsoluteUri))
        {
            // The new bookmark's title is the page's host name, not the document title.
            Button add = SettingsLayout.Button("Aktuelle Seite merken", () => Mutate(() =>
                _store.Bookmarks.Add(new Bookmark(_activePage.IdnHost, _activePage.AbsoluteUri))), "plus");
            add.HorizontalAlignment = HorizontalAlignment.Left;
            add.SetResourceReference(BackgroundProperty, "UiRaised");
            add.SetResourceReference(BorderBrushProperty, "UiLine");
            add.Margin = new Thickness(0, 0, 0, 14);
            _body.Children.Add(add);
        }

        // An empty list shows a placeholder card and returns without building the list card.
        if (_store.Bookmarks.Count == 0)
        {
            _body.Children.Add(SettingsLayout.Card(SettingsLayout.IconRow(
                "bookmark", "Noch keine Lesezeichen",
                "Über das Lesezeichen-Symbol in der Adressleiste merkst du dir eine Seite.")));
            return;
        }

        StackPanel list = new();
        foreach (Bookmark item in _store.Bookmarks)
        {
            // Dividers go between rows only, never before the first one.
            if (list.Children.Count > 0)
            {
                list.Children.Add(SettingsLayout.Divider());
            }

            // Each lambda captures its own loop item, so each button opens and removes its own
            // bookmark.
            Button open = SettingsLayout.Button(item.Title, () => NavigateRequested?.Invoke(item.Url));
            open.HorizontalAlignment = HorizontalAlignment.Stretch;
            open.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            open.Content = SettingsLayout.IconRow("bookmark", item.Title, item.Url);
            open.ToolTip = item.Url;
            Button remove = SettingsLayout.Button("Lesezeichen entfernen", () => Mutate(() =>
                _store.Bookmarks.Remove(item)), "trash");
            list.Children.Add(SettingsLayout.Pair(open, remove));
        }
        _body.Children.Add(SettingsLayout.Card(list));
    }

    private void Shield()
    {
        Header("Werbeblocker", _isPrivate ? "Deine Schutzregeln gelten für dieses private Fenster." : "Steuere, welche Inhalte Webseiten laden dürfen.");
        // Kept in _counter so SetBlockedCount can update the number while this view is open.
        _counter = SettingsLayout.Label(_blockedCount.ToString("N0", German), 28, "Text", FontWeights.SemiBold);
        StackPanel amount = new() { VerticalAlignment = VerticalAlignment.Center };
        amount.Children.Add(_counter);
        amount.Children.Add(SettingsLayout.Label(_isPrivate ? "in diesem Fenster blockiert" : "Anfragen blockiert", 12, "Muted"));
        Border status = SettingsLayout.Card(SettingsLayout.Pair(SettingsLayout.IconRow(
            _settings.AdBlockEnabled ? "shield" : "shield-off",
            _settings.AdBlockEnabled ? "Werbeblocker aktiv" : "Werbeblocker pausiert",
            _settings.AdBlockEnabled ? "Filtert Anfragen und blendet erkannte Werbeflächen aus." : "Alle Webanfragen werden zugelassen."), amount));
        // The card border is accented only while the blocker is enabled.
        status.SetResourceReference(Border.BorderBrushProperty, _settings.AdBlockEnabled ? "DesignAccentInk" : "UiLine");
        _body.Children.Add(status);

        Section("Schutz");
        StackPanel controls = new();
        controls.Children.Add(Switch("Werbeblocker einschalten", "Gilt für alle geöffneten Tabs in diesem Fenster.",
            _settings.AdBlockEnabled, value => _settings.AdBlockEnabled = value));
        if (_activePage is not null)
        {
            // The host is normalized by dropping a trailing dot and lowercasing, e.g.
            // "Example.ORG." becomes "example.org". It is used for display and as the stored
            // exception.
            string site = _activePage.IdnHost.TrimEnd('.').ToLowerInvariant();
            controls.Children.Add(SettingsLayout.Divider());
            // Checked means filtering is active here, i.e. the blocker does not currently allow
            // this site.
            CheckBox check = Switch("Auf dieser Website filtern", site, !_blocker.IsSiteAllowed(_activePage), on =>
            {
                // Every existing exception that normalizes to the same host (case-insensitively)
                // is removed first, so repeated toggling never piles up duplicates. When switched
                // off, the host is then added once. Entries that fail normalization are left in
                // place.
                _settings.AllowedSites.RemoveAll(entry => AdBlocker.TryNormalizeDomain(entry, out string existing) &&
                                                          existing.Equals(site, StringComparison.OrdinalIgnoreCase));
                if (!on)
                {
                    _settings.AllowedSites.Add(site);
                }
            });
            // Disabled while the blocker is off. Switch re-renders the shield view, so this
            // follows the main switch as soon as it is toggled.
            check.IsEnabled = _settings.AdBlockEnabled;
            if (!check.IsEnabled)
            {
                check.Opacity = 0.55;
            }
            controls.Children.Add(check);
        }
        _body.Children.Add(SettingsLayout.Card(controls));

        Section("Filtermodus");
        Grid modes = new();
        modes.ColumnDefinitions.Add(new ColumnDefinition());
        modes.ColumnDefinitions.Add(new ColumnDefinition());
        modes.Children.Add(ModeButton("Standard", "Blockiert bekannte Werbedomains.", BlockMode.Standard));
        // The second mode sits in the right-hand column of two equal columns, with a gap on its
        // left.
        Button strictMode = ModeButton("Streng", "Blockiert zusätzlich Analyse- und Trackingdienste.", BlockMode.Strict);
        strictMode.Margin = new Thickness(8, 0, 0, 0);
        Grid.SetColumn(strictMode, 1);
        modes.Children.Add(strictMode);
        _body.Children.Add(modes);

        Section("Eigene Regeln");
        // Each editor edits the settings list in place; AllowedSites is also changed by the
        // per-site switch above.
        DomainEditor("Domains blockieren", "Blockiert Anfragen an diese Domains und ihre Subdomains.", _settings.BlockedDomains);
        DomainEditor("Domains erlauben", "Erlaubt Ziele auch dann, wenn eine Filterregel greift.", _settings.AllowedDomains);
        DomainEditor("Website-Ausnahmen", "Pausiert den Schutz beim Besuch genau dieser Websites.", _settings.AllowedSites);
    }

    private Button ModeButton(string label, string detail, BlockMode mode)
    {
        // Selection is read at render time; clicking goes through Mutate, whose re-render moves
        // the highlight.
        bool selected = _settings.Mode == mode;
        Button button = SettingsLayout.Button(label, () => Mutate(() => _settings.Mode = mode));
        button.Content = SettingsLayout.IconRow(selected ? "check" : "layers", label, detail);
        button.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        button.HorizontalAlignment = HorizontalAlignment.Stretch;
        button.SetResourceReference(BackgroundProperty, selected ? "UiRaised" : "UiSurface");
        button.SetResourceReference(BorderBrushProperty, selected ? "DesignAccentInk" : "UiLine");
        button.Padding = new Thickness(13, 11, 13, 11);
        AutomationProperties.SetHelpText(button, selected ? "Ausgewählt" : "Filtermodus wählen");
        return button;
    }

    private void DomainEditor(string title, string description, List<string> rules)
    {
        StackPanel panel = new();
        bool open = _openRuleSections.Contains(title);
        Button header = SettingsLayout.Button(title, () =>
        {
            // Remove returns false when the title was absent, so a click toggles the editor. Only
            // Render is called, because no setting changed: no Changed event and no blocker
            // refresh.
            if (!_openRuleSections.Remove(title))
            {
                _openRuleSections.Add(title);
            }
            Render();
        });
        header.HorizontalAlignment = HorizontalAlignment.Stretch;
        header.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        header.Padding = new Thickness(2, 1, 2, 1);
        // The rule count is shown whether or not the editor is expanded.
        TextBlock countLabel = SettingsLayout.Label(rules.Count.ToString("N0", German), 13, "Muted", FontWeights.SemiBold);
        StackPanel trailing = new() { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        trailing.Children.Add(countLabel);
        Glyph chevron = SettingsLayout.Icon("chevron", 14, "Muted");
        chevron.Margin = new Thickness(8, 0, 0, 0);
        chevron.RenderTransformOrigin = new Point(0.5, 0.5);
        if (open)
        {
            // The chevron, rotated about its centre, points down while the editor is open.
            chevron.RenderTransform = new RotateTransform(90);
        }
        trailing.Children.Add(chevron);
        header.Content = SettingsLayout.Pair(SettingsLayout.Description(title, description), trailing);
        panel.Children.Add(header);

        if (open)
        {
            panel.Children.Add(SettingsLayout.Divider());
            // FindResource throws if no "Edit" style is reachable from this control.
            TextBox input = new() { Style = (Style)FindResource("Edit"), MinHeight = 34, VerticalContentAlignment = VerticalAlignment.Center };
            input.ToolTip = "Domain eingeben, z. B. example.org";
            AutomationProperties.SetName(input, $"{title} – Domain eingeben");
            TextBlock notice = SettingsLayout.Label("", 12, "DesignAccentInk");
            notice.Visibility = Visibility.Collapsed;
            input.KeyDown += (_, e) =>
            {
                // Enter adds the rule like the button does; marking it handled stops further
                // processing of the key.
                if (e.Key == Key.Enter)
                {
                    e.Handled = true;
                    AddRule();
                }
            };
            Button add = SettingsLayout.Button("Hinzufügen", AddRule, "plus");
            add.SetResourceReference(BackgroundProperty, "UiRaised");
            panel.Children.Add(SettingsLayout.Pair(input, add));
            panel.Children.Add(notice);

            // Local function shared by the Enter key and the button; it captures this editor's
            // input, notice and list.
            void AddRule()
            {
                // Invalid input shows the notice, keeps the typed text and focus, and saves
                // nothing.
                if (!AdBlocker.TryNormalizeDomain(input.Text, out string domain))
                {
                    notice.Text = "Gib einen gültigen Domainnamen ein, zum Beispiel example.org.";
                    notice.Visibility = Visibility.Visible;
                    input.Focus();
                    return;
                }
                // Duplicates are found by comparing normalized forms with ordinal, case-sensitive
                // equality; stored entries that fail normalization never count as duplicates.
                if (rules.Any(value => AdBlocker.TryNormalizeDomain(value, out string existing) && existing == domain))
                {
                    notice.Text = "Die Domain steht bereits in dieser Liste.";
                    notice.Visibility = Visibility.Visible;
                    input.Focus();
                    return;
                }
                // The normalized form is stored. The re-render replaces the input and notice with
                // fresh empty ones, while the editor stays open because _openRuleSections is
                // unchanged.
                Mutate(() => rules.Add(domain));
            }

            // Sorting affects only the display; the list keeps its order, and removal uses
            // List.Remove, which drops the first entry equal to this string.
            foreach (string rule in rules.OrderBy(value => value, StringComparer.OrdinalIgnoreCase))
            {
                TextBlock domainLabel = SettingsLayout.Label(rule, 13, "Text");
                Button remove = SettingsLayout.Button("Regel entfernen: " + rule, () => Mutate(() => rules.Remove(rule)), "trash");
                Grid row = SettingsLayout.Pair(domainLabel, remove);
                row.Margin = new Thickness(2, 5, 0, 0);
                panel.Children.Add(row);
            }
        }
        _body.Children.Add(SettingsLayout.Card(panel));
    }

    private void Settings()
    {
        Header("Einstellungen", _isPrivate ? "Startseite, Schutz und Daten dieses privaten Fensters." : "Startseite, Sitzung und gespeicherte Website-Daten verwalten.");

        // The negative side margins cancel each button's 3-pixel margin, so the outer buttons line
        // up with the cards below.
        UniformGrid destinations = new() { Rows = 1, Columns = 3, Margin = new Thickness(-3, 0, -3, 0) };
        destinations.SizeChanged += (_, e) =>
        {
            // Below 620 pixels of width, the three buttons stack in one column of three rows.
            bool narrow = e.NewSize.Width < 620;
            destinations.Columns = narrow ? 1 : 3;
            destinations.Rows = narrow ? 3 : 1;
        };
        // Each destination button navigates to an internal address built from its slug.
        void Destination(string title, string detail, string icon, string slug)
        {
            Button button = SettingsLayout.Button(title, () => NavigateRequested?.Invoke($"cylenor://{slug}"));
            button.Content = SettingsLayout.Pair(SettingsLayout.IconRow(icon, title, detail), SettingsLayout.Icon("chevron", 14, "Muted"));
            button.Margin = new Thickness(3);
            button.Padding = new Thickness(12, 11, 12, 11);
            button.HorizontalAlignment = button.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            button.SetResourceReference(BackgroundProperty, "UiSurface");
            button.SetResourceReference(BorderBrushProperty, "UiLine");
            destinations.Children.Add(button);
        }
        Destination("Darstellung", "Farben und Seitenleiste", "sidebar", "design");
        Destination("Leistung und Tabs", "Laden und Ruhezustand", "layers", "leistung");
        Destination("Datenschutz", "Filter und Berechtigungen", "shield", "datenschutz");
        _body.Children.Add(destinations);

        Section("Startseite und Sitzung");
        StackPanel page = new();
        page.Children.Add(Switch(
            "Sternenhimmel animieren",
            "Bewegt die Sterne auf der Startseite und zeigt gelegentlich eine Sternschnuppe.",
            _settings.StartPageMotion,
            value => _settings.StartPageMotion = value));
        page.Children.Add(SettingsLayout.Divider());
        // A private window shows an info row in place of the restore-session switch.
        if (_isPrivate)
        {
            page.Children.Add(SettingsLayout.IconRow("private", "Privates Fenster", "Beim Schließen dieses Fensters endet seine private Sitzung."));
        }
        else
        {
            page.Children.Add(Switch(
                "Sitzung wiederherstellen",
                "Beim nächsten Start deine geöffneten Tabs und den zuletzt aktiven Tab wieder öffnen.",
                _settings.RestoreSession,
                value => _settings.RestoreSession = value));
            // The store's last error is listed only in normal windows and only when it is
            // non-empty.
            if (!string.IsNullOrEmpty(_store.LastError))
            {
                page.Children.Add(SettingsLayout.Divider());
                page.Children.Add(SettingsLayout.Label(_store.LastError, 12, "DesignAccentInk"));
            }
        }
        _body.Children.Add(SettingsLayout.Card(page));

        Section("Cookie-Schutz");
        StackPanel cookies = new();
        cookies.Children.Add(Switch(
            "Cookie-Banner automatisch ablehnen",
            "Wählt bei erkannten Hinweisen „Alle ablehnen“ oder „Nur notwendige“. Über andere Angebote entscheidest du selbst.",
            _settings.RejectCookieBanners,
            on => _settings.RejectCookieBanners = on));
        cookies.Children.Add(SettingsLayout.Divider());
        cookies.Children.Add(Switch(
            "Bekannte Tracking-Cookies entfernen",
            "Entfernt auf besuchten Seiten bekannte Analyse- und Werbe-Cookies anhand ihres Namens.",
            _settings.RemoveTrackingCookies,
            on => _settings.RemoveTrackingCookies = on));
        cookies.Children.Add(SettingsLayout.Divider());
        // In a private window, the clear-on-exit switch is replaced by an info row.
        if (_isPrivate)
        {
            cookies.Children.Add(SettingsLayout.IconRow(
                "private", "Cookies dieser Sitzung", "Beim Schließen dieses privaten Fensters werden seine Cookies verworfen."));
        }
        else
        {
            cookies.Children.Add(Switch(
                "Cookies beim Schließen löschen",
                "Löscht alle Cookies des normalen Profils. Auf Websites musst du dich danach wieder anmelden.",
                _settings.ClearCookiesOnExit,
                on => _settings.ClearCookiesOnExit = on));
        }
        _body.Children.Add(SettingsLayout.Card(cookies));

        Section("Privatsphäre");
        StackPanel privacy = new();
        privacy.Children.Add(SettingsLayout.IconRow("private", "Privates Fenster", "Ein separates Webprofil hält private Tabs und Website-Daten von deiner normalen Sitzung getrennt."));
        Button privateButton = SettingsLayout.Button("Privates Fenster öffnen", () => NewPrivateRequested?.Invoke(), "plus");
        privateButton.HorizontalAlignment = HorizontalAlignment.Left;
        privateButton.SetResourceReference(BackgroundProperty, "UiRaised");
        privateButton.SetResourceReference(BorderBrushProperty, "UiLine");
        privateButton.Margin = new Thickness(0, 12, 0, 0);
        privacy.Children.Add(privateButton);
        // Profile information and clearing site data appear only in normal windows.
        if (!_isPrivate)
        {
            privacy.Children.Add(SettingsLayout.Divider());
            privacy.Children.Add(SettingsLayout.IconRow("lock", "Verschlüsseltes Browserprofil", "Dein Windows-Konto entsperrt Sitzungen, Lesezeichen, Arbeitsbereich und Startbild. Windows verschlüsselt auch die Inhalte der Webprofildateien mit Cookies, Verlauf und Website-Speicher."));
            Button clear = SettingsLayout.Button("Website-Daten löschen …", () => ClearSiteDataRequested?.Invoke(), "trash");
            clear.HorizontalAlignment = HorizontalAlignment.Left;
            clear.Margin = new Thickness(0, 12, 0, 0);
            privacy.Children.Add(clear);
        }
        _body.Children.Add(SettingsLayout.Card(privacy));
    }

    /// <summary>
    /// The order matters: apply the change, refresh the blocker so rule edits take effect, notify
    /// the host, then rebuild so the view shows the new state.
    /// </summary>
    private void Mutate(Action change)
    {
        change();
        _blocker.Refresh();
        Changed?.Invoke();
        Render();
    }

    /// <summary>
    /// Unlike Mutate, this re-renders only on the shield view. Elsewhere the checkbox already shows
    /// its new state; on the shield view, the status card and the per-site switch depend on the
    /// toggled values.
    /// </summary>
    private CheckBox Switch(string title, string description, bool value, Action<bool> update)
    {
        return SettingsLayout.Switch(title, description, value, newValue =>
        {
            update(newValue);
            _blocker.Refresh();
            Changed?.Invoke();
            if (_section == "shield")
            {
                Render();
            }
        });
    }

    /// <summary>
    /// The header's close control raises CloseRequested rather than closing anything itself.
    /// </summary>
    private void Header(string title, string subtitle)
        => SettingsLayout.Header(_body, title, subtitle, () => CloseRequested?.Invoke());

    private void Section(string title) =>
        _body.Children.Add(SettingsLayout.Section(title));
}
