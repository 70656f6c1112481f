using System.Text;

namespace Cylenor.Tests;

public sealed class MigrationTests : IDisposable
{
    readonly string folder = Directory.CreateTempSubdirectory("cylenor-migration-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    string Write(string name, string content)
    {
        var path = Path.Combine(folder, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
        return path;
    }

    static string[] Urls(IEnumerable<Bookmark> bookmarks) => bookmarks.Select(b => b.Title + "|" + b.Url).ToArray();

    [Fact]
    public void ReadsHtmlExportWithFoldersEntitiesAndOnlyWebAddresses()
    {
        var path = Write("export.html", """
            <!DOCTYPE NETSCAPE-Bookmark-file-1>
            <META HTTP-EQUIV="Content-Type" CONTENT="text/html; charset=UTF-8">
            <DL><p>
                <DT><H3>Ordner</H3>
                <DL><p>
                    <DT><A HREF="https://example.org/a?x=1&amp;y=2" ADD_DATE="1">Bäume &amp; Wald</A>
                </DL><p>
                <DT><A HREF="javascript:alert(1)">Skript</A>
                <DT><A HREF="http://example.com/">Beispiel</A>
            </DL><p>
            """);

        var data = BrowserMigration.Read(path, default);

        Assert.Equal(new[] { "Bäume & Wald|https://example.org/a?x=1&y=2", "Beispiel|http://example.com/" }, Urls(data.Bookmarks));
        Assert.Empty(data.Shortcuts);
        Assert.Empty(data.Tabs);
        Assert.False(BrowserMigration.NeedsPassword(path));
    }

    [Fact]
    public void ReadsChromiumBookmarksFromAllRootsAndNestedFolders()
    {
        var path = Write("Bookmarks", """
            { "checksum": "0", "version": 1, "roots": {
              "bookmark_bar": { "type": "folder", "name": "Leiste", "children": [
                { "type": "url", "name": "Eins", "url": "https://eins.example/" },
                { "type": "folder", "name": "Tief", "children": [
                  { "type": "url", "name": "Zwei", "url": "https://zwei.example/" },
                  { "type": "url", "name": "Einstellungen", "url": "chrome://settings/" } ] } ] },
              "other": { "type": "folder", "children": [ { "type": "url", "name": "Drei", "url": "http://drei.example/" } ] },
              "synced": { "type": "folder", "children": [] } } }
            """);

        var data = BrowserMigration.Read(path, default);

        Assert.Equal(new[] { "Eins|https://eins.example/", "Zwei|https://zwei.example/", "Drei|http://drei.example/" },
            Urls(data.Bookmarks));
    }

    [Fact]
    public void ReadsNativeJsonAndDropsEntriesWithoutWebAddress()
    {
        var path = Write("daten.json", "\uFEFF" + """
            { "Bookmarks": [ { "Title": "A", "Url": "https://a.example/", "IconPng": "" }, { "Title": "Datei", "Url": "file:///etc/passwd" } ],
              "Shortcuts": [ { "Title": "S", "Url": "https://s.example/" }, { "Title": "Kaputt" } ],
              "Tabs": [ { "Url": null, "Title": "Startseite" }, { "Url": "https://t.example/", "Title": "" } ] }
            """);

        var data = BrowserMigration.Read(path, default);

        Assert.Equal(new[] { "A|https://a.example/" }, Urls(data.Bookmarks));
        Assert.Equal(new[] { "S|https://s.example/" }, Urls(data.Shortcuts));
        Assert.Equal(new[] { new SessionTab("https://t.example/", "") }, data.Tabs);
        Assert.Throws<InvalidDataException>(() => BrowserMigration.Read(Write("liste.json", "[1]"), default));
    }

    [Fact]
    public void BackupRoundTripsWithTheRightPasswordOnly()
    {
        var path = Path.Combine(folder, "Cylenor-Browserdaten.cylenor");
        var data = new MigrationData
        {
            Bookmarks = [new Bookmark("Lesezeichen", "https://b.example/")],
            Shortcuts = [new Bookmark("Kachel", "https://k.example/")],
            Tabs = [new SessionTab("https://t.example/", "Tab")]
        };
        PortableBackup.Save(path, data, "richtig-und-lang");

        Assert.Equal("CYLENOR\u0001"u8.ToArray(), File.ReadAllBytes(path)[..8]);
        Assert.True(BrowserMigration.NeedsPassword(path));
        var read = BrowserMigration.Read(path, "richtig-und-lang");
        Assert.Equal(data.Bookmarks, read.Bookmarks);
        Assert.Equal(data.Shortcuts, read.Shortcuts);
        Assert.Equal(data.Tabs, read.Tabs);
        Assert.StartsWith("Die Sicherung lässt sich nicht öffnen",
            Assert.Throws<InvalidDataException>(() => BrowserMigration.Read(path, "falsch-und-lang")).Message);
        Assert.Equal("Diese Sicherung benötigt ein Passwort.",
            Assert.Throws<InvalidDataException>(() => BrowserMigration.Read(path, default)).Message);
        Assert.Throws<InvalidDataException>(() => PortableBackup.Save(path, data, "zu kurz"));
    }

    [Fact]
    public void ForeignFilesAreRefused()
    {
        // A profile envelope, a backup of another version and a truncated backup.
        var backup = Path.Combine(folder, "b.cylenor");
        PortableBackup.Save(backup, new MigrationData(), "richtig-und-lang");
        var newer = File.ReadAllBytes(backup);
        newer[7] = 2;
        foreach (var file in new[] { Encoding.ASCII.GetBytes("CYLNPROF" + new string('x', 80)), newer, newer[..52] })
            Assert.Equal("Unbekannte oder beschädigte Cylenor-Sicherung.",
                Assert.Throws<InvalidDataException>(() => PortableBackup.Open(file, "richtig-und-lang")).Message);

        var binary = Path.Combine(folder, "bild.cylenor");
        File.WriteAllBytes(binary, [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A]);
        Assert.False(BrowserMigration.NeedsPassword(binary));
        Assert.Throws<InvalidDataException>(() => BrowserMigration.Read(binary, default));
    }

    [Fact]
    public void ProfilesListsBookmarksFilesOfChromiumProfiles()
    {
        Write(Path.Combine("Google", "Chrome", "User Data", "Default", "Bookmarks"), "{}");
        Write(Path.Combine("Google", "Chrome", "User Data", "Profile 2", "Bookmarks"), "{}");
        Write(Path.Combine("Google", "Chrome", "User Data", "Guest Profile", "Bookmarks"), "{}");
        Write(Path.Combine("Google", "Chrome", "User Data", "Local State"), "{}");
        Directory.CreateDirectory(Path.Combine(folder, "Microsoft", "Edge", "User Data", "Default"));
        Write(Path.Combine("Vivaldi", "User Data", "Default", "Bookmarks"), "{}");

        var profiles = BrowserMigration.Profiles(folder).ToArray();

        Assert.Equal(new[] {
            ("Google Chrome", Path.Combine(folder, "Google", "Chrome", "User Data", "Default", "Bookmarks")),
            ("Google Chrome (Profile 2)", Path.Combine(folder, "Google", "Chrome", "User Data", "Profile 2", "Bookmarks")),
            ("Vivaldi", Path.Combine(folder, "Vivaldi", "User Data", "Default", "Bookmarks")) }, profiles);
        Assert.Empty(BrowserMigration.Profiles(Path.Combine(folder, "leer")));
    }
}
