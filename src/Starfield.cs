/*
 * Draws a drifting, twinkling starfield with an occasional shooting star, each as its own
 * DrawingVisual child of one element. A Stopwatch supplies animation time and runs only while the
 * DispatcherTimer does, so pausing freezes the scene where it was. UpdateTimerState starts both
 * only when MotionEnabled is set, the element is visible, system client-area animation is on and
 * the owning window is active and not minimized. Tick repositions stars and drives a meteor
 * through BeginMeteor, UpdateMeteor and ResetMeteor, and SetHue recolours every brush through
 * SkyColor.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace Cylenor;

public sealed class Starfield : FrameworkElement
{
   public static readonly DependencyProperty MotionEnabledProperty =
       DependencyProperty.Register(nameof(MotionEnabled), typeof(bool), typeof(Starfield),
           new PropertyMetadata(true, (owner, _) => ((Starfield)owner).UpdateTimerState()));

   public bool MotionEnabled { get => (bool)GetValue(MotionEnabledProperty); set => SetValue(MotionEnabledProperty, value); }

   private const int StarCount = 38;
   private static readonly TimeSpan ActiveInterval = TimeSpan.FromMilliseconds(50);
   private static readonly TimeSpan FadeInterval = TimeSpan.FromMilliseconds(25);
   private readonly VisualCollection visuals;
   private readonly List<Star> stars = new(StarCount);
   private readonly DrawingVisual meteorVisual;
   private readonly ScaleTransform trailScale;
   private readonly Stopwatch clock = new();
   private readonly DispatcherTimer timer;
   private Window? window;
   /// <summary>
   /// Clock time in seconds at which the next meteor may start; the first comes 3 to 6 seconds in.
   /// </summary>
   private double nextMeteorAt;
   private double meteorStartedAt = -1;
   private double meteorDuration;
   private Point pathStart;
   private Point pathEnd;
   /// <summary>
   /// Degrees passed to SkyColor.Rotate; it starts at 0, matching the colours drawn in the
   /// constructor.
   /// </summary>
   private int hue;

   public Starfield()
   {
      visuals = new VisualCollection(this);
      meteorVisual = new DrawingVisual { Opacity = 0 };
      trailScale = new ScaleTransform();
      nextMeteorAt = Random.Shared.Next(3, 7);
      IsHitTestVisible = false;
      Focusable = false;
      ClipToBounds = true;
      CreateStars();
      // Added after the stars so the meteor renders above them.
      visuals.Add(meteorVisual);
      DrawMeteor();
      // Background priority lets ticks yield to input and layout work.
      timer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher) { Interval = ActiveInterval };
      timer.Tick += (_, _) => Tick();
      Loaded += Attach;
      Unloaded += Detach;
      IsVisibleChanged += (_, _) => UpdateTimerState();
   }

   /// <summary>
   /// Returns 0 while visuals is still unassigned.
   /// </summary>
   protected override int VisualChildrenCount => visuals?.Count ?? 0;

   protected override Visual GetVisualChild(int index) => visuals[index];

   internal void SetHue(int degrees)
   {
      if (hue == degrees) return;
      hue = degrees;
      var lightInk = Ink(255, 126, 128);
      var muteInk = Ink(240, 56, 70, 64);
      // Each star is redrawn in place; its position and opacity stay on the visual.
      foreach (var star in stars) DrawStar(star.Visual, star.Depth, lightInk, muteInk);
      DrawMeteor();
   }

   private SolidColorBrush Ink(byte r, byte g, byte b, byte a = 255)
   {
      var brush = new SolidColorBrush(SkyColor.Rotate(Color.FromArgb(a, r, g, b), hue));
      brush.Freeze();
      return brush;
   }

   private void CreateStars()
   {
      // A fixed seed gives the same layout on every run and for every instance. Rejected points
      // still consume random numbers, so changing the excluded box moves all later stars.
      var layout = new Random(8317);
      var lightInk = Ink(255, 126, 128);
      var muteInk = Ink(240, 56, 70, 64);
      while (stars.Count < StarCount)
      {
         var x = layout.NextDouble();
         var y = layout.NextDouble();
         // Keep the lower-middle work area clean while preserving the wider upper-sky field.
         if (x is > 0.23 and < 0.77 && y is > 0.35 and < 0.66) continue;

         var depth = layout.NextDouble();
         var visual = new DrawingVisual();
         DrawStar(visual, depth, lightInk, muteInk);
         visuals.Add(visual);
         // Phase lies in 0 to 2π and offsets both drift and twinkle, so stars move out of step.
         stars.Add(new Star(visual, x, y, depth, layout.NextDouble() * Math.Tau));
      }
   }

   private static void DrawStar(DrawingVisual visual, double depth, Brush lightInk, Brush muteInk)
   {
      // Radius grows from 0.68 to 1.36 with depth, and stars deeper than 0.65 also get a faint
      // halo of 2.1 times that radius. Shapes sit at the origin and are placed through Offset.
      var radius = 0.68 + 0.68 * depth;
      using var context = visual.RenderOpen();
      if (depth > 0.65) context.DrawEllipse(muteInk, null, default, radius * 2.1, radius * 2.1);
      context.DrawEllipse(lightInk, null, default, radius, radius);
   }

   private void DrawMeteor()
   {
      var trail = new StreamGeometry();
      using (var figure = trail.Open())
      {
         // The trail is a unit-length sliver pointing back along negative x from the head at the
         // origin, 1.7 units wide near the head, so ScaleX sets its length in pixels and the
         // rotation turns it about the head.
         figure.BeginFigure(new Point(-1, 0), true, true);
         figure.LineTo(new Point(-0.035, -0.85), true, false);
         figure.LineTo(new Point(0, 0), true, false);
         figure.LineTo(new Point(-0.035, 0.85), true, false);
      }
      trail.Freeze();

      // Relative to the trail's bounds, the gradient runs from transparent at the tail to solid at
      // the head.
      var gradient = new LinearGradientBrush { StartPoint = new Point(0, 0.5), EndPoint = new Point(1, 0.5) };
      gradient.GradientStops.Add(new GradientStop(SkyColor.Rotate(Color.FromArgb(0, 162, 21, 46), hue), 0));
      gradient.GradientStops.Add(new GradientStop(SkyColor.Rotate(Color.FromArgb(145, 226, 49, 66), hue), 0.63));
      gradient.GradientStops.Add(new GradientStop(SkyColor.Rotate(Color.FromRgb(255, 142, 142), hue), 1));
      gradient.Freeze();

      using var context = meteorVisual.RenderOpen();
      context.PushTransform(trailScale);
      context.DrawGeometry(gradient, null, trail);
      context.Pop();
      // Drawn after Pop so the head's glow and core are not stretched with the trail.
      context.DrawEllipse(Ink(225, 58, 65, 50), null, default, 2.4, 2.4);
      context.DrawEllipse(Ink(255, 148, 146), null, default, 1.12, 1.12);
   }

   private void Attach(object? _, RoutedEventArgs _2)
   {
      window = Window.GetWindow(this);
      if (window is not null)
      {
         window.Activated += WindowStateChanged;
         window.Deactivated += WindowStateChanged;
         window.StateChanged += WindowStateChanged;
      }
      // Removed again in Detach, since a static event would otherwise keep this element
      // referenced.
      SystemParameters.StaticPropertyChanged += SystemSettingChanged;
      // Positions the stars at once, even when the timer will not start.
      Tick();
      UpdateTimerState();
   }

   private void Detach(object? _, RoutedEventArgs _2)
   {
      if (window is not null)
      {
         window.Activated -= WindowStateChanged;
         window.Deactivated -= WindowStateChanged;
         window.StateChanged -= WindowStateChanged;
      }
      window = null;
      SystemParameters.StaticPropertyChanged -= SystemSettingChanged;
      UpdateTimerState();
   }

   private void WindowStateChanged(object? _, EventArgs _2) => UpdateTimerState();

   private void SystemSettingChanged(object? _, System.ComponentModel.PropertyChangedEventArgs e)
   {
      if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == nameof(SystemParameters.ClientAreaAnimation))
         UpdateTimerState();
   }

   private void UpdateTimerState()
   {
      var shouldRun = MotionEnabled
          && IsVisible
          && SystemParameters.ClientAreaAnimation
          && window is { IsActive: true, WindowState: not WindowState.Minimized };
      if (shouldRun)
      {
         clock.Start();
         timer.Start();
         return;
      }

      timer.Stop();
      clock.Stop();
      // Pausing because the element is hidden or the window is inactive or minimized keeps a
      // meteor mid-flight, and it resumes with the clock. Turning motion or system animation off
      // clears it instead.
      if (meteorStartedAt >= 0 && (!MotionEnabled || !SystemParameters.ClientAreaAnimation))
         ResetMeteor(clock.Elapsed.TotalSeconds);
   }

   protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
   {
      base.OnRenderSizeChanged(sizeInfo);
      // Path endpoints are fractions of the size, so the on-screen angle changes with the aspect
      // ratio.
      if (meteorStartedAt >= 0) UpdateMeteorEndpoints();
      Tick();
   }

   private void Tick()
   {
      if (ActualWidth <= 0 || ActualHeight <= 0) return;
      var now = clock.Elapsed.TotalSeconds;
      foreach (var s in stars)
      {
         // Sideways drift spans 16 to 46 px and vertical drift 7 to 18 px, and deeper stars move
         // further and faster.
         var drift = now * (0.095 + 0.08 * s.Depth) + s.Phase;
         s.Visual.Offset = new Vector(
             s.X * ActualWidth + (16 + 30 * s.Depth) * Math.Sin(drift),
             s.Y * ActualHeight + (7 + 11 * s.Depth) * Math.Sin(drift * 0.72 + s.Phase));
         var twinkle = 0.5 + 0.5 * Math.Sin(now * (0.6 + 0.55 * s.Depth) + s.Phase);
         // Peak opacity runs from 0.5 to 0.96 by depth, and twinkling lowers it to as little as
         // 54% of that.
         s.Visual.Opacity = (0.5 + 0.46 * s.Depth) * (0.54 + 0.46 * twinkle);
      }

      // The IsRunning check keeps Tick calls made while paused, from Attach or a resize, from
      // launching a meteor.
      if (meteorStartedAt < 0 && clock.IsRunning && now >= nextMeteorAt) BeginMeteor(now);
      if (meteorStartedAt < 0) return;
      UpdateMeteor(now);
   }

   private void BeginMeteor(double now)
   {
      var random = Random.Shared;
      // Start x is 0.06 to 0.46 and travel is 0.24 to 0.42, so the end stays within 0.88 of the
      // width. Launch height falls in a top or lower band, and the path drops 0.11 to 0.195.
      var fromX = 0.06 + 0.40 * random.NextDouble();
      var launchY = random.Next(2) == 0 ? 0.045 + 0.075 * random.NextDouble() : 0.66 + 0.07 * random.NextDouble();
      var travelX = 0.24 + 0.18 * random.NextDouble();
      var toX = fromX + travelX;
      var direction = random.Next(2) == 0 ? -1.0 : 1.0;
      // A negative direction mirrors the path horizontally.
      pathStart = new Point(direction < 0 ? 1 - fromX : fromX, launchY);
      pathEnd = new Point(direction < 0 ? 1 - toX : toX, launchY + 0.11 + 0.085 * random.NextDouble());
      meteorStartedAt = now;
      meteorDuration = 1.05 + 0.3 * random.NextDouble();
      UpdateMeteorEndpoints();
      // Ticks come faster while the meteor moves; ResetMeteor restores the normal interval.
      timer.Interval = FadeInterval;
   }

   private void UpdateMeteorEndpoints()
   {
      // The angle is measured in pixels because x and y fractions scale by different sizes.
      var angle = Math.Atan2((pathEnd.Y - pathStart.Y) * ActualHeight, (pathEnd.X - pathStart.X) * ActualWidth);
      meteorVisual.Transform = new RotateTransform(angle * 180 / Math.PI);
   }

   private void UpdateMeteor(double now)
   {
      var progress = (now - meteorStartedAt) / meteorDuration;
      if (progress >= 1)
      {
         ResetMeteor(now);
         return;
      }

      var (travel, length, opacity) = MeteorMotion(progress);
      var delta = new Vector((pathEnd.X - pathStart.X) * ActualWidth, (pathEnd.Y - pathStart.Y) * ActualHeight);
      meteorVisual.Offset = new Vector(pathStart.X * ActualWidth, pathStart.Y * ActualHeight) + delta * travel;
      // The trail is capped by the distance already covered and by 0.16 of the path clamped to
      // 36–82 px; a 400 px path allows at most 64 px, times the length factor.
      trailScale.ScaleX = Math.Min(travel * delta.Length, Math.Clamp(0.16 * delta.Length, 36, 82) * length);
      meteorVisual.Opacity = opacity;
   }

   private static (double travel, double length, double opacity) MeteorMotion(double progress)
   {
      // About 0.857 of the duration is flight, and the rest is the tail-off.
      const double flightFraction = 0.75 / 0.875;
      if (progress < flightFraction)
      {
         var flight = progress / flightFraction;
         // Travel eases in to 0.9 of the path, the trail grows linearly, and opacity fades in over
         // the first 0.09 of progress.
         return (0.9 * flight * flight, flight, Math.Min(1, progress / 0.09));
      }

      // tailOff runs from 1 to 0. Travel covers the last 0.1 of the path, the trail shrinks with
      // its square and opacity follows a smoothstep, and all three match the flight values at the
      // boundary.
      var tailOff = Math.Clamp((1 - progress) / (1 - flightFraction), 0, 1);
      var squared = tailOff * tailOff;
      return (1 - 0.1 * squared * tailOff, squared, squared * (3 - 2 * tailOff));
   }

   private void ResetMeteor(double now)
   {
      meteorVisual.Opacity = 0;
      meteorStartedAt = -1;
      // The next meteor comes 12 to 26 seconds later.
      nextMeteorAt = now + 12 + 14 * Random.Shared.NextDouble();
      timer.Interval = ActiveInterval;
   }

   private sealed record Star(DrawingVisual Visual, double X, double Y, double Depth, double Phase);
}
