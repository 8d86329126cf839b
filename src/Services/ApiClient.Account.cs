/*
 * Account calls of the backend client: the devices of the subscription (list, rename, delete, a
 * one-time transfer link), the referral programme and the news feed. The records below are the
 * JSON answers; the label properties are what the account screen shows.
 */
namespace TorvaRo.Services;

public partial class ApiClient
{
    public Task<DevicesInfo> GetDevicesAsync() => GetAsync<DevicesInfo>("/account/devices");

    public Task RenameDeviceAsync(string hwid, string name) =>
        SendAsync(HttpMethod.Put, "/account/devices/" + Uri.EscapeDataString(hwid), new { name });

    public Task DeleteDeviceAsync(string hwid) =>
        SendAsync(HttpMethod.Delete, "/account/devices/" + Uri.EscapeDataString(hwid));

    /// Ссылка с одноразовым кодом для переноса подписки на новое устройство.
    public async Task<string> GetTransferLinkAsync() =>
        (await SendAsync<TransferLink>(HttpMethod.Post, "/account/transfer")).Url;

    public Task<ReferralInfo> GetReferralAsync() => GetAsync<ReferralInfo>("/account/referral");

    public Task<List<NewsItem>> GetNewsAsync() => GetAsync<List<NewsItem>>("/news");
}

public sealed record DeviceInfo(string Hwid, string Name, DateTime LastSeen);
public sealed record DevicesInfo(int Limit, List<DeviceInfo> Devices);
public sealed record TransferLink(string Url);
public sealed record NewsItem(string Title, string Body, DateTime Date);

public sealed record ReferralInfo(string Link, int TotalReferrals, int ActiveReferrals, int TotalBonusDays,
                                  List<ReferralEntry> Entries)
{
    public bool HasEntries => Entries.Count > 0;
}

public sealed record ReferralEntry(string Username, DateTime JoinedAt, bool IsActive, int RewardDays)
{
    public string JoinedLabel => Loc.T("С нами с") + " " + JoinedAt.ToLocalTime().ToString("dd.MM.yyyy");
    public string RewardStatusLabel => RewardDays > 0 ? $"+{RewardDays} " + Loc.T("дн.") : Loc.T("ожидает оплаты");
}
