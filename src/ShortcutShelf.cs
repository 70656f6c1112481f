/*
 * ShortcutRows arranges the shortcut buttons, and ShortcutShelf keeps _items in step with the
 * first _items.Count children of Rows, so index i in one always matches index i in the other.
 * SetShortcuts replaces the list from outside without raising ShortcutsChanged. The editor,
 * removal and moves raise it with a copy of the list, and so does an icon arriving through
 * UpdateIcon. Icons are fetched lazily: on real pointer motion, on keyboard focus, or after adding
 * a shortcut. Each URL is tried once until it is removed. ShowNames is a read-only property that
 * is true while the pointer or the keyboard is on a shortcut.
 */
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace Cylenor;

/// <summary>Lays shortcuts out in fixed 64 px cells, centring each row and
/// wrapping into further rows when the width runs out.</summary>
public sealed class ShortcutRows : Panel {
    const double Cell = 64;

    int Columns(double width) {
        int full = Math.Max(1, InternalChildren.Count);
        // With 5 children and a width of 200, not all fit, so 200 / 64 gives 3 columns. An
        // infinite width fits all 5.
        return width >= full * Cell ? full : Math.Max(1, (int)(width / Cell));
    }

    protected override Size MeasureOverride(Size availableSize) {
        int columns = Columns(availableSize.Width);
        foreach (UIElement child in InternalChildren) child.Measure(new Size(Cell, Cell));
        // With 5 children in 3 columns, the height is ceil(5 / 3) rows × 64 = 128.
        return new Size(Math.Min(availableSize.Width, columns * Cell),
            Cell * Math.Ceiling(InternalChildren.Count / (double)columns));
    }

    protected override Size ArrangeOverride(Size finalSize) {
        int columns = Columns(finalSize.Width);
        for (int first = 0; first < InternalChildren.Count; first += columns) {
            int count = Math.Min(columns, InternalChildren.Count - first);
            // Each row is centred on its own: a last row of 2 cells at width 200 starts at (200 −
            // 128) / 2 = 36.
            double left = (finalSize.Width - count * Cell) / 2;
            for (int column = 0; column < count; column++)
                InternalChildren[first + column].Arrange(
                    new Rect(left + column * Cell, first / columns * Cell, Cell, Cell));
        }
        return finalSize;
    }
}

/// <summary>Quick access row of shortcut icons with an editor for adding new ones.
/// Names are shown while the pointer is over a shortcut or the keyboard moves
/// through them.</summary>
public sealed partial class ShortcutShelf : UserControl {
    /// <summary>
    /// The key is private, so only UpdateShowNames can set ShowNames.
    /// </summary>
    private static readonly DependencyPropertyKey ShowNamesKey =
        DependencyProperty.RegisterReadOnly(nameof(ShowNames), typeof(bool), typeof(ShortcutShelf), new PropertyMetadata(false));
    public static readonly DependencyProperty ShowNamesProperty = ShowNamesKey.DependencyProperty;
    public bool ShowNames => (bool)GetValue(ShowNamesProperty);
    public static readonly DependencyProperty OnPhotoProperty =
        DependencyProperty.Register(nameof(OnPhoto), typeof(bool), typeof(ShortcutShelf), new PropertyMetadata(false));
    public bool OnPhoto { get => (bool)GetValue(OnPhotoProperty); set => SetValue(OnPhotoProperty, value); }
    internal bool AllowIconDownloads { get; set; } = true;
    internal System.Net.Http.HttpClient? IconTransport { get; set; }

    public event Action<string>? NavigateRequested;
    public event Action<IReadOnlyList<Bookmark>>? ShortcutsChanged;

    private readonly List<Bookmark> _items = new();
    private readonly HashSet<string> _iconAttempts = new(StringComparer.Ordinal);
    private readonly ContextMenu _menu;
    private bool _pointerOver;
    private bool _keyboardActive;
    private Point? _lastPointerPosition;

    public ShortcutShelf() {
        InitializeComponent();
        _menu = BuildMenu();
        // LostKeyboardFocus bubbles from each button. Moving between shortcuts clears the flag,
        // and the next button's GotKeyboardFocus sets it again.
        Rows.LostKeyboardFocus += (_, _) => { _keyboardActive = false; UpdateShowNames(); };
        Loaded += (_, _) => RememberPointer();
        IsVisibleChanged += (_, _) => {
            if (IsVisible) RememberPointer();
            else { Editor.IsOpen = false; _pointerOver = _keyboardActive = false; UpdateShowNames(); }
        };
    }

    private void UpdateShowNames() => SetValue(ShowNamesKey, _pointerOver || _keyboardActive);

    /// <summary>
    /// PointToScreen needs the control to be connected to a presentation source; without one, no
    /// position is kept.
    /// </summary>
    private void RememberPointer() => _lastPointerPosition = PresentationSource.FromVisual(this) is null
        ? null : PointToScreen(Mouse.GetPosition(this));

    /// <summary>Replaces the visible shortcuts without changing the caller's persistence owner.</summary>
    public void SetShortcuts(IEnumerable<Bookmark> shortcuts) {
        // Null or non-web entries are dropped, and among exact duplicate URLs only the first is
        // kept.
        List<Bookmark> next = shortcuts.Where(b => b is not null && BrowserAddress.IsWebUrl(b.Url))
            .DistinctBy(b => b.Url, StringComparer.Ordinal).ToList();
        // Bookmark equality is compared item by item, so an unchanged list skips the rebuild along
        // with its focus and pointer side effects.
        if (_items.SequenceEqual(next)) return;
        // The current position is recorded first, so a button rebuilt under a resting pointer
        // doesn't count as motion and start a download.
        RememberPointer();
        // Only the shortcut buttons are removed; any children after them in Rows stay in place.
        Rows.Children.RemoveRange(0, _items.Count);
        _items.Clear();
        foreach (Bookmark bookmark in next) Add(bookmark);
    }

    private void Add(Bookmark bookmark) {
        Button item = new Button { Style = (Style)FindResource("ShortcutButton"), Content = new ShortcutIcon(bookmark),
            Tag = bookmark, ContextMenu = _menu, ToolTip = DisplayName(bookmark) + "\n" + bookmark.Url };
        AutomationProperties.SetName(item, DisplayName(bookmark));
        AutomationProperties.SetHelpText(item, bookmark.Url);
        item.MouseEnter += (_, _) => { _pointerOver = true; _keyboardActive = false; UpdateShowNames(); };
        item.MouseLeave += (_, _) => { _pointerOver = false; UpdateShowNames(); };
        // Only real pointer motion starts an icon download, not a button that
        // moved underneath a resting pointer.
        item.MouseMove += (_, e) => {
            if (item.Tag is not Bookmark b || !string.IsNullOrEmpty(b.IconPng) || _iconAttempts.Contains(b.Url))
                return;
            Point position = PointToScreen(e.GetPosition(this));
            // A download starts only when the screen position differs from the previous one; the
            // first move after an unknown position only records it.
            if (_lastPointerPosition is { } previous && position != previous) _ = DownloadIcon(b);
            _lastPointerPosition = position;
        };
        item.GotKeyboardFocus += (_, _) => {
            // Focus counts as keyboard navigation only when the keyboard was the last input
            // device, so clicking a button doesn't show names or start a download.
            _keyboardActive = InputManager.Current.MostRecentInputDevice is KeyboardDevice;
            if (_keyboardActive) _ = DownloadIcon((Bookmark)item.Tag);
            UpdateShowNames();
        };
        item.PreviewKeyDown += (_, _) => { _keyboardActive = true; UpdateShowNames(); };
        item.Click += (_, _) => NavigateRequested?.Invoke(((Bookmark)item.Tag).Url);
        item.KeyDown += (_, e) => {
            if (e.Key != Key.Delete || Keyboard.Modifiers != ModifierKeys.None) return;
            e.Handled = true;
            Remove(item);
        };
        // Inserting at _items.Count puts the button after the existing shortcuts and before any
        // other children of Rows.
        Rows.Children.Insert(_items.Count, item);
        _items.Add(bookmark);
    }

    private ContextMenu BuildMenu() {
        // All buttons share one menu, and each action reads PlacementTarget to find the button it
        // was opened on.
        ContextMenu menu = BrowserMenus.Create(244);
        MenuItem left = BrowserMenus.Add(menu, "Nach links verschieben", "back", () => {
            if (menu.PlacementTarget is Button item) Move(item, -1);
        }, "", true);
        MenuItem right = BrowserMenus.Add(menu, "Nach rechts verschieben", "forward", () => {
            if (menu.PlacementTarget is Button item) Move(item, 1);
        }, "", true);
        BrowserMenus.Divide(menu);
        BrowserMenus.Add(menu, "Schnellzugriff entfernen", "trash", () => {
            if (menu.PlacementTarget is Button item) Remove(item);
        }, "Entf", true);
        menu.Opened += (_, _) => {
            int index = menu.PlacementTarget is Button item ? Rows.Children.IndexOf(item) : -1;
            // For example, the first shortcut can only move right and the last only left; with no
            // button target, both moves are disabled.
            left.IsEnabled = index > 0; right.IsEnabled = index >= 0 && index < _items.Count - 1;
        };
        return menu;
    }

    private void Move(Button item, int delta) {
        int from = Rows.Children.IndexOf(item), destination = from + delta;
        if (from < 0 || destination < 0 || destination >= _items.Count) return;
        // Both collections get the same remove and insert, so their indices stay aligned; from 2
        // with delta −1, both move to 1.
        _items.RemoveAt(from);
        _items.Insert(destination, (Bookmark)item.Tag);
        Rows.Children.RemoveAt(from);
        Rows.Children.Insert(destination, item);
        item.Focus();
        Changed();
    }

    private void Remove(Button item) {
        int index = Rows.Children.IndexOf(item);
        if (index < 0) return;
        Rows.Children.RemoveAt(index);
        // Clearing the attempt lets a later shortcut with the same URL try its icon download
        // again.
        _iconAttempts.Remove(_items[index].Url);
        _items.RemoveAt(index);
        // Focus goes to whatever child now holds the removed button's position, usually the next
        // shortcut.
        Rows.Children[index].Focus();
        Changed();
    }

    private static string DisplayName(Bookmark b) => string.IsNullOrWhiteSpace(b.Title) ? new Uri(b.Url).IdnHost : b.Title;
    /// <summary>
    /// A copy is passed so listeners never see later changes to _items.
    /// </summary>
    private void Changed() => ShortcutsChanged?.Invoke(_items.ToArray());

    private void OpenEditor(object sender, RoutedEventArgs e) {
        UrlBox.Clear();
        NameBox.Clear();
        ValidationMessage.Visibility = Visibility.Collapsed;
        Editor.IsOpen = true;
    }

    private void EditorOpened(object? sender, EventArgs e) => UrlBox.Focus();

    private void CloseEditor() {
        Editor.IsOpen = false;
        // Return keyboard focus to the button that opened the editor.
        AddButton.Focus();
    }

    private void CancelEditor(object sender, RoutedEventArgs e) { CloseEditor(); }

    private void EditorKeyDown(object sender, KeyEventArgs e) {
        if (e.Key == Key.Escape) { e.Handled = true; CloseEditor(); }
        else if (e.Key == Key.Enter && Keyboard.FocusedElement is TextBox) { e.Handled = true; Add(); }
    }

    private void SaveShortcut(object sender, RoutedEventArgs e) { Add(); }

    private void Add() {
        string raw = UrlBox.Text.Trim();
        bool explicitScheme = raw.Contains("://", StringComparison.Ordinal);
        string candidate = explicitScheme ? raw : "https://" + raw;
        if (raw.Any(char.IsWhiteSpace) || raw.Contains('\\') || !BrowserAddress.IsWebUrl(candidate)) {
            Invalid("Gib eine gültige Webadresse ein, zum Beispiel wikipedia.org.");
            return;
        }
        Uri uri = new Uri(candidate);
        // Without a scheme, require a dotted host unless the address is a
        // loopback or a bracketed IPv6 address.
        if (!explicitScheme && !uri.IdnHost.Contains('.') && !uri.IsLoopback && uri.HostNameType != UriHostNameType.IPv6) {
            Invalid("Gib eine vollständige Domain oder HTTP(S)-Adresse ein.");
            return;
        }
        // Compare the normalised URI, not the raw string, so a case/trailing-slash
        // variant of an existing shortcut is recognised as the same page.
        if (_items.Any(item => new Uri(item.Url).AbsoluteUri == uri.AbsoluteUri)) {
            Invalid("Diese Adresse ist bereits im Schnellzugriff.");
            return;
        }
        string name = NameBox.Text.Trim();
        // With no name typed, the IDN host becomes the title.
        Bookmark added = new Bookmark(name.Length == 0 ? uri.IdnHost : name, uri.AbsoluteUri);
        Add(added);
        CloseEditor();
        Changed();
        _ = DownloadIcon(added);
    }

    // Downloaded in the background so a slow or failing site never blocks
    // the click that added the shortcut.
    private async Task DownloadIcon(Bookmark original) {
        // HashSet.Add marks the URL before the await, so focus, motion and the editor can't start
        // a second download for the same shortcut.
        if (!AllowIconDownloads || !string.IsNullOrEmpty(original.IconPng) || !_iconAttempts.Add(original.Url))
            return;
        // This await has no ConfigureAwait(false), so when started from the UI thread, UpdateIcon
        // runs back on that thread.
        Bookmark completed = await ShortcutIcon.WithFaviconAsync(original, IconTransport);
        if (!string.IsNullOrEmpty(completed.IconPng)) UpdateIcon(original, completed.IconPng);
    }

    /// <summary>Puts a downloaded icon on a shortcut, unless that shortcut has
    /// since been removed or replaced on the shelf.</summary>
    public void UpdateIcon(Bookmark original, string png) {
        // After a rebuild by SetShortcuts, or a remove and re-add, the original instance is gone,
        // so a late icon is dropped instead of landing on an equal bookmark.
        int index = _items.FindIndex(item => ReferenceEquals(item, original)); // identity, not equality
        if (index < 0 || _items[index].IconPng == png) return;
        Bookmark updated = original with { IconPng = png };
        _items[index] = updated;
        // _items and Rows.Children share indices, so the button sits at the same index as the
        // bookmark.
        Button item = (Button)Rows.Children[index];
        item.Tag = updated;
        // A new ShortcutIcon is built because the icon decides between image and letter only in
        // its constructor.
        item.Content = new ShortcutIcon(updated);
        Changed();
    }

    private void Invalid(string message) {
        ValidationMessage.Text = message;
        ValidationMessage.Visibility = Visibility.Visible;
        UrlBox.Focus();
        // The live-region event lets screen readers announce the message, which would otherwise
        // just become visible without being read out.
        UIElementAutomationPeer.FromElement(ValidationMessage)?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
    }
}
