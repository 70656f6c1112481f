/*
 * Builds the shell's glass look. SetGlass asks the window manager for a backdrop on the window's
 * handle and sizes the WindowChrome glass frame to match. Accent picks the tint from the palette
 * or a site color, and the brush methods turn that accent into frozen brushes. Glass falls back to
 * the Sky tile when native glass is off, and Sky layers a mask that the lazy NightSky field
 * decodes once from an image. Mix is the blend step behind every tinted color.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shell;

namespace Cylenor;

/// <summary>Windows 11 glass controls for the shell skin.</summary>
internal static class DesignMaterial
{
    /// <summary>
    /// Returns an HRESULT; SetGlass treats any negative result as the backdrop being refused.
    /// </summary>
    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint handle, int attribute, ref int value, int size);

    internal static bool SetGlass(Window window, bool requested, double headerHeight)
    {
        // Below build 22621 nothing is touched and the caller gets false, so the window keeps its
        // default look.
        if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22621)) return false;
        var handle = new WindowInteropHelper(window).Handle;
        // A zero handle means the window has no native handle yet, so nothing happens until it is
        // called again after the handle exists.
        if (handle == IntPtr.Zero) return false;
        // HighContrast windows stay solid; otherwise a requested backdrop is acrylic.
        var glass = requested && !SystemParameters.HighContrast;
        var value = glass ? 3 : 1;
        // The attribute is written in both cases, so turning glass off actively sets 1 rather than
        // leaving an earlier 3 in place.
        var backdropAccepted = DwmSetWindowAttribute(handle, 38, ref value, sizeof(int)) >= 0;
        var chrome = WindowChrome.GetWindowChrome(window);
        if (chrome is not null)
        {
            // A frozen chrome cannot be changed, so a mutable copy replaces it on the window
            // before the thickness is set.
            if (chrome.IsFrozen)
            {
                chrome = (WindowChrome)chrome.CloneCurrentValue();
                WindowChrome.SetWindowChrome(window, chrome);
            }
            // The frame extends headerHeight down from the top only when the backdrop was both
            // wanted and accepted; otherwise it is reset to zero.
            var thickness = glass && backdropAccepted ? new Thickness(0, headerHeight, 0, 0) : new Thickness();
            // Assigning only on change avoids needless chrome updates.
            if (chrome.GlassFrameThickness != thickness) chrome.GlassFrameThickness = thickness;
        }
        // The result tells the caller whether native glass is active, which suits the native
        // argument of Glass.
        return glass && backdropAccepted;
    }

    internal static Color Accent(DesignOptions design, string? siteColor)
    {
        // TimeOfDay reads the local clock on each call, so 17:30 gives the pink tint while 22:00
        // or 05:00 fall to the violet arm; callers must call again to follow the time.
        var color = design.Palette switch
        {
            ShellPalette.Graphite => Color.FromRgb(153, 182, 198),
            ShellPalette.Violet => Color.FromRgb(181, 149, 249),
            ShellPalette.WindowsAccent => SystemParameters.WindowGlassColor,
            ShellPalette.TimeOfDay => DateTime.Now.Hour switch
            {
                >= 6 and < 17 => Color.FromRgb(244, 162, 107),
                >= 17 and < 21 => Color.FromRgb(223, 125, 179),
                _ => Color.FromRgb(175, 154, 239),
            },
            _ => SkyColor.OriginalAccent,
        };
        // Only the exact form #RRGGBB is taken, so #3366CC parses to 0x3366CC and yields R 51, G
        // 102, B 204; other forms keep the palette color.
        if (design.SmartAccent && siteColor is { Length: 7 } && siteColor[0] == '#'
            && int.TryParse(siteColor.AsSpan(1), System.Globalization.NumberStyles.HexNumber,
                System.Globalization.CultureInfo.InvariantCulture, out var value))
            color = Color.FromRgb((byte)(value >> 16), (byte)(value >> 8), (byte)value);
        // Forces full opacity, since the system glass color can carry partial alpha.
        color.A = 255;
        // Dark glass wants luminous accents: lift too-dark accents.
        if (color.R * 0.2126 + color.G * 0.7152 + color.B * 0.0722 < 125)
            color = Mix(color, Colors.White, 0.46);
        // Pure blue (0, 0, 255) has weighted luminance near 18, so it is lifted 46% toward white
        // to (117, 117, 255); brighter accents return unchanged.
        return color;
    }

    /// <summary>Toolbar glass: a diagonal three-stop gradient tinted by the
    /// accent. Without native glass the Sky tile is used instead.</summary>
    internal static Brush Glass(Color accent, bool native)
    {
        // Without a system backdrop the Sky tile is returned instead.
        if (!native) return Sky(accent);
        var top = Mix(Color.FromRgb(32, 34, 41), accent, 0.22);
        var middle = Mix(Color.FromRgb(18, 19, 25), accent, 0.07);
        var bottom = Mix(Color.FromRgb(24, 24, 30), accent, 0.14);
        // Partial alpha lets the system backdrop show through, with all three stops between 138
        // and 163.
        top.A = 163; middle.A = 138; bottom.A = 157;
        var brush = new LinearGradientBrush { StartPoint = new(0, 0), EndPoint = new(1, 0.7) };
        brush.GradientStops.Add(new GradientStop(top, 0));
        brush.GradientStops.Add(new GradientStop(middle, 0.43));
        brush.GradientStops.Add(new GradientStop(bottom, 1));
        // Freezing makes the brush shareable and usable across threads, as with every brush
        // returned here.
        brush.Freeze();
        return brush;
    }

    /// <summary>Sky: a dark gradient under an accent-tinted cloud layer masked
    /// by the night-sky image, plus a faint diagonal sheen, drawn as one
    /// 1200x100 tile stretched over the target.</summary>
    private static Brush Sky(Color accent)
    {
        // The tile has fixed coordinates, and Stretch.Fill later scales it to the target, so wide
        // bars stretch the art rather than repeat it.
        var tile = new Rect(0, 0, 1200, 100);
        var drawing = new DrawingGroup();
        using (var context = drawing.Open())
        {
            var under = new LinearGradientBrush(Mix(Color.FromRgb(24, 25, 34), accent, 0.1),
                Color.FromRgb(22, 23, 31), new Point(0, 0), new Point(0.85, 1));
            context.DrawRectangle(under, null, tile);
            // The cloud layer, masked by the night sky.
            context.PushOpacityMask(NightSky.Value);
            // The cloud color is a 45% blend toward the accent and shows only where the mask's
            // alpha is nonzero.
            context.DrawRectangle(Solid(Mix(Color.FromRgb(90, 82, 98), accent, 0.45)), null, tile);
            // Pop ends the mask so the sheen is drawn unmasked.
            context.Pop();
            // A faint diagonal sheen.
            var sheen = new LinearGradientBrush { StartPoint = new(0, 0.8), EndPoint = new(1, 0.2) };
            sheen.GradientStops.Add(new GradientStop(Colors.Transparent, 0));
            sheen.GradientStops.Add(new GradientStop(Color.FromArgb(34, 238, 230, 245), 0.31));
            sheen.GradientStops.Add(new GradientStop(Colors.Transparent, 0.58));
            sheen.GradientStops.Add(new GradientStop(Color.FromArgb(17, 222, 209, 234), 1));
            context.DrawRectangle(sheen, null, tile);
        }
        var brush = new DrawingBrush(drawing) { Stretch = Stretch.Fill };
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Built on the first Sky call and shared afterwards; a load failure surfaces from Value.
    /// </summary>
    private static readonly Lazy<ImageBrush> NightSky = new(() =>
    {
        // Decode the artwork at 768 px wide.
        var full = new BitmapImage();
        full.BeginInit();
        full.UriSource = new("pack://application:,,,/SolviVo;component/Assets/NightSky.jpg");
        // Decoding at 768 px wide keeps memory small, and the height scales to keep the aspect
        // ratio.
        full.DecodePixelWidth = 768;
        // OnLoad reads the whole image during EndInit so the pixels are ready for cropping.
        full.CacheOption = BitmapCacheOption.OnLoad;
        // For a 768x512 decode the band starts at row 291 and is 170 rows tall.
        full.EndInit();
        // A band a third of the height, starting at 57% of it.
        var band = new FormatConvertedBitmap(new CroppedBitmap(full,
            new Int32Rect(0, full.PixelHeight * 57 / 100, full.PixelWidth, full.PixelHeight / 3)),
            PixelFormats.Bgra32, null, 0);
        // Bgra32 stores four bytes per pixel in B, G, R, A order, so index i + 2 below is red.
        var stride = band.PixelWidth * 4;
        var pixels = new byte[stride * band.PixelHeight];
        band.CopyPixels(pixels, stride, 0);
        for (var i = 0; i < pixels.Length; i += 4)
        {
            // The red channel becomes alpha; the mask itself is white.
            var alpha = (byte)Math.Clamp((pixels[i + 2] - 15) * 2, 0, 235);
            // Color channels become white so only alpha shapes the mask.
            pixels[i] = pixels[i + 1] = pixels[i + 2] = 255;
            pixels[i + 3] = alpha;
        }
        // At 96 DPI, one pixel equals one device-independent unit.
        var brush = new ImageBrush(BitmapSource.Create(
            band.PixelWidth, band.PixelHeight, 96, 96,
            PixelFormats.Bgra32, null, pixels, stride)) { Stretch = Stretch.Fill };
        brush.Freeze();
        return brush;
    });

    /// <summary>The address capsule's own glass strip, identical in every
    /// palette and rendering mode.</summary>
    internal static Brush AddressGlass(bool hover)
    {
        // Hover only raises the top stop's alpha from 53 to 83; the accent never affects this
        // brush.
        var brush = new LinearGradientBrush(
            Color.FromArgb(hover ? (byte)83 : (byte)53, 87, 81, 95),
            Color.FromArgb(135, 14, 15, 22), new Point(0, 0), new Point(0, 1));
        brush.Freeze();
        return brush;
    }

    /// <summary>Structural pill edge/divider tint: a pale accent-free
    /// highlight.</summary>
    internal static Brush GlassEdge()
    {
        var brush = new LinearGradientBrush(Color.FromArgb(86, 239, 230, 245),
            Color.FromArgb(37, 200, 187, 209), new Point(0, 0), new Point(0.25, 1));
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Linear blend per channel, with 0 giving left and 1 giving right; alpha is always 255, so
    /// callers set A afterwards. Mixing (32, 34, 41) with white at 0.22 gives (81, 83, 88).
    /// </summary>
    internal static Color Mix(Color left, Color right, double amount) => Color.FromRgb(
        (byte)Math.Round(left.R + ((right.R - left.R) * amount)),
        (byte)Math.Round(left.G + ((right.G - left.G) * amount)),
        (byte)Math.Round(left.B + ((right.B - left.B) * amount)));

    internal static Brush Solid(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }
}
