/*
 * Partial class joined with the half generated from its markup.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace TorvaRo.Views;

public partial class PlansView : UserControl
{
    public PlansView()
    {
        // Named controls stay unset until this loads the markup.
        InitializeComponent();
    }
}
