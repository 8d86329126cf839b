/*
 * Shows one of two bundled logo bitmaps, each decoded once and shared by every instance, and
 * re-picks it on each decor change while on screen.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace TorvaRo.Controls;

// Brand mark that swaps to the winter variant while the winter decor is active.
public sealed class GojiBrand : Image
{
    /// <summary>
    /// Decoded only on first Value access, so a variant that is never shown is never loaded.
    /// </summary>
    private static readonly Lazy<Bitmap> Regular = new(() => Load("goji"));
    private static readonly Lazy<Bitmap> Winter = new(() => Load("goji_winter"));
    private static Bitmap Load(string name)
    {
        using var s = AssetLoader.Open(new Uri("avares://LorbeLio/Assets/" + name + ".png"));
        return new Bitmap(s);
    }

    // The winter variant is nudged up.
    private void Refresh()
    {
        var isWinter = WinterOverlay.IsActive();
        Source = isWinter ? Winter.Value : Regular.Value;
        // A render transform shifts only the drawing, so surrounding layout keeps its space.
        RenderTransform = new TranslateTransform(0, isWinter ? -4 : 0);
    }

    public GojiBrand()
    {
        // The immediate Refresh catches decor changes missed while detached.
        AttachedToVisualTree += (_, _) => { WinterOverlay.DecorChanged += Refresh; Refresh(); };
        DetachedFromVisualTree += (_, _) => WinterOverlay.DecorChanged -= Refresh;
    }
}
