/*
 * Lists the media players found in the open tabs and builds controls for each one: play or pause,
 * seek, mute, jump to the tab, picture-in-picture for videos, and gain and equalizer settings, all
 * sent through the tab view's MediaActionAsync. Keeps an AI chat connection and a separate
 * conversation for each provider name, endpoint and model, with keys and models held in options
 * and threads in owner._threads. Only one model-list or chat request runs at a time, and it can be
 * cancelled. Also picks two different open tabs for a split view, and matches prewarmed tabs other
 * than a given one.
 */
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;

namespace Cylenor;

public partial class MainWindow
{
    private sealed partial class MediaPanel
    {
        /// <summary>
        /// Window that supplies the tab list, the mounted panel and tab activation; all these
        /// fields are set from outside before LoadAsync runs.
        /// </summary>
        public MainWindow owner = null!;
        public FeaturePage page = null!;
        public StackPanel items = null!;
        public TextBlock status = null!;
        public Button refresh = null!;

        internal async Task LoadAsync()
        {
            // A disabled refresh button marks a load in progress, so a second call returns at once
            // instead of building the list twice.
            if (!refresh.IsEnabled) return;
            refresh.IsEnabled = false;
            try
            {
                // ToArray fixes the set of tabs before any query starts, so tabs opened or closed
                // during the awaits don't change which tabs are queried.
                var results = await Task.WhenAll(owner._tabs
                    .Where(t => t.View is not null && !t.AtHome)
                    .Select(t => (tab: t, view: t.View!))
                    .ToArray()
                    .Select(async entry =>
                    {
                        try
                        {
                            // WaitAsync only stops waiting after three seconds and does not stop
                            // the query itself. A timeout gives an empty list, so that tab is
                            // skipped below instead of failing the whole WhenAll; other exceptions
                            // still propagate.
                            return (entry.tab, entry.view, await entry.view.ListMediaAsync().WaitAsync(TimeSpan.FromSeconds(3)));
                        }
                        catch (TimeoutException)
                        {
                            return (entry.tab, entry.view, new List<MediaTarget>());
                        }
                    }));
                // If another panel was mounted while waiting, the results are dropped and the old
                // list stays as it was.
                if (owner.PanelMount.Content != page) return;
                items.Children.Clear();
                int count = 0;
                foreach (var (tab, view, targets) in results)
                {
                    // Skips tabs that were closed or given a new view during the queries, so no
                    // control is bound to a stale view; tabs without players get no group.
                    if (!owner._tabs.Contains(tab) || tab.View != view || targets.Count == 0) continue;
                    var group = FeaturePage.Group(items, tab.Title);
                    var background = new CheckBox
                    {
                        Content = "Hintergrundwiedergabe für diesen Tab",
                        IsChecked = view.BackgroundPlayback,
                        Margin = new Thickness(0, 3, 0, 9)
                    };
                    background.Checked += (_, _) => view.BackgroundPlayback = true;
                    background.Unchecked += (_, _) => view.BackgroundPlayback = false;
                    group.Children.Add(background);
                    Action showTab = () => owner.ActivateTab(tab);
                    foreach (var target in targets)
                    {
                        count++;
                        var media = target.Item;
                        // Starts empty; ActAsync writes each action's result here, and the play
                        // handler reads an empty text as "no error".
                        var mediaStatus = FeaturePage.Text("", 14);
                        group.Children.Add(SettingsLayout.Divider());
                        group.Children.Add(FeaturePage.Text((media.Video ? "Video" : "Audio") + " · " + media.Title, 14));

                        // Runs one command on this player and shows the returned message, but only
                        // while this panel is still mounted, so a late reply never writes into a
                        // hidden page.
                        async Task ActAsync(string command, object? settings = null)
                        {
                            string result = await view.MediaActionAsync(target, command, settings);
                            if (owner.PanelMount.Content == page) mediaStatus.Text = result;
                        }

                        // Declared before assignment so the click handler can disable and relabel
                        // its own button.
                        Button toggle = null!;
                        // State kept for each player. The toggle changes it only after reading the
                        // player list again, so a failed or stalled command leaves the label and
                        // the next action unchanged.
                        bool playing = media.Playing;
                        toggle = FeaturePage.ActionButton(playing ? "Pause" : "Abspielen", async () =>
                        {
                            toggle.IsEnabled = false;
                            try
                            {
                                // Example: a paused player gives play = true and sends "play"; if
                                // that returns no message and PlaybackAdvancedAsync then reports
                                // false, the attempt counts as stalled.
                                bool play = !playing;
                                await ActAsync(play ? "play" : "pause");
                                if (owner.PanelMount.Content != page || !owner._tabs.Contains(tab) || tab.View != view) return;
                                bool stalled = play && string.IsNullOrEmpty(mediaStatus.Text) && !await view.PlaybackAdvancedAsync(target);
                                if (stalled)
                                {
                                    if (owner.PanelMount.Content != page || !owner._tabs.Contains(tab) || tab.View != view) return;
                                    // When playback stalls, the tab is brought to the front and
                                    // "play" is sent once more. If that returns no message and
                                    // playback still hasn't advanced, a fixed hint replaces the
                                    // empty message.
                                    owner.ActivateTab(tab);
                                    string message = await view.MediaActionAsync(target, "play", null);
                                    if (message.Length == 0 && !await view.PlaybackAdvancedAsync(target))
                                        message = "Die Wiedergabe startet noch nicht. Bitte verwende die Wiedergabetaste auf der Website.";
                                    // The dialog appears only outside agent mode, while this tab
                                    // is current and no other modal is open; otherwise the message
                                    // is dropped. The return also skips the relabel below.
                                    if (message.Length != 0 && !owner._agentMode && owner._tab == tab && !owner._modalOpen)
                                        BrowserDialog.Inform(owner, "Medienwiedergabe", message, "play");
                                    return;
                                }
                                // Finds the same player by frame, document and item id. If it is
                                // gone, the label and the stored state keep their old values.
                                var current = (await view.ListMediaAsync()).FirstOrDefault(t =>
                                    t.Frame == target.Frame && t.Document == target.Document && t.Item.Id == media.Id);
                                if (current is not null)
                                {
                                    playing = current.Item.Playing;
                                    toggle.ToolTip = toggle.Content = playing ? "Pause" : "Abspielen";
                                }
                            }
                            finally
                            {
                                // Runs even when a command throws, so the button is never left
                                // disabled.
                                toggle.IsEnabled = true;
                            }
                        });
                        // Seek and mute are fire-and-forget; their results appear only in
                        // mediaStatus.
                        var actions = FeaturePage.Actions(new UIElement[]
                        {
                            toggle,
                            FeaturePage.ActionButton("−10 s", () => { _ = ActAsync("seek", new { seconds = -10 }); }),
                            FeaturePage.ActionButton("+10 s", () => { _ = ActAsync("seek", new { seconds = 10 }); }),
                            FeaturePage.ActionButton("Ton umschalten", () => { _ = ActAsync("mute", null); }),
                            FeaturePage.ActionButton("Zum Tab", showTab)
                        });
                        if (media.Video)
                        {
                            actions.Children.Add(FeaturePage.ActionButton("Bild-in-Bild", async () =>
                            {
                                owner.ActivateTab(tab);
                                string message = await view.MediaActionAsync(target, "pip", null);
                                // Only messages with these two prefixes are shown, as a dialog.
                                // Any other result, including an empty one, is neither shown there
                                // nor written to mediaStatus.
                                if (message.StartsWith("Diese Seite") || message.StartsWith("Starte das Video"))
                                    BrowserDialog.Inform(owner, "Bild-in-Bild", message, "play");
                            }));
                        }
                        group.Children.Add(actions);

                        var mix = new StackPanel();

                        // Adds a caption and a slider snapped to whole steps to the mixer; the
                        // caption shows the value with no decimals.
                        Slider AddSlider(string label, double min, double max, double value, string unit)
                        {
                            var caption = FeaturePage.Text($"{label} · {value:0} {unit}", 14);
                            var slider = new Slider
                            {
                                Minimum = min,
                                Maximum = max,
                                Value = value,
                                TickFrequency = 1,
                                IsSnapToTickEnabled = true
                            };
                            AutomationProperties.SetName(slider, label);
                            slider.ValueChanged += (_, _) => caption.Text = $"{label} · {slider.Value:0} {unit}";
                            mix.Children.Add(caption);
                            mix.Children.Add(slider);
                            return slider;
                        }

                        // Gain is shown as a percentage. For example, Gain 1.5 gives 150 and the
                        // caption "Verstärkung · 150 %"; Apply divides by 100 and sends 1.5 again.
                        // The range 0–300 covers gain 0 to 3.
                        var volume = AddSlider("Verstärkung", 0, 300, media.Gain * 100, "%");
                        var bass = AddSlider("Bässe", -12, 12, media.Bass, "dB");
                        var mid = AddSlider("Mitten", -12, 12, media.Mid, "dB");
                        var treble = AddSlider("Höhen", -12, 12, media.Treble, "dB");
                        // Slider changes take effect only when this button is pressed, and all
                        // four values are sent together.
                        mix.Children.Add(FeaturePage.ActionButton("Klang anwenden", () =>
                        {
                            _ = ActAsync("sound", new { gain = volume.Value / 100, bass = bass.Value, mid = mid.Value, treble = treble.Value });
                        }));
                        group.Children.Add(new Expander
                        {
                            Header = "Lautstärke und Equalizer",
                            Content = mix,
                            Margin = new Thickness(0, 6, 0, 4)
                        });
                        group.Children.Add(mediaStatus);
                    }
                }
                // count covers the players of every kept tab; the hint appears only when none were
                // found.
                status.Text = count == 0 ? "In den geladenen Tabs ist kein Player verfügbar." : "";
            }
            finally
            {
                // Re-enabled even when the panel was switched or a query threw, so the guard at
                // the top can't lock the panel.
                refresh.IsEnabled = true;
            }
        }

        internal void Reload()
        {
            // Fire-and-forget, so an exception thrown by LoadAsync is not observed here.
            _ = LoadAsync();
        }
    }

    private sealed partial class ChatPanel
    {
        public ComboBox providers = null!;
        public ComboBox models = null!;
        public StackPanel history = null!;
        public TextBox address = null!;
        public MainWindow owner = null!;
        public PasswordBox password = null!;
        public AiOptions options = null!;
        /// <summary>
        /// The request in flight. While it is set, RunAsync and ClearHistory return at once;
        /// RunAsync's finally clears it.
        /// </summary>
        public CancellationTokenSource? active;
        public TextBox input = null!;
        public StackPanel config = null!;
        public Button send = null!;
        public Button cancel = null!;
        public TextBlock status = null!;

        internal AiProvider SelectedProvider() => (AiProvider)providers.SelectedItem;

        /// <summary>
        /// Joins the provider name and the absolute endpoint URI with '|', so one provider at two
        /// endpoints keeps separate keys, models and threads.
        /// </summary>
        internal string AccountKey(Uri endpoint) => SelectedProvider().Name + "|" + endpoint.AbsoluteUri;

        /// <summary>
        /// Adds the trimmed model text, so each model of an account has its own thread; editing
        /// models.Text changes which thread is shown.
        /// </summary>
        internal string HistoryKey(string account) => account + "|" + models.Text.Trim();

        internal void RenderHistory()
        {
            // Cleared first, so a missing provider, an invalid address or an unknown thread leaves
            // the history empty.
            history.Children.Clear();
            if (providers.SelectedItem is null || string.IsNullOrWhiteSpace(address.Text)) return;
            Uri endpoint;
            try
            {
                // BaseUri rejects an address by throwing InvalidDataException, which here just
                // means there is no history to show.
                endpoint = AiClient.BaseUri(address.Text);
            }
            catch (InvalidDataException)
            {
                return;
            }
            if (!owner._threads.TryGetValue(HistoryKey(AccountKey(endpoint)), out var turns)) return;
            foreach (var turn in turns)
            {
                // User turns are labelled "Du"; every other turn gets the currently selected
                // provider's name.
                var speaker = FeaturePage.Text(turn.Role == "user" ? "Du" : SelectedProvider().Name, 14);
                speaker.FontWeight = FontWeights.SemiBold;
                history.Children.Add(speaker);
                var message = FeaturePage.Field("Chatnachricht", turn.Content, true);
                message.IsReadOnly = true;
                message.MinHeight = 38;
                message.MaxHeight = 340;
                history.Children.Add(message);
            }
        }

        /// <summary>
        /// Resets the model and key, then fills them from the values stored for this account; an
        /// invalid address leaves them empty. Ends by showing the thread for the resulting key.
        /// </summary>
        internal void LoadConnection()
        {
            models.ItemsSource = null;
            models.Text = "";
            password.Clear();
            if (providers.SelectedItem is not null)
            {
                try
                {
                    string account = AccountKey(AiClient.BaseUri(address.Text));
                    password.Password = options.Keys.GetValueOrDefault(account) ?? "";
                    models.Text = options.Models.GetValueOrDefault(account) ?? "";
                }
                catch (InvalidDataException)
                {
                }
            }
            RenderHistory();
        }

        /// <summary>
        /// Stores this provider as the default along with its base address, and stores the model
        /// and key for the account; an empty password removes the stored key instead of saving an
        /// empty one.
        /// </summary>
        internal void SaveConnection(Uri uri)
        {
            string name = SelectedProvider().Name;
            options.Provider = name;
            options.Bases[name] = uri.AbsoluteUri;
            string account = AccountKey(uri);
            options.Models[account] = models.Text.Trim();
            if (password.Password.Length == 0)
                options.Keys.Remove(account);
            else
                options.Keys[account] = password.Password;
            // No save is scheduled while the window is still starting up.
            if (!owner._startingUp) owner._store.SaveSoon();
        }

        internal void ProviderChanged(object sender, SelectionChangedEventArgs e)
        {
            if (providers.SelectedItem is null) return;
            // The base address saved for this provider takes precedence over the provider's
            // default.
            address.Text = options.Bases.GetValueOrDefault(SelectedProvider().Name) ?? SelectedProvider().Base;
            LoadConnection();
        }

        internal void AddressChanged(object sender, TextChangedEventArgs e)
        {
            LoadConnection();
        }

        internal void ModelLostFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            RenderHistory();
        }

        internal void ModelChanged(object sender, SelectionChangedEventArgs e)
        {
            // models.Text may not yet match the new selection while SelectionChanged runs, so
            // rendering is queued to run after it.
            owner.Dispatcher.BeginInvoke(new Action(RenderHistory));
        }

        internal void LoadModels()
        {
            _ = RunAsync(true);
        }

        /// <summary>
        /// Loads the provider's models, or sends the chat with the new message. One request runs at
        /// a time; Cancel and closing the page cancel it.
        /// </summary>
        internal async Task RunAsync(bool loadModels)
        {
            if (active is not null || providers.SelectedItem is null) return;
            Uri endpoint;
            try
            {
                endpoint = AiClient.BaseUri(address.Text);
            }
            catch (InvalidDataException exception)
            {
                status.Text = exception.Message;
                return;
            }
            // Taken now, so a reply lands in the conversation it was asked in.
            AiProvider provider = SelectedProvider();
            // Key, model and thread key are all read before the first await, together with the
            // provider.
            string key = password.Password, model = models.Text.Trim(), thread = HistoryKey(AccountKey(endpoint));
            // The same source is stored in active so that Cancel and Closed can cancel it; using
            // disposes it when the method ends.
            using var cancellation = active = new CancellationTokenSource();
            send.IsEnabled = false;
            cancel.IsEnabled = true;
            try
            {
                if (loadModels)
                {
                    status.Text = "Modelle werden geladen …";
                    var list = await AiClient.ModelsAsync(provider, endpoint, key, cancellation.Token);
                    models.ItemsSource = list;
                    // Puts back the model typed before the request after the new list is assigned.
                    models.Text = model;
                    status.Text = $"{list.Count} Modelle geladen.";
                }
                else
                {
                    // The user's turn joins the history only together with the reply.
                    List<ChatTurn> turns = [.. owner._threads.GetValueOrDefault(thread) ?? [], new ChatTurn("user", input.Text)];
                    status.Text = "Warte auf Antwort …";
                    string reply = await AiClient.ChatAsync(provider, endpoint, key, model, turns, cancellation.Token);
                    turns.Add(new ChatTurn("assistant", reply));
                    // Saved under the thread key captured at the start, even if the provider,
                    // address or model has changed since; RenderHistory then shows whichever
                    // thread the current key selects.
                    owner._threads[thread] = turns;
                    input.Clear();
                    status.Text = "";
                    RenderHistory();
                }
            }
            catch (OperationCanceledException)
            {
                // A cancellation that did not come from this request's token is reported as the
                // API not answering in time.
                status.Text = cancellation.IsCancellationRequested ? "Abgebrochen." : "Die API hat nicht rechtzeitig geantwortet.";
            }
            catch (Exception exception) when (exception is System.Net.Http.HttpRequestException or InvalidDataException)
            {
                // Only HTTP and data errors are shown; any other exception leaves the
                // fire-and-forget task unobserved.
                status.Text = exception.Message;
            }
            finally
            {
                active = null;
                send.IsEnabled = true;
                cancel.IsEnabled = false;
            }
        }

        internal void Save()
        {
            try
            {
                SaveConnection(AiClient.BaseUri(address.Text));
                status.Text = "Verbindung gespeichert.";
            }
            catch (InvalidDataException exception)
            {
                status.Text = exception.Message;
            }
        }

        internal void Send()
        {
            _ = RunAsync(false);
        }

        internal void Cancel()
        {
            active?.Cancel();
        }

        internal void ClearHistory()
        {
            // Blocked during a request because the reply would write back a list built from the
            // old turns, undoing the clear.
            if (active is not null) return;
            try
            {
                owner._threads.Remove(HistoryKey(AccountKey(AiClient.BaseUri(address.Text))));
                RenderHistory();
            }
            catch (InvalidDataException)
            {
            }
        }

        internal bool IsSavedProvider(AiProvider provider) => provider.Name == options.Provider;

        /// <summary>
        /// Cancels any request in flight; RunAsync's finally then resets active and the buttons.
        /// </summary>
        internal void Closed(object sender, RoutedEventArgs e)
        {
            active?.Cancel();
        }
    }

    /// <summary>
    /// Lets the user pick two open tabs for the split view and starts it with the left tab active.
    /// </summary>
    private sealed class SplitChooser
    {
        public ComboBox left = null!;
        public ComboBox right = null!;
        public Button start = null!;
        public MainWindow owner = null!;

        /// <summary>
        /// True for every tab other than the one selected on the left.
        /// </summary>
        internal bool IsNotLeft(Tab tab) => tab != (Tab)left.SelectedValue;

        internal void Start()
        {
            // Checks the choice again when starting, because either tab may have closed after it
            // was selected.
            if (left.SelectedValue is not Tab first || right.SelectedValue is not Tab second || first == second
                || !owner._tabs.Contains(first) || !owner._tabs.Contains(second)) return;
            owner._splitLeft = first;
            owner._splitRight = second;
            owner.ActivateTab(first);
        }

        internal void UpdateStart()
        {
            // The button is enabled only when two different values are selected; whether those
            // tabs are still open is checked only in Start.
            start.IsEnabled = left.SelectedValue is not null && right.SelectedValue is not null
                && left.SelectedValue != right.SelectedValue;
        }

        internal void LeftChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateStart();
        }

        internal void RightChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateStart();
        }
    }

    private sealed class PrewarmedOther
    {
        public Tab tab = null!;

        /// <summary>
        /// True for every prewarmed tab except the one stored in tab.
        /// </summary>
        internal bool Matches(Tab item) => item.Prewarmed && item != tab;
    }
}
