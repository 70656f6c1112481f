// Called as ({host, dark, accent, css}). Puts the site's stylesheet and, with dark, an inverted
// colour scheme on pages that are light; replies with the page's accent as "#RRGGBB" or null.
// This file must not end with a semicolon: it is used as written, not trimmed.
function (settings) {
    const root = document.documentElement;
    let style = document.getElementById("cylenor-page-style");
    if (!style) {
        style = document.createElement("style");
        style.id = "cylenor-page-style";
        (document.head || root).append(style);
    }
    const rgb = value => (value.match(/[\d.]+/g) || []).map(Number);
    const light = () => {
        // The first opaque background of body or html decides; none means the white default.
        for (const element of [document.body, root]) {
            const [r, g, b, a = 1] = element ? rgb(getComputedStyle(element).backgroundColor) : [];
            if (r !== undefined && a > 0) return (0.2126 * r + 0.7152 * g + 0.0722 * b) / 255 > 0.5;
        }
        return true;
    };
    const invert = "filter:invert(1) hue-rotate(180deg)!important";
    // The mark keeps a page that is dark only because of this filter from being seen as dark.
    const dark = settings.dark && (root.hasAttribute("data-cylenor-dark") || light())
        ? `html{${invert};background:#fff!important}img,video,picture,canvas,iframe,embed,object,svg image,[style*="background-image"]{${invert}}`
        : "";
    if (dark) root.setAttribute("data-cylenor-dark", ""); else root.removeAttribute("data-cylenor-dark");
    style.textContent = settings.css + "\n" + dark;
    if (!settings.accent) return null;
    const meta = [...document.querySelectorAll('meta[name="theme-color"]')]
        .find(tag => !tag.media || matchMedia(tag.media).matches);
    // The canvas turns any opaque CSS colour into "#rrggbb"; anything it cannot read stays black.
    const paint = document.createElement("canvas").getContext("2d");
    paint.fillStyle = meta?.content?.trim() || "#000";
    const hex = String(paint.fillStyle);
    if (!/^#[0-9a-f]{6}$/i.test(hex)) return null;
    // Grey colours, white and black included, give no accent.
    const [r, g, b] = [1, 3, 5].map(i => parseInt(hex.slice(i, i + 2), 16));
    return Math.max(r, g, b) - Math.min(r, g, b) < 24 ? null : hex.toUpperCase();
}
