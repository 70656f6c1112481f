/*
 * Holds the window's site-data clearing, the cookie cleanup run before closing, the preloading of
 * hovered tabs and the refresh of shortcut icons, plus a modal dialog that asks for a backup
 * password. Each async step checks the window's shared state again after every await (_closing,
 * _clearingSiteData, tab.View, the active tab), because tabs can close or change while it waits.
 * The password dialog hands its password to the caller as a char array and clears every other copy
 * it made.
 */
using Microsoft.Web.WebView2.Core;
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;

namespace Cylenor;

public partial class MainWindow : Window
{
    /// <summary>
    /// Runs only in a normal window and never twice at once. Cancelling the confirmation changes
    /// nothing.
    /// </summary>
    private async void ClearSiteData()
    {
        if (_isPrivate || _clearingSiteData)
            return;
        if (!BrowserDialog.Confirm(this, "Website-Daten löschen?",
            "Cylenor schließt alle normalen Tabs und löscht Cookies, Cache, Website-Berechtigungen und Verlauf. Du wirst auf Websites abgemeldet. Lesezeichen und Filterregeln bleiben verfügbar.",
            "Daten löschen", "Abbrechen", "trash"))
            return;
        // The flag and the disabled window keep other handlers and user input away while tabs are
        // torn down and the await runs.
        _clearingSiteData = true;
        IsEnabled = false;
        try
        {
            try
            {
                // Every view is disposed before the session data is cleared, and one fresh empty
                // tab is added so the window always has a tab to show.
                foreach (Tab tab in _tabs)
                    DisposeView(tab);
                _tabs.Clear();
                TabRows.Children.Clear();
                _closedTabs.Clear();
                _openedTabs.Clear();
                ActivateTab(AddTab(null, null));
                // The store is flushed before the slow session clear starts.
                _store.Flush();
                await _session.ClearSiteDataAsync(new WindowInteropHelper(this).Handle);
                BrowserDialog.Inform(this, "Website-Daten gelöscht",
                    "Alle normalen Tabs wurden geschlossen und die Website-Daten gelöscht.", "check");
            }
            catch (Exception ex)
            {
                // Reached when the tab teardown or the session clear fails; the tab lists were
                // cleared before the session call, so the message says the tabs are closed either
                // way.
                BrowserDialog.Inform(this, "Website-Daten löschen",
                    "Die Tabs wurden geschlossen. Die Website-Daten konnten nicht vollständig gelöscht werden.\n\n" + ex.Message,
                    "shield");
            }
        }
        finally
        {
            IsEnabled = true;
            _clearingSiteData = false;
            // Addresses kept in _queuedAddresses are opened in new tabs once clearing ends,
            // whether or not it failed, and the queue is then emptied.
            foreach (string address in _queuedAddresses)
                OpenAddressInNewTab(address);
            _queuedAddresses.Clear();
        }
    }

    /// <summary>
    /// The callback passed to ClearCookiesOnExitAsync disposes all tab views. Any exception just
    /// marks the cleanup as failed.
    /// </summary>
    private async Task CloseAfterCookieCleanupAsync()
    {
        bool failed = false;
        try
        {
            await _session.ClearCookiesOnExitAsync(() =>
            {
                foreach (Tab tab in _tabs)
                    DisposeView(tab);
            });
        }
        catch (Exception)
        {
            failed = true;
        }
        if (failed)
        {
            await Task.Yield();
            // If no cleanup is pending for a later run, the close is cancelled and the window made
            // usable again. If one is pending, the window still closes and the user is told that
            // cleanup will be retried.
            if (!_session.HasPendingCookieCleanup)
            {
                _closing = false;
                IsEnabled = true;
                BrowserDialog.Inform(this, "Cookies beim Beenden",
                    "Die Cookie-Löschung konnte nicht gestartet werden. Prüfe den Schreibzugriff auf den Profilordner und schließe das Fenster erneut.",
                    "shield");
                ResumeAfterCancelledClose();
                return;
            }
            BrowserDialog.Inform(this, "Cookies beim Beenden",
                "Die Cookie-Löschung wird vor dem nächsten normalen Websitebesuch erneut versucht.", "shield");
        }
        // Yields once to the dispatcher before disposing the session, and sets _closeAllowed
        // before calling Close() again.
        await Task.Yield();
        _session.Dispose();
        _closeAllowed = true;
        Close();
    }

    private void ResumeAfterCancelledClose()
    {
        // While _closing was set, tab events, chrome updates and session saves were skipped, so
        // the current tab is shown and the session saved again.
        ShowSelected();
        SaveSession();
    }

    /// <summary>
    /// Works in two stages. After 350 ms of hover it warms a renderer for the tab; after 750 ms
    /// more it may load the page itself. Each wait is followed by a full recheck, because the mouse
    /// may have left, the tab may be active or closed, or the settings may have changed.
    /// </summary>
    private async void PreloadHoveredTab(Tab tab)
    {
        if (!_settings.Performance.SmartPreloading || tab.AtHome || tab == _tab
            || !CanRunBackgroundWork() || tab.View != null && !tab.Prewarmed)
            return;
        await Task.Delay(350);
        if (!_settings.Performance.SmartPreloading || !tab.Row.IsMouseOver || tab.AtHome
            || tab.View != null && !tab.Prewarmed || tab == _tab || !_tabs.Contains(tab)
            || !CanRunBackgroundWork())
            return;
        // Disposes every other prewarmed view, so at most one tab holds a preloaded view.
        foreach (Tab other in _tabs.Where(other => other != tab && other.Prewarmed).ToArray())
            DisposeView(other);
        BrowserView? view = tab.View;
        if (view == null)
        {
            // A view made here is marked Prewarmed and stays collapsed until the tab is shown.
            tab.Prewarmed = true;
            view = CreateView(tab);
            view.Visibility = Visibility.Collapsed;
        }
        await view.WarmRendererAsync();
        // Content preloading runs at most once per tab, since ContentPreloadAttempted is never
        // reset here.
        if (!_settings.Performance.PreloadWebContent || tab.ContentPreloadAttempted || !tab.Prewarmed)
            return;
        await Task.Delay(750);
        // Content is loaded only while the window is active, battery saver is off and the address
        // is a public reading address. The network must also be unmetered, unless the address is
        // loopback.
        if (!IsActive || !tab.Row.IsMouseOver || tab.View != view || !tab.Prewarmed
            || tab.ContentPreloadAttempted || !_settings.Performance.PreloadWebContent
            || !_settings.Performance.SmartPreloading || !CanRunBackgroundWork()
            || PerformanceConditions.Current().BatterySaver
            || !Uri.TryCreate(tab.Url, UriKind.Absolute, out Uri? address)
            || !PerformancePreloading.IsPublicReadingAddress(address)
            || !address.IsLoopback && !PerformancePreloading.NetworkUnmetered())
            return;
        tab.ContentPreloadAttempted = true;
        view.StartPreparedContent(address);
    }

    /// <summary>
    /// Creates the browser environment early when StartupBoost is on; the listed runtime, I/O and
    /// access failures are ignored so that startup carries on.
    /// </summary>
    private async Task WarmUpBrowserEnvironment()
    {
        if (!_settings.Performance.StartupBoost || !CanRunBackgroundWork())
            return;
        try
        {
            await _session.GetEnvironmentAsync();
        }
        catch (Exception ex) when (ex is COMException or InvalidOperationException or IOException
            or UnauthorizedAccessException or NotSupportedException or DllNotFoundException
            or WebView2RuntimeNotFoundException)
        {
        }
    }

    /// <summary>
    /// Updates the icon of every shortcut whose URL equals the loaded page or its initial address.
    /// If nothing matches, it returns before any favicon is read.
    /// </summary>
    private async void RefreshShortcutIcons(Tab tab, BrowserView view, Uri page, Uri? initial)
    {
        if (_closing || _clearingSiteData || tab.AtHome || tab.View != view)
            return;
        Bookmark[] matches = _store.Shortcuts.Where(shortcut =>
            Uri.TryCreate(shortcut.Url, UriKind.Absolute, out Uri? address)
            && (address.Equals(page) || address.Equals(initial))).ToArray();
        if (matches.Length == 0)
            return;
        using MemoryStream? icon = await view.ReadPageFaviconAsync(page);
        // Checked again after the favicon read, because the tab may have gone home, changed view
        // or the window may be closing by then.
        if (icon == null || _closing || _clearingSiteData || tab.AtHome || tab.View != view)
            return;
        try
        {
            string? image = ShortcutIcon.NormalizeImage(icon);
            // Images that cannot be normalized or that exceed ShortcutIcon.MaxSavedChars are
            // dropped, and the shortcut keeps its old icon.
            if (image == null || image.Length > ShortcutIcon.MaxSavedChars)
                return;
            foreach (Bookmark bookmark in matches)
                _homeView.UpdateShortcutIcon(bookmark, image);
        }
        catch (Exception ex) when (ShortcutIcon.IsImageError(ex))
        {
        }
    }
}

/// <summary>
/// A modal, borderless dialog that asks for a backup password once, or twice when creating, and
/// returns it as a char array. The caller then owns that array and should clear it after use.
/// </summary>
internal sealed class BackupPasswordDialog : Window
{
    private readonly PasswordBox password;
    private readonly PasswordBox confirmation;
    /// <summary>
    /// Set only after every check in Approve has passed; any other value Approve reads is cleared
    /// before Approve returns.
    /// </summary>
    private char[]? result;

    internal static char[]? Ask(Window owner, bool creating)
    {
        BackupPasswordDialog dialog = new(owner, creating);
        bool? approved = dialog.ShowDialog();
        // Returns null when the dialog was cancelled or closed without approval.
        return approved == true ? dialog.result : null;
    }

    private BackupPasswordDialog(Window owner, bool creating)
    {
        password = new PasswordBox();
        confirmation = new PasswordBox();
        Title = creating ? "Sicherung verschlüsseln" : "Sicherung entsperren";
        Owner = owner;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        ResizeMode = ResizeMode.NoResize;
        SizeToContent = SizeToContent.Height;
        // Capped to the work area so the dialog fits on small screens.
        Width = Math.Min(450, SystemParameters.WorkArea.Width);
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        UseLayoutRounding = true;
        // Merges the owner's resources so the "UiSurface" and "UiLine" resource references below
        // resolve.
        Resources.MergedDictionaries.Add(owner.Resources);
        AutomationProperties.SetName(this, Title);
        AutomationProperties.SetAutomationId(this, "CylenorBackupPassword");
        KeyboardNavigation.SetTabNavigation(this, KeyboardNavigationMode.Cycle);

        StackPanel body = new();
        Border border = new()
        {
            Margin = new Thickness(8), Padding = new Thickness(20),
            CornerRadius = new CornerRadius(14), BorderThickness = new Thickness(1),
            Child = body
        };
        border.SetResourceReference(Border.BackgroundProperty, "UiSurface");
        border.SetResourceReference(Border.BorderBrushProperty, "UiLine");
        Content = border;

        TextBlock heading = FeaturePage.Text(Title, 20);
        heading.FontWeight = FontWeights.SemiBold;
        // With WindowStyle.None there is no title bar, so dragging the heading moves the window.
        heading.MouseLeftButtonDown += (_, eventArgs) =>
        {
            if (eventArgs.LeftButton == MouseButtonState.Pressed)
                DragMove();
        };
        body.Children.Add(heading);
        body.Children.Add(FeaturePage.Text(creating
            ? "Wähle ein Passwort mit mindestens 12 Zeichen. Damit kannst du die Sicherung auch auf einem anderen PC öffnen."
            : "Gib das Passwort ein, mit dem diese Sicherung erstellt wurde.", 14));
        AddField("", password);
        if (creating)
            AddField("", confirmation);
        // A polite live region, so screen readers announce each error text set by Approve.
        TextBlock error = FeaturePage.Text("", 14);
        AutomationProperties.SetLiveSetting(error, AutomationLiveSetting.Polite);
        body.Children.Add(error);

        Button cancelButton = FeaturePage.ActionButton("Abbrechen",
            () => DialogResult = false);
        cancelButton.IsCancel = true;
        Button approveButton = FeaturePage.ActionButton(creating ? "Verschlüsseln"
            : "Entsperren", Approve);
        approveButton.IsDefault = true;
        WrapPanel actions = FeaturePage.Actions(cancelButton, approveButton);
        actions.Margin = new Thickness(0, 10, 0, 0);
        actions.HorizontalAlignment = HorizontalAlignment.Right;
        body.Children.Add(actions);

        Loaded += (_, _) => password.Focus();
        // Clears both boxes when the dialog closes, whatever the result.
        Closed += (_, _) =>
        {
            password.Clear();
            confirmation.Clear();
        };

        void AddField(string name, PasswordBox box)
        {
            body.Children.Add(FeaturePage.Text(name, 14));
            box.MinHeight = 34;
            box.Padding = new Thickness(9, 4, 9, 4);
            AutomationProperties.SetName(box, name);
            body.Children.Add(box);
        }

        void Approve()
        {
            // An empty entry, a new password that fails ValidNewPassword, or a confirmation that
            // differs leaves the dialog open with an error and the focus on the box to fix.
            char[] value = Secret(password);
            try
            {
                if (value.Length == 0)
                {
                    error.Text = "Gib ein Passwort ein.";
                    password.Focus();
                    return;
                }
                if (creating)
                {
                    if (!PortableBackup.ValidNewPassword(value))
                    {
                        error.Text = "Verwende ein Passwort mit mindestens 12 Zeichen.";
                        password.Focus();
                        return;
                    }
                    char[] repeated = Secret(confirmation);
                    try
                    {
                        if (!value.AsSpan().SequenceEqual(repeated))
                        {
                            error.Text = "Die Passwörter stimmen nicht überein.";
                            confirmation.SelectAll();
                            confirmation.Focus();
                            return;
                        }
                    }
                    finally
                    {
                        // The confirmation copy is always cleared, whether or not it matched.
                        Array.Clear(repeated);
                    }
                }
                result = value;
                DialogResult = true;
            }
            finally
            {
                // Clears the entered password unless it was handed out as the result.
                if (result is null)
                    Array.Clear(value);
            }
        }
    }

    /// <summary>
    /// Copies the SecureString into a managed char array through an unmanaged buffer, which is
    /// zeroed and freed even if the copy throws.
    /// </summary>
    private static char[] Secret(PasswordBox box)
    {
        using System.Security.SecureString secure = box.SecurePassword;
        char[] value = new char[secure.Length];
        IntPtr unmanaged = Marshal.SecureStringToGlobalAllocUnicode(secure);
        try
        {
            Marshal.Copy(unmanaged, value, 0, value.Length);
        }
        finally
        {
            Marshal.ZeroFreeGlobalAllocUnicode(unmanaged);
        }
        return value;
    }
}
