/*
 * Markup extension {u:Fs 13.5}: a font size multiplied by FontScale that follows later scale changes.
 */
using System;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Markup.Xaml;

namespace TorvaRo.Utils;

public sealed class FsExtension : MarkupExtension
{
    public double Size { get; set; }
    public FsExtension() { }
    public FsExtension(double size) => Size = size;

    public override object ProvideValue(IServiceProvider? serviceProvider)
    {
        var size = Size;
        return new Binding(nameof(FontScale.Scale), BindingMode.OneWay)
        {
            Source = FontScale.Instance,
            Converter = new FuncValueConverter<double, double>(s => Math.Round(size * s, 1)),
        };
    }
}
