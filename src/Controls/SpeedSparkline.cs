/*
 * Exposes two bindable series, Down and Up, which the connect screen binds to DownHistory and
 * UpHistory.
 */
using System.Collections.Generic;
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
}
