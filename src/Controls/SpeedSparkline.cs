/*
 * Exposes two bindable series, Down and Up, which the connect screen binds to DownHistory and
 * UpHistory.
 * Draws both as lines scaled to their common maximum (Down in FlowAccent over a faint fill, Up in
 * TextSecondaryBrush), redrawn when either series is replaced or changes.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace TorvaRo.Controls;

public partial class SpeedSparkline : Control
{
    /// <summary>
    /// Both default to null until bound; any list or array of doubles can be assigned.
    /// </summary>
    public static readonly StyledProperty<IReadOnlyList<double>?> DownProperty =
        AvaloniaProperty.Register<SpeedSparkline, IReadOnlyList<double>?>(nameof(Down));
    public static readonly StyledProperty<IReadOnlyList<double>?> UpProperty =
        AvaloniaProperty.Register<SpeedSparkline, IReadOnlyList<double>?>(nameof(Up));

    public IReadOnlyList<double>? Down { get => GetValue(DownProperty); set => SetValue(DownProperty, value); }
    public IReadOnlyList<double>? Up { get => GetValue(UpProperty); set => SetValue(UpProperty, value); }

    static SpeedSparkline()
    {
        AffectsRender<SpeedSparkline>(DownProperty, UpProperty);
    }

    public SpeedSparkline()
    {
        // The brushes come from resources that a theme or palette switch replaces.
        ResourcesChanged += (_, _) => InvalidateVisual();
        ActualThemeVariantChanged += (_, _) => InvalidateVisual();
    }

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);
        if (change.Property != DownProperty && change.Property != UpProperty) return;
        if (change.OldValue is INotifyCollectionChanged old) old.CollectionChanged -= OnSeriesChanged;
        if (change.NewValue is INotifyCollectionChanged now) now.CollectionChanged += OnSeriesChanged;
    }

    private void OnSeriesChanged(object? sender, NotifyCollectionChangedEventArgs e) => InvalidateVisual();

    private IBrush? Brush(string key) =>
        this.TryFindResource(key, ActualThemeVariant, out var value) ? value as IBrush : null;

    public override void Render(DrawingContext context)
    {
        var down = Down ?? [];
        var up = Up ?? [];
        var max = down.Concat(up).DefaultIfEmpty(0).Max();
        if (max <= 0) max = 1;
        double w = Bounds.Width, h = Bounds.Height;

        // Point i of n spans the width; values run from the bottom edge (0) to 2 px below the top (max).
        StreamGeometry Line(IReadOnlyList<double> s, bool closed)
        {
            var geo = new StreamGeometry();
            using var g = geo.Open();
            Point At(int i) => new(s.Count == 1 ? w : i * w / (s.Count - 1), h - Math.Max(0, s[i]) / max * (h - 2));
            g.BeginFigure(closed ? new Point(At(0).X, h) : At(0), closed);
            for (var i = closed ? 0 : 1; i < s.Count; i++) g.LineTo(At(i));
            if (closed) g.LineTo(new Point(w, h));
            g.EndFigure(closed);
            return geo;
        }

        if (up.Count > 0 && Brush("TextSecondaryBrush") is { } upBrush)
            context.DrawGeometry(null, new Pen(upBrush, 1.5, lineJoin: PenLineJoin.Round), Line(up, false));
        if (down.Count > 0 && Brush("FlowAccent") is { } downBrush)
        {
            using (context.PushOpacity(0.15))
                context.DrawGeometry(downBrush, null, Line(down, true));
            context.DrawGeometry(null, new Pen(downBrush, 2, lineJoin: PenLineJoin.Round), Line(down, false));
        }
    }
}
