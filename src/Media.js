// Called as (command, id, options) by BrowserView in one document. "list" returns the players as
// MediaItem objects; "time" returns the player's currentTime; play, pause, seek, mute, sound and
// pip return "" on success or a German message (play and pip as a promise of one).
function (command, id, options) {
    const state = window[Symbol.for("cylenor.media")] ??= { ids: new WeakMap(), next: 1, sound: new WeakMap() };
    const players = [...document.querySelectorAll("audio,video")];
    // Ids stay fixed per element for the life of the document, so a later call finds the same one.
    for (const player of players) if (!state.ids.has(player)) state.ids.set(player, state.next++);
    if (command === "list") return players.filter(player => player.currentSrc || player.srcObject).map(player => {
        const sound = state.sound.get(player);
        return {
            id: state.ids.get(player), video: player instanceof HTMLVideoElement,
            playing: !player.paused && !player.ended,
            title: player.title || player.getAttribute("aria-label") || navigator.mediaSession?.metadata?.title || document.title || location.hostname,
            pip: document.pictureInPictureElement === player, muted: player.muted,
            gain: sound ? sound.gain.gain.value : 1, bass: sound ? sound.bass.gain.value : 0,
            mid: sound ? sound.mid.gain.value : 0, treble: sound ? sound.treble.gain.value : 0
        };
    });
    const player = players.find(candidate => state.ids.get(candidate) === id);
    if (!player) return "Der Player ist auf der Seite nicht mehr vorhanden. Bitte aktualisiere die Liste.";
    switch (command) {
        case "time": return player.currentTime;
        case "play": return player.play().then(() => "", () => "Die Website hat die Wiedergabe nicht gestartet.");
        case "pause": player.pause(); return "";
        case "seek": player.currentTime = Math.max(0, player.currentTime + options.seconds); return "";
        case "mute": player.muted = !player.muted; return "";
        case "sound": {
            let sound = state.sound.get(player);
            if (!sound) {
                // One graph per player: source → bass → mid → treble → gain → speakers.
                const context = new AudioContext();
                const band = (type, frequency) => {
                    const filter = context.createBiquadFilter();
                    filter.type = type;
                    filter.frequency.value = frequency;
                    return filter;
                };
                sound = { context, bass: band("lowshelf", 200), mid: band("peaking", 1000), treble: band("highshelf", 3000), gain: context.createGain() };
                context.createMediaElementSource(player).connect(sound.bass).connect(sound.mid).connect(sound.treble)
                    .connect(sound.gain).connect(context.destination);
                state.sound.set(player, sound);
            }
            sound.gain.gain.value = options.gain;
            sound.bass.gain.value = options.bass;
            sound.mid.gain.value = options.mid;
            sound.treble.gain.value = options.treble;
            sound.context.resume();
            return "";
        }
        case "pip":
            if (!(player instanceof HTMLVideoElement) || !document.pictureInPictureEnabled || player.disablePictureInPicture)
                return "Diese Seite erlaubt kein Bild-in-Bild für dieses Video.";
            if (player.readyState < HTMLMediaElement.HAVE_METADATA || !player.videoWidth)
                return "Starte das Video zuerst, dann ist Bild-in-Bild verfügbar.";
            return player.requestPictureInPicture().then(() => "", error => error.name === "NotAllowedError"
                ? "Starte das Video zuerst, dann ist Bild-in-Bild verfügbar."
                : "Diese Seite erlaubt kein Bild-in-Bild für dieses Video.");
    }
    return "Dieser Befehl wird nicht unterstützt.";
}
