/*
 * The tray (menu bar) icon with its menu: the connection state, connect / disconnect, the selected
 * server, show the window and exit. The texts follow the engine's state, the repository's selected
 * node and the language, always on the UI thread. Dispose removes the icon.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using TorvaRo.ViewModels;
using TorvaRo.Views;

namespace TorvaRo.Services;

public sealed class MenuBarService : IDisposable
{
    private readonly VpnEngine _vpn;
    private readonly SubscriptionRepository _subRepo;
    private readonly MainWindow _window;
    private readonly TrayIcon _icon;
    private readonly NativeMenuItem _state = new() { IsEnabled = false };
    private readonly NativeMenuItem _toggle = new();
    private readonly NativeMenuItem _server = new() { IsEnabled = false };
    private readonly NativeMenuItem _show = new();
    private readonly NativeMenuItem _exit = new();

    public MenuBarService(VpnEngine vpn, ConnectViewModel connectVm, SubscriptionRepository subRepo, MainWindow window, Action exit)
    {
        _vpn = vpn;
        _subRepo = subRepo;
        _window = window;
        _toggle.Command = connectVm.ToggleCommand;
        _show.Command = new RelayCommand(ShowWindow);
        _exit.Command = new RelayCommand(exit);
        var menu = new NativeMenu();
        foreach (var item in new NativeMenuItemBase[] { _state, _toggle, _server, new NativeMenuItemSeparator(), _show, _exit })
            menu.Add(item);
        _icon = new TrayIcon
        {
            Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://LorbeLio/Assets/goji.png"))),
            Menu = menu,
        };
        _icon.Clicked += (_, _) => ShowWindow();
        var icons = TrayIcon.GetIcons(Application.Current!) ?? new TrayIcons();
        icons.Add(_icon);
        TrayIcon.SetIcons(Application.Current!, icons);

        vpn.StateChanged += () => Dispatcher.UIThread.Post(Update);
        subRepo.PropertyChanged += (_, _) => Dispatcher.UIThread.Post(Update);
        Loc.Instance.Changed += () => Dispatcher.UIThread.Post(Update);
        Update();
    }

    private void Update()
    {
        var state = _vpn.IsConnecting ? Loc.T("Подключение…") : _vpn.IsRunning ? Loc.T("Подключено") : Loc.T("Отключено");
        _state.Header = state;
        _icon.ToolTipText = "Goji — " + state;
        _toggle.Header = _vpn.IsRunning || _vpn.IsConnecting ? Loc.T("Отключить") : Loc.T("Подключить");
        _server.Header = _subRepo.SelectedNode is { } node ? Loc.T("Сервер") + ": " + node.Name : Loc.T("Сервер не выбран");
        _show.Header = Loc.T("Показать окно");
        _exit.Header = Loc.T("Выйти");
    }

    /// Показывает спрятанное (или свёрнутое) окно и выводит его вперёд.
    public void ShowWindow()
    {
        _window.Show();
        if (_window.WindowState == WindowState.Minimized) _window.WindowState = WindowState.Normal;
        _window.Activate();
    }

    /// Removing the icon from the application's list disposes it (Avalonia does that).
    public void Dispose() => TrayIcon.GetIcons(Application.Current!)?.Remove(_icon);
}
