/*
 * Declares the styleable properties of a custom control: a code string plus fill, stroke and
 * stroke thickness, all settable from XAML or styles.
 * Text is the same property as Code under a second name. The code is drawn as text geometry, as
 * large as the bounds allow up to MaxFontSize (centred when Centered), filled with Fill and
 * outlined with Stroke at StrokeThickness.
 */
using System;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Media;

namespace TorvaRo.Controls;

public sealed partial class CountryCodeText : Control
{
    /// <summary>
    /// Code defaults to "ZZ" rather than null, so an unset control still holds a code.
    /// </summary>
    public static readonly StyledProperty<string?> CodeProperty =
        AvaloniaProperty.Register<CountryCodeText, string?>(nameof(Code), "ZZ");
    public static readonly StyledProperty<IBrush?> FillProperty =
        AvaloniaProperty.Register<CountryCodeText, IBrush?>(nameof(Fill));
    /// <summary>
    /// Stroke defaults to null; the view's "on" style clears it explicitly while taking Fill from
    /// HomeInkBrush.
    /// </summary>
    public static readonly StyledProperty<IBrush?> StrokeProperty =
        AvaloniaProperty.Register<CountryCodeText, IBrush?>(nameof(Stroke));
    public static readonly StyledProperty<double> StrokeThicknessProperty =
        AvaloniaProperty.Register<CountryCodeText, double>(nameof(StrokeThickness));

    /// <summary>Text is Code under the name the views set.</summary>
    public static readonly StyledProperty<string?> TextProperty = CodeProperty;
    public static readonly StyledProperty<double> MaxFontSizeProperty =
        AvaloniaProperty.Register<CountryCodeText, double>(nameof(MaxFontSize), 48);
    public static readonly StyledProperty<bool> CenteredProperty =
        AvaloniaProperty.Register<CountryCodeText, bool>(nameof(Centered));

    public string? Code { get => GetValue(CodeProperty); set => SetValue(CodeProperty, value); }
    public string? Text { get => GetValue(CodeProperty); set => SetValue(CodeProperty, value); }
    public IBrush? Fill { get => GetValue(FillProperty); set => SetValue(FillProperty, value); }
    public IBrush? Stroke { get => GetValue(StrokeProperty); set => SetValue(StrokeProperty, value); }
    public double StrokeThickness { get => GetValue(StrokeThicknessProperty); set => SetValue(StrokeThicknessProperty, value); }
    public double MaxFontSize { get => GetValue(MaxFontSizeProperty); set => SetValue(MaxFontSizeProperty, value); }
    public bool Centered { get => GetValue(CenteredProperty); set => SetValue(CenteredProperty, value); }

    static CountryCodeText()
    {
        AffectsMeasure<CountryCodeText>(CodeProperty, MaxFontSizeProperty);
        AffectsRender<CountryCodeText>(CodeProperty, MaxFontSizeProperty, CenteredProperty, FillProperty,
            StrokeProperty, StrokeThicknessProperty);
    }

    private FormattedText Format(double size) => new(Code ?? "", CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
        new Typeface(TextElement.GetFontFamily(this), FontStyle.Normal, FontWeight.Bold), size, Fill);

    // The largest font size whose text fits the box, capped at MaxFontSize (text scales linearly).
    private double FitSize(Size box)
    {
        var probe = Format(100);
        var size = MaxFontSize;
        if (probe.WidthIncludingTrailingWhitespace > 0 && !double.IsInfinity(box.Width))
            size = Math.Min(size, box.Width * 100 / probe.WidthIncludingTrailingWhitespace);
        if (probe.Height > 0 && !double.IsInfinity(box.Height))
            size = Math.Min(size, box.Height * 100 / probe.Height);
        return Math.Max(1, size);
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        var text = Format(FitSize(availableSize));
        return new Size(text.WidthIncludingTrailingWhitespace, text.Height);
    }

    public override void Render(DrawingContext context)
    {
        var text = Format(FitSize(Bounds.Size));
        var origin = Centered
            ? new Point((Bounds.Width - text.WidthIncludingTrailingWhitespace) / 2, (Bounds.Height - text.Height) / 2)
            : default;
        if (text.BuildGeometry(origin) is not { } geometry) return;
        var pen = Stroke is { } stroke && StrokeThickness > 0 ? new Pen(stroke, StrokeThickness) : null;
        context.DrawGeometry(Fill, pen, geometry);
    }
}
