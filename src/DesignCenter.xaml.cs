/*
 * A WPF settings page that edits the shell's appearance and per-website text styles in a shared
 * DesignOptions object, calling apply after each committed change. Shell choosers and switches
 * write straight into options through ChangedPreview. Website styles are edited per scope, where
 * the empty string means all websites and any other entry is a host. When the scope changes,
 * unsaved edits are kept in drafts until SaveClick stores them or ResetClick discards them.
 * Background import and reset go through CustomBackground; a cancellation source blocks a second
 * import, and an operation counter lets only the newest preview refresh update the UI.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace Cylenor;

public partial class DesignCenter : UserControl
{
	/// <summary>
	/// Unsaved website styles keyed case-insensitively by scope; an entry is added when the user
	/// leaves a scope and removed when that scope is saved or reset.
	/// </summary>
	readonly Dictionary<string, WebsiteStyle> drafts = new(StringComparer.OrdinalIgnoreCase);
	/// <summary>
	/// Parallel to ScopeChooser's items, so ScopeChooser.SelectedIndex indexes it directly; index 0
	/// is the empty all-websites scope.
	/// </summary>
	readonly List<string> scopes = [""];
	readonly DesignOptions options;
	readonly Action apply;
	readonly string profileRoot;
	readonly bool isPrivate;
	/// <summary>
	/// Non-null only while an import runs; it serves both as a re-entry guard and as the handle
	/// that Unloaded cancels.
	/// </summary>
	CancellationTokenSource imageCancellation;
	/// <summary>
	/// Each preview refresh increments this, and a refresh whose number is no longer current
	/// discards its result.
	/// </summary>
	long imageOperation;
	string editedHost = "";
	bool initialized;
	/// <summary>
	/// Text sizes in percent, in the same order as SizeChooser's items.
	/// </summary>
	static readonly int[] sizes = [90, 100, 110, 125];

	internal DesignCenter(DesignOptions options, string currentHost, bool isPrivate, Action apply, Action back,
		string profileRoot)
	{
		this.options = options;
		this.apply = apply;
		this.profileRoot = profileRoot;
		this.isPrivate = isPrivate;
		InitializeComponent();
		SettingsLayout.Header(PageHeader, "Darstellung",
			isPrivate
				? "Die Änderungen gelten nur für dieses private Fenster."
				: "Farben, Seitenleiste und die Darstellung von Websites anpassen.",
			back);
		PaletteChooser.ItemsSource = new[] { "Cylenor Rot", "Graphit", "Violett", "Windows-Akzent · dynamisch", "Nach Tageszeit · dynamisch" };
		SidebarChooser.ItemsSource = new[] { "Ausgeblendet", "Adaptiv · Symbole und Text", "Nur Symbole" };
		FontChooser.ItemsSource = new[] { "Originalschrift der Website", "Systemschrift", "Serifenschrift", "Monospace" };
		SizeChooser.ItemsSource = sizes.Select(size => $"{size} %").ToArray();
		// A stored enum value outside the defined range falls back to the first item.
		PaletteChooser.SelectedIndex = Enum.IsDefined(options.Palette) ? (int)options.Palette : 0;
		SidebarChooser.SelectedIndex = Enum.IsDefined(options.Sidebar) ? (int)options.Sidebar : 0;
		GlassSwitch.IsChecked = options.LiquidGlass;
		CompactSwitch.IsChecked = options.Compact;
		AccentSwitch.IsChecked = options.SmartAccent;
		DarkSwitch.IsChecked = options.SmartDark;
		if (!string.IsNullOrWhiteSpace(currentHost))
			scopes.Add(currentHost.Trim('[', ']').ToLowerInvariant());
		// Hosts with stored styles follow in alphabetical order, skipping one equal to the current
		// host.
		foreach (var host in options.Sites.Keys.OrderBy(s => s, StringComparer.OrdinalIgnoreCase))
			if (!scopes.Contains(host, StringComparer.OrdinalIgnoreCase))
				scopes.Add(host);
		ScopeChooser.ItemsSource = scopes.Select(host => host.Length == 0 ? "Alle Websites" : host).ToArray();
		// When there is a current host it sits at index 1, so the editor opens on that site;
		// otherwise it opens on all websites.
		ScopeChooser.SelectedIndex = !string.IsNullOrWhiteSpace(currentHost) ? 1 : 0;
		editedHost = scopes[ScopeChooser.SelectedIndex];
		// The editor and the choosers are filled before the handlers are attached and before
		// initialized is set, so filling them never writes back to options.
		LoadEditor();
		PaletteChooser.SelectionChanged += (_, _) => ChangedPreview();
		SidebarChooser.SelectionChanged += (_, _) => ChangedPreview();
		foreach (var switchControl in new[] { GlassSwitch, CompactSwitch, AccentSwitch, DarkSwitch })
		{
			switchControl.Checked += (_, _) => ChangedPreview();
			switchControl.Unchecked += (_, _) => ChangedPreview();
		}
		ScopeChooser.SelectionChanged += (_, _) =>
		{
			if (!initialized || ScopeChooser.SelectedIndex < 0)
				return;
			// The outgoing editor state is kept as a draft, so switching back restores unsaved
			// edits instead of the stored style.
			drafts[editedHost] = CurrentStyle();
			editedHost = scopes[ScopeChooser.SelectedIndex];
			LoadEditor();
		};
		initialized = true;
		Loaded += async (_, _) => await RefreshBackgroundPreviewAsync();
		Unloaded += (_, _) => imageCancellation?.Cancel();
	}

	async void ChooseBackgroundClick(object sender, RoutedEventArgs e)
	{
		// A click while an import is running is ignored.
		if (imageCancellation != null)
			return;
		var dialog = new OpenFileDialog
		{
			Title = "Hintergrundbild auswählen",
			Filter = "Bilder (PNG, JPEG, BMP)|*.png;*.jpg;*.jpeg;*.bmp",
			CheckFileExists = true,
			Multiselect = false,
			AddToRecent = false
		};
		if (dialog.ShowDialog(Window.GetWindow(this)) != true)
			return;
		using var import = new CancellationTokenSource();
		imageCancellation = import;
		// RestoreStars is re-enabled only by the preview refresh, which checks that no import is
		// running.
		ChooseBackground.IsEnabled = RestoreStars.IsEnabled = false;
		ShowNotice("Bild wird geladen …");
		// Cancellation through this import's token ends quietly. Errors accepted by IsImageError
		// show a notice, using the exception's own message for InvalidDataException. Any other
		// exception propagates out of the handler.
		try
		{
			if (await CustomBackground.ImportAsync(options, profileRoot, dialog.FileName, isPrivate, import.Token))
			{
				apply();
				ShowNotice("");
			}
		}
		catch (OperationCanceledException) when (import.IsCancellationRequested) { }
		catch (Exception exception) when (CustomBackground.IsImageError(exception))
		{
			ShowNotice(exception is InvalidDataException
				? exception.Message
				: "Das Bild konnte nicht übernommen werden. Prüfe die Datei und ihren Speicherort.");
		}
		finally
		{
			// Cleared before the refresh so that the refresh can re-enable RestoreStars; the using
			// declaration disposes the source afterwards.
			imageCancellation = null;
			ChooseBackground.IsEnabled = true;
			// Skipped if the page was unloaded while the import ran.
			if (IsLoaded)
				await RefreshBackgroundPreviewAsync();
		}
	}

	async void RestoreStarsClick(object sender, RoutedEventArgs e)
	{
		try
		{
			CustomBackground.Reset(options, profileRoot, isPrivate);
			apply();
			ShowNotice("");
			await RefreshBackgroundPreviewAsync();
		}
		catch (Exception exception) when (CustomBackground.IsImageError(exception))
		{
			ShowNotice("Das Hintergrundbild konnte nicht zurückgesetzt werden. Prüfe den lokalen Profilspeicher.");
		}
	}

	async Task RefreshBackgroundPreviewAsync()
	{
		// The counter and image id are captured here. After each await, the result is dropped if
		// the page unloaded, a newer refresh started, or the background changed in between.
		long operation = ++imageOperation;
		string currentImage = options.BackgroundImageId;
		var bitmap = await CustomBackground.LoadAsync(options, profileRoot);
		if (!IsLoaded || operation != imageOperation || currentImage != options.BackgroundImageId)
			return;
		// Without a loaded bitmap, the preview comes from SkyColor using the current
		// DesignAccentInk resource color, or SkyColor.OriginalAccent if that resource is missing.
		var preview = bitmap ?? await SkyColor.ImageAsync(SkyColor.Rotation(
			(TryFindResource("DesignAccentInk") as System.Windows.Media.SolidColorBrush)?.Color ?? SkyColor.OriginalAccent));
		if (!IsLoaded || operation != imageOperation || currentImage != options.BackgroundImageId)
			return;
		BackgroundPreview.ImageSource = preview;
		BackgroundPreviewTile.Visibility = Visibility.Visible;
		// No image id gives the default state; an id whose bitmap failed to load gives the
		// fallback text; otherwise the text shows the image's pixel size.
		BackgroundState.Text = currentImage == null ? "Sternenhimmel" :
			bitmap == null ? "Bild nicht verfügbar" : "Eigenes Bild";
		BackgroundDetail.Text = bitmap == null
			? currentImage == null ? "Ein eigenes PNG-, JPEG- oder BMP-Bild von diesem PC auswählen." :
				"Der Sternenhimmel wird als Ersatz angezeigt."
			: $"{bitmap.PixelWidth:N0} × {bitmap.PixelHeight:N0} Pixel · " +
				(isPrivate ? "Nur in diesem privaten Fenster" : "Im lokalen Profil gespeichert");
		RestoreStars.IsEnabled = currentImage != null && imageCancellation == null;
	}

	void ShowNotice(string text)
	{
		BackgroundNotice.Text = text;
		BackgroundNotice.Visibility = text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
	}

	void ChangedPreview()
	{
		if (!initialized)
			return;
		// These casts rely on the chooser item order matching the enum values, mirroring the
		// constructor's mapping.
		options.Palette = (ShellPalette)PaletteChooser.SelectedIndex;
		options.Sidebar = (SidebarLayout)SidebarChooser.SelectedIndex;
		options.LiquidGlass = GlassSwitch.IsChecked == true;
		options.Compact = CompactSwitch.IsChecked == true;
		options.SmartAccent = AccentSwitch.IsChecked == true;
		options.SmartDark = DarkSwitch.IsChecked == true;
		apply();
		// Not awaited; the refresh picks up an accent resource that apply may have changed.
		_ = RefreshBackgroundPreviewAsync();
	}

	void CategoryChanged(object sender, RoutedEventArgs e)
	{
		// The RadioButton Checked handlers can run during InitializeComponent before these fields
		// are assigned, hence the null checks.
		if (ShellGroup == null || WebsiteGroup == null)
			return;
		bool shell = BrowserTabChoice.IsChecked == true;
		ShellGroup.Visibility = shell ? Visibility.Visible : Visibility.Collapsed;
		WebsiteGroup.Visibility = shell ? Visibility.Collapsed : Visibility.Visible;
	}

	void EditorChanged(object sender, RoutedEventArgs e)
	{
		if (SimpleGroup == null || AdvancedGroup == null)
			return;
		bool simple = SimpleChoice.IsChecked == true;
		SimpleGroup.Visibility = simple ? Visibility.Visible : Visibility.Collapsed;
		AdvancedGroup.Visibility = simple ? Visibility.Collapsed : Visibility.Visible;
	}

	/// <summary>
	/// With nothing selected, the style falls back to the first typeface and 100 percent.
	/// </summary>
	WebsiteStyle CurrentStyle() => new()
	{
		Typeface = (WebTypeface)Math.Max(FontChooser.SelectedIndex, 0),
		TextSize = SizeChooser.SelectedIndex >= 0 ? sizes[SizeChooser.SelectedIndex] : 100,
		SpaciousText = ReadingSpacing.IsChecked == true,
		AccentLinks = ColoredLinks.IsChecked == true,
		Css = CssEditor.Text
	};

	void LoadEditor()
	{
		// A draft takes precedence over the stored style. options.AllSites may be null, which the
		// following ??= covers.
		if (!drafts.TryGetValue(editedHost, out var style))
			style = editedHost.Length == 0 ? options.AllSites : options.Sites.GetValueOrDefault(editedHost)
				?? new WebsiteStyle();
		style ??= new WebsiteStyle();
		FontChooser.SelectedIndex = Enum.IsDefined(style.Typeface) ? (int)style.Typeface : 0;
		var selected = Array.IndexOf(sizes, style.TextSize);
		// A stored size not in the table, for example 115, selects index 2, which is 110 %.
		SizeChooser.SelectedIndex = selected >= 0 ? selected : 2;
		ReadingSpacing.IsChecked = style.SpaciousText;
		ColoredLinks.IsChecked = style.AccentLinks;
		CssEditor.Text = style.Css ?? "";
		StyleStatus.Text = "";
	}

	void SaveClick(object sender, RoutedEventArgs e)
	{
		var style = CurrentStyle();
		// The all-websites style is always stored, while an empty host style removes that host's
		// entry instead.
		if (editedHost.Length == 0)
			options.AllSites = style;
		else if (style.IsEmpty)
			options.Sites.Remove(editedHost);
		else
			options.Sites[editedHost] = style;
		// The draft is dropped because the saved value is now the stored one.
		drafts.Remove(editedHost);
		apply();
		StyleStatus.Text = editedHost.Length == 0 ? "Für alle Websites angewendet." :
			"Für " + editedHost + " angewendet.";
	}

	void ResetClick(object sender, RoutedEventArgs e)
	{
		if (editedHost.Length == 0)
			options.AllSites = new WebsiteStyle();
		else
			options.Sites.Remove(editedHost);
		// The draft is removed first so that LoadEditor reads the freshly reset stored style.
		drafts.Remove(editedHost);
		LoadEditor();
		apply();
		StyleStatus.Text = "Styles für diesen Bereich zurückgesetzt.";
	}
}
