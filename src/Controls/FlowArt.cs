/*
 * Declares a control's styleable Ink brush and Halo flag; the connect screen sets Ink from
 * FlowAccent.
 * Paints decorative artwork in the Ink brush across the control's bounds, and draws nothing while
 * Ink is null. With Halo set, it draws 24 closed rings of 128 points around the centre, scaled to
 * the shorter side. Otherwise it fills one band per FlowDesign.Waves row, mapped from a 1050 by
 * 660 design space and closed along the bottom edge, at the matching FlowDesign.Alpha opacity.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using System;

namespace TorvaRo.Controls;

public sealed partial class FlowArt : Control
{
    public static readonly StyledProperty<IBrush?> InkProperty =
        AvaloniaProperty.Register<FlowArt, IBrush?>(nameof(Ink));
    public static readonly StyledProperty<bool> HaloProperty =
        AvaloniaProperty.Register<FlowArt, bool>(nameof(Halo));

    public IBrush? Ink { get => GetValue(InkProperty); set => SetValue(InkProperty, value); }

    // When set, the control draws concentric rings instead of the wave bands.
    public bool Halo { get => GetValue(HaloProperty); set => SetValue(HaloProperty, value); }

    static FlowArt()
    {
        // Ink and Halo changes trigger a repaint.
        AffectsRender<FlowArt>(InkProperty, HaloProperty);
    }

    public override void Render(DrawingContext dc)
    {
        if (Ink is not { } brush)
        {
            return;
        }
        var w = Bounds.Width;
        var h = Bounds.Height;

        if (Halo)
        {
            // Concentric, wobbling rings, the outer ones drawn more opaque.
            var pen = new Pen(brush, 0.85);
            for (var i = 0; i < 24; i++)
            {
                // The value t runs from 0 for the innermost ring to 1 at i = 23, and drives ring
                // size, wobble phase and opacity.
                var t = i / 23.0;
                var geo = new StreamGeometry();
                using (var sgc = geo.Open())
                {
                    for (var k = 0; k < 128; k++)
                    {
                        // The 128 steps of pi/64 cover one full turn, and EndFigure(true) closes
                        // the last point back to the first.
                        var th = k * Math.PI / 64.0;
                        // Example: at t = 0 and th = 0 the factor is 0.72 + 0.085·0 + 0.065·1 =
                        // 0.785, so a 400-pixel shorter side gives 400 × 0.41 × 0.785 ≈ 128.7.
                        var radius = Math.Min(w, h) * 0.41 * (0.72 + 0.35 * t
                            + 0.085 * Math.Sin(th * 3.0 + 4.0 * t)
                            + 0.065 * Math.Cos(th * 5.0 - 3.0 * t));
                        var p = new Point(w / 2 + Math.Cos(th) * radius,
                                          h / 2 + Math.Sin(th) * radius);
                        if (k == 0)
                        {
                            sgc.BeginFigure(p, false);
                        }
                        else
                        {
                            sgc.LineTo(p);
                        }
                    }
                    sgc.EndFigure(true);
                }
                // Opacity rises from 0.09 for the inner ring to 0.29 for the outer one.
                using (dc.PushOpacity(0.09 + 0.2 * t))
                {
                    dc.DrawGeometry(null, pen, geo);
                }
            }
            return;
        }

        // Bottom-anchored wave bands, each filled with the ink at its own opacity.
        for (var i = 0; i < FlowDesign.Waves.Length; i++)
        {
            var pts = FlowDesign.Waves[i];
            // Reads the x,y pair at index s and scales it, so design point (400, 50) in a 525 by
            // 330 control lands at (200, 25).
            Point At(int s) => new(pts[s] * w / 1050.0, pts[s + 1] * h / 660.0);
            var geo = new StreamGeometry();
            using (var sgc = geo.Open())
            {
                sgc.BeginFigure(At(0), true);
                // One curve from the first pair to the fourth, with the middle pairs as control
                // points, so each Waves row must hold eight values.
                sgc.CubicBezierTo(At(2), At(4), At(6));
                sgc.LineTo(new Point(w, h));
                sgc.LineTo(new Point(0, h));
                sgc.EndFigure(true);
            }
            // Alpha is indexed by the same i, so it needs at least as many entries as Waves.
            using (dc.PushOpacity(FlowDesign.Alpha[i]))
            {
                dc.DrawGeometry(brush, null, geo);
            }
        }
    }
}
