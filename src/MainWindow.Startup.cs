using System.Windows;

namespace Cylenor;

public partial class MainWindow
{
    private void SelectFirstTabWhenLoaded(Tab first)
    {
        // Runs after the window has loaded, so layout exists before the first tab is selected.
        // _startingUp is cleared before the tab index is refreshed.
        Loaded += (_, _) =>
        {
            ApplyInitialLayout();
            ActivateTab(first);
            _startingUp = false;
            SaveSession();
            UpdateDuplicateMarkers();
            _ = WarmUpBrowserEnvironment();
        };
    }

    private void ApplyInitialLayout()
    {
        // AddTab skips the strip sizing while _startingUp is set, so it runs once here.
        SizeTabs();
    }
}
