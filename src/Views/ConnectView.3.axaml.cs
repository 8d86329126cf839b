/*
 * Builds the connection screen, placing four opaque brushes in the control's own resources under
 * fixed keys before loading its markup layout.
 */
using Avalonia.Controls;
using Avalonia.Media;
using TorvaRo.Helpers;
using TorvaRo.ViewModels;

namespace TorvaRo.Views;

public partial class ConnectView : UserControl
{
    public ConnectView()
    {
        // These entries are set before InitializeComponent so that markup lookups of these keys
        // find them while the layout loads.
        Resources["LightBackgroundBrush"] = new SolidColorBrush(Color.FromUInt32(0xFFF4F5F2));
        Resources["DarkTextBrush"] = new SolidColorBrush(Color.FromUInt32(0xFF2A3430));
        Resources["SecondaryTextBrush"] = new SolidColorBrush(Color.FromUInt32(0xFF5F6A65));
        Resources["AccentTextBrush"] = new SolidColorBrush(Color.FromUInt32(0xFF4F6358));

        InitializeComponent();
    }
}
