/*
 * Small value converters for bindings: IntEquals (value == parameter), NonZero, IsZero and
 * StringIn (value is one of the parameter's words).
 */
using System;
using Avalonia.Data.Converters;

namespace TorvaRo.Converters;

public static class Conv
{
    /// <summary>true, когда целое значение равно ConverterParameter (приходит строкой).</summary>
    public static readonly IValueConverter IntEquals = new FuncValueConverter<object?, object?, bool>(
        (v, p) => v != null && p != null && Convert.ToInt64(v) == Convert.ToInt64(p));

    public static readonly IValueConverter NonZero = new FuncValueConverter<object?, bool>(v => v != null && Convert.ToDouble(v) != 0);

    public static readonly IValueConverter IsZero = new FuncValueConverter<object?, bool>(v => v == null || Convert.ToDouble(v) == 0);

    /// <summary>true, когда строка значения — одно из слов параметра ("a b", "a,b", "a|b").</summary>
    public static readonly IValueConverter StringIn = new FuncValueConverter<object?, object?, bool>(
        (v, p) => v?.ToString() is { } s && (p?.ToString() ?? "")
            .Split([' ', ',', '|'], StringSplitOptions.RemoveEmptyEntries).Contains(s));
}
