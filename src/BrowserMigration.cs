using System.IO;
using System.Text;
using System.Text.Json;
using HtmlAgilityPack;

namespace Cylenor;

/// <summary>
/// Bookmarks, start-page shortcuts and tabs moved between browsers; the content of an encrypted
/// backup, serialized with the default JSON options.
/// </summary>
internal sealed class MigrationData
{
    public List<Bookmark> Bookmarks { get; set; } = [];
    public List<Bookmark> Shortcuts { get; set; } = [];
    public List<SessionTab> Tabs { get; set; } = [];
}

/// <summary>
/// Reads the files the import offers: an encrypted Cylenor backup, Cylenor's own JSON, a
/// Chromium-family Bookmarks file and a bookmarks HTML export. Only web addresses are taken.
/// </summary>
internal static class BrowserMigration
{
    /// <summary>Chromium-family browsers whose profiles sit under "User Data" in LocalAppData.</summary>
    static readonly (string name, string[] folder)[] Browsers =
    [
        ("Google Chrome", ["Google", "Chrome"]),
        ("Microsoft Edge", ["Microsoft", "Edge"]),
        ("Brave", ["BraveSoftware", "Brave-Browser"]),
        ("Vivaldi", ["Vivaldi"]),
        ("Chromium", ["Chromium"])
    ];

    /// <summary>Only the first bytes are read: a backup starts with its magic.</summary>
    internal static bool NeedsPassword(string path)
    {
        Span<byte> prefix = stackalloc byte[8];
        using var stream = File.OpenRead(path);
        var read = stream.ReadAtLeast(prefix, prefix.Length, throwOnEndOfStream: false);
        return PortableBackup.IsBackup(prefix[..read]);
    }

    /// <summary>The format is told from the content, not from the file name.</summary>
    internal static MigrationData Read(string path, ReadOnlySpan<char> password)
    {
        var bytes = File.ReadAllBytes(path);
        if (PortableBackup.IsBackup(bytes)) return PortableBackup.Open(bytes, password);
        // A UTF-8 byte order mark and leading white space are skipped to find the first character.
        var start = bytes.AsSpan().StartsWith("\uFEFF"u8) ? 3 : 0;
        while (start < bytes.Length && bytes[start] is (byte)' ' or (byte)'\t' or (byte)'\r' or (byte)'\n') start++;
        if (start < bytes.Length && bytes[start] == '{')
        {
            using var document = JsonDocument.Parse(bytes.AsMemory(start));
            var root = document.RootElement;
            // A Chromium Bookmarks file keeps its folders under "roots".
            if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("roots", out var roots))
            {
                var bookmarks = new List<Bookmark>();
                ChromiumFolder(roots, bookmarks);
                return new MigrationData { Bookmarks = bookmarks };
            }
            return NativeData(root);
        }
        if (start < bytes.Length && bytes[start] == '<')
        {
            var document = new HtmlDocument();
            document.LoadHtml(Encoding.UTF8.GetString(bytes, start, bytes.Length - start));
            var bookmarks = new List<Bookmark>();
            foreach (var anchor in document.DocumentNode.Descendants("a"))
                Add(bookmarks, HtmlEntity.DeEntitize(anchor.InnerText).Trim(),
                    HtmlEntity.DeEntitize(anchor.GetAttributeValue("href", "")).Trim());
            return new MigrationData { Bookmarks = bookmarks };
        }
        throw new InvalidDataException("Diese Datei enthält keine lesbaren Browserdaten.");
    }

    /// <summary>
    /// Reads Cylenor's own JSON, the shape of a serialized MigrationData. The result is built in
    /// full, because the caller may clear the JSON buffer right after the return.
    /// </summary>
    internal static MigrationData NativeData(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object)
            throw new InvalidDataException("Diese Datei enthält keine lesbaren Browserdaten.");
        return new MigrationData
        {
            Bookmarks = NativeList(root, "Bookmarks"),
            Shortcuts = NativeList(root, "Shortcuts"),
            Tabs = NativeList(root, "Tabs").Select(tab => new SessionTab(tab.Url, tab.Title)).ToList()
        };
    }

    /// <summary>The Bookmarks files of the Default and "Profile N" folders of installed browsers.</summary>
    internal static IEnumerable<(string name, string file)> Profiles(string localAppData)
    {
        foreach (var (name, folder) in Browsers)
        {
            var userData = Path.Combine([localAppData, .. folder, "User Data"]);
            if (!Directory.Exists(userData)) continue;
            foreach (var profile in Directory.GetDirectories(userData).Order(StringComparer.OrdinalIgnoreCase))
            {
                var profileName = Path.GetFileName(profile);
                var file = Path.Combine(profile, "Bookmarks");
                if ((profileName == "Default" || profileName.StartsWith("Profile ", StringComparison.Ordinal))
                    && File.Exists(file))
                    yield return (profileName == "Default" ? name : $"{name} ({profileName})", file);
            }
        }
    }

    static void ChromiumFolder(JsonElement folder, List<Bookmark> bookmarks)
    {
        // "roots" holds named folders; a folder lists its entries under "children".
        var entries = folder.TryGetProperty("children", out var children) && children.ValueKind == JsonValueKind.Array
            ? children.EnumerateArray().ToList()
            : folder.EnumerateObject().Select(property => property.Value).ToList();
        foreach (var entry in entries)
        {
            if (entry.ValueKind != JsonValueKind.Object) continue;
            if (entry.TryGetProperty("type", out var type) && type.ValueKind == JsonValueKind.String
                && type.GetString() == "url")
                Add(bookmarks, Text(entry, "name"), Text(entry, "url"));
            else ChromiumFolder(entry, bookmarks);
        }
    }

    static List<Bookmark> NativeList(JsonElement root, string name)
    {
        var result = new List<Bookmark>();
        if (root.TryGetProperty(name, out var items) && items.ValueKind == JsonValueKind.Array)
            foreach (var item in items.EnumerateArray())
                if (item.ValueKind == JsonValueKind.Object)
                    Add(result, Text(item, "Title"), Text(item, "Url"));
        return result;
    }

    static string Text(JsonElement item, string name)
        => item.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()! : "";

    static void Add(List<Bookmark> target, string title, string url)
    {
        if (BrowserAddress.IsWebUrl(url)) target.Add(new Bookmark(title, url));
    }
}
