/*
 * Builds the share-and-transfer page, which has two independent parts. The import part reads
 * bookmarks, shortcuts and tabs from a chosen file or a detected browser profile, merges them into
 * the store and opens tabs not already open; it can also write this data to a password-protected
 * backup. Both the import and the backup run through MigrateAsync, which disables the group while
 * one is in progress and shows the listed error types in the message line. The QR part turns a web
 * address into a PNG, shows it and can save those same bytes, and any edit to the link discards
 * the code.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Controls;
using Microsoft.Win32;
using QRCoder;
using QRCoder.Exceptions;
using Microsoft.Web.WebView2.Wpf;

namespace Cylenor;

public partial class MainWindow
{
    private void ShowMigrationPage()
    {
        var page = new FeaturePage("Teilen und Übertragen");
        var migration = FeaturePage.Group(page.Body, "Browserdaten übernehmen");
        migration.Children.Add(FeaturePage.Text("Diamond, Vivaldi, Opera oder Brave können ihre Lesezeichen als HTML-Datei exportieren. Öffne danach die exportierte Datei hier.", 14));
        var devices = FeaturePage.Group(page.Body, "Andere Gerätetypen");
        devices.Children.Add(FeaturePage.Text("Diesen Code kannst du mit der Kamera-App deines Smartphones scannen. Das Smartphone muss genug Abstand zum Monitor haben.", 14));

        var link = FeaturePage.Field("Link", "", false);
        var status = FeaturePage.Text("Gib eine vollständige HTTP- oder HTTPS-Adresse ein.", 14);
        var message = FeaturePage.Text("", 14);
        var profiles = new WrapPanel();
        var qr = new Image
        {
            Width = 256, Height = 256, Visibility = Visibility.Collapsed,
            Stretch = Stretch.Uniform, Margin = new(0, 24, 0, 0)
        };
        // Shared by Generate, Save and the link's TextChanged handler; null means there is no
        // current code to save.
        byte[]? png = null;
        var save = FeaturePage.ActionButton("QR-Code als PNG speichern",
            Save);
        save.IsEnabled = false;

        void Save()
        {
            if (png is null) return;
            var dialog = new SaveFileDialog
            {
                Filter = "PNG-Bild|*.png", FileName = "Cylenor-Link.png",
                AddToRecent = false
            };
            if (dialog.ShowDialog(this) == true)
                RunReporting(() => File.WriteAllBytes(dialog.FileName, png), status);
        }

        void Generate()
        {
            var value = link.Text.Trim();
            // Any edit has already cleared the previous code, so a rejected address leaves nothing
            // to save.
            if (!BrowserAddress.IsWebUrl(value))
            {
                status.Text = "Gib eine vollständige HTTP- oder HTTPS-Adresse ein.";
                return;
            }

            try
            {
                // Error correction level M, with 8 pixels per module and a quiet zone drawn around
                // the code.
                png = PngByteQRCodeHelper.GetQRCode(value, QRCodeGenerator.ECCLevel.M, 8, true);
                using var stream = new MemoryStream(png);
                // OnLoad decodes every pixel while the stream is still open, so the using block
                // can dispose it afterwards; Freeze then makes the image read-only.
                var image = System.Windows.Media.Imaging.BitmapFrame.Create(stream,
                    System.Windows.Media.Imaging.BitmapCreateOptions.None,
                    System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);
                image.Freeze();
                qr.Source = image;
                qr.Visibility = Visibility.Visible;
                save.IsEnabled = true;
                status.Text = "";
            }
            catch (DataTooLongException)
            {
                // png is only assigned after GetQRCode succeeds, so the save button stays disabled
                // here.
                status.Text = "Dieser Link ist für einen einzelnen QR-Code zu lang.";
            }
        }

        async Task MigrateAsync(Func<Task> operation)
        {
            // A second start while one operation runs returns at once. Exception types outside the
            // list are not caught here.
            if (!migration.IsEnabled) return;

            migration.IsEnabled = false;
            try { await operation(); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
                or JsonException or InvalidOperationException or InvalidDataException
                or CryptographicException)
            {
                message.Text = exception.Message;
            }
            finally { migration.IsEnabled = true; }
        }

        async void LoadFile(string path)
        {
            await MigrateAsync(async () =>
            {
                // The password is cleared in the finally block, whether reading succeeds, fails or
                // is cancelled.
                char[]? password = null;
                try
                {
                    if (BrowserMigration.NeedsPassword(path))
                    {
                        password = BackupPasswordDialog.Ask(this, false);
                        if (password is null) return;
                    }
                    // Reading runs on the thread pool, so _closing is checked afterwards in case
                    // the window began closing during the wait.
                    var data = await Task.Run(() => BrowserMigration.Read(path, password));
                    if (_closing) return;

                    // The results of MergeBookmarks are used as the added counts in the message
                    // below.
                    var bookmarks = MergeBookmarks(_store.Bookmarks, data.Bookmarks);
                    var shortcuts = MergeBookmarks(_store.Shortcuts, data.Shortcuts);
                    // URLs are compared exactly. Adding imported URLs to the same set also skips
                    // repeats inside the import: with a open and an import of a, b, b, only one b
                    // tab is added.
                    var openUrls = _tabs.Select(t => t.Url).ToHashSet(StringComparer.Ordinal);
                    var tabsAdded = 0;
                    foreach (var restored in data.Tabs)
                    {
                        if (!openUrls.Add(restored.Url)) continue;
                        AddTab(restored.Url, restored.Title);
                        tabsAdded++;
                    }
                    // The home view's shortcuts are reset only when the merge added some.
                    if (shortcuts != 0) _homeView.SetShortcuts(_store.Shortcuts.ToArray());
                    if (tabsAdded != 0) SaveSession();
                    _store.SaveSoon();
                    message.Text = $"Übernommen: {bookmarks} Lesezeichen, {shortcuts} Schnellzugriffe, {tabsAdded} Tabs.";
                }
                finally
                {
                    if (password is not null) Array.Clear(password);
                }
            });
        }

        void AddButton(string title, string file)
        {
            profiles.Children.Add(FeaturePage.ActionButton(title + " importieren", () => LoadFile(file)));
        }

        // Replaces any earlier profile buttons. The message is set only when none are found;
        // otherwise the previous message stays.
        void UseProfiles()
        {
            profiles.Children.Clear();
            foreach (var profile in BrowserMigration.Profiles(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)))
                AddButton(profile.name, profile.file);
            if (profiles.Children.Count == 0)
                message.Text = "Keine lokalen Chromium-Lesezeichendateien gefunden. Du kannst eine Exportdatei öffnen.";
        }

        void Choose()
        {
            var dialog = new OpenFileDialog
            {
                Filter = "Browserdaten|*.cylenor;*.json;*.html;*.htm;Bookmarks|Alle Dateien|*.*",
                AddToRecent = false
            };
            if (dialog.ShowDialog(this) == true) LoadFile(dialog.FileName);
        }

        async void CreateBackup()
        {
            await MigrateAsync(async () =>
            {
                // The password is asked before the file dialog; cancelling either dialog ends the
                // operation with nothing written.
                var password = BackupPasswordDialog.Ask(this, true);
                if (password is null) return;

                try
                {
                    var save = new SaveFileDialog
                    {
                        Filter = "Verschlüsselte Cylenor-Sicherung|*.cylenor",
                        DefaultExt = ".cylenor", AddExtension = true,
                        AddToRecent = false, FileName = "Cylenor-Browserdaten.cylenor"
                    };
                    if (save.ShowDialog(this) != true) return;
                    // The backup holds new Bookmark copies and only tabs that are not at home and
                    // have a URL.
                    var data = new MigrationData
                    {
                        Bookmarks = _store.Bookmarks.Select(b => new Bookmark(b.Title, b.Url)).ToList(),
                        Shortcuts = _store.Shortcuts.Select(b => new Bookmark(b.Title, b.Url)).ToList(),
                        Tabs = _tabs.Where(t => !t.AtHome && t.Url is not null)
                            .Select(t => new SessionTab(t.Url!, t.Title)).ToList()
                    };
                    // The file name is read on the UI thread, before the background task runs.
                    var path = save.FileName;
                    await Task.Run(() => PortableBackup.Save(path, data, password));
                    message.Text = "Verschlüsselte Sicherung gespeichert.";
                }
                finally
                {
                    // The password is cleared even when the save dialog was cancelled.
                    Array.Clear(password);
                }
            });
        }

        link.TextChanged += (_, _) =>
        {
            // Editing the link discards the code, so a stale image is never shown or saved.
            png = null; save.IsEnabled = false; qr.Visibility = Visibility.Collapsed;
        };

        migration.Children.Add(FeaturePage.Actions(
            FeaturePage.ActionButton("Lesezeichenexport öffnen", Choose),
            FeaturePage.ActionButton("Browser erkennen", UseProfiles),
            FeaturePage.ActionButton("Cylenor-Sicherung erstellen", CreateBackup)));
        migration.Children.Add(message);
        migration.Children.Add(profiles);
        devices.Children.Add(FeaturePage.Actions(FeaturePage.ActionButton("QR-Code erzeugen", Generate),
            save));
        devices.Children.Add(link); devices.Children.Add(status); devices.Children.Add(qr);

        ShowPanel("uebertragen", page);
    }
}
