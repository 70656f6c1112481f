/*
 * Drives the start page: a search field whose trimmed text is raised as a navigation request, a
 * shortcut shelf whose events pass straight through, and a backdrop that is either a custom photo
 * or a hue-tinted sky with a toggleable starfield. SetBackground stores the options, profile
 * folder and hue, then ApplyBackdrop decides whether anything visible changed, loads the photo or
 * falls back to the sky, and drops results overtaken by newer loads.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;

namespace Cylenor;

/// The start surface: a starfield or a custom photo behind the search field and the shortcut shelf.
public partial class HomeView : UserControl
{
    /// The user submitted a search or an address.
    public event Action<string>? NavigateRequested;
    /// The starfield was toggled (button or Space) — persist it.
    public event Action<bool>? MotionChanged;
    /// Forwarded from the shelf: the shortcut set changed — persist it.
    public event Action<IReadOnlyList<Bookmark>> ShortcutsChanged
    {
        // Handlers attach directly to the shelf's event, so the view keeps no subscriber list of
        // its own.
        add => Shortcuts.ShortcutsChanged += value;
        remove => Shortcuts.ShortcutsChanged -= value;
    }

    public void SetShortcuts(IEnumerable<Bookmark> shortcuts) => Shortcuts.SetShortcuts(shortcuts);

    internal void UpdateShortcutIcon(Bookmark original, string png) => Shortcuts.UpdateIcon(original, png);

    private DesignOptions options = new();
    private string profileRoot = "";
    private int appliedHue;
    private (string? Id, int Hue)? appliedState;
    /// <summary>
    /// Image id whose load returned nothing, so later keys for it include the hue and accent
    /// changes repaint the fallback sky.
    /// </summary>
    private string? failedImageId;
    /// <summary>
    /// Incremented per started load; an awaited load whose captured number no longer matches has
    /// been superseded.
    /// </summary>
    private int loadVersion;

    public HomeView(bool isPrivate, bool allowIconDownloads = true, System.Net.Http.HttpClient? iconTransport = null)
    {
        InitializeComponent();
        IsVisibleChanged += (_, _) => ApplyBackdrop();
        Shortcuts.AllowIconDownloads = allowIconDownloads;
        Shortcuts.IconTransport = iconTransport;
        Shortcuts.NavigateRequested += url => NavigateRequested?.Invoke(url);
        if (isPrivate)
        {
            Placeholder.Text = "Privat suchen oder Adresse eingeben";
            AutomationProperties.SetName(Query, Placeholder.Text);
        }
        MotionEnabled = true;
    }

    /// Takes the chosen background and the accent's sky hue, then refreshes the backdrop.
    internal void SetBackground(DesignOptions options, string profileRoot, System.Windows.Media.Color accent)
    {
        this.options = options;
        this.profileRoot = profileRoot;
        appliedHue = SkyColor.Rotation(accent);
        ApplyBackdrop();
    }

    private async void ApplyBackdrop()
    {
        // Hidden views skip the work without touching appliedState; IsVisibleChanged runs this
        // again once shown.
        if (!IsVisible)
        {
            return;
        }
        var id = options.BackgroundImageId;
        // The hue only counts while the sky is shown: with a working photo the key is (id, 0), so
        // an accent change from hue 40 to 200 leaves it equal and skips a reload, while with no
        // image it becomes (null, 200) and redraws.
        var state = (id, id is null || id == failedImageId ? appliedHue : 0);
        if (appliedState == state)
        {
            return;
        }
        appliedState = state;
        var version = ++loadVersion;
        var photo = id is null ? null : await CustomBackground.LoadAsync(options, profileRoot);
        // A newer decode may have started while this one awaited — drop stale results.
        if (version != loadVersion || id != options.BackgroundImageId)
        {
            return;
        }
        var custom = photo is not null;
        failedImageId = custom ? null : id;
        if (!custom)
        {
            var hue = appliedHue;
            // Aligns the key with what the next call computes now that failedImageId equals id, so
            // an unchanged accent is skipped.
            appliedState = (id, hue);
            photo = await SkyColor.ImageAsync(hue);
            if (version != loadVersion || id != options.BackgroundImageId)
            {
                return;
            }
            Sky.SetHue(hue);
        }
        Wallpaper.Source = photo;
        // The starfield and its toggle appear only over the sky, never over a photo.
        Sky.Visibility = MotionButton.Visibility = custom ? Visibility.Collapsed : Visibility.Visible;
        Shortcuts.OnPhoto = custom;
    }

    public bool MotionEnabled
    {
        get => Sky.MotionEnabled;
        set
        {
            Sky.MotionEnabled = value;
            MotionGlyph.Kind = value ? "pause" : "play";
            MotionButton.ToolTip = value ? "Sternenhimmel pausieren" : "Sternenhimmel animieren";
        }
    }

    private void Submit()
    {
        var text = Query.Text.Trim();
        // Whitespace-only input just refocuses the field; otherwise the field is cleared before
        // the request is raised.
        if (text.Length == 0)
        {
            Query.Focus();
            return;
        }
        Query.Clear();
        NavigateRequested?.Invoke(text);
    }

    private void QueryKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
        {
            return;
        }
        e.Handled = true;
        Submit();
    }

    private void SubmitClick(object sender, RoutedEventArgs e) => Submit();

    private void SearchSurfacePressed(object sender, MouseButtonEventArgs e)
    {
        if (e.Handled)
        {
            return;
        }
        Query.Focus();
        e.Handled = true;
    }

    private void BackgroundPressed(object sender, MouseButtonEventArgs e)
    {
        if (!e.Handled)
        {
            // Taking focus on a bare background click lets a later Space reach HomeKeyDown, which
            // requires the view itself to be focused.
            Focus();
        }
    }

    private void ToggleMotion()
    {
        MotionEnabled = !MotionEnabled;
        MotionChanged?.Invoke(MotionEnabled);
    }

    private void MotionClick(object sender, RoutedEventArgs e) => ToggleMotion();

    private void HomeKeyDown(object sender, KeyEventArgs e)
    {
        // Space toggles only when the view itself holds focus and no modifier is down, so a space
        // typed into the query passes through.
        if (Sky.Visibility != Visibility.Visible || e.Key != Key.Space
            || Keyboard.Modifiers != ModifierKeys.None || !ReferenceEquals(Keyboard.FocusedElement, this))
        {
            return;
        }
        e.Handled = true;
        // A held key is still swallowed, but only the first press toggles.
        if (!e.IsRepeat)
        {
            ToggleMotion();
        }
    }
}
