/*
 * Switches the shell between the full side-menu layout and the compact card by flipping the Full
 * and Mini grids and resizing the host window, and maps menu button tags to the selected tab. The
 * host window is captured on attach so that its mini request and both buttons share one switch
 * path, and detaching restores the full layout.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using TorvaRo.ViewModels;
using Avalonia.Input;

namespace TorvaRo.Views;

public partial class ShellView : UserControl
{
    private MainWindow? host;
    public ShellView()
    {
        InitializeComponent();
        AttachedToVisualTree += (_, _) =>
        {
            // host stays null unless the top level is a MainWindow, and then switching does
            // nothing.
            host = TopLevel.GetTopLevel(this) as MainWindow;
            if (host != null)
            {
                host.MiniRequested += SwitchMode;
            }
        };
        DetachedFromVisualTree += (_, _) =>
        {
            if (host != null)
            {
                host.MiniRequested -= SwitchMode;
                if (Mini.IsVisible)
                {
                    // Runs before host is cleared, because SetMode needs host to restore the full
                    // size.
                    SetMode(false);
                }
            }
            host = null;
        };
    }
    private void OnMini(object? sender, RoutedEventArgs e) => SwitchMode();
    private void SwitchMode()
    {
        if (host == null)
        {
            return;
        }
        // Mini visibility is the only mode state, and focus moves to the button that reverses the
        // switch.
        var compact = !Mini.IsVisible;
        SetMode(compact);
        (compact ? ExitMiniButton : EnterMiniButton).Focus(NavigationMethod.Tab);
    }
    private void SetMode(bool compact)
    {
        if (host == null)
        {
            return;
        }
        Full.IsVisible = !compact;
        Mini.IsVisible = compact;
        host.Width = compact ? 340 : 1050;
        host.Height = compact ? 330 : 660;
    }
    private void OnTabClick(object? sender, RoutedEventArgs e)
    {
        // Tag "2" selects index 2, and a missing or non-numeric tag leaves the tab unchanged.
        if (DataContext is ShellViewModel vm && sender is Control b && b.Tag is string s && int.TryParse(s, out var i))
        {
            vm.SelectedTabIndex = i;
        }
    }
}
