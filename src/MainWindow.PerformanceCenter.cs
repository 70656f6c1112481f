using System.Windows;
using System.Windows.Controls;
using ComboBox = System.Windows.Controls.ComboBox;
using Microsoft.Web.WebView2.Wpf;

namespace Cylenor;

public partial class MainWindow
{
    /// <summary>
    /// Puts the resource-saving switches into section, wires the sleep timeout and lists every tab
    /// with a status label. labels maps each tab to its status text so single rows can be updated
    /// later.
    /// </summary>
    private void RefreshPerformanceCenter(
        PerformanceOptions options,
        StackPanel section,
        ComboBox timeout,
        Dictionary<Tab, TextBlock> labels,
        StackPanel list,
        TextBlock result)
    {
        void Update(Tab tab)
        {
            // A tab opened after the last Rebuild has no row yet, so it is skipped.
            if (!labels.TryGetValue(tab, out var label)) return;

            // A tab without a view has no live state, so the text depends on whether it shows the
            // start page.
            var state = tab.View?.PerformanceState
                ?? (tab.AtHome ? "Startseite" : "Lädt beim Öffnen");
            label.Text = (tab.HasDuplicate ? "Mehrfach geöffnet · " : "") + state;
        }

        // The delegate is kept in a variable so Unloaded can compare it by reference.
        // performanceUpdate is cleared only if it still holds this page's callback, because a
        // newer page may have replaced it.
        Action<Tab> update = Update;
        list.Loaded += (_, _) => performanceUpdate = update;
        list.Unloaded += (_, _) =>
        {
            if (performanceUpdate == update) performanceUpdate = null;
        };

        void SaveAndRefresh()
        {
            // Nothing is saved while restoring is set.
            if (!restoring) store.SaveSoon();

            RefreshFloatingCleaner();
            foreach (var tab in tabs)
            {
                // A prewarmed tab keeps its view only if smart preloading is on and the device is
                // online. If content preloading is off and a content preload was already
                // attempted, the view is released too.
                if (tab.Prewarmed && (!options.SmartPreloading || !Online() ||
                    (tab.ContentPreloadAttempted && !options.PreloadWebContent)))
                    ReleaseWebView(tab);
                else
                    tab.View?.RefreshPerformance();
            }
        }

        void Switch(string name, string detail, bool current, Action<bool> update)
        {
            // A divider goes only between switches, never above the first one.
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
            // SelectedItem is ignored unless it is an int, so a null selection leaves the option
            // unchanged.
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
                // The warm-up starts only when the switch is turned on and is not awaited. Turning
                // the switch off starts nothing.
                if (value) _ = WarmUpStartupCacheAsync();
            });
        Switch("Low Bandwidth", "Reduziert Hover- und Hintergrundlast.", options.LowBandwidth,
            value => options.LowBandwidth = value);
        Switch("Duplicate Detection", "Erkennt gleichzeitig geöffnete Seiten.", options.DuplicateDetection,
            value => options.DuplicateDetection = value);

        async void CleanNow()
        {
            var sleeping = 0;
            // The active tab and home tabs are skipped. ToArray takes a snapshot because the tab
            // list can change during each await.
            foreach (var tab in tabs.Where(item => item != activeTab && !ReferenceEquals(item, activeTab)
                && !IsHome(item)).ToArray())
            {
                // Only tabs whose view reports that it went to sleep are counted. Tabs without a
                // view are skipped.
                if (tab.View is { } view && await view.SleepNowAsync()) sleeping++;
            }
            result.Text = sleeping + (sleeping == 1 ? " Hintergrundtab ruht." : " Hintergrundtabs ruhen.");
            // Rows are rebuilt so their labels show the new sleep states.
            Rebuild();
        }

        void Rebuild()
        {
            // Labels are cleared first, so Update finds no stale row for a tab that has been
            // closed.
            labels.Clear();
            list.Children.Clear();
            foreach (var tab in tabs)
            {
                var open = FeaturePage.ActionButton(tab.Title, () => SelectTab(tab));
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
                        // The page is reopened so the rows and duplicate flags reflect the closed
                        // tab.
                        OpenPerformanceCenter();
                    }));
                list.Children.Add(actions);
            }
        }

        Rebuild();
    }
}
