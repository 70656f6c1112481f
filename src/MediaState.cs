/*
 * Immutable records describing one media element's playback state and audio levels, and pairing it
 * with its frame and a numeric document value.
 */
namespace Cylenor;

internal sealed record MediaItem(
    int Id,
    bool Video,
    bool Playing,
    string Title,
    bool Pip,
    bool Muted,
    double Gain,
    double Bass,
    double Mid,
    double Treble);

internal sealed record MediaTarget(
    Microsoft.Web.WebView2.Core.CoreWebView2Frame Frame,
    ulong Document,
    MediaItem Item);
