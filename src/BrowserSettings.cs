/*
 * Holds the browser's user settings as a mutable object graph that Clone copies deeply. It also
 * lists the built-in AI chat providers with their default endpoints and protocols, and carries a
 * JavaScript tab-activity probe. Install is evaluated inside a page and wraps shadow-root
 * creation, RTCPeerConnection and media capture. Query then calls the function Install left on the
 * window and gets back 'rtc', 'media', 'form' or 'idle', or 'unknown' if Install did not run
 * there.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Cylenor;

internal interface ITextClipboard
{
    string ReadText();
    void WriteText(string value);
}

/// <summary>
/// Names the request format a provider speaks; every AiProvider entry carries one.
/// </summary>
internal enum ChatProtocol { OpenAi, Anthropic, Gemini, Ollama }

/// <summary>
/// Defaults are ad blocking and start-page motion on, Mode Standard as the first enum value, and
/// every other flag off; lists and option objects start empty rather than null.
/// </summary>
public sealed class BrowserSettings
{
    public bool AdBlockEnabled { get; set; } = true;
    public BlockMode Mode { get; set; }
    public List<string> BlockedDomains { get; set; } = [];
    public List<string> AllowedDomains { get; set; } = [];
    public List<string> AllowedSites { get; set; } = [];
    public bool RejectCookieBanners { get; set; }
    public bool RemoveTrackingCookies { get; set; }
    public bool ClearCookiesOnExit { get; set; }
    public bool StartPageMotion { get; set; } = true;
    public bool RestoreSession { get; set; }
    public PrivacyOptions Privacy { get; set; } = new();
    public DesignOptions Design { get; set; } = new();
    public PerformanceOptions Performance { get; set; } = new();
    public AiOptions Ai { get; set; } = new();

    /// <summary>
    /// Lists, design, performance and AI connections are copied, so edits of the copy never reach
    /// this object.
    /// </summary>
    public BrowserSettings Clone()
    {
        // MemberwiseClone copies the bool and enum values but shares every reference, which is why
        // each list and option object is replaced below; a new reference-typed property left out
        // here would be shared between copy and original.
        var copy = (BrowserSettings)MemberwiseClone();
        copy.BlockedDomains = [.. BlockedDomains];
        copy.AllowedDomains = [.. AllowedDomains];
        copy.AllowedSites = [.. AllowedSites];
        copy.Privacy = Privacy.Clone();
        copy.Design = Design.Clone();
        copy.Performance = Performance.Clone();
        copy.Ai = Ai.Clone();
        return copy;
    }
}

/// <summary>
/// Every member is a bool or int, so the memberwise copy in Clone is fully independent of the
/// original; SleepAfterMinutes defaults to 15.
/// </summary>
public sealed class PerformanceOptions
{
    public bool SmartTabSleep { get; set; }
    public int SleepAfterMinutes { get; set; } = 15;
    public bool RamSaver { get; set; }
    public bool BackgroundLimiter { get; set; }
    public bool AdaptivePerformance { get; set; }
    public bool SmartPreloading { get; set; }
    public bool PreloadWebContent { get; set; }
    public bool StartupBoost { get; set; }
    public bool LowBandwidth { get; set; }
    public bool DuplicateDetection { get; set; }
    public PerformanceOptions Clone() => (PerformanceOptions)MemberwiseClone();
}

public sealed class AiOptions
{
    public string? Provider { get; set; }
    /// <summary>Provider name to endpoint.</summary>
    public Dictionary<string, string> Bases { get; set; } = new(StringComparer.Ordinal);
    /// <summary>Provider name and endpoint to API key.</summary>
    public Dictionary<string, string> Keys { get; set; } = new(StringComparer.Ordinal);
    /// <summary>Provider name and endpoint to model.</summary>
    public Dictionary<string, string> Models { get; set; } = new(StringComparer.Ordinal);
    /// <summary>
    /// Each dictionary is rebuilt with the same ordinal comparer, so key lookups in the copy stay
    /// case-sensitive and adding or removing entries does not touch this object.
    /// </summary>
    public AiOptions Clone() => new()
    {
        Provider = Provider,
        Bases = new(Bases, StringComparer.Ordinal),
        Keys = new(Keys, StringComparer.Ordinal),
        Models = new(Models, StringComparer.Ordinal),
    };
}

/// <summary>
/// One catalogue entry pairs a display name with the default API base and the protocol used to talk
/// to it.
/// </summary>
internal sealed record AiProvider(string Name, string Base, ChatProtocol Protocol)
{
    /// <summary>
    /// Four fixed entries in display order; the three hosted services use HTTPS, while Ollama
    /// points at a server on the local machine over plain HTTP.
    /// </summary>
    internal static readonly IReadOnlyList<AiProvider> All =
    [
        new("OpenAI", "https://api.openai.com/v1", ChatProtocol.OpenAi),
        new("Anthropic", "https://api.anthropic.com/v1", ChatProtocol.Anthropic),
        new("Google Gemini", "https://generativelanguage.googleapis.com/v1beta", ChatProtocol.Gemini),
        new("Ollama", "http://localhost:11434", ChatProtocol.Ollama),
    ];
}

public enum BlockMode { Standard, Strict }

internal static class PerformanceProbe
{
    /// <summary>
    /// A second evaluation returns at once because the symbol-keyed probe already exists, and
    /// defineProperty leaves it non-writable. Tracked editors, connections, tracks and shadow roots
    /// are held through WeakRef, and live() deletes refs whose targets were collected. Shadow roots
    /// are recorded because querySelectorAll on document does not reach inside them. The probe
    /// checks in order: open connection or live track, picture-in-picture, edited contenteditable,
    /// then changed fields, so a page with a paused video and a toggled checkbox yields 'form'. A
    /// single select without a default option counts as changed once anything but its first option
    /// is chosen.
    /// </summary>
    internal const string Install = """
        (() => {
            const key = Symbol.for("cylenor.tabActivity");
            if (window[key]) return;
            const editors = new Set(), peers = new Set(), tracks = new Set(), roots = new Set();
            const touched = new WeakSet();
            const track = (set, object) => set.add(new WeakRef(object));
            const live = (set, predicate) => {
                for (const ref of set) {
                    const item = ref.deref();
                    if (item && predicate(item)) return true;
                    if (!item) set.delete(ref);
                }
                return false;
            };
            const changedEditors = event => {
                const element = event.composedPath().find(node => node?.isContentEditable);
                if (element && !touched.has(element)) {
                    touched.add(element);
                    track(editors, element);
                }
            };
            document.addEventListener("input", changedEditors, true);
            const attach = Element.prototype.attachShadow;
            Element.prototype.attachShadow = function(...args) {
                const root = Reflect.apply(attach, this, args);
                track(roots, root);
                root.addEventListener("input", changedEditors, true);
                return root;
            };
            const peer = window.RTCPeerConnection;
            if (typeof peer === "function") {
                const traced = new Proxy(peer, { construct(target, args, ctor) {
                    const connection = Reflect.construct(target, args, ctor);
                    track(peers, connection);
                    return connection;
                }});
                window.RTCPeerConnection = traced;
                if (window.webkitRTCPeerConnection === peer) window.webkitRTCPeerConnection = traced;
            }
            const devices = navigator.mediaDevices;
            for (const method of ["getUserMedia", "getDisplayMedia"]) {
                if (!devices || typeof devices[method] !== "function") continue;
                const native = devices[method];
                devices[method] = function(...args) {
                    const promise = Reflect.apply(native, this, args);
                    promise.then(stream => stream.getTracks().forEach(t => track(tracks,t)), () => {});
                    return promise;
                };
            }
            function inspect(root) {
                for (const media of root.querySelectorAll("audio,video"))
                    if (!media.paused && !media.ended) return "media";
                for (const field of root.querySelectorAll("input,textarea,select")) {
                    if (field.tagName === "SELECT") {
                        const options = [...field.options];
                        const fallback = !field.multiple && !options.some(o => o.defaultSelected);
                        if (options.some((o,i) => o.selected !== (fallback ? i === 0 : o.defaultSelected))) return "form";
                    } else if (field.type === "checkbox" || field.type === "radio") {
                        if (field.checked !== field.defaultChecked) return "form";
                    } else if (field.type === "file") {
                        if (field.files?.length) return "form";
                    } else if (field.tagName === "TEXTAREA" || !["hidden","button","submit","reset","image","range","color"].includes(field.type)) {
                        if (field.value !== field.defaultValue) return "form";
                    }
                }
                return "";
            }
            Object.defineProperty(window, key, { value: () => {
                if (live(peers, p => p.signalingState !== "closed" && !["closed","failed"].includes(p.connectionState)) ||
                    live(tracks, t => t.readyState === "live")) return "rtc";
                if (document.pictureInPictureElement) return "media";
                if (live(editors, e => e.isConnected && e.isContentEditable)) return "form";
                let reason = inspect(document);
                if (!reason) live(roots, root => root.host.isConnected && (reason = inspect(root)));
                return reason || "idle";
            }});
        })()
        """;
    /// <summary>
    /// Works whether or not Install ran in this window: without the probe function it returns
    /// 'unknown' instead of throwing, and Symbol.for finds the same key Install registered.
    /// </summary>
    internal const string Query = "(()=>{const probe=window[Symbol.for('cylenor.tabActivity')];return typeof probe==='function'?probe():'unknown'})()";
}

public enum WebTypeface
{
    /// <summary>Keep page stylesheets exactly as served by the site.</summary>
    Original,
    /// <summary>Current Windows interface face.</summary>
    System,
    Serif,
    Monospace
}

public enum ShellPalette { Cylenor, Graphite, Violet, WindowsAccent, TimeOfDay }

public enum SidebarLayout { Hidden, Adaptive, Icons }
