/*
 * Turns a site's SVG favicon into a 32 by 32 PNG. Normalize parses the bytes with DTDs prohibited,
 * removes every element and attribute outside fixed allow-lists, forces the drawing to the icon
 * size and passes the serialized result to Render. Render draws it with Direct2D's SVG support
 * into a WIC bitmap, calling COM methods through Slot by vtable position, and returns
 * premultiplied BGRA bytes. Normalize discards a fully transparent result and encodes the rest as
 * base64 PNG.
 */
using System.Globalization;
using System.Xml.Linq;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;
using System.IO;
using System.Xml;
using System.Windows.Media.Imaging;

namespace Cylenor;

internal static class SvgFavicon
{
    /// <summary>
    /// Every pixel buffer is Size*Size*4 = 4096 bytes with rows of 128 bytes; input above 262144
    /// bytes is refused before parsing.
    /// </summary>
    private const int Size = 32, InputLimit = 262144;

    /// <summary>
    /// Delegate shapes for COM methods reached through Slot; each takes the interface pointer
    /// itself as its first argument.
    /// </summary>
    private delegate int CreateBitmap(nint self, uint width, uint height, in Guid format, int cache, out nint bitmap);
    private delegate int CopyPixels(nint self, nint rectangle, uint stride, uint size, [Out] byte[] pixels);
    private delegate int CreateWicBitmapRenderTarget(nint self, nint bitmap, in TargetProperties props, out nint target);
    private delegate int CreateSvgDocument(nint self, nint stream, Viewport size, out nint document);
    private delegate void Clear(nint self, nint color);
    private delegate void DrawSvgDocument(nint self, nint document);
    private delegate void BeginDraw(nint self);
    private delegate int EndDraw(nint self, nint tag1, nint tag2);

    [DllImport("ole32.dll")] private static extern int CoInitializeEx(nint reserved, uint flags);
    [DllImport("ole32.dll")] private static extern void CoUninitialize();
    [DllImport("ole32.dll")] private static extern int CoCreateInstance(in Guid clsid, nint outer, uint flags, in Guid iid, out nint result);
    [DllImport("d2d1.dll")] private static extern int D2D1CreateFactory(int type, in Guid iid, nint options, out nint factory);
    [DllImport("shlwapi.dll")] private static extern nint SHCreateMemStream([MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.U1, SizeParamIndex = 1)] byte[] bytes, uint size);

    [StructLayout(LayoutKind.Sequential)]
    private struct TargetProperties { public int Type, Format, AlphaMode; public float DpiX, DpiY; public int Usage, MinimumLevel; }

    private readonly record struct Viewport(float Width, float Height);

    private static readonly XNamespace SvgNamespace = "http://www.w3.org/2000/svg";
    /// <summary>
    /// Elements outside this set, such as script, image, use, style or foreignObject, are removed
    /// together with their children.
    /// </summary>
    private static readonly HashSet<string> AllowedElements = new("svg g defs path rect circle ellipse line polyline polygon linearGradient radialGradient stop title desc".Split(' '));
    private static readonly HashSet<string> AllowedAttributes = new("id viewBox preserveAspectRatio x y width height rx ry cx cy r fx fy x1 x2 y1 y2 d points transform gradientUnits gradientTransform spreadMethod offset color fill fill-rule fill-opacity stroke stroke-width stroke-opacity stroke-linecap stroke-linejoin stroke-miterlimit stroke-dasharray stroke-dashoffset opacity display visibility stop-color stop-opacity".Split(' '));
    /// <summary>
    /// Matches only a whole fragment reference such as url(#grad1) or url('#a.b'); NonBacktracking
    /// keeps matching time linear in the input length.
    /// </summary>
    private static readonly Regex LocalReference = new(@"^url\(\s*['""]?#[\w.-]+['""]?\s*\)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);

    private static bool IsSafeValue(string value) => !value.Contains('\\') && !value.Contains('@') && !value.Contains(':') &&
        !value.Contains("//", StringComparison.Ordinal) && (!value.Contains("url", StringComparison.OrdinalIgnoreCase) || LocalReference.IsMatch(value.Trim()));

    /// <summary>
    /// After 'px' is stripped, missing, unparseable, non-finite, zero or negative lengths fall back
    /// to 32: '64px' gives 64, while '50%' or '2em' give 32.
    /// </summary>
    private static double Length(string? value)
        => double.TryParse(value?.Replace("px", "", StringComparison.Ordinal), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) &&
           double.IsFinite(parsed) && parsed > 0 ? parsed : 32;

    private sealed class PixelBuffer { public byte[] pixels = null!; internal bool IsOpaque(int i) => pixels[i * 4 + 3] != 0; }

    /// <summary>
    /// Keeps only allow-listed SVG elements and attributes with safe values, renders the result at
    /// Size px and returns it as base64 PNG. Oversized, malformed, non-SVG or blank input gives null.
    /// </summary>
    internal static string? Normalize(byte[] svg)
    {
        if (svg.Length > InputLimit) return null;
        XElement root;
        try
        {
            // A DTD is refused and nothing external is resolved.
            using var reader = XmlReader.Create(new MemoryStream(svg, false), new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null });
            root = XDocument.Load(reader).Root!;
        }
        catch (XmlException)
        {
            return null;
        }
        // The root must be svg in the SVG namespace; a root without that xmlns is refused.
        if (root.Name != SvgNamespace + "svg") return null;
        // Disallowed elements go with their content; namespaced attributes (xlink) are never listed.
        root.Descendants().Where(e => e.Name.Namespace != SvgNamespace || !AllowedElements.Contains(e.Name.LocalName)).Remove();
        root.DescendantsAndSelf().Attributes().Where(a => a.Name.Namespace != XNamespace.None ||
            !AllowedAttributes.Contains(a.Name.LocalName) || !IsSafeValue(a.Value)).Remove();
        // Without a viewBox the declared size becomes the drawing's coordinate space, then the
        // drawing is scaled to fill Size by Size.
        if (root.Attribute("viewBox") is null)
            root.SetAttributeValue("viewBox", string.Create(CultureInfo.InvariantCulture, $"0 0 {Length((string?)root.Attribute("width"))} {Length((string?)root.Attribute("height"))}"));
        root.SetAttributeValue("width", Size);
        root.SetAttributeValue("height", Size);
        // Parse errors return null above, but failures inside Render throw exceptions to the
        // caller.
        var buffer = new PixelBuffer { pixels = Render(System.Text.Encoding.UTF8.GetBytes(root.ToString(SaveOptions.DisableFormatting))) };
        // Checks every alpha byte, so a drawing whose shapes were all stripped stays transparent
        // and gives null instead of a blank icon.
        if (!Enumerable.Range(0, Size * Size).Any(buffer.IsOpaque)) return null;
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(BitmapSource.Create(Size, Size, 96, 96, System.Windows.Media.PixelFormats.Pbgra32, null, buffer.pixels, Size * 4)));
        using var output = new MemoryStream();
        encoder.Save(output);
        return Convert.ToBase64String(output.ToArray());
    }

    private static byte[] Render(byte[] svg)
    {
        // All pointers start at zero so the finally block releases only those obtained, in reverse
        // order of creation, even when a step throws.
        nint wicFactory = 0, bitmap = 0, d2dFactory = 0, target = 0, context = 0, document = 0, stream = 0;
        var hr = CoInitializeEx(0, 0);
        // One specific failure code is tolerated and rendering goes on; any other failure throws.
        // A success code, including S_FALSE on an already initialized thread, keeps hr
        // non-negative, so the finally block balances it with CoUninitialize.
        if (hr != unchecked((int)0x80010106)) Marshal.ThrowExceptionForHR(hr);
        try
        {
            Guid wicClsid = new("cacaf262-9370-4615-a13b-9f5539da4c0a");
            Marshal.ThrowExceptionForHR(CoCreateInstance(in wicClsid, 0, 1, new Guid("ec5ec8a9-c395-4314-9c77-54d7a935ff70"), out wicFactory));
            var createBitmap = Slot<CreateBitmap>(wicFactory, 17);
            Guid pixelFormat = new("6fddc324-4e03-4bfe-b185-3d77768dc910");
            Marshal.ThrowExceptionForHR(createBitmap(wicFactory, Size, Size, in pixelFormat, 2, out bitmap));
            Guid factoryIid = new("06152247-6f50-465a-9245-118bfd3b6007");
            Marshal.ThrowExceptionForHR(D2D1CreateFactory(0, in factoryIid, 0, out d2dFactory));
            TargetProperties properties = new()
            {
                Format = 87,
                AlphaMode = 1,
                DpiX = 96,
                DpiY = 96
            };
            Marshal.ThrowExceptionForHR(Slot<CreateWicBitmapRenderTarget>(d2dFactory, 13)(d2dFactory, bitmap, properties, out target));
            Guid contextIid = new("7836d248-68cc-4df6-b9e8-de991bf62eb7");
            Marshal.ThrowExceptionForHR(Marshal.QueryInterface(target, contextIid, out context));
            stream = SHCreateMemStream(svg, (uint)svg.Length);
            if (stream == 0) throw new InvalidOperationException("SVG-Datenstrom nicht verfügbar.");
            Marshal.ThrowExceptionForHR(Slot<CreateSvgDocument>(context, 115)(context, stream, new(Size, Size), out document));
            Slot<BeginDraw>(target, 48)(target);
            // Clear without a color pointer leaves every pixel at transparent black, which the
            // blank check in Normalize relies on.
            Slot<Clear>(target, 47)(target, 0);
            Slot<DrawSvgDocument>(context, 116)(context, document);
            // BeginDraw, Clear and DrawSvgDocument return nothing, so drawing errors only surface
            // in EndDraw's result.
            Marshal.ThrowExceptionForHR(Slot<EndDraw>(target, 49)(target, 0, 0));
            byte[] pixels = new byte[Size * Size * 4];
            Marshal.ThrowExceptionForHR(Slot<CopyPixels>(bitmap, 7)(bitmap, 0, Size * 4, (uint)pixels.Length, pixels));
            return pixels;
        }
        finally
        {
            foreach (var item in new[] { document, stream, context, target, d2dFactory, bitmap, wicFactory }) if (item != 0) Marshal.Release(item);
            if (hr >= 0) CoUninitialize();
        }
    }

    /// <summary>
    /// Reads the vtable pointer from the object's first word, then the entry at index times pointer
    /// size, and wraps it as T; index and T must match the interface's method order, or the call
    /// lands on another method.
    /// </summary>
    private static T Slot<T>(nint instance, int index) where T : Delegate
        => Marshal.GetDelegateForFunctionPointer<T>(Marshal.ReadIntPtr(Marshal.ReadIntPtr(instance), index * nint.Size));
}
