/*
 * Shows a shortcut's site icon in a 20 px grid: it decodes the stored base64 PNG when one is
 * present and within the size limit, and otherwise draws the upper-cased first letter of the host.
 * WithFaviconAsync asks FaviconDiscovery for an icon and returns a copy of the bookmark carrying
 * it, or the same bookmark when none is found. NormalizeImage checks the leading bytes against the
 * five accepted formats. For ICO files it takes a PNG frame chosen by FindPngFrame, then decodes
 * through Decode at 32 px width and re-encodes the result as base64 PNG.
 */
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Globalization;
using System.Buffers.Binary;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Cylenor;

/// <summary>Site icon of a shortcut, or a letter tile while no icon is stored.</summary>
public sealed partial class ShortcutIcon : Grid {
    internal const int MaxSavedChars = 16 * 1024; // 12 KiB PNG as base64

    public ShortcutIcon(Bookmark bookmark) {
        Width = Height = 20;
        IsHitTestVisible = false;
        string icon = bookmark.IconPng;
        // The property pattern also rejects null, so only a non-empty string of at most 16384
        // characters is decoded.
        if (icon is { Length: > 0 and <= MaxSavedChars }) {
            try {
                using MemoryStream stream = new MemoryStream(Convert.FromBase64String(icon));
                Children.Add(new Image { Source = Decode(stream), Stretch = Stretch.Uniform });
                return;
            } catch (Exception ex) when (IsImageError(ex)) {
                // Fall through to the letter placeholder.
            }
        }
        string host = Uri.TryCreate(bookmark.Url, UriKind.Absolute, out Uri? parsed) ? parsed.Host : "";
        if (host.StartsWith("www.", StringComparison.OrdinalIgnoreCase)) host = host.Substring(4);
        string initial = host.Length == 0 ? "•" : new StringInfo(host).SubstringByTextElements(0, 1).ToUpperInvariant();
        TextBlock letter = new TextBlock {
            Text = initial, FontSize = 16, FontWeight = FontWeights.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
        };
        // A resource reference rather than a fixed brush lets the letter follow later changes to
        // the "Text" resource.
        letter.SetResourceReference(TextBlock.ForegroundProperty, "Text");
        Children.Add(letter);
    }

    /// <summary>Finds the site's icon in the background and stores it on the shortcut.</summary>
    public static Task<Bookmark> WithFaviconAsync(Bookmark bookmark) => WithFaviconAsync(bookmark, null);

    internal static async Task<Bookmark> WithFaviconAsync(Bookmark bookmark, HttpClient? transport) {
        string? png = BrowserAddress.IsWebUrl(bookmark.Url)
            ? await FaviconDiscovery.FindAsync(new Uri(bookmark.Url), transport).ConfigureAwait(false)
            : null;
        // When no icon is found, the same instance comes back unchanged; otherwise the
        // with-expression yields a new bookmark.
        return png is null ? bookmark : bookmark with { IconPng = png };
    }

    static ReadOnlySpan<byte> PngMagic => [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A];

    /// <summary>
    /// Re-encodes a PNG, ICO, JPEG, GIF or BMP icon as a 32 px PNG in base64. Other bytes give null;
    /// decoding errors throw. An ICO's PNG frame closest to 32 px is used when it has one.
    /// </summary>
    internal static string? NormalizeImage(MemoryStream source) {
        // An exposed buffer avoids a copy, and ToArray is the fallback; both views cover only the
        // stream's written bytes.
        ArraySegment<byte> raw = source.TryGetBuffer(out ArraySegment<byte> buffer) ? buffer : source.ToArray();
        ReadOnlySpan<byte> head = raw.AsSpan();
        bool ico = head.StartsWith((ReadOnlySpan<byte>)[0, 0, 1, 0]);
        if (!ico && !head.StartsWith(PngMagic) && !head.StartsWith((ReadOnlySpan<byte>)[0xFF, 0xD8, 0xFF])
            && !head.StartsWith("GIF8"u8) && !head.StartsWith("BM"u8))
            return null;
        using MemoryStream stream = (ico ? FindPngFrame(raw) : null) ?? new MemoryStream(raw.Array!, raw.Offset, raw.Count, false);
        PngBitmapEncoder encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(Decode(stream)));
        using MemoryStream output = new MemoryStream();
        encoder.Save(output);
        // GetBuffer can be longer than the data written, so only the first Length bytes are
        // encoded.
        return Convert.ToBase64String(output.GetBuffer(), 0, (int)output.Length);
    }

    static BitmapImage Decode(Stream stream) {
        BitmapImage image = new BitmapImage();
        image.BeginInit();
        // OnLoad reads the whole stream during EndInit, so callers may dispose the stream right
        // after Decode returns.
        image.CacheOption = BitmapCacheOption.OnLoad;
        // Only the width is fixed, so the height scales to keep the aspect ratio.
        image.DecodePixelWidth = 32;
        image.StreamSource = stream;
        image.EndInit();
        // Freezing makes the bitmap immutable and usable from threads other than the one that
        // created it.
        image.Freeze();
        return image;
    }

    // Picks the PNG frame of an ICO file whose larger side is closest to 32 px.
    static MemoryStream? FindPngFrame(ArraySegment<byte> raw) {
        Span<byte> data = raw.AsSpan();
        ushort count = BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(4, 2));
        // The header is 6 bytes and each directory entry is 16, so 3 entries end at byte 54; an
        // image may not start inside this range.
        int directoryEnd = 6 + count * 16;
        if (directoryEnd > data.Length) return null;
        int offset = 0, length = 0, score = int.MaxValue;
        for (int i = 0; i < count; i++) {
            Span<byte> entry = data.Slice(6 + i * 16, 16);
            uint entryLength = BinaryPrimitives.ReadUInt32LittleEndian(entry.Slice(8, 4));
            uint entryOffset = BinaryPrimitives.ReadUInt32LittleEndian(entry.Slice(12, 4));
            // The length is compared with the remaining bytes by subtraction, so offset plus
            // length can't overflow uint; a length of at least 8 guarantees the signature slice
            // fits.
            if (entryOffset < directoryEnd || entryOffset > (uint)data.Length || entryLength < 8
                || entryLength > (uint)data.Length - entryOffset)
                continue;
            if (!data.Slice((int)entryOffset, 8).SequenceEqual(PngMagic)) continue;
            // A size byte of 0 means 256 px.
            int width = entry[0] == 0 ? 256 : entry[0];
            int height = entry[1] == 0 ? 256 : entry[1];
            // For example, 16 px and 48 px frames both score 16, and a tie keeps the earlier
            // frame; a 32 px frame scores 0 and ends the search.
            int difference = Math.Abs(Math.Max(width, height) - 32);
            if (difference < score) {
                offset = (int)entryOffset;
                length = (int)entryLength;
                score = difference;
                if (difference == 0) break;
            }
        }
        return length == 0 ? null : new MemoryStream(raw.Array!, raw.Offset + offset, length, false);
    }

    /// <summary>
    /// Exception types not listed here are treated as real faults rather than bad image data.
    /// </summary>
    internal static bool IsImageError(Exception ex) =>
        ex is IOException or FormatException or NotSupportedException or COMException or ArgumentException or InvalidOperationException or OverflowException;
}
