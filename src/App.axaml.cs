/*
 * Boots the desktop GUI by building the services, stores and view models by hand, wiring them
 * through events and delegates, and showing the main window. Closing the window only hides it
 * unless an explicit exit or an OS shutdown flag is set, so the process keeps running behind the
 * menu bar icon. Once the window is shown, it may auto-connect, offers a pending crash report, and
 * starts dispatcher timers for the hourly subscription refresh and the daily update check. Exit
 * goes through ExitApp, which stops the timers and the tunnel before ending the lifetime.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using TorvaRo.Services;
using TorvaRo.ViewModels;
using TorvaRo.Utils;
using TorvaRo.Views;

namespace TorvaRo;

/// <summary>
/// Application root; the fields below hold state that the handlers created in
/// OnFrameworkInitializationCompleted share with ExitApp.
/// </summary>
public class App : Application
{
    /// <summary>
    /// Created once at startup from the VPN engine and the subscription repository, and held in a
    /// field for the life of the application.
    /// </summary>
    private JournalRecorder? _journalRecorder;
    /// <summary>
    /// The timers are kept as fields so ExitApp can stop them before shutdown; DispatcherTimer
    /// ticks run on the UI thread.
    /// </summary>
    private DispatcherTimer? _hourlyRefreshTimer;
    private DispatcherTimer? _updateCheckTimer;
    /// <summary>
    /// Set by ExitApp before shutdown; the window Closing handler checks it so the final close is
    /// allowed instead of being cancelled and hidden.
    /// </summary>
    private bool _exiting;

    /// <summary>
    /// Система завершает приложение (выход из ОС / перезагрузка / выключение): закрытие окна
    /// в этом случае не отменяется и окно не прячется в меню-бар.
    /// </summary>
    private bool _osExiting;

    /// <summary>
    /// Loads App.axaml, which maps each view model type to its view through data templates and
    /// merges styles and fonts; it runs before any window is created so those templates can
    /// resolve.
    /// </summary>
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    /// <summary>
    /// Точка входа GUI-режима приложения. Порядок: тема → сервисы → ViewModels → Window
    /// → (MenuBar) → AutoConnect (по настройке) → отчёт о сбое → фоновые обновления
    /// подписки и проверка обновлений приложения.
    /// </summary>
    public override void OnFrameworkInitializationCompleted()
    {
        // Only the classic desktop lifetime is handled; under any other lifetime nothing is built
        // and only the base call below runs.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Закрытие окна НЕ должно завершать приложение — оно прячется в панель
            // (window.Closing) и продолжает работать; выход только через меню «Выйти».
            desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;

            // Сначала тема — иначе первый же кадр окна рисуется со стандартной светлой темой FluentTheme.
            var theme = new ThemeService();
            theme.Initialize();
            TorvaRo.Controls.StudioOptions.Init(theme);       // палитра скелетонов/орба
            var tokenStore = new TokenStore();
            var hwid = new HwidProvider();
            // ApiClient receives the same TokenStore instance that the login and settings view
            // models use, so all of them work from one token state.
            var api = new ApiClient(tokenStore);
            var subService = new SubscriptionService(hwid);
            var customStore = new CustomNodeStore();
            var favStore = new FavoriteServersStore();
            var settings = new AppSettings();
            // «Запускать вместе с системой» держим в синхроне с переключателем (и при первом запуске)
            AutoStartService.SyncOnStartup(settings.StartWithSystem);
            // Размер шрифта — глобально до первого кадра (статичные ресурсы шаблонов берут его из singleton до инициализации окна)
            FontScale.Instance.Apply(settings.FontSize);
            TorvaRo.Controls.WinterOverlay.SetEnabled(settings.WinterDecor);
            // Снимки dev-превью («медиа решётка»): детерминированно задать размер шрифта для съёмки состояния
            if (Environment.GetEnvironmentVariable("BELLATOR_UI_PREVIEW") == "1" &&
                Enum.TryParse<FontSizePreset>(Environment.GetEnvironmentVariable("BELLATOR_UI_PREVIEW_FONT"), true, out var previewFont))
                FontScale.Instance.Apply(previewFont);
            // One repository instance is shared by the recorder, the view models and the tray, so
            // they all read the same subscription and selected node.
            var subRepo = new SubscriptionRepository(api, subService, customStore);
            var subNotifier = new SubscriptionNotifier();
            var broadcastNotifier = new BroadcastNotifier();
            var updateService = new UpdateService();
            var updateNotifier = new UpdateNotifier();
            var vpn = new VpnEngine();
            // Журнал для поддержки (диагностика): «выбрал сервер → подключился»
            _journalRecorder = new JournalRecorder(vpn, subRepo);

            var loginVm = new LoginViewModel(api, tokenStore);
            // A single PingSettings instance is passed to ConnectViewModel, PingService and
            // SettingsViewModel, so all three share one settings object.
            var pingSettings = new PingSettings();
            var connectVm = new ConnectViewModel(vpn, subRepo, pingSettings);
            var pingService = new PingService(pingSettings);
            var serversVm = new ServersViewModel(subRepo, pingService, customStore, favStore, settings);
            var plansVm = new PlansViewModel(api, subRepo);
            var settingsVm = new SettingsViewModel(tokenStore, vpn, hwid, pingSettings, theme, updateService, api, settings);
            // The delegate is evaluated at the time a ticket is made, so it returns whichever node
            // is selected then, or null when none is.
            settingsVm.SubscriptionIdSource = () => subRepo.SelectedNode?.Uuid;  // идентификатор подписки для заявок из настроек
            var shellVm = new ShellViewModel(connectVm, serversVm, plansVm, settingsVm);
            var mainVm = new MainViewModel(tokenStore, loginVm, shellVm, new OnboardingViewModel());

            // Сигналы из ApiClient/TokenStore — проброс в MainViewModel на UI-потоке
            tokenStore.Cleared += subRepo.ClearAccount;   // выход: подписка/пинг/список аккаунта — не текут между входами
            // Post queues the handler on the dispatcher and returns at once, so the code raising
            // SessionExpired does not run the UI work itself.
            api.SessionExpired += () => Dispatcher.UIThread.Post(mainVm.HandleSessionExpired);

            var window = new MainWindow { DataContext = mainVm };
            desktop.MainWindow = window;

            // Глобальный хоткей переключает подключение.
            window.HotkeyPressed = async () =>
            {
                // When CanExecute is false, for example while the command is disabled, the hotkey
                // press is dropped rather than queued.
                if (connectVm.ToggleCommand.CanExecute(null))
                    await connectVm.ToggleCommand.ExecuteAsync(null);
            };
            // tray is declared as null first so the exit lambda can capture the variable; by the
            // time the menu calls that lambda, the variable holds the created service.
            MenuBarService? tray = null;
            tray = new MenuBarService(vpn, connectVm, subRepo, window, () => ExitApp(desktop, vpn, tray));

            // Подписка уведомлений о подписке, оповещений сервиса и обновлений
            subNotifier.NotificationRequested += Notifier.Show;
            broadcastNotifier.NotificationRequested += Notifier.Show;
            updateNotifier.NotificationRequested += Notifier.Show;
            subRepo.PropertyChanged += (_, a) =>
            {
                // Only a non-null Subscription is checked, so setting it to null raises no
                // notification.
                if (a.PropertyName == nameof(SubscriptionRepository.Subscription) && subRepo.Subscription is { } s)
                    subNotifier.Check(s);
                if (a.PropertyName == nameof(SubscriptionRepository.Broadcasts))
                    broadcastNotifier.Check(subRepo.Broadcasts);
            };

            // Завершение со стороны системы: окно должно закрыться, а не спрятаться в меню-бар.
            desktop.ShutdownRequested += (_, _) => _osExiting = true;

            // «Закрыть» не убивает процесс — прячет окно в меню-бар
            window.Closing += (_, args) =>
            {
                // Either flag lets the close go through; otherwise it is cancelled and the window
                // hidden. Because ShutdownMode is explicit, a close would not end the process
                // anyway.
                if (_exiting || _osExiting) return;
                args.Cancel = true;
                if (settings.MinimizeToTray) window.Hide(); else ExitApp(desktop, vpn, tray);
            };

            // Видимость окна (скрыто / свёрнуто) передаётся в ConnectViewModel;
            // в панели подключение продолжает работать.
            window.PropertyChanged += (_, e) =>
            {
                // Example: minimised but visible gives false, hidden gives false, and only a
                // visible, non-minimised window gives true.
                if (e.Property == Visual.IsVisibleProperty || e.Property == Window.WindowStateProperty)
                    connectVm.IsWindowVisible = window.IsVisible && window.WindowState != WindowState.Minimized;
            };

            // Клик по иконке Dock (macOS) показывает спрятанное окно
            if (TryGetFeature(typeof(IActivatableLifetime)) is IActivatableLifetime activatableLifetime)
                activatableLifetime.Activated += (_, _) => tray?.ShowWindow();

            // Старт из автозапуска (--autostart) с «старт в трее»: окно остаётся спрятанным (lifetime его покажет — прячем следом).
            if (settings.StartMinimized && desktop.Args?.Contains(AutoStartService.Argument) == true) Dispatcher.UIThread.Post(window.Hide);
            else window.Show();

            // After the window is shown, auto-connect runs only when preview mode is off, the
            // setting is on, a token exists, the engine is neither running nor connecting, and a
            // node is selected; its task is discarded, so startup does not wait for it.
            // Автоподключение — только если оно включено в настройках И приложение авторизовано:
            // иначе на экране логина VPN молча поднялся бы от токена, оставшегося от прошлого выхода.
            if (Environment.GetEnvironmentVariable("BELLATOR_UI_PREVIEW") != "1" && settings.AutoConnectOnLaunch && tokenStore.IsLoggedIn && !vpn.IsRunning && !vpn.IsConnecting &&
                subRepo.SelectedNode is { } node)
                _ = vpn.ConnectAsync(node);

            // The pending report is taken first, and the dialog is offered only when the user is
            // logged in.
            if (Environment.GetEnvironmentVariable("BELLATOR_UI_PREVIEW") != "1")
            {
                // Отчёт о сбое прошлого запуска — предложить отправить в поддержку.
                // Только без BELLATOR_UI_PREVIEW.
                if (CrashReporter.TakePendingReport() is { } pendingCrashReport && tokenStore.IsLoggedIn)
                    _ = OfferCrashReportAsync(api, pendingCrashReport);
            }

            // Фоновые обновления данных: подписка каждый час, проверка обновлений раз в сутки.
            _hourlyRefreshTimer = new DispatcherTimer { Interval = TimeSpan.FromHours(1) };
            // The async Tick handler returns at its first await, so the timer does not wait for
            // RefreshAsync and a slow refresh does not delay the next tick.
            _hourlyRefreshTimer.Tick += async (_, _) => await subRepo.RefreshAsync();
            _hourlyRefreshTimer.Start();

            _ = CheckForUpdateAsync();   // первая проверка — сразу при запуске

            _updateCheckTimer = new DispatcherTimer { Interval = TimeSpan.FromHours(24) };
            _updateCheckTimer.Tick += async (_, _) => await CheckForUpdateAsync();
            _updateCheckTimer.Start();

            // Окно уже видно — запускаем инициализацию главной модели
            mainVm.InitializeAsync();

            // This local function is shared by the startup check and the daily timer. It passes
            // every result, null included, to the settings view model, but raises a notification
            // only when an update was found.
            async Task CheckForUpdateAsync()
            {
                var update = await updateService.CheckForUpdateAsync();
                settingsVm.ApplyBackgroundUpdateCheck(update);
                if (update != null)
                    updateNotifier.Check(update);
            }
        }
        // Runs for every lifetime, including non-desktop ones that skipped the setup above.
        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>Отправляет отчёт о креше прошлого запуска в поддержку после подтверждения пользователя.</summary>
    private static async Task OfferCrashReportAsync(ApiClient api, string report)
    {
        // Unless the dialog returns true, the method returns without sending anything.
        if (!await Ui.ShowDialogAsync<bool>(new PromptDialog
            {
                PromptTitle = "Goji в прошлый раз неожиданно закрылся",
                Message     = "Отправить отчёт об ошибке в поддержку? В нём только техническое описание сбоя — так мы быстрее его исправим.",
                ShowInput   = false,
                PrimaryText = "Отправить"
            }))
            return;

        var version = UpdateService.CurrentVersion.ToString(3);
        try
        {
            // Any failure to create the ticket is logged through Program.LogCrash and not
            // rethrown, so the discarded task started at startup does not fault.
            await api.CreateSupportTicketAsync("Отчёт о сбое: macOS " + version,
                $"Goji {version}, {Environment.OSVersion.VersionString}\n\n{report}");
        }
        catch (Exception ex) { Program.LogCrash(ex); }
    }

    /// <summary>
    /// Полный выход: отменяет подключение в полёте, останавливает туннель (ждёт не дольше 10 с),
    /// убирает иконку из меню-бара и завершает приложение.
    /// </summary>
    private async void ExitApp(IClassicDesktopStyleApplicationLifetime desktop, VpnEngine engine, MenuBarService? tray)
    {
        // Set first so the Closing handler lets any window close during shutdown go through
        // instead of hiding the window.
        _exiting = true;
        // The timers stop before the tunnel is torn down, so no refresh or update check starts
        // during exit.
        _hourlyRefreshTimer?.Stop();
        _updateCheckTimer?.Stop();
        // cancel-then-wait: сначала снимаем вероятный ConnectAsync в полёте
        engine.CancelConnect();
        // ждём остановки VPN строго с таймаутом — иначе приложение не завершится
        try
        {
            // Example: if DisconnectAsync has not finished after 10 s, WhenAny returns the delay
            // task, the message is logged and exit continues while the disconnect task is left
            // running.
            var disconnect = engine.DisconnectAsync();
            if (await Task.WhenAny(disconnect, Task.Delay(TimeSpan.FromSeconds(10))) != disconnect)
                VpnEngine.Log("Выход: туннель не остановился за 10 с — выходим принудительно");
        }
        catch { }
        // The tray is disposed only after the tunnel stop has finished or timed out, so the icon
        // stays until then; Shutdown then ends the explicit-shutdown lifetime.
        tray?.Dispose();
        desktop.Shutdown();
    }
}
