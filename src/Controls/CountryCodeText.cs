/*
 * Declares the styleable properties of a custom control: a code string plus fill, stroke and
 * stroke thickness, all settable from XAML or styles.
 */
using Avalonia;
using Avalonia.Controls;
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
}
