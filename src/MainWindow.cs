/*
 * Manages several pieces of the browser's main window: two tabs shown side by side, the picker
 * that chooses them, detection of tabs open on the same address, merging bookmarks, the workspace
 * panel, window construction and the Windows 11 border colour. OpenSplitPicker stores the chosen
 * pair in _splitLeft and _splitRight, and UpdateSplitLayout reads them to arrange grid columns and
 * show or hide each tab's view. Each workspace section changes Workspace state in place, calls
 * SaveWorkspace, and then calls OpenWorkspace again to rebuild the whole page. The constructor
 * restores tabs and makes sure at least one exists, but waits for the Loaded event to activate a
 * tab and save the session.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;

namespace Cylenor;

public partial class MainWindow
{
    /// <summary>
    /// Attribute id passed to DwmSetWindowAttribute in ApplyBorderColor, which only runs on Windows
    /// builds 22000 and later.
    /// </summary>
    private const int BorderColorAttribute = 34;
    /// <summary>
    /// ApplyBorderColor picks this value when high contrast is on and NoBorderColor otherwise.
    /// </summary>
    private const uint DefaultBorderColor = 0xFFFFFFFF;
    private const uint NoBorderColor = 0xFFFFFFFE;

    /// <summary>
    /// Switches the grid between one pane and two panes, then sets the column and visibility of
    /// every tab's view, creating or navigating a view only when it first becomes visible.
    /// </summary>
    private void UpdateSplitLayout(Tab active)
    {
        // Split mode needs no open feature panel, no full screen, both split tabs set, and the
        // active tab being one of them; activating any third tab drops back to a single pane.
        bool split = _activePanel == null && !_fullScreen && _splitLeft != null && _splitRight != null && IsSplitPane(active);
        // The divider's visibility records the previous state, so the column widths change only
        // when split mode is entered or left.
        bool wasSplit = PaneDivider.Visibility == Visibility.Visible;
        if (split != wasSplit)
        {
            // Leaving split mode stores the current widths in _splitSavedLeft and _splitSavedRight, so re-entering restores
            // the user's division.
            if (wasSplit) { _splitSavedLeft = SplitLeftColumn.Width; _splitSavedRight = SplitRightColumn.Width; }
            // A minimum of 100 stops either pane from being dragged to nothing; outside split mode
            // both minimums are 0 so the right column can collapse to zero width.
            SplitLeftColumn.MinWidth = SplitRightColumn.MinWidth = split ? 100 : 0;
            SplitLeftColumn.Width = split ? _splitSavedLeft : new GridLength(1,GridUnitType.Star);
            SplitRightColumn.Width = split ? _splitSavedRight : new GridLength(0);
            DividerColumn.Width = new GridLength(split ? 5 : 0);
            LeftPaneTitle.Visibility = RightPaneBar.Visibility = PaneDivider.Visibility = split ? Visibility.Visible : Visibility.Collapsed;
        }
        if (split) { UpdatePaneTitles(); }
        foreach (Tab tab in _tabs)
        {
            // A pane shows only for tabs away from home that are the active tab or, in split mode,
            // one of the two split panes.
            bool paneVisible = _activePanel == null && !tab.AtHome && (tab == active || (split && IsSplitPane(tab)));
            // A view is set up only for a visible tab with an address that either has no view yet
            // or has a prewarmed one, so hidden tabs never load.
            if (paneVisible && tab.Url is string url && (tab.View == null || tab.Prewarmed))
            {
                var view = tab.View ?? CreateView(tab);
                // The prewarmed flag is cleared before use, so the prepared content is tried only
                // once.
                tab.Prewarmed = false;
                // If prepared content was activated, SyncTab updates the tab from it; otherwise a
                // navigation to the tab's address starts without being awaited.
                if (view.ActivatePreparedContent()) { SyncTab(tab); }
                else { _ = view.NavigateAsync(url); }
            }
            if (tab.View is BrowserView browser)
            {
                // The right tab (_splitRight) goes to column 2, past the divider column; every other view
                // sits in column 0.
                Grid.SetColumn(browser, split && tab == _splitRight ? 2 : 0);
                browser.Visibility = paneVisible ? Visibility.Visible : Visibility.Collapsed;
                // Receives true only for visible panes while split mode is on.
                browser.WatchPaneFocus(split && paneVisible);
            }
        }
    }

    /// <summary>
    /// Builds the split view panel from web tabs that are not at home and offers a choice only when
    /// there are at least two of them.
    /// </summary>
    internal void OpenSplitPicker()
    {
        var page=new FeaturePage("Geteilte Ansicht");
        var body=FeaturePage.Group(page.Body,null);
        var webTabs=_tabs.Where(tab=>!tab.AtHome&&BrowserAddress.IsWebUrl(tab.Url)).ToList();
        if (webTabs.Count<2)
        {
            body.Children.Add(FeaturePage.Text("Öffne zwei Webseiten in eigenen Tabs, um sie nebeneinander anzuzeigen.",14));
        }
        else
        {
            body.Children.Add(FeaturePage.Text("Wähle die beiden Tabs. Die Adressleiste steuert anschließend die zuletzt aktivierte Seite.",14));
            // The left default is the current split left tab, else the current tab if it is a web
            // tab, else the first web tab.
            var left=Tabbox("Linke Ansicht",webTabs,_splitLeft??(_tab!=null&&webTabs.Contains(_tab)?_tab:webTabs[0]));
            // The right default is derived from the left selection, so it starts out as a
            // different tab; with two or more distinct tabs, First always finds one.
            var right=Tabbox("Rechte Ansicht",webTabs,_splitRight??webTabs.First(tab=>!ReferenceEquals(tab,left.SelectedValue)));
            body.Children.Add(FeaturePage.Text("Linke Ansicht",14));
            body.Children.Add(left);
            body.Children.Add(FeaturePage.Text("Rechte Ansicht",14));
            body.Children.Add(right);
            var start=FeaturePage.ActionButton("Nebeneinander anzeigen",()=>
            {
                // Does nothing if either box has no selection.
                if (left.SelectedValue is not Tab selectedLeft||right.SelectedValue is not Tab selectedRight)
                {
                    return;
                }
                if (ReferenceEquals(selectedLeft,selectedRight))
                {
                    BrowserDialog.Inform(this,"Geteilte Ansicht","Wähle zwei unterschiedliche Tabs aus.");
                    return;
                }
                // The pair is stored before UpdateSplitLayout runs, because that method reads
                // _splitLeft and _splitRight; the right tab is passed as active so split mode
                // turns on.
                _splitLeft=selectedLeft;
                _splitRight=selectedRight;
                UpdateSplitLayout(selectedRight);
                ActivateTab(selectedRight);
            });
            // The start button stays disabled until two different tabs are selected.
            void updateStart()=>start.IsEnabled=left.SelectedValue is Tab selectedLeft&&right.SelectedValue is Tab selectedRight&&!ReferenceEquals(selectedLeft,selectedRight);
            left.SelectionChanged+=(_,_)=>updateStart();
            right.SelectionChanged+=(_,_)=>updateStart();
            // The initial SelectedValue was set inside Tabbox before these handlers were attached,
            // so the state is computed once here.
            updateStart();
            body.Children.Add(start);
        }
        // Ending the split is offered only while a split left tab exists; afterwards the current
        // tab is activated again so its view is laid out.
        if (_splitLeft!=null)
        {
            body.Children.Add(FeaturePage.ActionButton("Teilung beenden",()=>
            {
                ClearSplit();
                if (_tab!=null) { ActivateTab(_tab); }
            }));
        }
        ShowPanel("geteilte-ansicht",page);
    }

    /// <summary>
    /// Each item carries its Tab in Tag and SelectedValuePath is "Tag", so SelectedValue returns
    /// the Tab object, and setting it selects the item whose Tag is that tab.
    /// </summary>
    static ComboBox Tabbox(string name,List<Tab> tabs,Tab selected)
    {
        var box=new ComboBox{MinHeight=32,HorizontalAlignment=HorizontalAlignment.Stretch,SelectedValuePath="Tag",Margin=new Thickness(0,0,0,8)};
        AutomationProperties.SetName(box,name);
        foreach (var tab in tabs)
        {
            box.Items.Add(new ComboBoxItem{Content=tab.Title+"  ·  "+tab.Url,Tag=tab});
        }
        box.SelectedValue=selected;
        return box;
    }

    /// <summary>
    /// Background work is refused while closing, while clearing site data, in private or Tor
    /// windows and in low-bandwidth mode; with adaptive performance on, it is also refused when
    /// current conditions ask to conserve.
    /// </summary>
    private bool CanRunBackgroundWork()
    {
        if (_closing || _clearingSiteData || _isPrivate || _session.IsTor || _settings.Performance.LowBandwidth) { return false; }
        return !_settings.Performance.AdaptivePerformance || !PerformanceConditions.Current().Conserve;
    }

    private static string DuplicateKey(Tab tab)
    {
        if (tab.AtHome || !Uri.TryCreate(tab.Url, UriKind.Absolute, out var uri)) { return null; }
        return uri.AbsoluteUri;
    }

    /// <summary>
    /// Returns true after switching to another tab with the same normalised address; the except tab
    /// is skipped so a tab cannot match itself. Returns false when detection is off, the address is
    /// not absolute, or no match exists.
    /// </summary>
    private bool FocusDuplicate(string url, Tab except = null)
    {
        if (!_settings.Performance.DuplicateDetection || !Uri.TryCreate(url, UriKind.Absolute, out var target)) { return false; }
        var existing = _tabs.FirstOrDefault(tab => !ReferenceEquals(tab, except) && DuplicateKey(tab) == target.AbsoluteUri);
        if (existing == null) { return false; }
        ActivateTab(existing);
        return true;
    }

    private void UpdateDuplicateMarkers()
    {
        // Holds the keys shared by two or more tabs; when detection is off the set is empty, so
        // every existing marker gets cleared below.
        var duplicates = _settings.Performance.DuplicateDetection
            ? _tabs.Select(DuplicateKey).Where(url => url != null).GroupBy(url => url).Where(group => group.Count() > 1).Select(group => group.Key).ToHashSet()
            : new HashSet<string>();
        foreach (var tab in _tabs)
        {
            // Home tabs give a null key, and nulls were filtered out of the set, so they are never
            // marked.
            bool duplicate = duplicates.Contains(DuplicateKey(tab));
            // StyleTab is called only for tabs whose marker changed.
            if (duplicate != tab.HasDuplicate)
            {
                tab.HasDuplicate = duplicate;
                StyleTab(tab);
                _performanceUpdate?.Invoke(tab);
            }
        }
    }

    /// <summary>
    /// Appends incoming bookmarks whose Url is not yet in target or earlier in incoming, using
    /// case-sensitive comparison, and returns how many were added; e.g. target {A} and incoming A,
    /// B, B adds one B and returns 1.
    /// </summary>
    private static int MergeBookmarks(List<Bookmark> target, IEnumerable<Bookmark> incoming)
    {
        var known = target.Select(bookmark => bookmark.Url).ToHashSet(StringComparer.Ordinal);
        int before = target.Count;
        foreach (var bookmark in incoming)
        {
            if (known.Add(bookmark.Url)) { target.Add(bookmark); }
        }
        return target.Count - before;
    }

    /// <summary>
    /// Runs the action and shows the message of the listed file, access, JSON, state or data
    /// exceptions in status; any other exception propagates to the caller.
    /// </summary>
    private static void RunReporting(Action action, TextBlock status)
    {
        try { action(); }
        catch (Exception ex) when (ex is System.IO.IOException || ex is UnauthorizedAccessException || ex is System.Text.Json.JsonException || ex is InvalidOperationException || ex is System.IO.InvalidDataException)
        {
            status.Text = ex.Message;
        }
    }

    /// <summary>
    /// The clipboard is reached only through this replaceable property; the clips section reads and
    /// writes it here.
    /// </summary>
    internal ITextClipboard TextClipboard { get; set; } = new WindowsTextClipboard();

    /// <summary>
    /// Private windows keep their workspace in _workspace and never persist it, matching SaveWorkspace.
    /// </summary>
    private WorkspaceState Workspace => _isPrivate ? _workspace : _store.Workspace;

    /// <summary>
    /// Private windows never save, so their workspace edits live only in _workspace.
    /// </summary>
    private void SaveWorkspace()
    {
        if (!_isPrivate) { _store.SaveSoon(); }
    }

    /// <summary>
    /// Rebuilds the whole workspace page for _workspaceSection; the highlighted section button uses
    /// resource references so it follows theme changes. Any section name other than the two matched
    /// below shows notes.
    /// </summary>
    private void OpenWorkspace()
    {
        var page = new FeaturePage("Arbeitsbereich");
        var sections = new WrapPanel();
        foreach (var name in new[] { "Notizen", "Whiteboard", "Zwischenablage" })
        {
            var button = FeaturePage.ActionButton(name, () =>
            {
                // Clicking the section already shown does nothing, which avoids a needless
                // rebuild.
                if (_workspaceSection != name)
                {
                    _workspaceSection = name;
                    OpenWorkspace();
                }
            });
            if (name == _workspaceSection)
            {
                button.SetResourceReference(Control.BackgroundProperty, "UiSelected");
                button.SetResourceReference(Control.ForegroundProperty, "UiSelectedText");
                button.SetResourceReference(Control.BorderBrushProperty, "DesignAccentInk");
            }
            sections.Children.Add(button);
        }
        page.Body.Children.Add(sections);
        if (_isPrivate)
        {
            page.Body.Children.Add(FeaturePage.Text("Dieser Arbeitsbereich gehört nur zu diesem privaten Fenster.", 14));
        }
        switch (_workspaceSection)
        {
            case "Whiteboard":
                ShowWhiteboard(page);
                break;
            case "Zwischenablage":
                BuildClipsSection(page);
                break;
            default:
                BuildNotesSection(page);
                break;
        }
        ShowPanel("arbeit", page);
    }

    private void BuildNotesSection(FeaturePage page)
    {
        var notes = Workspace.Notes;
        // An empty list gets a blank note, so there is always one to edit; it is not saved until
        // something is edited.
        if (notes.Count == 0) { notes.Add(new QuickNote()); }
        // Keeps _noteIndex in range after a deletion, e.g. three notes with _noteIndex 3 gives 2.
        _noteIndex = Math.Clamp(_noteIndex, 0, notes.Count - 1);
        // The closures below keep a reference to this exact note, so delete removes it even if the
        // list changed order.
        var note = notes[_noteIndex];
        var list = new ComboBox { MinWidth = 160, MaxWidth = 400, VerticalAlignment = VerticalAlignment.Center };
        foreach (var entry in notes)
        {
            list.Items.Add(new ComboBoxItem { Content = entry.Title });
        }
        list.SelectedIndex = _noteIndex;
        list.SelectionChanged += (_, _) =>
        {
            // SelectedIndex can be -1 when the selection is cleared, and that case must not
            // rebuild the page.
            if (list.SelectedIndex >= 0)
            {
                _noteIndex = list.SelectedIndex;
                OpenWorkspace();
            }
        };
        var group = FeaturePage.Group(page.Body, null);
        group.Children.Add(FeaturePage.Actions(new UIElement[]
        {
            list,
            FeaturePage.ActionButton("Neue Notiz", () =>
            {
                notes.Add(new QuickNote());
                // The new note is last, so it becomes the selected one after the rebuild.
                _noteIndex = notes.Count - 1;
                SaveWorkspace();
                OpenWorkspace();
            }),
            FeaturePage.ActionButton("Notiz löschen", () =>
            {
                if (!BrowserDialog.Confirm(this, "Notiz löschen?", string.IsNullOrWhiteSpace(note.Title) ? "Die ausgewählte Notiz wird gelöscht." : note.Title, "Notiz löschen", "Abbrechen", "trash"))
                {
                    return;
                }
                // The rebuild then clamps _noteIndex; deleting the only note leads to a fresh
                // blank note.
                notes.Remove(note);
                SaveWorkspace();
                OpenWorkspace();
            })
        }));
        var title = FeaturePage.Field("Titel", note.Title, false);
        var body = FeaturePage.Field("Notiztext", note.Body, true);
        body.MinHeight = 220;
        // A title edit updates the matching combo entry in place rather than rebuilding the page;
        // like body edits, every keystroke calls SaveWorkspace.
        title.TextChanged += (_, _) =>
        {
            note.Title = title.Text;
            if (list.SelectedItem is ComboBoxItem item) { item.Content = title.Text; }
            SaveWorkspace();
        };
        body.TextChanged += (_, _) =>
        {
            note.Body = body.Text;
            SaveWorkspace();
        };
        group.Children.Add(FeaturePage.Text("Titel", 14));
        group.Children.Add(title);
        group.Children.Add(FeaturePage.Text("Notiz", 14));
        group.Children.Add(body);
        // The address is captured when the page is built, and the button appends it on a new line
        // of the note.
        var address = _tab?.Url;
        if (address != null)
        {
            group.Children.Add(FeaturePage.ActionButton("Tab-Adresse einfügen", () => body.AppendText(Environment.NewLine + address)));
        }
    }

    private void BuildClipsSection(FeaturePage page)
    {
        var group = FeaturePage.Group(page.Body, null);
        group.Children.Add(FeaturePage.Text("Speichere ausgewählten Text aus der Windows-Zwischenablage für später.", 14));
        var status = FeaturePage.Text("", 14);
        group.Children.Add(FeaturePage.ActionButton("Text aus Zwischenablage übernehmen", () =>
        {
            try
            {
                // ExternalException from a busy clipboard is caught below and shown in status.
                var text = TextClipboard.ReadText();
                if (string.IsNullOrWhiteSpace(text))
                {
                    status.Text = "Die Zwischenablage enthält keinen Text.";
                    return;
                }
                if (text.Length > 100000)
                {
                    status.Text = "Ein Eintrag kann bis zu 100.000 Zeichen enthalten.";
                    return;
                }
                // Removing an equal entry first moves re-copied text to the front instead of
                // storing it twice; the newest clip is always first.
                Workspace.Clips.Remove(text);
                Workspace.Clips.Insert(0, text);
                SaveWorkspace();
                OpenWorkspace();
            }
            catch (ExternalException)
            {
                status.Text = "Die Zwischenablage wird gerade verwendet.";
            }
        }));
        group.Children.Add(status);
        foreach (var clip in Workspace.Clips)
        {
            group.Children.Add(SettingsLayout.Divider());
            // Long clips are shown cut to 400 characters plus an ellipsis; Kopieren still writes
            // the full text.
            group.Children.Add(FeaturePage.Text(clip.Length > 400 ? clip.Substring(0, 400) + "…" : clip, 14));
            group.Children.Add(FeaturePage.Actions(new UIElement[]
            {
                FeaturePage.ActionButton("Kopieren", () =>
                {
                    try
                    {
                        TextClipboard.WriteText(clip);
                        status.Text = "Kopiert.";
                    }
                    catch (ExternalException)
                    {
                        status.Text = "Die Zwischenablage wird gerade verwendet.";
                    }
                }),
                FeaturePage.ActionButton("Entfernen", () =>
                {
                    // List.Remove drops the first equal string, which is this clip because the
                    // list holds no duplicates.
                    Workspace.Clips.Remove(clip);
                    SaveWorkspace();
                    OpenWorkspace();
                })
            }));
        }
    }

    /// <summary>
    /// These brushes are looked up on each access, so they reflect the current resources;
    /// FindResource throws if a key is missing.
    /// </summary>
    private Brush Selected => (Brush)FindResource("DesignTabActive");

    private Brush AccentInk => (Brush)FindResource("DesignAccentInk");

    private Brush MutedInk => (Brush)FindResource("Muted");

    /// <summary>
    /// Private windows work on a cloned settings object, so their changes never reach the stored
    /// settings; the ad blocker and session are built from whichever settings this window uses.
    /// </summary>
    public MainWindow(App app, bool isPrivate, string incomingAddress, bool tor = false, string torExecutable = null)
    {
        _app = app;
        _isPrivate = isPrivate;
        _store = app.Store!;
        _settings = isPrivate ? app.Store.Settings.Clone() : app.Store.Settings;
        _blocker = new AdBlocker(_settings);
        _session = new BrowserSession(isPrivate, app.ProfileRoot, _settings.Privacy, tor, torExecutable);
        InitializeComponent();
        // Keeps the designed size within the screen's work area.
        Width = Math.Min(Width, SystemParameters.WorkArea.Width);
        Height = Math.Min(Height, SystemParameters.WorkArea.Height);
        // A secure DNS client is given to the home view only when not on Tor and secure DNS is
        // enabled.
        _homeView = new HomeView(isPrivate, !tor, !tor && _session.NetworkSettings.SecureDns ? PrivacyHttp.SecureClient : null);
        _homeView.NavigateRequested += NavigateInput;
        // Private windows start with no shortcuts and never write shortcut changes back to the
        // store.
        _homeView.SetShortcuts(isPrivate ? Array.Empty<Bookmark>() : _store.Shortcuts.ToArray());
        if (!isPrivate)
        {
            _homeView.ShortcutsChanged += shortcuts =>
            {
                if (_closing) { return; }
                _store.Shortcuts.Clear();
                _store.Shortcuts.AddRange(shortcuts);
                _store.SaveSoon();
            };
        }
        // In private windows the toggle changes only the cloned settings and is not saved.
        _homeView.MotionEnabled = _settings.StartPageMotion;
        _homeView.MotionChanged += enabled =>
        {
            _settings.StartPageMotion = enabled;
            if (!_isPrivate) { _store.SaveSoon(); }
        };
        HomeMount.Content = _homeView;
        InitializeDesign();
        if (isPrivate)
        {
            PrivateIndicator.Visibility = Visibility.Visible;
            if (tor) { MarkTorWindow(); }
        }
        if (!isPrivate && _settings.RestoreSession)
        {
            foreach (var saved in _store.Session.Tabs)
            {
                // Only home tabs (null address) and web addresses are restored; other saved
                // entries are dropped.
                if (saved.Url == null || BrowserAddress.IsWebUrl(saved.Url))
                {
                    AddTab(saved.Url, saved.Title);
                    if (saved.Url != null) { RememberVisit(saved.Title, saved.Url); }
                }
            }
        }
        // Keeps the saved index within range, e.g. 5 with three tabs gives 2, and zero tabs give
        // 0.
        int activeIndex = Math.Clamp(_store.Session.ActiveIndex, 0, Math.Max(0, _tabs.Count - 1));
        // An address passed in opens as a new last tab and becomes the active one.
        if (incomingAddress != null)
        {
            AddTab(incomingAddress);
            activeIndex = _tabs.Count - 1;
        }
        // Guarantees at least one tab so _tabs[activeIndex] is valid.
        if (_tabs.Count == 0) { AddTab(null); }
        var first = _tabs[activeIndex];
        // Layout, activation and the first session save wait until the window has loaded;
        // _startingUp is already false when SaveSession runs.
        Loaded += (_, _) =>
        {
            ApplyInitialLayout();
            ActivateTab(first);
            _startingUp = false;
            SaveSession();
            UpdateDuplicateMarkers();
            _ = WarmUpBrowserEnvironment();
        };
        StateChanged += (_, _) => MaxIcon.Kind = WindowState == WindowState.Maximized ? "restore" : "max";
        // Passing true lets the Escape handler see key presses even after another element has
        // marked them handled.
        AddHandler(Keyboard.PreviewKeyDownEvent, new KeyEventHandler(EscapePreviewKeyDown), true);
        AddHandler(Keyboard.KeyDownEvent, new KeyEventHandler(MainWindowKeyDown));
    }

    /// <summary>
    /// The window handle exists at this point; the border colour is applied only on Windows builds
    /// 22000 and later and follows later high-contrast changes. The static event is unsubscribed on
    /// Closed so it does not keep the window alive.
    /// </summary>
    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        if (!OperatingSystem.IsWindowsVersionAtLeast(10,0,22000)) { return; }
        ApplyBorderColor();
        SystemParameters.StaticPropertyChanged += OnBorderParametersChanged;
        Closed += (_, _) => SystemParameters.StaticPropertyChanged -= OnBorderParametersChanged;
    }

    private void OnBorderParametersChanged(object sender, PropertyChangedEventArgs e)
    {
        // Only the HighContrast property triggers a new border colour.
        if (e.PropertyName == "HighContrast") { ApplyBorderColor(); }
    }

    private void ApplyBorderColor()
    {
        uint color = SystemParameters.HighContrast ? DefaultBorderColor : NoBorderColor;
        // The colour is passed by reference with its size, as the native call expects.
        DwmSetWindowAttribute(new WindowInteropHelper(this).Handle, BorderColorAttribute, ref color, sizeof(uint));
    }
}
