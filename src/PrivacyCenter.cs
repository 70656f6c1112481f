/*
 * Builds the privacy page for one browser window out of cards, switches and buttons made by the
 * SettingsLayout factories. Each switch writes one BrowserSettings property and then calls the
 * changed callback. Line, Switch and several direct additions write into the mutable container
 * field, and Section replaces that field, so every piece of content must be added after the
 * Section it belongs under. While the page is loaded, a two-second timer redraws the activity
 * counts and the permission timeline, but only when their counters have moved. CheckTorAsync
 * disables the Tor check button while the session runs its check, then writes the outcome into the
 * shared status line.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace Cylenor;

/// <summary>
/// A scrolling page whose whole layout is built once in the constructor, with only the status line,
/// the activity card and the timeline changing afterwards.
/// </summary>
internal sealed class PrivacyCenter : ScrollViewer
{
    /// <summary>
    /// Kept after construction because TorStatus and CheckTorAsync read the Tor verification state
    /// and port from it.
    /// </summary>
    private readonly BrowserSession session;
    /// <summary>
    /// The page's root panel; headers, section headings and cards are appended to it in the order
    /// the constructor calls them.
    /// </summary>
    private readonly StackPanel body = SettingsLayout.Body();
    /// <summary>
    /// The shared status line, written by the constructor and by CheckTorAsync; its polite live
    /// setting lets screen readers announce text changes.
    /// </summary>
    private readonly TextBlock? networkStatus = SettingsLayout.Label(
        "", 13, "Muted");

    /// <summary>
    /// The card panel of the most recent Section. This starting panel is never attached to body, so
    /// anything added before the first Section call would not appear.
    /// </summary>
    private StackPanel container = new();
    /// <summary>
    /// Set only for Tor sessions; CheckTorAsync returns at once while it is null.
    /// </summary>
    private Button? torCheckButton;

    internal PrivacyCenter(
        BrowserSession session,
        BrowserSettings settings,
        Action changed,
        Action temporary,
        Action tor,
        Action localTor,
        Action downloadTor,
        Action close)
    {
        this.session = session;

        VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        // Disabling horizontal scrolling gives wrapping labels a bounded width, so long text wraps
        // instead of widening the page.
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
        HorizontalContentAlignment = HorizontalAlignment.Stretch;
        // A resource reference rather than a fixed brush, so the background follows theme resource
        // changes.
        SetResourceReference(BackgroundProperty, "DesignPageSurface");
        Content = body;

        SettingsLayout.Header(body,
            "Datenschutz",
            "Verbindungen, Schutzregeln und Berechtigungen dieses Fensters.",
            close);

        StackPanel state = new();
        // IsTor is tested before IsPrivate, so a Tor window gets the Tor label whatever IsPrivate
        // holds.
        state.Children.Add(SettingsLayout.Label(
            session.IsTor
                ? "Tor-Fenster · temporäres Profil"
                : session.IsPrivate
                    ? "Temporäres Profil"
                    : "Standardprofil",
            15, "Text", FontWeights.SemiBold));
        networkStatus!.Margin = new Thickness(0, 3, 0, 0);
        AutomationProperties.SetLiveSetting(networkStatus, AutomationLiveSetting.Polite);
        state.Children.Add(networkStatus);
        body.Children.Add(SettingsLayout.Card(state));
        // The DNS text comes from session.NetworkSettings, not from settings, so it describes this
        // window even after the DNS switch below is changed.
        networkStatus.Text = session.IsTor
            ? TorStatus()
            : session.NetworkSettings.SecureDns
                ? "DNS dieses Fensters: Cloudflare über HTTPS"
                : "DNS dieses Fensters: Browserstandard";

        if (session.IsTor)
        {
            // The Tor check button goes into the same card as the status line it updates.
            torCheckButton = Button("Tor-Verbindung prüfen", async () => await CheckTorAsync());
            state.Children.Add(torCheckButton);
        }

        Section("Schutz in diesem Fenster");
        StackPanel stats = new();
        PrivacyActivity activity = session.Activity;
        // Each Switch handler writes its setting first and then calls changed, so the callback
        // always sees the new value.
        Switch("Werbung filtern",
            settings.AdBlockEnabled,
            value =>
            {
                settings.AdBlockEnabled = value;
                changed();
            });
        Switch("Strikten Trackerfilter verwenden",
            settings.Mode == BlockMode.Strict,
            value =>
            {
                // The switch starts checked only in Strict mode; unchecking it sets Standard.
                settings.Mode = value ? BlockMode.Strict : BlockMode.Standard;
                changed();
            });
        Switch("Cookie-Banner automatisch ablehnen",
            settings.RejectCookieBanners,
            value =>
            {
                settings.RejectCookieBanners = value;
                changed();
            });
        Switch("Tracking-Cookies entfernen",
            settings.RemoveTrackingCookies,
            value =>
            {
                settings.RemoveTrackingCookies = value;
                changed();
            });
        Switch("Tracking-Parameter aus Links entfernen",
            settings.Privacy.CleanLinks,
            value =>
            {
                settings.Privacy.CleanLinks = value;
                changed();
            });
        // Only non-private windows get this switch, because temporary profiles already have their
        // own storage.
        if (!session.IsPrivate)
            Switch("Cookies beim Beenden löschen",
                settings.ClearCookiesOnExit,
                value =>
                {
                    settings.ClearCookiesOnExit = value;
                    changed();
                });
        Section("Aktivität");
        // The new Aktivität card holds only the stats panel.
        container.Children.Add(stats);

        Section("Neue Identität");
        Line("Jedes temporäre Fenster erhält einen eigenen Speicher für Cookies, Verlauf und Website-Daten.");
        WrapPanel windows = new();
        windows.Children.Add(Button("Temporäres Fenster öffnen", temporary));
        windows.Children.Add(Button("Lokales Tor starten …", localTor));
        windows.Children.Add(Button("Laufenden Tor-Dienst verwenden", tor));
        container.Children.Add(windows);
        Line("Wähle die tor.exe aus Tor Browser oder dem offiziellen Expert Bundle. Cylenor startet für dieses Fenster einen eigenen Tor-Prozess und beendet ihn beim Schließen. Alternativ kannst du einen laufenden SOCKS5-Dienst verwenden.");
        Line("Cylenor prüft den Exit beim Tor Project, bevor Websites geöffnet werden. Tor Browser bietet weitergehenden Anonymitätsschutz.");
        // The download button is hidden in Tor windows.
        if (!session.IsTor)
            container.Children.Add(Button("Expert Bundle beim Tor Project", downloadTor));

        // This whole section, including the port editor, exists only for non-private windows.
        if (!session.IsPrivate)
        {
            Section("Beim nächsten Browserstart");
            Switch("Fingerprint reduzieren",
                settings.Privacy.ReduceFingerprint,
                value =>
                {
                    settings.Privacy.ReduceFingerprint = value;
                    changed();
                });
            Line("Sperrt das Auslesen von Canvas und deaktiviert WebGL. Einige Zeichen- und 3D-Anwendungen benötigen diese Funktionen. In Tor-Fenstern bleibt der Schutz aktiv.");
            Switch("DNS über HTTPS mit Cloudflare",
                settings.Privacy.SecureDns,
                value =>
                {
                    settings.Privacy.SecureDns = value;
                    changed();
                });
            Line("Löst Namen bei 1.1.1.1 verschlüsselt auf. Der Browser verwendet für diese Verbindung keinen Systemproxy. Tor übernimmt seine Namensauflösung selbst.");
            WrapPanel torRow = new() {
                Margin = new Thickness(0, 9, 0, 2),
            };
            TextBlock portLabel = SettingsLayout.Label(
                "Lokaler Tor-Port", 14, "Text", FontWeights.SemiBold);
            portLabel.Margin = new Thickness(0, 0, 9, 0);
            torRow.Children.Add(portLabel);
            // MaxLength 5 limits input length; the range check happens only when the save button
            // is pressed.
            TextBox port = new() {
                Text = settings.Privacy.TorPort.ToString(),
                Width = 75, MaxLength = 5, Style = (Style)FindResource("Edit"),
            };
            AutomationProperties.SetName(port, "Lokaler Tor-Port");
            torRow.Children.Add(port);
            // Created before the button that writes to it, but added to the card after torRow, so
            // the message appears below the row.
            TextBlock hint = Paragraph("");
            AutomationProperties.SetLiveSetting(hint, AutomationLiveSetting.Polite);
            torRow.Children.Add(Button("Port speichern", () =>
            {
                // A failed parse or a value outside 1 to 65535 is rejected: "9050" passes, while
                // "0", "70000" and "abc" show the message and leave the setting unchanged.
                bool invalid = !int.TryParse(port.Text, out int value)
                    || value is < 1 or > 65535;
                if (invalid)
                {
                    hint.Text = "Gib einen Port von 1 bis 65535 ein.";
                    return;
                }
                // Only the stored setting changes; TorStatus keeps reading the port from
                // session.NetworkSettings, so this window's status text does not change.
                settings.Privacy.TorPort = value;
                changed();
                hint.Text = "Für neue Tor-Fenster gespeichert.";
            }));
            container.Children.Add(torRow);
            container.Children.Add(hint);
        }

        Section("Berechtigungsverlauf");
        Line("Die letzten 64 Anfragen dieses Fensters werden im Arbeitsspeicher angezeigt.");
        StackPanel timeline = new();
        // Refresh rebuilds the contents of this panel.
        container.Children.Add(timeline);

        (long Blocked, long Cleaned) shownActivity = (-1, -1);
        long shownPermissions = -1;
        // Background priority lets the periodic redraws yield to input and layout work.
        DispatcherTimer timer = new(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromSeconds(2),
        };
        timer.Tick += (_, _) => Refresh();
        // Loaded refreshes again and starts polling; Unloaded stops it, so a closed page stops
        // polling and a reopened one starts again.
        Loaded += (_, _) =>
        {
            Refresh();
            timer.Start();
        };
        Unloaded += (_, _) => timer.Stop();
        // This direct call fills the lists before the page is first shown.
        Refresh();

        // A local function that captures stats, timeline, activity and the last shown counters, so
        // the timer and the Loaded handler share the same state.
        void Refresh()
        {
            (long Blocked, long Cleaned) current = (activity.Blocked, activity.Cleaned);
            // The stats card is rebuilt only when the blocked count or the cleaned count changed
            // since the last redraw.
            if (shownActivity != current)
            {
                shownActivity = current;
                stats.Children.Clear();
                stats.Children.Add(Paragraph(
                    $"{activity.Blocked:N0} durch Cylenor blockierte Anfragen · {activity.Cleaned:N0} bereinigte Links"));
                foreach (var item in activity.BlockedHosts)
                    stats.Children.Add(Paragraph($"{item.Key}   ·   {item.Value:N0}"));
            }

            // The timeline is rebuilt only when PermissionCount changes; returning here also ends
            // Refresh.
            if (shownPermissions == activity.PermissionCount) return;
            shownPermissions = activity.PermissionCount;
            timeline.Children.Clear();
            // With zero requests, only the placeholder sentence is shown.
            if (shownPermissions == 0)
                timeline.Children.Add(Paragraph("Bisher hat keine Website eine Berechtigung angefragt."));

            foreach (PrivacyEvent item in activity.Permissions)
                timeline.Children.Add(Paragraph(
                    $"{item.Time:HH:mm}   {item.Host}   ·   {item.Kind}   ·   {item.Decision}"));
        }
    }

    private string TorStatus()
    {
        if (session.TorVerifiedAt is not { } verified)
            return session.OwnsTor
                ? "Eigener Tor-Client · Verbindung wartet auf Prüfung."
                : $"Verbindung über 127.0.0.1:{session.NetworkSettings.TorPort} wartet auf Prüfung.";
        return $"Tor-Exit um {verified:HH:mm:ss} bestätigt · SOCKS5 auf 127.0.0.1:{session.NetworkSettings.TorPort}";
    }

    /// <summary>
    /// Runs the session's Tor check and reports its progress and result in the status line.
    /// </summary>
    internal async Task CheckTorAsync()
    {
        Button? button = torCheckButton;
        // A disabled button means a check is already running, so a second call returns without
        // starting another.
        if (button is null || !button.IsEnabled) return;

        button.IsEnabled = false;
        if (networkStatus is not null)
            networkStatus.Text = session.OwnsTor
                ? "Tor baut einen Circuit auf. Anschließend wird der Exit geprüft …"
                : "Tor-Exit wird über check.torproject.org geprüft …";
        try
        {
            await session.CheckTorAsync();
            // On success the status is rebuilt from TorStatus, which now reflects the session's
            // verification state.
            if (networkStatus is not null) networkStatus.Text = TorStatus();
        }
        catch (Exception error) when (error is InvalidOperationException or IOException
            or System.Runtime.InteropServices.COMException
            or Microsoft.Web.WebView2.Core.WebView2RuntimeNotFoundException
            or UnauthorizedAccessException)
        {
            if (networkStatus is not null)
                networkStatus.Text = error is PrivacyNetworkException
                    or EncryptedWebStorageException
                    ? error.Message : "Die Tor-Verbindung konnte nicht geprüft werden.";
        }
        finally { button.IsEnabled = true; }
    }

    /// <summary>
    /// Appends a heading and a new card, then points container at that card, so later Line and
    /// Switch calls fill it.
    /// </summary>
    private void Section(string title)
    {
        body.Children.Add(SettingsLayout.Section(title));
        container = new StackPanel();
        body.Children.Add(SettingsLayout.Card(container));
    }

    /// <summary>
    /// Static because it only builds a muted 13-point label with vertical spacing.
    /// </summary>
    private static TextBlock Paragraph(string text)
    {
        TextBlock line = SettingsLayout.Label(text, 13, "Muted");
        line.Margin = new Thickness(0, 3, 0, 3);
        return line;
    }

    /// <summary>
    /// Adds a paragraph to the current card.
    /// </summary>
    private void Line(string text)
    {
        container.Children.Add(Paragraph(text));
    }

    private void Switch(string name, bool current,
        Action<bool> update)
    {
        // A divider is added only when the card already has a child, so the first entry of each
        // card has none.
        if (container.Children.Count > 0)
            container.Children.Add(SettingsLayout.Divider());
        container.Children.Add(SettingsLayout.Switch(name, "", current, update));
    }

    /// <summary>
    /// Wraps SettingsLayout.Button with page-specific spacing and raised surface and border
    /// resources.
    /// </summary>
    private static Button Button(string title, Action action)
    {
        Button button = SettingsLayout.Button(title, action);
        button.Margin = new Thickness(0, 5, 6, 4);
        button.SetResourceReference(BackgroundProperty, "UiRaised");
        button.SetResourceReference(BorderBrushProperty, "UiLine");
        return button;
    }
}

/// <summary>
/// Shared factories for settings pages; colors are passed as resource keys and applied as resource
/// references, so they follow theme changes.
/// </summary>
internal static class SettingsLayout
{
    /// <summary>
    /// These constants are resource keys, not colors.
    /// </summary>
    internal const string Primary = "Text";
    internal const string Secondary = "Muted";
    internal const string Accent = "DesignAccentInk";

    internal static StackPanel Body() => new() {
        MaxWidth = 900, Margin = new Thickness(34, 24, 34, 40),
    };

    internal static TextBlock Label(string value, double size = 14,
        string color = Primary, FontWeight? weight = null)
    {
        TextBlock label = new()
        {
            Text = value, FontSize = size, FontWeight = weight ?? FontWeights.Normal,
            TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center,
        };
        label.SetResourceReference(TextBlock.ForegroundProperty, color);
        return label;
    }

    /// <summary>
    /// If detail is empty, the heading carries the bottom spacing; otherwise the description does.
    /// </summary>
    internal static void Header(Panel body, string title, string detail, Action goBack)
    {
        Button back = Button("Zurück zum Tab", goBack, "back", false);
        back.Margin = new Thickness(-6, 0, 0, 11);
        back.Padding = new Thickness(6, 4, 8, 4);
        body.Children.Add(back);
        TextBlock heading = Label(title, 32, Primary, FontWeights.SemiBold);
        // Level 1 heading for assistive technology; Section headings use level 2.
        AutomationProperties.SetHeadingLevel(heading, AutomationHeadingLevel.Level1);
        body.Children.Add(heading);
        if (detail.Length == 0)
        {
            heading.Margin = new Thickness(0, 0, 0, 11);
            return;
        }
        TextBlock description = Label(detail, 14, Secondary);
        description.Margin = new Thickness(0, 4, 0, 17);
        body.Children.Add(description);
    }

    internal static TextBlock Section(string title)
    {
        TextBlock heading = Label(title, 17, Primary, FontWeights.SemiBold);
        heading.Margin = new Thickness(0, 17, 0, 9);
        AutomationProperties.SetHeadingLevel(heading, AutomationHeadingLevel.Level2);
        return heading;
    }

    internal static Border Card(UIElement content)
    {
        Border card = new()
        {
            Child = content, CornerRadius = new CornerRadius(12),
            BorderThickness = new Thickness(1), Padding = new Thickness(18, 12, 18, 12),
            Margin = new Thickness(0, 0, 0, 5),
        };
        card.SetResourceReference(Border.BackgroundProperty, "UiSurface");
        card.SetResourceReference(Border.BorderBrushProperty, "UiLine");
        return card;
    }

    internal static Border Divider()
    {
        Border divider = new()
        {
            Height = 1, Margin = new Thickness(0, 8, 0, 8),
        };
        divider.SetResourceReference(Border.BackgroundProperty, "UiLine");
        return divider;
    }

    /// <summary>
    /// Places right in an auto-width column beside left, which takes the remaining width.
    /// </summary>
    internal static Grid Pair(FrameworkElement left, FrameworkElement right)
    {
        Grid grid = new() {
            ColumnDefinitions = {
                new ColumnDefinition(), new ColumnDefinition { Width = GridLength.Auto },
            }
        };

        left.VerticalAlignment = right.VerticalAlignment = VerticalAlignment.Center;
        right.Margin = new Thickness(14, 0, 0, 0);
        Grid.SetColumn(right, 1);
        grid.Children.Add(left);
        grid.Children.Add(right);
        return grid;
    }

    internal static StackPanel Description(string title, string detail)
    {
        StackPanel panel = new();
        panel.Children.Add(Label(title, 14, Primary, FontWeights.SemiBold));
        // The subtitle is left out when detail is empty.
        if (detail.Length > 0)
        {
            TextBlock subtitle = Label(detail, 12.5, Secondary);
            subtitle.Margin = new Thickness(0, 3, 0, 0);
            panel.Children.Add(subtitle);
        }
        return panel;
    }

    /// <summary>
    /// Sets the glyph's ink through a resource reference to the given key, by default the accent
    /// color.
    /// </summary>
    internal static Glyph Icon(string kind, int size,
        string color = Accent)
    {
        Glyph glyph = new() {
            Kind = kind, Width = size, Height = size,
            VerticalAlignment = VerticalAlignment.Center,
        };
        glyph.SetResourceReference(Glyph.InkProperty, color);
        return glyph;
    }

    /// <summary>
    /// Places an 18-pixel icon on a 34-pixel raised tile to the left of a title and detail block.
    /// </summary>
    internal static Grid IconRow(string icon, string title, string detail)
    {
        Grid grid = new() {
            ColumnDefinitions = {
                new ColumnDefinition { Width = GridLength.Auto },
                new ColumnDefinition(),
            }
        };
        Border mark = new() {
            Width = 34, Height = 34, CornerRadius = new CornerRadius(8),
            Child = Icon(icon, 18), VerticalAlignment = VerticalAlignment.Center,
        };
        mark.SetResourceReference(Border.BackgroundProperty, "UiRaised");
        StackPanel text = Description(title, detail);
        text.Margin = new Thickness(12, 0, 0, 0);
        Grid.SetColumn(text, 1);
        grid.Children.Add(mark);
        grid.Children.Add(text);
        return grid;
    }

    /// <summary>
    /// The title serves as content, tooltip and automation name. With an icon, the content becomes
    /// a horizontal panel holding the glyph and, unless iconOnly, a text label.
    /// </summary>
    internal static Button Button(string title, Action action, string? icon = null,
        bool iconOnly = false)
    {
        Button button = new() {
            Content = title, ToolTip = title, MinHeight = 32,
            HorizontalAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(10, 5, 10, 5),
        };
        button.SetResourceReference(FrameworkElement.StyleProperty, "ShellButton");
        AutomationProperties.SetName(button, title);
        if (icon is not null)
        {
            StackPanel content = new() { Orientation = Orientation.Horizontal };
            content.Children.Add(new Glyph {
                Kind = icon, Width = 16, Height = 16,
                VerticalAlignment = VerticalAlignment.Center,
            });
            if (!iconOnly)
            {
                TextBlock label = Label(title, 13);
                // Removes the foreground reference that Label set, so the text uses the button's
                // own foreground.
                label.ClearValue(TextBlock.ForegroundProperty);
                label.Margin = new Thickness(7, 0, 0, 0);
                content.Children.Add(label);
            }
            button.Content = content;
        }
        button.Click += (_, _) => action();
        return button;
    }

    /// <summary>
    /// IsChecked is set in the initializer before the handlers are attached, so creating the switch
    /// never calls update; only later user changes do.
    /// </summary>
    internal static CheckBox Switch(string name, string detail, bool current,
        Action<bool> update)
    {
        CheckBox toggle = new() {
            Content = Description(name, detail),
            IsChecked = current, MinHeight = 36,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Center,
        };
        AutomationProperties.SetName(toggle, name);
        // PrivacyCenter always passes an empty detail, so its switches get empty help text.
        AutomationProperties.SetHelpText(toggle, detail);
        toggle.Checked += (_, _) => update(true);
        toggle.Unchecked += (_, _) => update(false);
        return toggle;
    }
}
