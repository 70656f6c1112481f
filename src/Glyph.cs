/*
 * Draws one of a fixed set of named icons from a shared path geometry defined on a 24-unit grid,
 * scaled to fit and centred in the element's actual size. The logo is filled, and every other kind
 * is stroked. Kind selects the geometry and Ink the brush, and changing either re-renders. An
 * unknown Kind draws nothing.
 */
using System.Windows;
using System.Windows.Media;

namespace Cylenor;

/// <summary>
/// A vector glyph: the line icons that ship in the design system, alongside
/// the logo mark (drawn filled). One outline
/// geometry per kind, shared by the chrome, the settings UI and the page.
/// </summary>
public sealed class Glyph : FrameworkElement
{
    /// <summary>
    /// Defaults to "globe"; AffectsRender makes any change run OnRender again.
    /// </summary>
    public static readonly DependencyProperty KindProperty =
        DependencyProperty.Register(nameof(Kind), typeof(string), typeof(Glyph),
            new FrameworkPropertyMetadata("globe", FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>Line colour; null follows the text colour, as text semantics do.</summary>
    public static readonly DependencyProperty InkProperty =
        DependencyProperty.Register(nameof(Ink), typeof(Brush), typeof(Glyph),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Each path string is parsed once when the type initializes, then frozen, so one geometry
    /// instance can be shared by every Glyph on any thread.
    /// </summary>
    private static readonly Dictionary<string, Geometry> Paths =
        new Dictionary<string, string>
        {
            // The brand tab mark.
            ["logo"] = "M 1,21 L 10.1,3 L 15.7,3 L 6.7,21 Z M 11.6,14.4 L 15.1,7.6 L 22.4,21 L 16.3,21 Z",
            ["back"] = "M14.8,5.5 L8.3,12 14.8,18.5",
            ["forward"] = "M9.2,5.5 L15.7,12 9.2,18.5",
            ["reload"] = "M19.7,9 A8,8 0 1 0 19.5,16 M19.7,3.8 V9.4 H14.1",
            ["home"] = "M3,10.8 L12,3.7 21,10.8 M5.5,9.5 V20 H10 V14 H14 V20 H18.5 V9.5",
            ["start"] = "M4,4 H10 V10 H4 Z M14,4 H20 V10 H14 Z M4,14 H10 V20 H4 Z M14,14 H20 V20 H14 Z",
            ["globe"] = "M21,12 A9,9 0 1 1 3,12 A9,9 0 1 1 21,12 M3.5,12 H20.5 M12,3 Q5,12 12,21 Q19,12 12,3",
            ["lock"] = "M6,10.5 H18 V20 H6 Z M8,10 V7 A4,4 0 0 1 16,7 V10 M12,14.5 V16",
            ["search"] = "M16.5,10 A6.5,6.5 0 1 1 3.5,10 A6.5,6.5 0 1 1 16.5,10 M15,15 L20.5,20.5",
            ["enter"] = "M21,5 V11 Q21,15 17,15 H4 M8.5,10.5 L4,15 8.5,19.5",
            ["pause"] = "M8,5 V19 M16,5 V19",
            ["play"] = "M7,4 L20,12 7,20 Z",
            ["bookmark"] = "M6,4 Q6,3 7,3 H17 Q18,3 18,4 V21 L12,17 6,21 Z",
            ["star"] = "M12,2.7 L14.9,8.5 21.3,9.4 16.7,14 17.7,20.5 12,17.4 6.3,20.5 7.3,14 2.7,9.4 9.1,8.5 Z",
            ["shield"] = "M12,2.7 Q16.2,5.8 20,5.8 V11.5 Q20,17.4 12,21.5 Q4,17.4 4,11.5 V5.8 Q8,5.8 12,2.7 Z M8.7,11.8 L11,14.1 15.7,9.4",
            ["shield-off"] = "M12,2.7 Q16.2,5.8 20,5.8 V11.5 Q20,17.4 12,21.5 Q4,17.4 4,11.5 V5.8 Q8,5.8 12,2.7 Z M9,12 H15",
            ["plus"] = "M12,5 V19 M5,12 H19",
            ["close"] = "M6,6 L18,18 M18,6 L6,18",
            ["sidebar"] = "M4,4 H20 Q21,4 21,5 V19 Q21,20 20,20 H4 Q3,20 3,19 V5 Q3,4 4,4 Z M9,4 V20",
            ["settings"] = "M5,3 V8 M5,13 V21 M12,3 V13 M12,18 V21 M19,3 V6 M19,11 V21 M2.5,10.5 A2.5,2.5 0 1 1 7.5,10.5 A2.5,2.5 0 1 1 2.5,10.5 M9.5,15.5 A2.5,2.5 0 1 1 14.5,15.5 A2.5,2.5 0 1 1 9.5,15.5 M16.5,8.5 A2.5,2.5 0 1 1 21.5,8.5 A2.5,2.5 0 1 1 16.5,8.5",
            ["private"] = "M3,8.5 Q7.8,8.5 12,11 Q16.2,8.5 21,8.5 V13 Q21,18 17,18 Q14.6,18 12,14.5 Q9.4,18 7,18 Q3,18 3,13 Z M6,12.4 L8.6,13.2 M18,12.4 L15.4,13.2",
            ["layers"] = "M3,8 L12,3.5 21,8 12,12.5 Z M3,12.3 L12,16.8 21,12.3 M3,16.5 L12,21 21,16.5",
            ["chevron"] = "M9,6 L15,12 9,18",
            ["more"] = "M4,12 A1,1 0 1 1 6,12 A1,1 0 1 1 4,12 M11,12 A1,1 0 1 1 13,12 A1,1 0 1 1 11,12 M18,12 A1,1 0 1 1 20,12 A1,1 0 1 1 18,12",
            ["download"] = "M12,3 V15 M7,10 L12,15 17,10 M4,16 V20 H20 V16",
            ["min"] = "M5,12 H19",
            ["max"] = "M5,5 H19 V19 H5 Z",
            ["restore"] = "M8,5 V3.5 H20.5 V16 H18 M4,8 H16 V20 H4 Z",
            ["check"] = "M4.5,12 L9.5,17 19.5,7",
            ["trash"] = "M4,6 H20 M9,6 V3.5 H15 V6 M6,6 L7,20 H17 L18,6 M10,10 V16 M14,10 V16"
        }.ToDictionary(p => p.Key, p => { var g = Geometry.Parse(p.Value); g.Freeze(); return g; });

        public string Kind { get => (string)GetValue(KindProperty); set => SetValue(KindProperty, value); }
        public Brush? Ink { get => (Brush?)GetValue(InkProperty); set => SetValue(InkProperty, value); }

        /// <summary>
        /// Always requests 18×18 whatever space is offered; OnRender still adapts to whatever
        /// ActualWidth and ActualHeight are arranged.
        /// </summary>
        protected override Size MeasureOverride(Size availableSize) => new(18, 18);

        protected override void OnRender(DrawingContext dc)
        {
            if (!Paths.TryGetValue(Kind, out var geometry)) return;
            // When Ink is null, the inherited TextElement.Foreground is used, so the glyph matches
            // the surrounding text colour.
            var brush = Ink ?? (Brush)GetValue(System.Windows.Documents.TextElement.ForegroundProperty);
            // Scaling from the smaller side keeps the design square. For example, at 30×18 the
            // scale is 0.75 and the translate shifts the drawing 6 right and 0 down, centring an
            // 18×18 glyph.
            double scale = Math.Min(ActualWidth, ActualHeight) / 24;
            dc.PushTransform(new TranslateTransform((ActualWidth - 24 * scale) / 2, (ActualHeight - 24 * scale) / 2));
            dc.PushTransform(new ScaleTransform(scale, scale));
            // Pen widths are in design units and scale with the drawing, so 1.7 becomes about 1.28
            // pixels at scale 0.75. The window-control kinds use the thinner 1.4.
            var pen = new Pen(brush, Kind is "min" or "max" or "restore" ? 1.4 : 1.7)
            { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round };
            // Every kind except the logo gets no fill, so open paths such as chevrons and checks
            // are not closed into filled shapes.
            dc.DrawGeometry(Kind == "logo" ? brush : null, Kind == "logo" ? null : pen, geometry);
            dc.Pop();
            // The two pops undo the scale and then the translate, in reverse order of the pushes.
            dc.Pop();
        }
}
