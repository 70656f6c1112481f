// Called as (hosts, global, enabled): hosts lists the blocked hosts seen on this page as
// [{host, kind}]. Marks frames, images and players loaded from those hosts, and boxes that held
// only such an element, so one stylesheet hides them. enabled=false removes the marks again.
function (hosts, global, enabled) {
    const doc = global.document;
    for (const element of doc.querySelectorAll("[data-cylenor-ad]")) element.removeAttribute("data-cylenor-ad");
    let style = doc.getElementById("cylenor-ad-layout");
    if (!enabled) { style?.remove(); return; }
    if (!style) {
        style = doc.createElement("style");
        style.id = "cylenor-ad-layout";
        style.textContent = "[data-cylenor-ad]{display:none!important}";
        (doc.head || doc.documentElement).append(style);
    }
    const mark = element => {
        const box = element.parentElement;
        // The wrapper goes too when it holds nothing else, so no empty gap is left behind.
        (box && box !== doc.body && box.children.length === 1 && !box.innerText.trim() ? box : element)
            .setAttribute("data-cylenor-ad", "");
    };
    const blocked = new Set(hosts.map(entry => entry.host.toLowerCase()));
    for (const element of doc.querySelectorAll("iframe,img,embed,object,video,audio")) {
        const source = element.src || element.data || element.currentSrc;
        if (!source) continue;
        let host;
        try { host = new URL(source, doc.baseURI).hostname.replace(/\.$/, ""); } catch { continue; }
        if (blocked.has(host)) mark(element);
    }
    // Named ad slots left without any text once their content was blocked.
    const slot = /(^|[\s_-])(ad|ads|advert|advertisement|anzeige|werbung|sponsored)([\s_\d-]|$)/i;
    for (const element of doc.querySelectorAll("body [id],body [class]")) {
        if (element.matches("[data-cylenor-ad] *") || !(slot.test(element.id) || slot.test(element.getAttribute("class") || ""))) continue;
        if (!element.innerText.trim()) element.setAttribute("data-cylenor-ad", "");
    }
}
