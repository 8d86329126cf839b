/*
 * Holds fixed numbers for the flow visuals. Of these, FlowArt reads only Waves and Alpha.
 */
namespace TorvaRo.Controls;

/// <summary>
/// The fixed design values of the flow visuals: sizes, corner radii, scene
/// colours, and the wave band curves with their opacities drawn by
/// <see cref="FlowArt"/>.
/// </summary>
internal static class FlowDesign
{
    internal const int Power = 98;
    internal const int ShortSide = 74;
    internal const int Pill = 184;
    internal const int Lines = 24;

    internal static readonly double[] Corners = [5, 16, 26];

    internal static readonly string[] Scenes = ["#1ACAC6", "#9264FA", "#FF8458"];

    /// <summary>
    /// Each row holds four x,y pairs in 1050 by 660 design space: start, two control points and
    /// end, so the band spans the full width.
    /// </summary>
    internal static readonly double[][] Waves =
    [
        [0, 320, 400, 50, 610, 390, 1050, 18],
        [0, 400, 280, 190, 640, 690, 1050, 140],
        [0, 500, 410, 180, 600, 890, 1050, 336],
    ];

    /// <summary>
    /// Alpha has one opacity per Waves row, matched by index.
    /// </summary>
    internal static readonly double[] Alpha = [0.11, 0.13, 0.13];
}
