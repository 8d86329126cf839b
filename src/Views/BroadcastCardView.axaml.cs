/*
 * Code-behind for one broadcast card (date, text, "read more", link buttons); values come from the
 * card's DataContext (BroadcastCardViewModel).
 */
using Avalonia.Controls;

namespace TorvaRo.Views;

public partial class BroadcastCardView : UserControl
{
    public BroadcastCardView()
    {
        InitializeComponent();
    }
}
