/*
 * Declares a control's styleable Ink brush and Halo flag; the connect screen sets Ink from
 * FlowAccent.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace TorvaRo.Controls;

public sealed partial class FlowArt : Control
{
    public static readonly StyledProperty<IBrush?> InkProperty =
        AvaloniaProperty.Register<FlowArt, IBrush?>(nameof(Ink));
    /// <summary>
    /// Halo defaults to false.
    /// </summary>
    public static readonly StyledProperty<bool> HaloProperty =
        AvaloniaProperty.Register<FlowArt, bool>(nameof(Halo));
}
