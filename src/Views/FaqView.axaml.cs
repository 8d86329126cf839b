/*
 * Builds the view from its markup; everything else happens through reflection bindings.
 */
using Avalonia.Controls;

namespace TorvaRo.Views;

public partial class FaqView : UserControl
{
    public FaqView()
    {
        InitializeComponent();
    }
}
