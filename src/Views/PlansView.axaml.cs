/*
 * Code-behind for the account view: it only loads the markup, and the shown values come from
 * bindings on the DataContext.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Media;
using TorvaRo.Converters;
using TorvaRo.Controls;

namespace TorvaRo.Views;

public partial class PlansView : UserControl
{
    public PlansView()
    {
        // Loads the markup; without this call the control shows nothing.
        InitializeComponent();
    }
}
