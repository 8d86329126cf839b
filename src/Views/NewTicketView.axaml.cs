/*
 * Code-behind that only loads the paired markup; all behavior comes through data-context bindings.
 */
using Avalonia;
using Avalonia.Controls;
using TorvaRo.Controls;
using TorvaRo.ViewModels;

namespace TorvaRo.Views;

public partial class NewTicketView : UserControl
{
    public NewTicketView() => InitializeComponent();
}
