/*
 * Checks that BrowserStore keeps everything across a reopen and writes only encrypted files. It
 * also checks that a damaged profile is never written over, and that a cloned BrowserSettings
 * shares no mutable state with the original.
 */
using System.Text;
using System.Text.Json;
using Cylenor;

namespace Cylenor.Tests;

public sealed class BrowserStoreTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temporary folder, which Dispose deletes.
    /// </summary>
    readonly string root = Path.Combine(Path.GetTempPath(), "cylenor-store-" + Guid.NewGuid().ToString("N"));

    public void Dispose() { if (Directory.Exists(root)) Directory.Delete(root, true); }

    static string Json(object value) => JsonSerializer.Serialize(value);

    [Fact]
    public void ReopenedStoreReturnsEverythingAndItsFilesHoldNoPlaintext()
    {
        var store = new BrowserStore(root);
        Assert.True(store.IsProfileReady);
        var s = store.Settings;
        s.AdBlockEnabled = false;
        s.Mode = BlockMode.Strict;
        s.BlockedDomains.Add("ads.example.net");
        s.Privacy.TorPort = 9150;
        s.Design.Sites["Example.org"] = new WebsiteStyle { TextSize = 120 };
        s.Performance.RamSaver = true;
        s.Ai.Keys["OpenAI|https://api.openai.com/v1"] = "sk-geheim-4711";
        store.Session.Tabs = [new(null, "Startseite"), new("https://example.org/", "Beispiel")];
        store.Session.ActiveIndex = 1;
        store.Bookmarks.Add(new("Lesezeichen", "https://bookmark.example.org/"));
        store.Shortcuts.Add(new Bookmark("Kachel", "https://tile.example.org/") { IconPng = "iVBORw0KGgo=" });
        store.Workspace.Notes.Add(new QuickNote { Title = "Notiz", Body = "Geheime Notiz" });
        store.Workspace.Clips.Add("Zwischenablage");
        store.Workspace.Board = "Tafel";
        // Two calls, so the reopened store must report a BlockedTotal of 2.
        store.RecordBlocked();
        store.RecordBlocked();
        store.Flush();
        store.Dispose();

        using var reopened = new BrowserStore(root);
        Assert.True(reopened.IsProfileReady);
        Assert.Equal(Json(store.Settings), Json(reopened.Settings));
        Assert.Equal(Json(store.Session), Json(reopened.Session));
        Assert.Equal(store.Bookmarks, reopened.Bookmarks);
        Assert.Equal(store.Shortcuts, reopened.Shortcuts);
        Assert.Equal(Json(store.Workspace), Json(reopened.Workspace));
        Assert.Equal(2, reopened.BlockedTotal);
        // The site key was stored as "Example.org", so this lookup shows that the reopened
        // dictionary ignores case.
        Assert.True(reopened.Settings.Design.Sites.ContainsKey("EXAMPLE.ORG"));

        var files = Directory.GetFiles(root);
        Assert.NotEmpty(files);
        foreach (var file in files)
        {
            Assert.DoesNotMatch(@"^startpage-background\.", Path.GetFileName(file));
            var bytes = File.ReadAllBytes(file);
            // Every file must be a cipher envelope and must not contain any of the stored strings
            // as UTF-8 bytes.
            Assert.True(ProfileCipher.IsEnvelope(bytes));
            foreach (var secret in new[] { "sk-geheim-4711", "bookmark.example.org", "Geheime Notiz", "Zwischenablage", "Tafel" })
                Assert.Equal(-1, bytes.AsSpan().IndexOf(Encoding.UTF8.GetBytes(secret)));
        }
    }

    [Fact]
    public void DamagedStoreIsNotReadyAndNeverOverwritten()
    {
        using (var store = new BrowserStore(root)) store.Flush();
        var file = Assert.Single(Directory.GetFiles(root));
        var damaged = File.ReadAllBytes(file);
        // Flipping the lowest bit of the last byte damages the single store file.
        damaged[^1] ^= 1;
        File.WriteAllBytes(file, damaged);

        var broken = new BrowserStore(root);
        Assert.False(broken.IsProfileReady);
        Assert.False(string.IsNullOrEmpty(broken.LastError));
        broken.Bookmarks.Add(new("Neu", "https://new.example.org/"));
        broken.SaveSoon();
        broken.Flush();
        broken.Dispose();
        // The damaged file keeps its exact bytes, and no new file appears, even after changes,
        // SaveSoon and Flush.
        Assert.Equal(damaged, File.ReadAllBytes(file));
        Assert.Single(Directory.GetFiles(root));
    }

    [Fact]
    public void EditingAClonedSettingsLeavesTheOriginalUnchanged()
    {
        var original = new BrowserSettings();
        original.Design.Sites["example.org"] = new WebsiteStyle();
        var before = Json(original);

        // Every collection and nested object is edited on the clone; the original must serialize
        // exactly as before.
        var clone = original.Clone();
        clone.AdBlockEnabled = !clone.AdBlockEnabled;
        clone.BlockedDomains.Add("a.example");
        clone.AllowedDomains.Add("b.example");
        clone.AllowedSites.Add("c.example");
        clone.Privacy.CleanLinks = false;
        clone.Design.AllSites.TextSize = 150;
        clone.Design.Sites["example.org"].Css = "body{}";
        clone.Design.Sites["other.example"] = new WebsiteStyle();
        clone.Performance.RamSaver = true;
        clone.Ai.Provider = "Ollama";
        clone.Ai.Bases["Ollama"] = "http://127.0.0.1:11434";
        clone.Ai.Keys["k"] = "v";
        clone.Ai.Models["k"] = "m";

        Assert.Equal(before, Json(original));
    }
}
