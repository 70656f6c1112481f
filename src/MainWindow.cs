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
    /// DWM window attribute for the border colour, with DWM's sentinels for the system default
    /// colour and for no border.
    /// </summary>
    private const int BorderColorAttribute = 34;
    private const uint DefaultBorderColor = 0xFFFFFFFF;
    private const uint NoBorderColor = 0xFFFFFFFE;

    private void UpdateSplitLayout(Tab active)
    {
        bool and = rn == null && !rp && qp != null && qq != null && A(active);
        bool should = PaneDivider.Visibility == Visibility.Visible;
        // The grid is touched only when the split state flips, so dragged column widths survive
        // repeated calls.
        if (and != should)
        {
            // Leaving split mode stores the current widths in qt and qu, so re-entering restores
            // the user's division.
            if (should) { qt = SplitLeftColumn.Width; qu = SplitRightColumn.Width; }
            // A 100 px minimum keeps either pane from being dragged to nothing; collapsed columns
            // must allow 0.
            SplitLeftColumn.MinWidth = SplitRightColumn.MinWidth = and ? 100 : 0;
            SplitLeftColumn.Width = and ? qt : new GridLength(1,GridUnitType.Star);
            SplitRightColumn.Width = and ? qu : new GridLength(0);
            DividerColumn.Width = new GridLength(and ? 5 : 0);
            LeftPaneTitle.Visibility = RightPaneBar.Visibility = PaneDivider.Visibility = and ? Visibility.Visible : Visibility.Collapsed;
        }
        if (and) { f(); }
        foreach (Tab tab in re)
        {
            // A pane shows only for tabs away from home that are the active tab or, in split mode,
            // a tab for which A holds.
            bool paneVisible = rn == null && !tab.AtHome && (tab == active || (and && A(tab)));
            // Views are created lazily, or taken over from a prewarmed state, only once a tab
            // becomes visible.
            if (paneVisible && tab.Url is string url && (tab.View == null || tab.Prewarmed))
            {
                var view = tab.View ?? d(tab);
                // Prewarmed is cleared first so a later call does not activate or navigate the
                // same view again.
                tab.Prewarmed = false;
                if (view.ActivatePreparedContent()) { E(tab); }
                else { _ = view.NavigateAsync(url); }
            }
            if (tab.View is BrowserView browser)
            {
                // The right tab (qq) goes to column 2, past the divider column; every other view
                // sits in column 0.
                Grid.SetColumn(browser, and && tab == qq ? 2 : 0);
                browser.Visibility = paneVisible ? Visibility.Visible : Visibility.Collapsed;
                browser.WatchPaneFocus(and && paneVisible);
            }
        }
    }

    internal void OpenSplitPicker()
    {
        var page=new FeaturePage("Geteilte Ansicht");
        var body=FeaturePage.Group(page.Body,null);
        var webTabs=re.Where(tab=>!tab.AtHome&&BrowserAddress.IsWebUrl(tab.Url)).ToList();
        if (webTabs.Count<2)
        {
            body.Children.Add(FeaturePage.Text("Öffne zwei Webseiten in eigenen Tabs, um sie nebeneinander anzuzeigen.",14));
        }
        else
        {
            body.Children.Add(FeaturePage.Text("Wähle die beiden Tabs. Die Adressleiste steuert anschließend die zuletzt aktivierte Seite.",14));
            // Left defaults to the current left tab, else the active tab if it is a web tab, else
            // the first web tab.
            var left=Tabbox("Linke Ansicht",webTabs,qp??(rh!=null&&webTabs.Contains(rh)?rh:webTabs[0]));
            // With at least two web tabs, a tab different from the left choice always exists.
            var right=Tabbox("Rechte Ansicht",webTabs,qq??webTabs.First(tab=>!ReferenceEquals(tab,left.SelectedValue)));
            body.Children.Add(FeaturePage.Text("Linke Ansicht",14));
            body.Children.Add(left);
            body.Children.Add(FeaturePage.Text("Rechte Ansicht",14));
            body.Children.Add(right);
            var start=FeaturePage.ActionButton("Nebeneinander anzeigen",()=>
            {
                if (left.SelectedValue is not Tab selectedLeft||right.SelectedValue is not Tab selectedRight)
                {
                    return;
                }
                // The button is disabled in this case, but the check also guards the action
                // itself.
                if (ReferenceEquals(selectedLeft,selectedRight))
                {
                    BrowserDialog.Notify(this,"Geteilte Ansicht","Wähle zwei unterschiedliche Tabs aus.");
                    return;
                }
                qp=selectedLeft;
                qq=selectedRight;
                // The right tab is passed as the active one, so it is shown and activated last.
                UpdateSplitLayout(selectedRight);
                D(selectedRight);
            });
            void updateStart()=>start.IsEnabled=left.SelectedValue is Tab selectedLeft&&right.SelectedValue is Tab selectedRight&&!ReferenceEquals(selectedLeft,selectedRight);
            left.SelectionChanged+=(_,_)=>updateStart();
            right.SelectionChanged+=(_,_)=>updateStart();
            updateStart();
            body.Children.Add(start);
        }
        if (qp!=null)
        {
            body.Children.Add(FeaturePage.ActionButton("Teilung beenden",()=>
            {
                F();
                if (rh!=null) { D(rh); }
            }));
        }
        A("geteilte-ansicht",page);
    }

    static ComboBox Tabbox(string name,List<Tab> tabs,Tab selected)
    {
        // SelectedValuePath "Tag" makes SelectedValue the Tab object itself; a tab missing from
        // the list leaves no selection.
        var box=new ComboBox{MinHeight=32,HorizontalAlignment=HorizontalAlignment.Stretch,SelectedValuePath="Tag",Margin=new Thickness(0,0,0,8)};
        AutomationProperties.SetName(box,name);
        foreach (var tab in tabs)
        {
            box.Items.Add(new ComboBoxItem{Content=tab.Title+"  ·  "+tab.Url,Tag=tab});
        }
        box.SelectedValue=selected;
        return box;
    }

    private bool CanRunBackgroundWork()
    {
        if (rj || rq || qz || rb.IsTor || rc.Performance.LowBandwidth) { return false; }
        return !rc.Performance.AdaptivePerformance || !PerformanceConditions.Current().Conserve;
    }

    private static string DuplicateKey(Tab tab)
    {
        // Home tabs and unparsable addresses get null and are never counted as duplicates.
        if (tab.AtHome || !Uri.TryCreate(tab.Url, UriKind.Absolute, out var uri)) { return null; }
        return uri.AbsoluteUri;
    }

    private bool FocusDuplicate(string url, Tab except = null)
    {
        if (!rc.Performance.DuplicateDetection || !Uri.TryCreate(url, UriKind.Absolute, out var target)) { return false; }
        // except excludes the tab being navigated so it cannot match itself.
        var existing = re.FirstOrDefault(tab => !ReferenceEquals(tab, except) && DuplicateKey(tab) == target.AbsoluteUri);
        if (existing == null) { return false; }
        D(existing);
        return true;
    }

    private void UpdateDuplicateMarkers()
    {
        // Only keys held by more than one tab; with detection off the empty set clears every
        // marker.
        var duplicates = rc.Performance.DuplicateDetection
            ? re.Select(DuplicateKey).Where(url => url != null).GroupBy(url => url).Where(group => group.Count() > 1).Select(group => group.Key).ToHashSet()
            : new HashSet<string>();
        foreach (var tab in re)
        {
            bool duplicate = duplicates.Contains(DuplicateKey(tab));
            // c is called only for tabs whose marker changed.
            if (duplicate != tab.HasDuplicate)
            {
                tab.HasDuplicate = duplicate;
                c(tab);
            }
        }
    }

    private static int MergeBookmarks(List<Bookmark> target, IEnumerable<Bookmark> incoming)
    {
        var known = target.Select(bookmark => bookmark.Url).ToHashSet(StringComparer.Ordinal);
        int before = target.Count;
        foreach (var bookmark in incoming)
        {
            // Ordinal URL match; duplicates inside incoming are skipped too, and the return value
            // counts only added bookmarks.
            if (known.Add(bookmark.Url)) { target.Add(bookmark); }
        }
        return target.Count - before;
    }

    private static void RunReporting(Action action, TextBlock status)
    {
        try { action(); }
        catch (Exception ex) when (ex is System.IO.IOException || ex is UnauthorizedAccessException || ex is System.Text.Json.JsonException || ex is InvalidOperationException || ex is System.IO.InvalidDataException)
        {
            status.Text = ex.Message;
        }
    }

    internal ITextClipboard TextClipboard { get; set; } = new WindowsTextClipboard();

    /// <summary>
    /// Private windows keep their workspace in qv and never persist it, matching SaveWorkspace.
    /// </summary>
    private WorkspaceState Workspace => qz ? qv : ra.Workspace;

    private void SaveWorkspace()
    {
        if (!qz) { ra.SaveSoon(); }
    }

    private void OpenWorkspace()
    {
        var page = new FeaturePage("Arbeitsbereich");
        var sections = new WrapPanel();
        foreach (var name in new[] { "Notizen", "Whiteboard", "Zwischenablage" })
        {
            var button = FeaturePage.ActionButton(name, () =>
            {
                if (qx != name)
                {
                    qx = name;
                    OpenWorkspace();
                }
            });
            if (name == qx)
            {
                button.SetResourceReference(Control.BackgroundProperty, "UiSelected");
                button.SetResourceReference(Control.ForegroundProperty, "UiSelectedText");
                button.SetResourceReference(Control.BorderBrushProperty, "DesignAccentInk");
            }
            sections.Children.Add(button);
        }
        page.Body.Children.Add(sections);
        if (qz)
        {
            page.Body.Children.Add(FeaturePage.Text("Dieser Arbeitsbereich gehört nur zu diesem privaten Fenster.", 14));
        }
        switch (qx)
        {
            case "Whiteboard":
                B(page);
                break;
            case "Zwischenablage":
                BuildClipsSection(page);
                break;
            default:
                BuildNotesSection(page);
                break;
        }
        A("arbeit", page);
    }

    private void BuildNotesSection(FeaturePage page)
    {
        var notes = Workspace.Notes;
        // The notes list is never left empty, so the index below is always valid.
        if (notes.Count == 0) { notes.Add(new QuickNote()); }
        // Keeps qw in range after a deletion, e.g. three notes with qw 3 gives 2.
        qw = Math.Clamp(qw, 0, notes.Count - 1);
        var note = notes[qw];
        var list = new ComboBox { MinWidth = 160, MaxWidth = 400, VerticalAlignment = VerticalAlignment.Center };
        foreach (var entry in notes)
        {
            list.Items.Add(new ComboBoxItem { Content = entry.Title });
        }
        list.SelectedIndex = qw;
        list.SelectionChanged += (_, _) =>
        {
            if (list.SelectedIndex >= 0)
            {
                qw = list.SelectedIndex;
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
                qw = notes.Count - 1;
                SaveWorkspace();
                OpenWorkspace();
            }),
            FeaturePage.ActionButton("Notiz löschen", () =>
            {
                if (!BrowserDialog.Confirm(this, "Notiz löschen?", string.IsNullOrWhiteSpace(note.Title) ? "Die ausgewählte Notiz wird gelöscht." : note.Title, "Notiz löschen", "Abbrechen", "trash"))
                {
                    return;
                }
                notes.Remove(note);
                SaveWorkspace();
                OpenWorkspace();
            })
        }));
        var title = FeaturePage.Field("Titel", note.Title, false);
        var body = FeaturePage.Field("Notiztext", note.Body, true);
        body.MinHeight = 220;
        title.TextChanged += (_, _) =>
        {
            note.Title = title.Text;
            // Updates the list entry in place instead of rebuilding the page, so the text field
            // keeps its state while typing.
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
        var address = rh?.Url;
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
                // Removing before inserting moves an identical clip to the top instead of storing
                // it twice.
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
            // Only the preview is cut to 400 characters; Kopieren writes the full text.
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
                    Workspace.Clips.Remove(clip);
                    SaveWorkspace();
                    OpenWorkspace();
                })
            }));
        }
    }

    private Brush Selected => (Brush)FindResource("DesignTabActive");

    private Brush AccentInk => (Brush)FindResource("DesignAccentInk");

    private Brush MutedInk => (Brush)FindResource("Muted");

    public MainWindow(App app, bool isPrivate, string incomingAddress, bool tor = false, string torExecutable = null)
    {
        qy = app;
        qz = isPrivate;
        ra = app.Store;
        // A private window works on a cloned settings object so its changes never reach the shared
        // store.
        rc = isPrivate ? app.Store.Settings.Clone() : app.Store.Settings;
        _blocker = new AdBlocker(rc);
        rb = new BrowserSession(isPrivate, app.ProfileRoot, rc.Privacy, tor, torExecutable);
        InitializeComponent();
        Width = Math.Min(Width, SystemParameters.WorkArea.Width);
        Height = Math.Min(Height, SystemParameters.WorkArea.Height);
        rd = new HomeView(isPrivate, !tor, !tor && rb.NetworkSettings.SecureDns ? PrivacyHttp.SecureClient : null);
        rd.NavigateRequested += NavigateInput;
        rd.SetShortcuts(isPrivate ? Array.Empty<Bookmark>() : ra.Shortcuts.ToArray());
        if (!isPrivate)
        {
            rd.ShortcutsChanged += shortcuts =>
            {
                if (rj) { return; }
                ra.Shortcuts.Clear();
                ra.Shortcuts.AddRange(shortcuts);
                ra.SaveSoon();
            };
        }
        rd.MotionEnabled = rc.StartPageMotion;
        rd.MotionChanged += enabled =>
        {
            rc.StartPageMotion = enabled;
            if (!qz) { ra.SaveSoon(); }
        };
        HomeMount.Content = rd;
        a();
        if (isPrivate)
        {
            PrivateIndicator.Visibility = Visibility.Visible;
            if (tor) { D(); }
        }
        if (!isPrivate && rc.RestoreSession)
        {
            foreach (var saved in ra.Session.Tabs)
            {
                if (saved.Url == null || BrowserAddress.IsWebUrl(saved.Url))
                {
                    A(saved.Url, saved.Title);
                    if (saved.Url != null) { a(saved.Title, saved.Url); }
                }
            }
        }
        // Clamps the saved index to the restored tabs, e.g. index 5 with three tabs gives 2, and 0
        // with none.
        int activeIndex = Math.Clamp(ra.Session.ActiveIndex, 0, Math.Max(0, re.Count - 1));
        if (incomingAddress != null)
        {
            A(incomingAddress, (string)null);
            activeIndex = re.Count - 1;
        }
        // Guarantees at least one tab so re[activeIndex] is valid.
        if (re.Count == 0) { A((string)null, (string)null); }
        var first = re[activeIndex];
        Loaded += (_, _) =>
        {
            O();
            D(first);
            ri = false;
            K();
            UpdateDuplicateMarkers();
            g();
        };
        StateChanged += (_, _) => MaxIcon.Kind = WindowState == WindowState.Maximized ? "restore" : "max";
        // handledEventsToo is true, so this handler also sees keys that were already handled.
        AddHandler(Keyboard.PreviewKeyDownEvent, new KeyEventHandler(A), true);
        AddHandler(Keyboard.KeyDownEvent, new KeyEventHandler(a));
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        // The border-colour attribute needs Windows build 22000 or later, so older systems skip
        // both the call and the subscription.
        if (!OperatingSystem.IsWindowsVersionAtLeast(10,0,22000)) { return; }
        ApplyBorderColor();
        SystemParameters.StaticPropertyChanged += OnSystemParametersChanged;
        // SystemParameters raises a static event that would keep this window alive, so the handler
        // must be removed when the window closes.
        Closed += (_, _) => SystemParameters.StaticPropertyChanged -= OnSystemParametersChanged;
    }

    private void OnSystemParametersChanged(object sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == "HighContrast") { ApplyBorderColor(); }
    }

    private void ApplyBorderColor()
    {
        // High contrast keeps the system border so the window edge stays visible; otherwise the
        // border is removed.
        uint color = SystemParameters.HighContrast ? DefaultBorderColor : NoBorderColor;
        DwmSetWindowAttribute(new WindowInteropHelper(this).Handle, BorderColorAttribute, ref color, sizeof(uint));
    }
}
