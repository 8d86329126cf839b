/*
 * Servers and Account tabs against the in-process stand-in: sort, favourites and the sort option kept
 * between runs, selection, removal of a custom node; the refresh banner of an unpaid account; 0 days
 * for an unpaid account with its referral link, counters (a friend claims the code) and news;
 * renaming and deleting a device of a paid account.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using TorvaRo.Models;
using TorvaRo.Services;
using TorvaRo.ViewModels;
using TorvaRo.Views;
using Xunit;

namespace TorvaRo.Tests;

[Collection("backend")]
public class PlansTests(BackendFixture backend)
{
    /// <summary>
    /// An optional store lets the servers view model and the repository share one CustomNodeStore.
    /// </summary>
    private static SubscriptionRepository Repo(ApiClient api, CustomNodeStore? custom = null) =>
        new(api, new SubscriptionService(new HwidProvider()), custom ?? new CustomNodeStore());

    /// <summary>
    /// Every call makes new stores and settings, so a second view model reads what the first one
    /// saved to files.
    /// </summary>
    private static ServersViewModel Servers(SubscriptionRepository repo, CustomNodeStore custom) =>
        new(repo, new PingService(new PingSettings()), custom, new FavoriteServersStore(), new AppSettings());

    [Fact]
    public async Task Servers_SortFavouritesSelect_KeptBetweenRuns()
    {
        var (api, _) = await backend.SignInAsync("servers@example.org");
        backend.MakePaid("servers@example.org");
        var custom = new CustomNodeStore();
        var repo = Repo(api, custom);
        Assert.True(await repo.RefreshAsync());
        var vm = Servers(repo, custom);
        // Sort 0 puts favourites first: after marking the last server node as favourite, it moves
        // to index 0.
        vm.SortIndex = 0;
        var last = vm.Nodes.Last(r => !r.IsCustom);
        vm.ToggleFavoriteCommand.Execute(last);
        Assert.Equal(last.Node.Id, vm.Nodes[0].Node.Id);
        vm.SortIndex = 2;

        // Under sort 2, kept between runs, the rows come in name order, ignoring case, in the
        // current culture.
        var again = Servers(repo, custom);   // новые хранилища читают файлы
        Assert.Equal(2, again.SortIndex);
        var names = again.Nodes.Select(r => r.DisplayName).ToList();
        Assert.Equal(names.Order(StringComparer.CurrentCultureIgnoreCase), names);
        Assert.True(again.Nodes.Single(r => r.Node.Id == last.Node.Id).IsFavorite);
        again.SortIndex = 0;
        Assert.Equal(last.Node.Id, again.Nodes[0].Node.Id);

        var pick = again.Nodes.First(r => !r.IsSelected);
        again.SelectCommand.Execute(pick);
        Assert.Same(pick.Node, repo.SelectedNode);
        // Selecting one row leaves exactly one row marked selected.
        Assert.Equal([pick], again.Nodes.Where(r => r.IsSelected));
        // Turns the favourite off again, so the next run does not start with it.
        again.ToggleFavoriteCommand.Execute(again.Nodes[0]);

        // Removes any node with this id left by an earlier run before adding it.
        custom.Remove("custom-plans01");
        custom.Add(new VlessNode { Id = "custom-plans01", Name = "Свой", Host = "127.0.0.1", Port = 9 });
        // ReloadCustomNodes brings the store's nodes into the repository, and the servers list
        // shows them.
        repo.ReloadCustomNodes();
        var own = again.Nodes.Single(r => r.Node.Id == "custom-plans01");
        Assert.True(own.IsCustom);
        again.RemoveCustomNodeCommand.Execute(own);
        Assert.DoesNotContain(again.Nodes, r => r.Node.Id == "custom-plans01");
    }

    [Fact]
    public async Task Servers_Unpaid_RefreshBannerShowsReason()
    {
        var (api, _) = await backend.SignInAsync("servers-unpaid@example.org");
        var custom = new CustomNodeStore();
        var vm = Servers(Repo(api, custom), custom);
        // With no subscription, the refresh ends as an error whose text also goes to NodesError,
        // and only custom rows are left.
        await vm.RefreshCommand.ExecuteAsync(null);
        Assert.True(vm.RefreshResultIsError);
        Assert.Equal(Loc.T("Нет активной подписки"), vm.RefreshResultMessage);
        Assert.Equal(vm.RefreshResultMessage, vm.NodesError);
        Assert.DoesNotContain(vm.Nodes, r => !r.IsCustom);
        vm.DismissRefreshResultCommand.Execute(null);
        Assert.Null(vm.RefreshResultMessage);
    }

    [Fact]
    public async Task Plans_Unpaid_ZeroDays_ReferralAndNews()
    {
        var (api, _) = await backend.SignInAsync("plans@example.org");
        var vm = new PlansViewModel(api, Repo(api));
        await vm.RefreshCommand.ExecuteAsync(null);
        // The days label starts with "0 " when there is no subscription.
        Assert.StartsWith("0 ", vm.DaysLabel);
        Assert.Equal(0, vm.DaysLeft);
        Assert.False(vm.HasDevices);
        Assert.True(vm.HasNews);
        Assert.NotEmpty(vm.AllNews);
        Assert.NotEmpty(vm.Broadcasts);
        string code;
        lock (backend.State.Gate) code = backend.State.Accounts["plans@example.org"].ReferralCode;
        // The link is the backend URL, "/r/" and the account's referral code.
        Assert.Equal($"{backend.Url}/r/{code}", vm.Referral!.Link);
        Assert.Equal(0, vm.Referral.TotalReferrals);

        var (_, friend) = await backend.SignInAsync("friend@example.org");
        using var http = new HttpClient();
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", friend.Token);
        (await http.PostAsJsonAsync($"{backend.Url}/account/referral/claim", new { code })).EnsureSuccessStatusCode();
        await vm.RefreshCommand.ExecuteAsync(null);
        // Checks the total, active and bonus-day counts: (1, 0, 0) while the friend is unpaid.
        Assert.Equal((1, 0, 0), (vm.Referral!.TotalReferrals, vm.Referral.ActiveReferrals, vm.Referral.TotalBonusDays));
        // The friend's name is masked to its first two letters and "***".
        Assert.Equal("fr***", vm.Referral.Entries[0].Username);

        backend.MakePaid("friend@example.org");
        await vm.RefreshCommand.ExecuteAsync(null);
        // Once the friend is paid, the referral counts as active with 7 bonus days.
        Assert.Equal((1, 1, 7), (vm.Referral!.TotalReferrals, vm.Referral.ActiveReferrals, vm.Referral.TotalBonusDays));
        Assert.True(vm.Referral.Entries[0].IsActive);
        Assert.Equal(0, vm.DaysLeft);   // бонус стенд не начисляет: аккаунт остаётся неоплаченным
    }

    [Fact]
    public async Task Plans_Paid_DeviceRenamedAndDeleted()
    {
        var (api, _) = await backend.SignInAsync("devices@example.org");
        // Makes the account paid for 10 days, which the days label shows.
        backend.MakePaid("devices@example.org", 10);
        var vm = new PlansViewModel(api, Repo(api));
        await vm.RefreshCommand.ExecuteAsync(null);
        Assert.StartsWith("10 ", vm.DaysLabel);
        Assert.True(vm.HasDevices);
        var row = Assert.Single(vm.Devices);
        Assert.Equal(new HwidProvider().Hwid, row.Hwid);
        // The label shows one device out of three.
        Assert.Contains("1 / 3", vm.DevicesSectionLabel);

        await api.RenameDeviceAsync(row.Hwid, "Ноутбук");
        Assert.Equal("Ноутбук", Assert.Single((await api.GetDevicesAsync()).Devices).Name);
        await api.DeleteDeviceAsync(row.Hwid);
        Assert.Empty((await api.GetDevicesAsync()).Devices);
        // Deleting the device again raises ApiException with status 404.
        var missing = await Assert.ThrowsAsync<ApiException>(() => api.DeleteDeviceAsync(row.Hwid));
        Assert.Equal(404, missing.StatusCode);
    }

    [AvaloniaFact]
    public async Task Views_DeviceRowMenu_BroadcastCards_ServersLoads()
    {
        var (api, _) = await backend.SignInAsync("view@example.org");
        backend.MakePaid("view@example.org");
        var vm = new PlansViewModel(api, Repo(api));
        await vm.RefreshCommand.ExecuteAsync(null);
        var window = new Window { Content = new PlansView { DataContext = vm } };
        window.Show();
        Dispatcher.UIThread.RunJobs();
        // Single also checks that exactly one device row with a menu is rendered.
        var menuButton = window.GetVisualDescendants().OfType<Button>().Single(b => b.Flyout is MenuFlyout);
        menuButton.Flyout!.ShowAt(menuButton);
        Dispatcher.UIThread.RunJobs();
        var items = ((MenuFlyout)menuButton.Flyout).Items.Cast<MenuItem>().ToList();
        // The first menu item renames; the second deletes, with the device row as its parameter.
        Assert.Same(vm.RenameDeviceCommand, items[0].Command);
        Assert.Same(vm.DeleteDeviceCommand, items[1].Command);
        Assert.Same(vm.Devices[0], items[1].CommandParameter);

        // Section 2 shows the broadcasts, one card for each entry.
        vm.SectionIndex = 2;
        Dispatcher.UIThread.RunJobs();
        window.UpdateLayout();
        Assert.Equal(vm.Broadcasts.Count, window.GetVisualDescendants().OfType<BroadcastCardView>().Count());

        var custom = new CustomNodeStore();
        window.Content = new ServersView { DataContext = Servers(Repo(api, custom), custom) };
        Dispatcher.UIThread.RunJobs();
        // Loading ServersView must give exactly one segmented control.
        Assert.Single(window.GetVisualDescendants().OfType<TorvaRo.Controls.SegmentedControl>());
        window.Close();

        var qr = new QrDialog("QR", vm.Referral!.Link);   // QRCoder → PNG → Bitmap
        // The dialog's content is a StackPanel whose second child is the image; a width above 0
        // shows the picture was decoded.
        Assert.True(((Image)((StackPanel)qr.Content!).Children[1]).Source!.Size.Width > 0);
    }
}
