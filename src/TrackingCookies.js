// Called as (enabled, names) in the page and in each frame. Expires the listed tracking cookies
// (and "_ga_" plus capitals or digits) that scripts can see, for this host and each parent domain.
function (enabled, names) {
    if (!enabled) return;
    const labels = location.hostname.split(".");
    const expired = "=; expires=Thu, 01 Jan 1970 00:00:00 GMT; path=/";
    for (const entry of document.cookie.split(";")) {
        const name = entry.split("=")[0].trim();
        if (!names.includes(name) && !/^_ga_[A-Z0-9]+$/.test(name)) continue;
        document.cookie = name + expired;
        for (let i = 0; i < labels.length - 1; i++) document.cookie = name + expired + "; domain=." + labels.slice(i).join(".");
    }
}
