/*
 * Builds a scrolling page whose content is the stack panel Body, topped by a header whose back
 * action raises BackRequested. Static factories build text, titled cards, text fields and buttons,
 * which callers add to Body or to panels from Group. Colours are attached as resource references,
 * so they follow later changes to those resources.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Cylenor;

/// <summary>
/// Shared page shell for primary features, so each one does not reinvent
/// typography, spacing, and form controls.
/// </summary>
internal sealed class FeaturePage : ScrollViewer
{
    internal event Action? BackRequested;
    internal StackPanel Body { get; } = SettingsLayout.Body();

    internal FeaturePage(string title)
    {
        SetResourceReference(BackgroundProperty, "DesignPageSurface");
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        // Horizontal scrolling is disabled so content is laid out to the viewport width instead of
        // scrolling sideways.
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
        HorizontalContentAlignment = HorizontalAlignment.Stretch;
        Content = Body;
        // The lambda reads BackRequested at click time, so handlers attached after construction
        // still run.
        SettingsLayout.Header(Body, title, string.Empty, () => BackRequested?.Invoke());
    }

    internal static TextBlock Text(string text, double size = 14)
    {
        // Sizes below 14 use the "Muted" key; 14 and above use "Text".
        var textBlock = SettingsLayout.Label(text, size, size < 14 ? "Muted" : "Text");
        textBlock.Margin = new Thickness(0, 6, 0, 5);
        // An empty text block is collapsed instead of leaving a blank line.
        if (text.Length == 0) textBlock.Style = new Style(typeof(TextBlock)) {
            Triggers = { new Trigger { Property = TextBlock.TextProperty, Value = "",
                Setters = { new Setter(VisibilityProperty, Visibility.Collapsed) } } }
        };
        // The trigger watches Text, so a block created empty becomes visible once text is assigned
        // later.
        return textBlock;
    }

    /// <summary>A titled section grouping related controls in one settings card.</summary>
    internal static StackPanel Group(Panel parent, string? title = null)
    {
        if (title != null) parent.Children.Add(SettingsLayout.Section(title));
        var panel = new StackPanel();
        parent.Children.Add(SettingsLayout.Card(panel));
        // The inner panel is returned instead of the card, so callers add controls inside the
        // card.
        return panel;
    }

    internal static TextBox Field(string label, string value = "", bool multiline = false)
    {
        var box = new TextBox { Style = (Style)Application.Current.FindResource("Edit"), Text = value,
            MinHeight = multiline ? 90 : 34,
            AcceptsReturn = multiline,
            VerticalContentAlignment = multiline ? VerticalAlignment.Top : VerticalAlignment.Center,
            VerticalScrollBarVisibility = multiline ? ScrollBarVisibility.Auto : ScrollBarVisibility.Hidden,
            TextWrapping = multiline ? TextWrapping.Wrap : TextWrapping.NoWrap,
            Padding = new Thickness(10, 6, 10, 6) };
        // The label is never drawn; it only names the box for automation clients such as screen
        // readers.
        System.Windows.Automation.AutomationProperties.SetName(box, label);
        return box;
    }

    internal static Button ActionButton(string caption, Action handler)
    {
        var button = new Button { Content = caption, ToolTip = caption, Style = (Style)Application.Current.FindResource("ShellButton"),
            Padding = new Thickness(12, 7, 12, 7), Margin = new Thickness(0, 4, 6, 4), HorizontalAlignment = HorizontalAlignment.Left };
        button.SetResourceReference(BackgroundProperty, "UiRaised");
        button.SetResourceReference(BorderBrushProperty, "UiLine");
        button.Click += (_, _) => handler();
        return button;
    }

    internal static WrapPanel Actions(params UIElement[] controls)
    {
        // A WrapPanel moves buttons onto a new line when the page is too narrow for them.
        var panel = new WrapPanel();
        foreach (var control in controls) panel.Children.Add(control);
        return panel;
    }
}
