/*
 * Opens the support window once (a second call brings the open one forward); its content follows
 * the support navigator, starting on the tickets list.
 */
using Avalonia.Controls;
using TorvaRo.Services;
using TorvaRo.ViewModels;

namespace TorvaRo.Views;

public partial class SupportWindow : Window
{
    private static SupportWindow? _openWindow;

    public SupportWindow() => InitializeComponent();

    public static void Open(ApiClient api, Func<string?>? subscriptionIdSource)
    {
        if (_openWindow != null)
        {
            _openWindow.Activate();
            return;
        }
        var nav = new SupportNavigator(api, subscriptionIdSource);
        _openWindow = new SupportWindow { DataContext = nav };
        nav.Storage = _openWindow.StorageProvider;
        _openWindow.Closed += (_, _) => _openWindow = null;
        nav.ShowList();
        _openWindow.Show();
    }
}
