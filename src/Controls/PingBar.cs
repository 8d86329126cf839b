/*
 * Draws a horizontal ping gauge. It paints three equal zone rectangles, separated by 2 px gaps and
 * centred vertically, then a 3 px dark marker whose x position follows PingMs. The static
 * constructor ties property changes to a fresh measure or redraw.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace TorvaRo.Controls;

/// <summary>
/// Ping indicator: 3 soft zones (good / ok / bad) + a strict dark marker showing the
/// measured delay on a 0..1000 ms scale. No numbers.
/// </summary>
public sealed class PingBar : Control
{
    /// <summary>
    /// A null or negative value hides the marker, but the zones are still drawn.
    /// </summary>
    public static readonly StyledProperty<int?> PingMsProperty =
        AvaloniaProperty.Register<PingBar, int?>(nameof(PingMs));

    public static readonly StyledProperty<IBrush> MarkerBrushProperty =
        AvaloniaProperty.Register<PingBar, IBrush>(nameof(MarkerBrush), Brushes.Black);

    // Zone (bar) height, device-independent px. Only affects the segmented ping bar.
    public static readonly StyledProperty<double> BarHeightProperty =
        AvaloniaProperty.Register<PingBar, double>(nameof(BarHeight), 6d);

    /// <summary>Muted earthy zone colours.</summary>
    private static readonly IBrush Good = new SolidColorBrush(Color.Parse("#6E8B79"));  // sage
    private static readonly IBrush Ok   = new SolidColorBrush(Color.Parse("#B39A62"));  // warm tan
    private static readonly IBrush Bad  = new SolidColorBrush(Color.Parse("#A5655E"));  // dusty rust

    public int? PingMs            { get => GetValue(PingMsProperty);   set => SetValue(PingMsProperty, value); }
    public IBrush MarkerBrush      { get => GetValue(MarkerBrushProperty);  set => SetValue(MarkerBrushProperty, value); }
    public double BarHeight        { get => GetValue(BarHeightProperty);    set => SetValue(BarHeightProperty, value); }

    static PingBar()
    {
        // BarHeight changes both the requested size and the drawing, so it is registered for
        // measure and render. PingMs and MarkerBrush only need a redraw.
        AffectsMeasure<PingBar>(BarHeightProperty);                       // keep layout height tied to the bar
        AffectsRender<PingBar>(PingMsProperty, MarkerBrushProperty, BarHeightProperty);
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        // With unlimited width the bar asks for 96 px. The height is BarHeight plus 8, so the
        // default of 6 asks for 14 and leaves 4 px above and below the zones.
        return new Size(double.IsInfinity(availableSize.Width) ? 96 : availableSize.Width, BarHeight + 8);
    }

    public override void Render(DrawingContext dc)
    {
        double h = BarHeight;
        double y = (Bounds.Height - h) / 2.0;
        // The width minus two 2 px gaps is split in three. At 96 px wide each zone is 30.67 px,
        // starting at 0, 32.67 and 65.33.
        double segW = (Bounds.Width - 4.0) / 3.0;

        dc.DrawRectangle(Good, null, new Rect(0,           y, segW, h));
        dc.DrawRectangle(Ok,   null, new Rect(segW + 2,    y, segW, h));
        dc.DrawRectangle(Bad,  null, new Rect(2 * (segW + 2), y, segW, h));

        if (PingMs is int ms && ms >= 0)
        {
            // Maps 0 to 1000 ms linearly onto 0 to 0.97 of the width and clamps anything slower at
            // 0.97. For example, 250 ms gives 0.2425, which is x = 23.28 on a 96 px bar.
            double pos = Math.Min(0.97, ms / 1000.0 * 0.97);
            double x = pos * Bounds.Width;
            // Strict vertical marker — clear, no arrowheads or numbers.
            dc.DrawRectangle(MarkerBrush, null, new Rect(x, 0, 3, Bounds.Height));
        }
    }
}
