/*
 * Shows a modal message or yes/no box and reports whether the user accepted. Inform and Confirm
 * build the window through the private constructor and block on ShowDialog. The Accept and Dismiss
 * handlers set DialogResult, which closes the window. With no loaded owner to share resources, the
 * dialog follows the system high-contrast setting itself by swapping brush resources on each
 * change until it closes.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;

namespace Cylenor;

partial class BrowserDialog : Window
{
    private BrowserDialog(Window owner, string title, string message, string icon,
        string dismiss, string? accept)
    {
        InitializeComponent();
        // Only a loaded owner is adopted, and its resources are merged so the dialog uses the
        // owner's brushes; otherwise the dialog is centered on screen.
        if (owner?.IsLoaded == true)
        {
            Owner = owner;
            Resources.MergedDictionaries.Add(owner.Resources);
        }
        else
        {
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }
        if (Owner is null)
        {
            ApplyTokens();
            SystemParameters.StaticPropertyChanged += ApplyTokens;
            // The handler on the static event is removed on close, so the static event does not
            // keep a closed dialog alive.
            Closed += (_, _) => SystemParameters.StaticPropertyChanged -= ApplyTokens;
        }
        Width = Math.Min(454.0, SystemParameters.WorkArea.Width);
        // The message area gets the work-area height minus 180, clamped to 70..310: a 400-pixel
        // work area gives 220, and a 1040-pixel one gives 310.
        MessageScroll.MaxHeight = Math.Max(70.0, Math.Min(310.0, SystemParameters.WorkArea.Height - 180.0));
        Title = Heading.Text = title;
        Message.Text = message;
        Symbol.Kind = icon;
        DismissButton.Content = DismissButton.ToolTip = dismiss;
        AutomationProperties.SetName(DismissButton, dismiss);
        if (accept is null)
            AcceptButton.Visibility = Visibility.Collapsed;
        else
        {
            AcceptButton.Content = AcceptButton.ToolTip = accept;
            AutomationProperties.SetName(AcceptButton, accept);
        }
        AutomationProperties.SetName(this, title);
        AutomationProperties.SetHelpText(this, message);
        // Keyboard focus starts on the dismiss button, the choice that does not accept.
        ContentRendered += (_, _) => Keyboard.Focus(DismissButton);
    }

    internal static void Inform(Window owner, string title, string message, string icon = "logo") =>
        new BrowserDialog(owner, title, message, icon, "Schließen", null).ShowDialog();

    internal static bool Confirm(Window owner, string title, string message,
        string accept, string dismiss, string icon) =>
        new BrowserDialog(owner, title, message, icon, dismiss, accept).ShowDialog() == true;

    private void Accept(object sender, RoutedEventArgs e) => DialogResult = true;

    private void Dismiss(object sender, RoutedEventArgs e) => DialogResult = false;

    private void ApplyTokens(object? sender, PropertyChangedEventArgs e)
    {
        // The static event fires for any system parameter, so only HighContrast changes trigger a
        // re-run through the dialog's Dispatcher.
        if (e.PropertyName == "HighContrast") Dispatcher.InvokeAsync(ApplyTokens);
    }

    private void ApplyTokens()
    {
        // Removing the local overrides lets lookups fall back to the normal theme brushes.
        if (!SystemParameters.HighContrast)
        {
            foreach (string key in new[] { "Text", "Muted", "UiLine", "UiSurface", "UiSelected", "UiSelectedText", "DesignPageSurface", "UiRaised", "DesignAccentInk" })
                Resources.Remove(key);
            return;
        }
        Resources["Text"] = Resources["Muted"] = Resources["UiLine"] = SystemColors.WindowTextBrush;
        Resources["UiSurface"] = Resources["DesignPageSurface"] = SystemColors.WindowBrush;
        Resources["UiSelected"] = SystemColors.HighlightBrush;
        Resources["UiSelectedText"] = SystemColors.HighlightTextBrush;
        Resources["UiRaised"] = SystemColors.ControlBrush;
        Resources["DesignAccentInk"] = SystemColors.WindowTextBrush;
    }

    private void DragHeader(object sender, MouseButtonEventArgs e)
    {
        // DragMove is only valid while the left button is held.
        if (e.LeftButton == MouseButtonState.Pressed) DragMove();
    }
}
