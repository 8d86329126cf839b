/*
 * Chooses what the main window shows: the onboarding until it has been seen, then the sign-in unless
 * a token is stored, then the shell. Finishing the onboarding or signing in moves on, a sign-in starts
 * the subscription refresh, an expired session goes back to the sign-in with the reason, and the
 * settings' setup wizard brings a fresh onboarding back.
 */
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using TorvaRo.Services;

namespace TorvaRo.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    private readonly TokenStore _tokenStore;
    private readonly LoginViewModel _login;
    private readonly ShellViewModel _shell;

    /// Shown by MainWindow through the DataTemplates of App.axaml.
    [ObservableProperty]
    private object? _currentViewModel;

    public MainViewModel(TokenStore tokenStore, LoginViewModel loginVm, ShellViewModel shellVm, OnboardingViewModel onboardingVm)
    {
        _tokenStore = tokenStore;
        _login = loginVm;
        _shell = shellVm;
        onboardingVm.Done += MoveOn;
        loginVm.LoggedIn += () =>
        {
            MoveOn();
            _ = InitializeAsync();
        };
        shellVm.Settings.SetupRequested += () =>
        {
            var again = new OnboardingViewModel();
            again.Done += MoveOn;
            CurrentViewModel = again;
        };
        _currentViewModel = OnboardingViewModel.IsSeen ? Next() : onboardingVm;
    }

    private object Next() => _tokenStore.IsLoggedIn ? _shell : _login;

    private void MoveOn() => CurrentViewModel = Next();

    /// Запускается, когда окно уже показано: для вошедшего пользователя — обновление подписки.
    public Task InitializeAsync() =>
        _tokenStore.IsLoggedIn ? _shell.Connect.RetryRefreshCommand.ExecuteAsync(null) : Task.CompletedTask;

    /// Сервер ответил 401 и токен стёрт — снова вход, с объяснением почему.
    public void HandleSessionExpired()
    {
        _login.ChangeEmailCommand.Execute(null);
        _login.ErrorMessage = Loc.T("Сессия истекла — войдите снова");
        CurrentViewModel = _login;
    }
}
