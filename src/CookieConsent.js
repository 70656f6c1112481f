// Called as (enabled) in the page and in each frame. Looks for the refuse button of a cookie
// banner for about 10 seconds, since most banners appear after the page has loaded, and clicks it.
function (enabled) {
    const key = Symbol.for("cylenor.cookieConsent");
    clearInterval(window[key]);
    if (!enabled) return;
    const known = ["#onetrust-reject-all-handler", "#CybotCookiebotDialogBodyButtonDecline", ".cmpboxbtnno",
        "[data-cookiefirst-action='reject']", ".fc-cta-do-not-consent"];
    const refuse = /^(alle\s+)?(ablehnen|verweigern|reject|decline|deny|refuse)\b|^(nur|only)\s+(notwendige|erforderliche|essenzielle|technisch notwendige|necessary|essential)|^necessary only/i;
    const banner = "[id*=cookie i],[class*=cookie i],[id*=consent i],[class*=consent i],[role=dialog],[aria-modal=true]";
    const attempt = () => {
        for (const selector of known) {
            const button = document.querySelector(selector);
            if (button) { button.click(); return true; }
        }
        for (const button of document.querySelectorAll("button,[role=button],a,input[type=button],input[type=submit]")) {
            const text = (button.innerText || button.value || "").trim();
            if (button.getClientRects().length && text.length < 48 && refuse.test(text) && button.closest(banner)) {
                button.click();
                return true;
            }
        }
        return false;
    };
    let tries = 0;
    if (attempt()) return;
    window[key] = setInterval(() => { if (attempt() || ++tries >= 20) clearInterval(window[key]); }, 500);
}
