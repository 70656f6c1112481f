/*
 * Builds the performance settings page and keeps it in step with the open tabs.
 * OpenPerformanceCenter lays out the groups and the timeout picker, then passes them to
 * RefreshPerformanceCenter, which adds the switches, the clean-up button and the tab list. Each
 * switch or timeout change writes into the shared PerformanceOptions object, schedules a save
 * unless starting up, and reapplies the options to every tab, which disposes prewarmed views the
 * options no longer allow. While the list is loaded, this page's label updater is exposed through
 * _performanceUpdate.
 */
using System.Windows;
using System.Windows.Controls;
using System.Net.NetworkInformation;
using Microsoft.Web.WebView2.Wpf;

namespace Cylenor;

public partial class MainWindow
{
    /// <summary>
    /// Builds the "Leistung und Tabs" page: the switch section, the sleep timeout, the result line
    /// and the tab list, which RefreshPerformanceCenter fills.
    /// </summary>
    private void OpenPerformanceCenter()
    {
        var page = new FeaturePage("Leistung und Tabs");
        var options = _settings.Performance;
        var section = FeaturePage.Group(page.Body, "Ressourcen sparen");
        var result = FeaturePage.Text("", 14);
        page.Body.Children.Add(result);
        // The saved value is listed even when it is not one of the offered steps, so it is selected.
        var timeout = new ComboBox { MinWidth = 160, HorizontalAlignment = HorizontalAlignment.Left, ItemStringFormat = "{0} Minuten" };
        // The steps are merged with the saved value, without duplicates, in ascending order: a
        // saved 20 gives 5, 10, 15, 20, 30, 60, while a saved 10 adds nothing and the five steps
        // stay.
        foreach (var minutes in new[] { 5, 10, 15, 30, 60 }.Append(options.SleepAfterMinutes).Distinct().Order())
            timeout.Items.Add(minutes);
        // Selected before RefreshPerformanceCenter hooks SelectionChanged, so opening saves nothing.
        timeout.SelectedItem = options.SleepAfterMinutes;
        var sleep = FeaturePage.Group(page.Body, "Tab-Ruhezeit");
        sleep.Children.Add(FeaturePage.Text("Hintergrundtabs ruhen nach", 14));
        sleep.Children.Add(timeout);
        var list = FeaturePage.Group(page.Body, "Geöffnete Tabs");
        // A new, empty label map is made each time the page opens, so labels from an earlier page
        // are never updated.
        RefreshPerformanceCenter(options, section, timeout, new Dictionary<Tab, TextBlock>(), list, result);
        ShowPanel("leistung", page);
    }

    /// <summary>The device counts as online while any network connection is available.</summary>
    private static bool Online() => NetworkInterface.GetIsNetworkAvailable();

    private void RefreshPerformanceCenter(
        PerformanceOptions options,
        StackPanel section,
        ComboBox timeout,
        Dictionary<Tab, TextBlock> labels,
        StackPanel list,
        TextBlock result)
    {
        // Tabs without a label in the current list are ignored. The view's own state wins; without
        // a view the text depends on AtHome. For example, a duplicate tab with no view that is not
        // at home shows "Mehrfach geöffnet · Lädt beim Öffnen".
        void Update(Tab tab)
        {
            if (!labels.TryGetValue(tab, out var label)) return;

            var state = tab.View?.PerformanceState
                ?? (tab.AtHome ? "Startseite" : "Lädt beim Öffnen");
            label.Text = (tab.HasDuplicate ? "Mehrfach geöffnet · " : "") + state;
        }

        // The delegate is kept in a variable so Unloaded can compare it by reference.
        // _performanceUpdate is cleared only if it still holds this page's callback, because a
        // newer page may have replaced it.
        Action<Tab> update = Update;
        list.Loaded += (_, _) => _performanceUpdate = update;
        list.Unloaded += (_, _) =>
        {
            if (_performanceUpdate == update) _performanceUpdate = null;
        };

        void SaveAndRefresh()
        {
            // Nothing is saved while _startingUp is set.
            if (!_startingUp) _store.SaveSoon();

            UpdateDuplicateMarkers();
            foreach (var tab in _tabs)
            {
                // A prewarmed view is disposed when preloading is off, when the device is offline,
                // or when its content preload was already tried and content preloading is now off.
                // Any other tab with a view only recomputes its state.
                if (tab.Prewarmed && (!options.SmartPreloading || !Online() ||
                    (tab.ContentPreloadAttempted && !options.PreloadWebContent)))
                    DisposeView(tab);
                else
                    tab.View?.RefreshPerformance();
            }
        }

        // A divider goes in only before the second and later entries, so the section never starts
        // with one. Each toggle stores the value first, then saves and reapplies.
        void Switch(string name, string detail, bool current, Action<bool> update)
        {
            if (section.Children.Count > 0)
                section.Children.Add(SettingsLayout.Divider());
            section.Children.Add(SettingsLayout.Switch(name, detail, current, value =>
            {
                update(value);
                SaveAndRefresh();
            }));
        }

        Switch("Smart Tab Sleep", "Pausiert inaktive Hintergrundtabs automatisch.", options.SmartTabSleep,
            value => options.SmartTabSleep = value);

        timeout.SelectionChanged += (_, _) =>
        {
            // Only int items are accepted, and the handler is attached after the initial
            // selection.
            if (timeout.SelectedItem is int minutes)
            {
                options.SleepAfterMinutes = minutes;
                SaveAndRefresh();
            }
        };
        Switch("RAM Saver", "Nicht genutzte Renderer schneller zurückhalten.", options.RamSaver,
            value => options.RamSaver = value);
        Switch("Background Limiter", "Lässt nur aktuelle Aufgaben im Vordergrund zu.", options.BackgroundLimiter,
            value => options.BackgroundLimiter = value);
        Switch("Adaptive Performance", "Schont stark belastete Geräte stärker.", options.AdaptivePerformance,
            value => options.AdaptivePerformance = value);
        Switch("Smart Page Preloading", "Wärmt Tabs nur bei verlässlich stabiler Verbindung vorsichtig auf.",
            options.SmartPreloading, value => options.SmartPreloading = value);
        Switch("Vorgeschlagene Inhalte vorbereiten",
            "Lädt noch keine Bilder oder Medien. Sparsamer, aber das Laden beim Öffnen ist langsamer.",
            options.PreloadWebContent, value => options.PreloadWebContent = value);
        Switch("Startup Boost", "Bereitet die Vorschlagseite für den nächsten Start vor.", options.StartupBoost,
            value =>
            {
                options.StartupBoost = value;
                // The warm-up runs without being awaited when the switch is turned on; turning it
                // off starts nothing.
                if (value) _ = WarmUpBrowserEnvironment();
            });
        Switch("Low Bandwidth", "Reduziert Hover- und Hintergrundlast.", options.LowBandwidth,
            value => options.LowBandwidth = value);
        Switch("Duplicate Detection", "Erkennt gleichzeitig geöffnete Seiten.", options.DuplicateDetection,
            value => options.DuplicateDetection = value);

        // Runs as a button handler. It loops over a copy of the tab list, so changes to _tabs
        // during the awaits do not affect the loop. The active tab and tabs at home are skipped,
        // and only tabs whose SleepNowAsync returns true are counted; 1 gives the singular text.
        // The list is then rebuilt to show the new states.
        async void CleanNow()
        {
            var sleeping = 0;
            foreach (var tab in _tabs.Where(item => item != _tab && !item.AtHome).ToArray())
            {
                if (tab.View is { } view && await view.SleepNowAsync()) sleeping++;
            }
            result.Text = sleeping + (sleeping == 1 ? " Hintergrundtab ruht." : " Hintergrundtabs ruhen.");
            Rebuild();
        }
        // This divider separates the button from the switches above it.
        section.Children.Add(SettingsLayout.Divider());
        section.Children.Add(FeaturePage.ActionButton("Jetzt aufräumen", CleanNow));

        // Clears the labels together with the list, so a label exists only for a tab that is shown
        // in the current list. Each tab gets a button that activates it and a state line filled
        // through Update.
        void Rebuild()
        {
            labels.Clear();
            list.Children.Clear();
            foreach (var tab in _tabs)
            {
                var open = FeaturePage.ActionButton(tab.Title, () => ActivateTab(tab));
                var state = FeaturePage.Text("", 12);
                labels[tab] = state;
                Update(tab);
                var actions = FeaturePage.Actions(open, state);
                if (tab.HasDuplicate)
                    actions.Children.Add(FeaturePage.ActionButton("Diesen Tab schließen", () =>
                    {
                        if (!BrowserDialog.Confirm(this, "Doppelten Tab schließen?", tab.Title, "Tab schließen",
                            "Abbrechen", "layers")) return;
                        CloseTab(tab);
                        // The page is reopened after the close, which builds a fresh list without
                        // the closed tab.
                        OpenPerformanceCenter();
                    }));
                list.Children.Add(actions);
            }
        }

        // Fills the tab list once when the page is built.
        Rebuild();
    }
}
