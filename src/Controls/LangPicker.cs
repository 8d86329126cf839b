/*
 * Builds one clickable text cell per language code, in Loc.Codes order, and restyles every cell
 * whenever the language changes while on screen; cell i pairs with Loc.Codes[i] and Loc.Titles[i].
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using TorvaRo.Services;

namespace TorvaRo.Controls;

// Language titles in mono: the active one bold ink, the rest muted.
public sealed class LangPicker : StackPanel
{
    public LangPicker()
    {
        Orientation = Orientation.Horizontal;
        for (var i = 0; i < Loc.Codes.Length; i++)
        {
            // Copying into a per-iteration local gives each click handler its own code, whereas
            // capturing i would hand every handler the loop's final value.
            var code = Loc.Codes[i];
            var cell = new TextBlock
            {
                Text = Loc.Titles[i],
                FontSize = 12,
                Margin = new Avalonia.Thickness(0, 6, 16, 6),
                Cursor = new Cursor(StandardCursorType.Hand),
            };
            cell[!TextBlock.FontFamilyProperty] = new DynamicResourceExtension("Mono");
            cell.PointerReleased += (_, _) => Loc.Instance.Set(code);
            Children.Add(cell);
        }
        AttachedToVisualTree += (_, _) => { Loc.Instance.Changed += Paint; Paint(); };
        DetachedFromVisualTree += (_, _) => Loc.Instance.Changed -= Paint;
    }

    private void Paint()
    {
        for (var i = 0; i < Children.Count; i++)
        {
            var on = Loc.Codes[i] == Loc.Instance.Lang;
            // The cast holds because the constructor adds only TextBlocks, in the same order as
            // Loc.Codes.
            var tb = (TextBlock)Children[i];
            tb.FontWeight = on ? FontWeight.Bold : FontWeight.Normal;
            // Dynamic resources pick up later resource changes without another Paint.
            tb[!TextBlock.ForegroundProperty] = new DynamicResourceExtension(on ? "InkBrush" : "TextSecondaryBrush");
        }
    }
}
