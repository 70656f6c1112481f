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
            RefreshTabIndex();
            RefreshFloatingCleaner();
            _ = WarmUpBrowserEnvironment();
        };
    }

    private void ApplyInitialLayout()
    {
        // AddTab skips the strip sizing while _startingUp is set, so it runs once here.
        SizeTabs();
    }

    private void RefreshTabIndex()
    {
        // Stores the tab list and the current tab's index in the session.
        SaveSession();
    }

    private void RefreshFloatingCleaner()
    {
        // Brings the duplicate markers in line with the tabs and the Duplicate Detection switch.
        UpdateDuplicateMarkers();
    }
}
