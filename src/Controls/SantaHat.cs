/*
 * Draws a red hat with a white pom and a fur band from fixed vector paths, scaled from a 120 by
 * 104 design space to the control's width. Apply sets the size from WinterOverlay.IsActive, once
 * at construction and again whenever WinterOverlay.DecorChanged fires while the hat is in the
 * visual tree. When inactive, the hat collapses to 0 by 0 and Render draws nothing.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Media;

namespace TorvaRo.Controls;

/// <summary>Skier's pom-pom (балабон) hat — a red cone with a white pom. Winter/“Зима” only:
/// sized to zero otherwise.</summary>
public sealed class SantaHat : Control
{
    public SantaHat()
    {
        // Purely decorative, so pointer input passes through to whatever lies beneath.
        IsHitTestVisible = false;
        Apply();
        // The handler is added on attach and removed on detach because DecorChanged is static and
        // would otherwise keep a detached hat reachable and updating. Apply as a method group
        // compares equal in both lambdas, so the removal works.
        AttachedToVisualTree   += (_, _) => WinterOverlay.DecorChanged += Apply;
        DetachedFromVisualTree += (_, _) => WinterOverlay.DecorChanged -= Apply;
    }

    private void Apply()
    {
        // Width 62 gives Height 62 * 104 / 120 = 53.73. Inactive gives 0 for both.
        double width = WinterOverlay.IsActive() ? 62 : 0;
        Width = width;
        Height = width * 104 / 120;   // 120:104 source aspect
        InvalidateVisual();
    }

    // Skier pom-pom hat markup, viewBox 0 0 120 104.
    private static readonly Geometry Cone      = Parse("M14,68 C12,44 26,16 58,8 C76,4 90,10 96,20 C99,26 97,32 92,32 C90,44 88,56 88,68 Z");
    private static readonly Geometry Shade     = Parse("M92,32 C90,44 88,56 88,68 L78,68 C80,54 84,42 87,33 Z");
    private static readonly Geometry Highlight = Parse("M18,62 C17,42 28,20 52,10 C36,22 25,42 25,62 Z");
    private static readonly Geometry Fur       = Parse("M8,62 C38,74 80,70 106,56 L110,71 C82,86 36,90 12,77 C4,74 3,67 8,62 Z");
    private static readonly Geometry PomArc    = Parse("M89,25 A10.5 10.5 0 0 0 105,23");
    private static readonly Geometry FurLine   = Parse("M10,64 C40,75 80,71 104,58");

    /// <summary>
    /// Used only by the static field initialisers, so every hat shares the same parsed paths in 120
    /// by 104 design units.
    /// </summary>
    private static Geometry Parse(string d) => StreamGeometry.Parse(d);

    public override void Render(DrawingContext dc)
    {
        double s = Width / 120.0;
        // Also covers Width left at NaN, its unset value, and the collapsed non-winter state, so
        // nothing is drawn at zero size.
        if (s <= 0 || double.IsNaN(s)) return;

        var hatBg = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(new Point(0, 0), RelativeUnit.Relative),
            EndPoint   = new RelativePoint(new Point(1, 1), RelativeUnit.Relative),
            GradientStops =
            {
                new GradientStop(Color.Parse("#E8505B"), 0),
                new GradientStop(Color.Parse("#C9303C"), 0.55),
                new GradientStop(Color.Parse("#9E1F2E"), 1),
            }
        };
        var pom = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(new Point(0, 0), RelativeUnit.Relative),
            EndPoint   = new RelativePoint(new Point(0, 1), RelativeUnit.Relative),
            GradientStops =
            {
                new GradientStop(Color.Parse("#FBFDFF"), 0),
                new GradientStop(Color.Parse("#DCE3EA"), 1),
            }
        };
        // The first hex pair is the alpha channel, so shade and highlight are translucent layers
        // that let the cone gradient show through.
        var shade     = new SolidColorBrush(Color.Parse("#80" + "8F1826"));
        var highlight = new SolidColorBrush(Color.Parse("#61" + "F2717A"));
        var furPen    = new Pen(new SolidColorBrush(Color.Parse("#BFC7D0DA")), 1.4, null, PenLineCap.Flat);
        var pomPen    = new Pen(new SolidColorBrush(Color.Parse("#A6C9D2DB")), 1.6, null, PenLineCap.Flat);

        // One uniform scale maps design units to pixels, so the shapes keep their proportions. At
        // width 62, each unit is about 0.517 px.
        using (dc.PushTransform(Matrix.CreateScale(s, s)))
        {
            // Each shape covers the ones drawn before it, so the translucent shade and highlight
            // sit on the cone, and the fur line is stroked on top of the fur band.
            dc.DrawGeometry(hatBg, null, Cone);
            dc.DrawGeometry(shade, null, Shade);
            dc.DrawGeometry(highlight, null, Highlight);
            dc.DrawEllipse(pom, null, new Point(96, 19), 10.5, 10.5);
            dc.DrawGeometry(null, pomPen, PomArc);
            dc.DrawGeometry(pom, null, Fur);
            dc.DrawGeometry(null, furPen, FurLine);
        }
    }
}
