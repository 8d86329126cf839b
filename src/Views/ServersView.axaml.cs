/*
 * The constructor only loads the view's markup; it has no other logic.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace TorvaRo.Views;

public partial class ServersView: UserControl {
    public ServersView() {
        this.InitializeComponent();
    }
}
