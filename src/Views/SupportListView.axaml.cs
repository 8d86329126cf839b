/*
 * Code-behind that closes the hosting window and passes a clicked ticket row's item to the view
 * model's open-ticket command.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using TorvaRo.ViewModels;

namespace TorvaRo.Views;

public partial class SupportListView : UserControl
{
    public SupportListView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Does nothing when the top level isn't a Window.
    /// </summary>
    private void OnCloseClick(object? sender, RoutedEventArgs e)
    {
        (TopLevel.GetTopLevel(this) as Window)?.Close();
    }

    private void OnTicketClick(object? sender, RoutedEventArgs e)
    {
        var vm = DataContext as SupportListViewModel;
        if (vm is null)
            return;

        // Each row button's Tag is bound to its list item, so the clicked ticket is recovered from
        // the sender.
        if (sender is Control control && control.Tag is TicketListItem item)
            vm.OpenTicketCommand.Execute(item);
    }
}
