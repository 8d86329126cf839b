/*
 * Markup extension that binds a property to the translation of Key, so the text updates when the
 * translation changes.
 */
using Avalonia.Data;
using Avalonia.Markup.Xaml;
using TorvaRo.Services;
using System;

namespace TorvaRo.Controls;

/// <summary>Привязка к текущему переводу ключа. Меняется само
/// при смене языка, не нужно перевыставлять каждую надпись в коде.</summary>
public sealed class TExtension : MarkupExtension
{
    public string Key { get; set; } = "";
    public TExtension() { }
    public TExtension(string key) => Key = key;
    /// <summary>
    /// Returns a one-way binding to the Value property of the object Loc gives for this key.
    /// </summary>
    public override object ProvideValue(IServiceProvider serviceProvider) =>
        new Binding("Value", BindingMode.OneWay) { Source = Loc.Instance.Item(Key) };
}
