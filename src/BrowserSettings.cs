using System.Text.Json;
using System.Text.Json.Serialization;

namespace Cylenor;

internal interface ITextClipboard
{
    string ReadText();
    void WriteText(string value);
}

internal enum ChatProtocol { OpenAi, Anthropic, Gemini, Ollama }

public enum BlockMode { Standard, Strict }

internal static class PerformanceProbe
{
    /// <summary>
    /// Installs once per page: the registered symbol marks a window already set up. The probe is
    /// defined non-writable and non-configurable, so later scripts cannot replace it.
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
    /// Yields "unknown" when the install script has not run in this page.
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
