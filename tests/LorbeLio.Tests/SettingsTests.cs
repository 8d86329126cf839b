/*
 * Settings and background services: the notifiers announce each new thing once (also after a
 * restart); the login item is written and removed; the hourly chart follows the journal; removing a
 * bypassed site reaches VpnEngine and the code-built rows work; log rotation archives and trims;
 * the theme recolours at once and persists; the update check sees a newer version the backend offers.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using TorvaRo.Models;
using TorvaRo.Services;
using TorvaRo.ViewModels;
using TorvaRo.Views;
using Xunit;

namespace TorvaRo.Tests;

/// <summary>
/// The "backend" collection keeps these tests from running in parallel with the other tests in that
/// collection. All of them share one BackendFixture, which the primary constructor receives.
/// </summary>
[Collection("backend")]
public class SettingsTests(BackendFixture fixture)
{
    [Fact]
    public void Notifiers_fire_once_per_new_thing_across_restarts()
    {
        var run = Guid.NewGuid().ToString("N")[..8];   // the data folder may outlive a test run
        // Both notifier instances add to this one list, so the count covers the time before and
        // after the simulated restart.
        var shown = new List<string>();
        var b1 = new BroadcastNotifier();
        b1.NotificationRequested += (t, _) => shown.Add(t);
        b1.Check([new Broadcast { Id = "n1" + run, Text = "Плановые работы" }]);
        // This is the same id a second time, so the expected total stays at one for now.
        b1.Check([new Broadcast { Id = "n1" + run, Text = "Плановые работы" }]);
        var b2 = new BroadcastNotifier();   // after a restart
        b2.NotificationRequested += (t, _) => shown.Add(t);
        // Id n1 comes back with different text. Because the id decides what counts as new, only n2
        // should fire, which brings the total to two.
        b2.Check([new Broadcast { Id = "n1" + run, Text = "x" }, new Broadcast { Id = "n2" + run, Text = "Новое" }]);
        Assert.Equal(2, shown.Count);

        var updates = 0;
        var updateNotifier = new UpdateNotifier();
        updateNotifier.NotificationRequested += (_, _) => updates++;
        // Adding the run suffix makes the version unseen in earlier runs, so the first Check must
        // announce it.
        updateNotifier.Check(new UpdateInfo("9.9." + run, null, null));
        updateNotifier.Check(new UpdateInfo("9.9." + run, null, null));
        Assert.Equal(1, updates);

        var subs = new List<string>();
        var sid = Random.Shared.NextInt64();
        var subNotifier = new SubscriptionNotifier();
        subNotifier.NotificationRequested += (t, _) => subs.Add(t);
        // Five checks follow, and the test expects exactly two notices from them: one for the
        // subscription ending in two days and one for its lapse.
        subNotifier.Check(new SubscriptionInfo { Id = sid, IsActive = false });                                        // never paid
        subNotifier.Check(new SubscriptionInfo { Id = sid, IsActive = true, ExpiresAt = DateTime.UtcNow.AddDays(20) });  // far away
        var soon = DateTime.UtcNow.AddDays(2);
        subNotifier.Check(new SubscriptionInfo { Id = sid, IsActive = true, ExpiresAt = soon, DaysLeft = 2 });
        // A fresh notifier sees the same subscription and expiry. It must stay silent, so what was
        // already announced is remembered beyond a single instance.
        new SubscriptionNotifier().Check(new SubscriptionInfo { Id = sid, IsActive = true, ExpiresAt = soon, DaysLeft = 2 });
        subNotifier.Check(new SubscriptionInfo { Id = sid, IsActive = false, ExpiresAt = soon.AddDays(-3) });
        Assert.Equal(2, subs.Count);
    }

    [Fact]
    public void Autostart_writes_and_removes_the_login_item()
    {
        // The login item must land under the test's redirected home, in .config/autostart, as a
        // desktop entry whose command carries --autostart.
        AutoStartService.Set(true);
        Assert.StartsWith(Path.Combine(TestHome.Path, ".config", "autostart"), AutoStartService.EntryPath);
        var entry = File.ReadAllText(AutoStartService.EntryPath);
        Assert.Contains("[Desktop Entry]", entry);
        Assert.Contains("--autostart", entry);
        // Syncing at startup with the setting off deletes the entry.
        AutoStartService.SyncOnStartup(false);
        Assert.False(File.Exists(AutoStartService.EntryPath));
    }

    [Fact]
    public void Hour_bars_follow_the_journal_day()
    {
        // A fixed "now" of 15:30 keeps the expected future hours independent of the clock.
        var now = new DateTime(2026, 5, 4, 15, 30, 0);
        var bars = SettingsViewModel.BuildHours(
        [
            new(now.Date.AddHours(9.1), "ok", "Подключено", null),
            new(now.Date.AddHours(9.5), "ok", "Отключено", null),
            new(now.Date.AddHours(12.2), "issue", "Ошибка подключения", "тайм-аут"),
            new(now.Date.AddDays(-1).AddHours(20), "issue", "вчера", null),
        ], now);
        // One bar is built per hour of the day. Hour 9 has two entries, hour 12 has one issue,
        // hour 10 has none, and hours after 15 are future. The entry from the previous day must
        // not colour hour 20.
        Assert.Equal(24, bars.Count);
        Assert.Equal("ok", bars[9].Level);
        Assert.Equal("issue", bars[12].Level);
        Assert.Equal("empty", bars[10].Level);
        Assert.Equal("future", bars[16].Level);
        // The expected heights follow the entry counts: two entries outrank one, and one outranks
        // none.
        Assert.True(bars[9].Height > bars[12].Height && bars[12].Height > bars[10].Height);
    }

    /// <summary>
    /// Builds the view model on real services. The TokenStore is shared with the ApiClient, so both
    /// see the same sign-in state.
    /// </summary>
    private static SettingsViewModel NewVm(VpnEngine vpn, AppSettings settings)
    {
        var tokens = new TokenStore();
        return new SettingsViewModel(tokens, vpn, new HwidProvider(), new PingSettings(), new ThemeService(),
            new UpdateService(), new ApiClient(tokens), settings);
    }

    [AvaloniaFact]
    public void Bypass_lists_reach_the_engine_and_rows_are_built()
    {
        var vpn = new VpnEngine();
        // An empty site list is still expected to reach the engine with "ru", as the next
        // assertion shows.
        var settings = new AppSettings { BypassSites = [], BypassApps = ["Telegram"] };
        var vm = NewVm(vpn, settings);
        Assert.Contains("ru", vpn.BypassSites);                     // the onboarding's promise by default
        // Each row shows a display text that differs from the stored site value.
        Assert.Contains(vm.BypassSites, s => s.Shown == "рф");

        // Showing a real window makes SettingsView build its rows, so the test can find their
        // buttons.
        var window = new Window { Content = new SettingsView { DataContext = vm } };
        window.Show();
        // A site row's remove button is found by its BypassSiteItem parameter. Its command is
        // executed directly instead of being clicked.
        var removeSite = window.GetVisualDescendants().OfType<Button>()
            .First(b => b.CommandParameter is BypassSiteItem { Site: "ru" });
        removeSite.Command!.Execute(removeSite.CommandParameter);
        Assert.DoesNotContain("ru", vpn.BypassSites);
        Assert.DoesNotContain("ru", new AppSettings().BypassSites);   // saved
        window.UpdateLayout();                                         // the lists were rebuilt

        // An app row's button carries the app name itself as a plain string parameter.
        var removeApp = window.GetVisualDescendants().OfType<Button>().First(b => "Telegram".Equals(b.CommandParameter));
        removeApp.Command!.Execute(removeApp.CommandParameter);
        Assert.Empty(vpn.BypassApps);
        // The view draws the hour chart as 24 borders with the "hour" class.
        Assert.Equal(24, window.GetVisualDescendants().OfType<Border>().Count(b => b.Classes.Contains("hour")));
        window.Close();
    }

    [Fact]
    public void Log_rotation_archives_old_logs_and_trims_over_the_limit()
    {
        // Each run gets its own temporary folder, so no earlier files interfere with it.
        var dir = Directory.CreateTempSubdirectory("logs-").FullName;
        for (int i = 0; i < 3; i++)
        {
            // Three archives of 600 KiB each total 1800 KiB, which is over the 1 MB limit.
            var archive = Path.Combine(dir, $"xray-2026010{i}.log.gz");
            File.WriteAllBytes(archive, new byte[600 * 1024]);
            // The modification times are 10, 9 and 8 days ago, so the archive with i = 0 is the
            // oldest.
            File.SetLastWriteTimeUtc(archive, DateTime.UtcNow.AddDays(i - 10));
        }
        File.WriteAllText(Path.Combine(dir, "engine.log"), "строка журнала\n");
        // Dropping the oldest archive leaves 1200 KiB, still over 1024. Dropping the next leaves
        // 600 KiB plus the small new engine archive, which is under the limit. That is why only
        // the newest old archive survives.
        LogRotation.Run(dir, limitMb: 1, intervalHours: 0);
        Assert.Equal(0, new FileInfo(Path.Combine(dir, "engine.log")).Length);   // archived and emptied
        var left = Directory.GetFiles(dir, "*.log.gz").Select(Path.GetFileName).ToList();
        Assert.Contains(left, f => f!.StartsWith("engine-"));
        Assert.Contains("xray-20260102.log.gz", left);                               // the newest old archive
        Assert.DoesNotContain("xray-20260100.log.gz", left);
        Assert.DoesNotContain("xray-20260101.log.gz", left);
    }

    [AvaloniaFact]
    public void Theme_applies_at_once_and_persists()
    {
        // Initialize loads the persisted theme, which is what the second instance later relies on.
        var theme = new ThemeService();
        theme.Initialize();
        int changed = 0;
        theme.Changed += () => changed++;
        theme.SetMode("dark");
        theme.SetPalette("teal");
        Assert.True(theme.IsDark);
        // Each setter raises Changed at least once.
        Assert.True(changed >= 2);
        var again = new ThemeService();
        again.Initialize();
        Assert.Equal(("dark", "teal"), (again.Mode, again.PaletteId));
        again.SetMode("light");
        Assert.False(again.IsDark);
        // These two calls put the persisted theme back to auto and the default palette for later
        // tests and runs.
        again.SetMode("auto");
        again.SetPalette(Palettes.DefaultId);
    }

    [Fact]
    public async Task Update_check_sees_a_newer_version_only()
    {
        // This points UpdateService at the fixture's backend.
        Environment.SetEnvironmentVariable("BELLATOR_API_URL", fixture.Url);
        Assert.Null(await new UpdateService().CheckForUpdateAsync());   // stand-in offers 1.0.0 = this build
        // Raising the offered version above this build makes the check return it.
        Environment.SetEnvironmentVariable("BELLATOR_LATEST_VERSION", "99.0.1");
        // The finally block clears the variable, so other tests in the collection see the default
        // offer again.
        try { Assert.Equal("99.0.1", (await new UpdateService().CheckForUpdateAsync())?.Version); }
        finally { Environment.SetEnvironmentVariable("BELLATOR_LATEST_VERSION", null); }
    }
}
