/*
 * Recolours a bundled night-sky image and single colours by rotating their hue relative to a fixed
 * reference accent. Rotation turns an accent into a whole-degree offset from that reference,
 * ImageAsync builds and caches the shifted image on the thread pool, and Rotate shifts individual
 * colours by the same offset. Each pixel keeps its largest and smallest channel, so only hue
 * changes.
 */
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Cylenor;

internal static class SkyColor
{
   private static readonly double OriginalHue = Hue(0xFF, 0x64, 0x6B, 155);
   internal static readonly Color OriginalAccent = Color.FromRgb(0xFF, 0x64, 0x6B);
   private static readonly Lazy<BitmapSource> Original = new(() =>
   {
      var image = new BitmapImage();
      image.BeginInit();
      image.CacheOption = BitmapCacheOption.OnLoad;
      image.UriSource = new Uri("pack://application:,,,/SolviVo;component/Assets/NightSky.jpg");
      image.EndInit();
      image.Freeze();
      return image;
   });

   private static readonly object Gate = new();
   private static int CachedDegrees;
   private static Task<BitmapSource>? CachedImage;

   internal static int Rotation(Color accent)
   {
      var max = (int)Math.Max(accent.R, Math.Max(accent.G, accent.B));
      var chroma = max - (int)Math.Min(accent.R, Math.Min(accent.G, accent.B));
      // The hue difference in sextants is turned into degrees, and 360 is added before the modulo
      // because the difference can be negative; pure green gives (2 + 0.045) * 60, which rounds to
      // 123. Grey accents give 0.
      return chroma == 0 ? 0 : ((int)Math.Round((Hue(accent.R, accent.G, accent.B, chroma) - OriginalHue) * 60) + 360) % 360;
   }

   internal static Task<BitmapSource> ImageAsync(int degrees)
   {
      lock (Gate)
      {
         // Only one image is cached, so a new offset replaces it and a faulted task is retried;
         // the lock keeps concurrent callers on the same task.
         if (degrees != CachedDegrees || CachedImage is null || CachedImage.IsFaulted)
         {
            CachedDegrees = degrees;
            CachedImage = Task.Run(() => degrees == 0 ? Original.Value : Rotated(Original.Value, degrees));
         }
         return CachedImage;
      }
   }

   /// <summary>
   /// Returns hue in sextants, where 6 is a full turn; when red is largest the result can be as low
   /// as -1.
   /// </summary>
   private static double Hue(byte r, byte g, byte b, int chroma)
   {
      if (r >= g && r >= b) return (double)(g - b) / chroma;
      return g >= b ? 2 + (double)(b - r) / chroma : 4 + (double)(r - g) / chroma;
   }

   internal static Color Rotate(Color color, int degrees)
   {
      var r = color.R;
      var g = color.G;
      var b = color.B;
      if (degrees != 0) Rotate(ref r, ref g, ref b, degrees / 60d);
      return Color.FromArgb(color.A, r, g, b);
   }

   private static void Rotate(ref byte r, ref byte g, ref byte b, double turns)
   {
      var min = Math.Min(r, Math.Min(g, b));
      var max = Math.Max(r, Math.Max(g, b));
      var chroma = max - min;
      if (chroma == 0) return;

      var hue = Hue(r, g, b, chroma) + turns;
      if (hue < 0) hue += 6;
      if (hue >= 6) hue -= 6;
      var sector = (int)hue;
      // The middle channel rises across even sectors and falls across odd ones; at hue 1.25
      // (sector 1) it sits at min plus 0.75 of chroma.
      var middle = (byte)(min + Math.Round(chroma * (sector % 2 == 0 ? hue - sector : 1 + sector - hue)));
      (r, g, b) = sector switch
      {
         0 => (max, middle, min),
         1 => (middle, max, min),
         2 => (min, max, middle),
         3 => (min, middle, max),
         4 => (middle, min, max),
         _ => (max, min, middle)
      };
   }

   private static BitmapSource Rotated(BitmapSource source, int degrees)
   {
      // Bgr24 stores blue, green, red per pixel, so the loop passes offset + 2 as red. Freezing
      // the result lets an image built on the thread pool be used on the UI thread.
      var converted = new FormatConvertedBitmap(source, PixelFormats.Bgr24, null, 0);
      var stride = converted.PixelWidth * 3;
      var pixels = new byte[stride * converted.PixelHeight];
      converted.CopyPixels(pixels, stride, 0);
      var turns = degrees / 60d;
      for (var offset = 0; offset < pixels.Length; offset += 3) Rotate(ref pixels[offset + 2], ref pixels[offset + 1], ref pixels[offset], turns);
      var result = BitmapSource.Create(converted.PixelWidth, converted.PixelHeight, converted.DpiX, converted.DpiY, PixelFormats.Bgr24, null, pixels, stride);
      result.Freeze();
      return result;
   }
}
