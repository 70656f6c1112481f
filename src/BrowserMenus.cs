/*
 * Builds, styles and positions context menus. Create, Add and Divide assemble the app's own menus
 * with styled items and vector icons, and OpenBelow shows a menu anchored under a target. A class
 * handler, registered once for every ContextMenu, also restyles the built-in menus of text and
 * password boxes, giving them German headers and key names. Both paths run Palettize, which copies
 * the brushes that the placement target resolves into the menu's own resources. This is needed
 * because a menu opens in its own popup tree, where lookups do not reach the target's resources.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Automation;
using System.Windows.Media;

namespace Cylenor;

static class BrowserMenus
{
    /// <summary>
    /// These brush keys are resolved on the placement target and copied into each menu.
    /// </summary>
    private static readonly string[] Palette = ["Text", "Muted", "DesignAccentInk", "UiRaised", "UiHover", "UiLine", "UiSelected", "UiSelectedText"];
    /// <summary>
    /// Each path is parsed once and frozen, so a single Geometry can back every icon built from it.
    /// Names missing here fall back to a Glyph.
    /// </summary>
    private static readonly Dictionary<string, Geometry> Icons = new Dictionary<string, string>
    {
        ["history"] = "M3 11 A9 9 0 1 1 5.5 18 M3 5.7 V11 H8.3 M12 7 V12 L15.6 14.5",
        ["theme"] = "M20.5 12 A8.5 8.5 0 1 0 12 20.5 H13.4 A2.1 2.1 0 0 0 15.1 17.1 Q14 15.2 16.8 15.2 H17.7 Q20.5 15.2 20.5 12 Z M7.2 11 H7.3 M9 7.7 H9.1 M13 6.8 H13.1 M16.4 8.7 H16.5",
        ["speed"] = "M4 17.5 A9 9 0 1 1 20 17.5 H4 Z M12 14 L16.5 9.5 M6.8 12.5 L8 13 M12 6.4 V8",
        ["tools"] = "M4.5 6.5 H19.5 Q21 6.5 21 8 V18.5 H3 V8 Q3 6.5 4.5 6.5 Z M8.5 6.5 V4 H15.5 V6.5 M3 11.5 Q12 15 21 11.5 M11.5 12.8 H12.5",
        ["sparkle"] = "M10 3 Q11 9.5 17 10.5 Q11 11.5 10 18 Q9 11.5 3 10.5 Q9 9.5 10 3 Z M18 14.5 Q18.7 17.3 21 18 Q18.7 18.7 18 21 Q17.3 18.7 15 18 Q17.3 17.3 18 14.5 Z",
        ["share"] = "M12 14 V3 M8 7 L12 3 16 7 M6.8 10 H4.5 V20 H19.5 V10 H17.2",
        ["cut"] = "M5 4 L18.8 18.5 M19 4 L10.5 13.2 M8.7 16.3 A2.7 2.7 0 1 1 3.3 16.3 A2.7 2.7 0 1 1 8.7 16.3 M20.7 16.3 A2.7 2.7 0 1 1 15.3 16.3 A2.7 2.7 0 1 1 20.7 16.3",
        ["copy"] = "M8 8 H20 V20 H8 Z M5 16 H3.7 V3.7 H16 V5.5",
        ["paste"] = "M8.5 5 H5 V20 H19 V5 H15.5 M9 3.5 H15 V7 H9 Z M8.5 11 H15.5 M8.5 14.5 H14"
    }.ToDictionary(p => p.Key, p => { Geometry g = Geometry.Parse(p.Value); g.Freeze(); return g; });
    /// <summary>
    /// Passing true makes the handler run even for Opened events already marked handled.
    /// </summary>
    static BrowserMenus() => EventManager.RegisterClassHandler(typeof(ContextMenu), ContextMenu.OpenedEvent, (RoutedEventHandler)Palettize, true);

    internal static ContextMenu Create(double width)
    {
        ContextMenu menu = new() { Width = width };
        menu.SetResourceReference(FrameworkElement.StyleProperty, "CylenorContextMenu");
        menu.Opened += (_, _) => Palettize(menu);
        return menu;
    }

    private static void Palettize(ContextMenu menu)
    {
        // A menu without a FrameworkElement target keeps its current resources.
        if (menu.PlacementTarget is not FrameworkElement source) return;
        foreach (string key in Palette)
        {
            // Only brushes are copied, so a key the target cannot resolve keeps whatever value the
            // menu already holds.
            if (source.TryFindResource(key) is Brush brush) menu.Resources[key] = brush;
        }
    }

    private static void Palettize(object sender, RoutedEventArgs _)
    {
        ContextMenu menu = (ContextMenu)sender;
        // The class handler sees every ContextMenu, including ones made by Create, but it restyles
        // only text-input menus.
        if (menu.PlacementTarget is not (TextBoxBase or PasswordBox)) return;
        menu.SetResourceReference(FrameworkElement.StyleProperty, "CylenorContextMenu");
        menu.MinWidth = 210;
        Palettize(menu);
        Localize(menu);
    }

    private static void Localize(ItemsControl parent)
    {
        foreach (object item in parent.Items)
        {
            if (item is Separator divider) divider.SetResourceReference(FrameworkElement.StyleProperty, "CylenorMenuSeparator");
            if (item is not MenuItem entry) continue;
            entry.SetResourceReference(FrameworkElement.StyleProperty, "CylenorMenuItem");
            // Built-in entries are recognised by the name of their routed command.
            if (entry.Command is RoutedCommand { Name: string name })
            {
                var (icon, title) = name switch
                {
                    "Cut" => ("cut", "A_usschneiden"),
                    "Copy" => ("copy", "_Kopieren"),
                    "Paste" => ("paste", "_Einfügen"),
                    "Undo" => ("back", "_Rückgängig"),
                    "Redo" => ("forward", "_Wiederholen"),
                    "SelectAll" => ("check", "Alles _auswählen"),
                    _ => ((string?)null, null)
                };
                // Entries with other commands keep their default header and gesture text.
                if (icon is not null)
                {
                    // ??= keeps an existing icon, so reopening the menu does not replace it. The
                    // gesture rewrite is repeatable, so "Ctrl+Shift+Z" becomes "Strg+Umschalt+Z"
                    // and then stays unchanged.
                    entry.Icon ??= VectorIcon(icon);
                    entry.Header = title;
                    entry.InputGestureText = entry.InputGestureText.Replace("Ctrl+", "Strg+").Replace("Shift+", "Umschalt+");
                }
            }
            // Submenus are processed recursively, so nested entries are styled and renamed the
            // same way.
            if (entry.HasItems) Localize(entry);
        }
    }

    internal static void OpenBelow(ContextMenu menu, FrameworkElement target)
    {
        menu.PlacementTarget = target;
        menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Custom;
        // The first candidate is right-aligned just below the target, with x = target width −
        // popup width + 2 and y = target height + 4. The second places the menu above the target
        // at y = −popup height − 4, so WPF can fall back to it when there is no room below.
        menu.CustomPopupPlacementCallback = (popup, button, _) => [new(new(button.Width - popup.Width + 2, button.Height + 4), System.Windows.Controls.Primitives.PopupPrimaryAxis.Horizontal), new(new(button.Width - popup.Width + 2, -popup.Height - 4), System.Windows.Controls.Primitives.PopupPrimaryAxis.Horizontal)];
        if (InputManager.Current.MostRecentInputDevice is KeyboardDevice)
        {
            // When the menu was opened from the keyboard, focus goes to the first enabled item
            // after opening. IsOpen is checked again because the menu may have closed before the
            // queued call runs.
            menu.Opened += (_, _) => menu.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, () => { if (menu.IsOpen) menu.Items.OfType<MenuItem>().FirstOrDefault(i => i.IsEnabled)?.Focus(); });
        }
        menu.IsOpen = true;
    }

    /// <summary>
    /// The item is appended to parent and also returned, and its click runs action when one is
    /// given.
    /// </summary>
    internal static MenuItem Add(ItemsControl parent, string title, string icon, Action? action = null, string shortcut = "", bool enabled = true)
    {
        MenuItem item = new() { Header = title, InputGestureText = shortcut, IsEnabled = enabled };
        item.SetResourceReference(FrameworkElement.StyleProperty, "CylenorMenuItem");
        item.SetResourceReference(MenuItem.HeaderTemplateProperty, "CylenorLiteralMenuHeader");
        AutomationProperties.SetName(item, title);
        item.Icon = VectorIcon(icon);
        if (action is not null) item.Click += (_, _) => action();
        parent.Items.Add(item);
        return item;
    }

    /// <summary>
    /// Draws a 24-unit path grid scaled down to 17 by a Viewbox. The stroke is bound to the path's
    /// inherited Foreground, so the icon follows the menu item's text color.
    /// </summary>
    private static FrameworkElement VectorIcon(string name)
    {
        if (Icons.TryGetValue(name, out Geometry? data))
        {
            System.Windows.Shapes.Path path = new() { Data = data, StrokeThickness = 1.65, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round };
            path.SetBinding(System.Windows.Shapes.Shape.StrokeProperty, new System.Windows.Data.Binding { Path = new(TextElement.ForegroundProperty), RelativeSource = System.Windows.Data.RelativeSource.Self });
            Grid glyph = new() { Width = 24, Height = 24, Children = { path } };
            return new Viewbox { Width = 17, Height = 17, Child = glyph };
        }
        return new Glyph { Kind = name, Width = 17, Height = 17 };
    }

    /// <summary>
    /// The separator uses the same style key that Localize applies to built-in separators.
    /// </summary>
    internal static void Divide(ItemsControl parent)
    {
        Separator separator = new();
        separator.SetResourceReference(FrameworkElement.StyleProperty, "CylenorMenuSeparator");
        parent.Items.Add(separator);
    }
}
