using System.Windows;

namespace Cylenor;

public partial class MainWindow
{
    private void SelectFirstTabWhenLoaded(Tab first)
    {
        // Runs after the window has loaded, so layout exists before the first tab is selected.
        // startingUp is cleared before the tab index is refreshed.
        Loaded += (_, _) =>
        {
            ApplyInitialLayout();
            SelectTab(first);
            startingUp = false;
            RefreshTabIndex();
            RefreshFloatingCleaner();
            _ = WarmUpStartupCacheAsync();
        };
    }
}
