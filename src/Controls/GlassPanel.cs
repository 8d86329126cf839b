/*
 * A glass content panel (Padding, CornerRadius as one number, Child) whose surface is the FlowPanel
 * brush, with an optional Tint brush laid over that surface and a thin outline. The default look
 * (FlowPanel, FlowPanelRadius, OutlineVariantBrush) comes from a control theme, so view styles
 * and local values override it.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;

namespace TorvaRo.Controls;

public class GlassPanel : Decorator
{
    public static readonly StyledProperty<IBrush?> BackgroundProperty = Border.BackgroundProperty.AddOwner<GlassPanel>();
    public static readonly StyledProperty<IBrush?> BorderBrushProperty = Border.BorderBrushProperty.AddOwner<GlassPanel>();
    public static readonly StyledProperty<Thickness> BorderThicknessProperty = Border.BorderThicknessProperty.AddOwner<GlassPanel>();
    /// <summary>One radius for all corners, a plain number like the FlowPanelRadius resource.</summary>
    public static readonly StyledProperty<double> CornerRadiusProperty =
        AvaloniaProperty.Register<GlassPanel, double>(nameof(CornerRadius));
    public static readonly StyledProperty<IBrush?> TintProperty =
        AvaloniaProperty.Register<GlassPanel, IBrush?>(nameof(Tint));

    public IBrush? Background { get => GetValue(BackgroundProperty); set => SetValue(BackgroundProperty, value); }
    public IBrush? BorderBrush { get => GetValue(BorderBrushProperty); set => SetValue(BorderBrushProperty, value); }
    public Thickness BorderThickness { get => GetValue(BorderThicknessProperty); set => SetValue(BorderThicknessProperty, value); }
    public double CornerRadius { get => GetValue(CornerRadiusProperty); set => SetValue(CornerRadiusProperty, value); }
    public IBrush? Tint { get => GetValue(TintProperty); set => SetValue(TintProperty, value); }

    private static readonly ControlTheme DefaultTheme = new(typeof(GlassPanel))
    {
        Setters =
        {
            new Setter(BackgroundProperty, new DynamicResourceExtension("FlowPanel")),
            new Setter(CornerRadiusProperty, new DynamicResourceExtension("FlowPanelRadius")),
            new Setter(BorderBrushProperty, new DynamicResourceExtension("OutlineVariantBrush")),
            new Setter(BorderThicknessProperty, new Thickness(1)),
        },
    };

    static GlassPanel()
    {
        AffectsRender<GlassPanel>(BackgroundProperty, BorderBrushProperty, BorderThicknessProperty, CornerRadiusProperty, TintProperty);
    }

    public GlassPanel()
    {
        Theme = DefaultTheme;
    }

    public override void Render(DrawingContext context)
    {
        var shape = new RoundedRect(new Rect(Bounds.Size), new CornerRadius(CornerRadius));
        context.DrawRectangle(Background, null, shape);
        // The tint sits over the glass surface (under the content) and keeps it slightly visible.
        if (Tint is { } tint)
            using (context.PushOpacity(0.7))
                context.DrawRectangle(tint, null, shape);
        // The outline is drawn inside the bounds and takes no layout space.
        var t = Math.Max(BorderThickness.Top, BorderThickness.Left);
        if (BorderBrush is { } line && t > 0)
            context.DrawRectangle(null, new Pen(line, t), shape.Deflate(t / 2, t / 2));
    }
}
