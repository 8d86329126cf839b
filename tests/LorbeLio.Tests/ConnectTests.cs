/*
 * Connecting: without a paid subscription connect and trial are refused with their reason; with an
 * account made paid here, connect starts the VPN-core stand-in, disconnect stops it and the journal
 * records both; the engine writes the bypass rules into the core's config; the TCP ping.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Avalonia.Headless.XUnit;
using TorvaRo.Models;
using TorvaRo.Services;
using TorvaRo.ViewModels;
using Xunit;

namespace TorvaRo.Tests;

/// <summary>
/// Tests in the same xUnit collection share one fixture and never run in parallel, so the backend
/// accounts and the process-wide core path below are not changed by two tests at once.
/// </summary>
[Collection("backend")]
public class ConnectTests(BackendFixture fixture)
{
    /// <summary>
    /// Signs in through the fixture and builds a repository that has already refreshed once; each
    /// test passes its own email, so accounts don't carry state into each other.
    /// </summary>
    private async Task<SubscriptionRepository> RepoAsync(string email, bool paid = false)
    {
        var (api, _) = await fixture.SignInAsync(email);
        // Must come before RefreshAsync, or the repository keeps the unpaid subscription it loaded
        // first.
        if (paid) fixture.MakePaid(email);
        var repo = new SubscriptionRepository(api, new SubscriptionService(new HwidProvider()), new CustomNodeStore());
        await repo.RefreshAsync();
        return repo;
    }

    // Builds the stand-in core once and points BELLATOR_CORE_PATH at its dll.
    private static void UseStandInCore()
    {
        // Walks up from the test output folder until a folder holds stubs/VpnCore; if it reaches
        // the root without finding one, Parent! gives null and the loop throws.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(dir.FullName, "stubs", "VpnCore"))) dir = dir.Parent!;
        var project = Path.Combine(dir.FullName, "stubs", "VpnCore");
        var dll = Path.Combine(project, "bin", "Debug", "net10.0", "VpnCore.dll");
        // Builds the core project only when its dll is missing, and waits for the build to finish
        // before the path is set.
        if (!File.Exists(dll))
            Process.Start(new ProcessStartInfo("dotnet", ["build", project]) { UseShellExecute = false })!.WaitForExit();
        Environment.SetEnvironmentVariable("BELLATOR_CORE_PATH", dll);
    }

    [AvaloniaFact]
    public async Task Unpaid_connect_and_trial_are_refused()
    {
        var repo = await RepoAsync("connect-unpaid@example.test");
        var vm = new ConnectViewModel(new VpnEngine(), repo, new PingSettings());
        // The view is shown bound to the view model, so its bindings run under the headless
        // platform while the commands execute.
        new Avalonia.Controls.Window { Content = new TorvaRo.Views.ConnectView { DataContext = vm } }.Show();

        await vm.ToggleCommand.ExecuteAsync(null);
        Assert.False(vm.IsConnected);
        Assert.Equal("Нет активной подписки", vm.ErrorMessage);
        Assert.True(vm.CanOpenPlans);
        // The days label falls back to a dash when there is no subscription.
        Assert.Equal("—", vm.SubDaysLabel);

        await vm.ActivateTrialCommand.ExecuteAsync(null);
        Assert.False(string.IsNullOrEmpty(vm.TrialNotice));
        // The trial attempt only leaves a notice: the subscription is still inactive afterwards.
        Assert.False(repo.Subscription!.IsActive);
    }

    [AvaloniaFact]
    public async Task Paid_connect_runs_the_core_and_the_journal_records_it()
    {
        var repo = await RepoAsync("connect-paid@example.test", paid: true);
        // First throws if the refresh gave custom nodes only, so this depends on the paid account
        // receiving server nodes.
        repo.SelectedNode = repo.Nodes.First(n => !n.IsCustom);
        UseStandInCore();
        var vpn = new VpnEngine();
        // The recorder instance is not kept; its effect is checked later through
        // JournalRecorder.ReadAll.
        _ = new JournalRecorder(vpn, repo);
        var vm = new ConnectViewModel(vpn, repo, new PingSettings());

        await vm.ToggleCommand.ExecuteAsync(null);
        // LastError is the assertion's message, so a failed connect prints the engine's own
        // reason.
        Assert.True(vm.IsConnected, vpn.LastError);
        Assert.Null(vm.ErrorMessage);
        // This line in xray.log comes from the core process itself, so it shows that the process
        // really started, not only that the flag was set.
        Assert.Contains("VpnCore stand-in: running", File.ReadAllText(Path.Combine(VpnEngine.LogDirectory, "xray.log")));

        await vm.ToggleCommand.ExecuteAsync(null);
        Assert.False(vm.IsConnected);
        Assert.False(vpn.IsRunning);
        // ReadAll returns the whole journal, which may hold entries from earlier runs, so the
        // titles are checked with Contains and not counted.
        var titles = JournalRecorder.ReadAll().Select(e => e.Title).ToList();
        Assert.Contains("Подключено", titles);
        Assert.Contains("Отключено", titles);
    }

    [Fact]
    public async Task Engine_writes_bypass_rules_and_reports_a_missing_core()
    {
        var (node, _) = NodeLinkParser.Parse("vless://id@127.0.0.1:1?type=tcp#n");
        // With the path cleared the engine finds no core, so the first ConnectAsync returns false
        // and sets the not-found message.
        Environment.SetEnvironmentVariable("BELLATOR_CORE_PATH", null);
        var vpn = new VpnEngine();
        Assert.False(await vpn.ConnectAsync(node!));
        Assert.Equal("Ядро VPN не найдено", vpn.LastError);

        UseStandInCore();
        vpn.BypassSites = ["bank.example"];
        vpn.BypassApps = ["telegram"];
        Assert.True(await vpn.ConnectAsync(node!), vpn.LastError);
        var config = File.ReadAllText(VpnEngine.ConfigPath);
        await vpn.DisconnectAsync();
        // A site goes in with the "domain:" prefix, an app goes in as a plain quoted name, and the
        // rule routes them to the "direct" outbound.
        Assert.Contains("\"domain:bank.example\"", config);
        Assert.Contains("\"telegram\"", config);
        Assert.Contains("\"outboundTag\": \"direct\"", config);
    }

    [Fact]
    public async Task Tcp_ping_measures_an_open_port_and_gives_null_for_a_closed_one()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        var ping = new PingService(new PingSettings { Method = "tcp" });
        Assert.NotNull(await ping.PingAsync(new VlessNode { Host = "127.0.0.1", Port = port }));
        listener.Stop();
        // After Stop, connecting to the port is refused, so the ping result is null instead of a
        // time.
        Assert.Null(await ping.PingAsync(new VlessNode { Host = "127.0.0.1", Port = port }));
    }
}
