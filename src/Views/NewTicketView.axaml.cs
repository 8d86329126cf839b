/*
 * Code-behind that only loads the paired markup; all behavior comes through data-context bindings.
 */
using Avalonia.Controls;

namespace TorvaRo.Views;

public partial class NewTicketView : UserControl
{
    public NewTicketView() => InitializeComponent();
}
