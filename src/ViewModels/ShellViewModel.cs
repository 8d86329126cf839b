/*
 * Holds the four tabs of the main screen (Connect, Servers, Account, Settings) and the index of the
 * one shown. ShellView sets the index from its tab buttons; the Connect tab asks for another tab
 * through its TabRequested event.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace TorvaRo.ViewModels;

public sealed partial class ShellViewModel : ObservableObject
{
    public ConnectViewModel Connect { get; }
    public ServersViewModel Servers { get; }
    public PlansViewModel Plans { get; }
    public SettingsViewModel Settings { get; }

    /// 0 — Подключение, 1 — Серверы, 2 — Аккаунт, 3 — Настройки.
    [ObservableProperty]
    private int _selectedTabIndex;

    public ShellViewModel(ConnectViewModel connect, ServersViewModel servers, PlansViewModel plans, SettingsViewModel settings)
    {
        Connect = connect;
        Servers = servers;
        Plans = plans;
        Settings = settings;
        connect.TabRequested += i => SelectedTabIndex = i;
    }
}
