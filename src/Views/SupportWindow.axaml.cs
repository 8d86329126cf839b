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
    private static SupportWindow? _open;

    public SupportWindow() => InitializeComponent();

    public static void Open(ApiClient api, Func<string?>? subscriptionIdSource)
    {
        if (_open != null)
        {
            _open.Activate();
            return;
        }
        var nav = new SupportNavigator(api, subscriptionIdSource);
        _open = new SupportWindow { DataContext = nav };
        nav.Storage = _open.StorageProvider;
        _open.Closed += (_, _) => _open = null;
        nav.ShowList();
        _open.Show();
    }
}
