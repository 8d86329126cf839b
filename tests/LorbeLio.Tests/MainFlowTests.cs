/*
 * Main flow: onboarding → sign-in → shell with the stand-in backend, the sign-in errors, an expired
 * session back to the sign-in, the Connect tab switching the shell's tab, the tray menu items and the
 * prompt dialog's results.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using TorvaRo.Services;
using TorvaRo.ViewModels;
using TorvaRo.Views;
using Xunit;

namespace TorvaRo.Tests;

[Collection("backend")]
public class MainFlowTests(BackendFixture backend)
{
    /// <summary>
    /// Holds the pieces of one Build, so a test can reach each view model the main view model
    /// switches between.
    /// </summary>
    private sealed record Graph(MainViewModel Main, OnboardingViewModel Onboarding, LoginViewModel Login,
        ShellViewModel Shell, ConnectViewModel Connect, VpnEngine Vpn, SubscriptionRepository Repo);

    // The same wiring as App.OnFrameworkInitializationCompleted.
    private static Graph Build()
    {
        var tokens = new TokenStore();
        var api = new ApiClient(tokens);
        var hwid = new HwidProvider();
        var settings = new AppSettings();
        var repo = new SubscriptionRepository(api, new SubscriptionService(hwid), new CustomNodeStore());
        var vpn = new VpnEngine();
        var ping = new PingSettings();
        var connect = new ConnectViewModel(vpn, repo, ping);
        var shell = new ShellViewModel(connect,
            new ServersViewModel(repo, new PingService(ping), new CustomNodeStore(), new FavoriteServersStore(), settings),
            new PlansViewModel(api, repo),
            new SettingsViewModel(tokens, vpn, hwid, ping, new ThemeService(), new UpdateService(), api, settings));
        var login = new LoginViewModel(api, tokens);
        var onboarding = new OnboardingViewModel();
        return new(new MainViewModel(tokens, login, shell, onboarding), onboarding, login, shell, connect, vpn, repo);
    }

    [AvaloniaFact]
    public async Task FirstRun_GoesOnboardingLoginShell_RestartSkipsToShell_ExpiryReturnsToLogin()
    {
        // Deleting the onboarding marker and clearing the tokens makes Build start from
        // onboarding.
        File.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TorvaRo", "onboarding-seen"));
        new TokenStore().Clear();
        var g = Build();
        Assert.Same(g.Onboarding, g.Main.CurrentViewModel);
        g.Onboarding.SkipCommand.Execute(null);
        Assert.True(OnboardingViewModel.IsSeen);
        Assert.Same(g.Login, g.Main.CurrentViewModel);

        // Empty, blank, no domain and no "@": each is refused in the client, so no code is sent.
        foreach (var bad in new[] { "", "  ", "flow@", "flow.example.com" })
        {
            g.Login.Email = bad;
            await g.Login.SendOtpCommand.ExecuteAsync(null);
            Assert.NotNull(g.Login.ErrorMessage);
            Assert.False(g.Login.OtpSent);
            // The backend state is written from the server's thread, so reads take its Gate lock.
            lock (backend.State.Gate) Assert.False(backend.State.LastCodes.ContainsKey(bad.Trim()));
        }

        const string email = "main-flow@example.com";
        g.Login.Email = email;
        await g.Login.SendOtpCommand.ExecuteAsync(null);
        Assert.Null(g.Login.ErrorMessage);
        Assert.True(g.Login.OtpSent);
        string code;
        lock (backend.State.Gate) code = backend.State.LastCodes[email];

        g.Login.Code = "12345";
        Assert.False(g.Login.VerifyCommand.CanExecute(null));   // runs with six digits only
        // Picks a six-digit code that cannot be the real one: "111111" if the real code is
        // "000000", else "000000".
        g.Login.Code = code == "000000" ? "111111" : "000000";
        await g.Login.VerifyCommand.ExecuteAsync(null);
        Assert.NotNull(g.Login.ErrorMessage);
        Assert.Same(g.Login, g.Main.CurrentViewModel);

        g.Login.Code = code;
        await g.Login.VerifyCommand.ExecuteAsync(null);
        Assert.True(g.Login.IsVerifySuccess);
        Assert.Same(g.Shell, g.Main.CurrentViewModel);

        // The tokens saved by the successful verify make a new Build start on the shell.
        Assert.IsType<ShellViewModel>(Build().Main.CurrentViewModel);   // a restart goes straight to the shell

        // An expired session sends the app back to the sign-in, with OtpSent reset and an error
        // message set.
        g.Main.HandleSessionExpired();
        Assert.Same(g.Login, g.Main.CurrentViewModel);
        Assert.False(g.Login.OtpSent);
        Assert.False(string.IsNullOrEmpty(g.Login.ErrorMessage));
    }

    [AvaloniaFact]
    public void ConnectTabRequest_SwitchesShellTab()
    {
        var g = Build();
        g.Connect.OpenServersCommand.Execute(null);
        // Opening the servers list selects tab 1 in the shell.
        Assert.Equal(1, g.Shell.SelectedTabIndex);
    }

    [AvaloniaFact]
    public void TrayMenu_ShowsWindow_Exits_AndDisposeRemovesIcon()
    {
        var g = Build();
        var window = new MainWindow();
        var exited = false;
        var tray = new MenuBarService(g.Vpn, g.Connect, g.Repo, window, () => exited = true);
        // Last picks the icon the MenuBarService just added, since other tests may have left icons
        // before it.
        var icon = TrayIcon.GetIcons(Application.Current!)!.Last();
        var items = icon.Menu!.Items.OfType<NativeMenuItem>().ToList();

        // The second-to-last item shows the window, and the last one runs the exit callback.
        items[^2].Command!.Execute(null);
        Assert.True(window.IsVisible);
        items[^1].Command!.Execute(null);
        Assert.True(exited);

        tray.Dispose();
        // Dispose takes the icon off the application's icons.
        Assert.DoesNotContain(icon, TrayIcon.GetIcons(Application.Current!)!);
        window.Close();
    }

    [AvaloniaFact]
    public async Task PromptDialog_ClosesWithText_OrFalseWhenCancelled()
    {
        var owner = new Window();
        owner.Show();
        var input = new PromptDialog { PromptTitle = "Имя", Message = "Новое имя", ShowInput = true, PrimaryText = "Сохранить", InputText = "Ноутбук" };
        // ShowDialog returns a task that completes when the dialog closes; with ShowInput set, the
        // primary button closes it with the input text.
        var text = input.ShowDialog<string?>(owner);
        input.FindControl<Button>("PrimaryButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.Equal("Ноутбук", await text);

        var confirm = new PromptDialog { PromptTitle = "Удалить?", Message = "", PrimaryText = "Удалить" };
        var answer = confirm.ShowDialog<bool>(owner);
        // Closing without the primary button gives false.
        confirm.Close();
        Assert.False(await answer);
        owner.Close();
    }
}
