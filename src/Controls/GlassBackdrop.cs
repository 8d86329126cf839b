/*
 * A backdrop panel that never takes pointer input.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml.MarkupExtensions;

namespace TorvaRo.Controls;

/// <summary>
/// The still pane behind the glass controls, filled with a solid brush.
/// </summary>
public class GlassBackdrop : Panel
{
    public GlassBackdrop()
    {
        IsHitTestVisible = false;
        // Its background stays bound to the resource, following later changes to it.
        this[!BackgroundProperty] = new DynamicResourceExtension("BgSolidBrush");
    }
}
