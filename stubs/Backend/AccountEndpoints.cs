/*
 * Stand-in backend: account endpoints — devices of the account (the HWIDs that fetched the
 * subscription; rename, delete, limit), a transfer link with a one-time code, the referral
 * programme (link <base>/r/<code>; accounts that claimed the code are its entries) and a few news
 * items. State lives in memory, per server instance. A friend counts as active while paid; the
 * reward days are only reported here, never added to anyone's subscription (billing stays unpaid).
 */
using static TorvaRo.Stubs.Backend.BackendServer;

namespace TorvaRo.Stubs.Backend;

/// <summary>
/// Each account route runs its work through WithAccount, so under the state's Gate, and a request
/// without a known token gets 401. The dictionaries made in Map are captured by the handlers and
/// live as long as the app. The transfer page has no token, so it locks Gate itself before it takes
/// a code out.
/// </summary>
public static class AccountEndpoints
{
    internal sealed record NameBody(string? Name);
    internal sealed record CodeBody(string? Code);

    private const int RewardDays = 7;

    public static void Map(WebApplication app, BackendState state)
    {
        var referredBy = new Dictionary<string, (string Code, DateTime At)>();   // e-mail друга -> код и дата
        var transferCodes = new Dictionary<string, string>();                   // одноразовый код -> e-mail
        var news = new[]
        {
            new { title = "Новые серверы в Европе", body = "Добавили узлы в Нидерландах и Финляндии — обновите список серверов.", date = new DateTime(2026, 12, 1, 9, 0, 0, DateTimeKind.Utc) },
            new { title = "Обход для российских сайтов", body = "Банки и госуслуги открываются напрямую, мимо VPN: список можно дополнить в настройках.", date = new DateTime(2026, 11, 20, 9, 0, 0, DateTimeKind.Utc) },
            new { title = "Приглашайте друзей", body = "За каждого друга с оплаченной подпиской — бонусные дни.", date = new DateTime(2026, 11, 5, 9, 0, 0, DateTimeKind.Utc) },
        };

        app.MapGet("/account/devices", (HttpContext ctx) =>
            state.WithAccount(ctx, acc => Results.Json(new
            {
                limit = acc.DeviceLimit,
                devices = acc.Devices.Select(d => new { hwid = d.Hwid, name = d.Name, lastSeen = d.LastSeen }).ToList(),
            })));

        app.MapPut("/account/devices/{hwid}", (HttpContext ctx, string hwid, NameBody body) =>
            state.WithAccount(ctx, acc =>
            {
                if (string.IsNullOrWhiteSpace(body.Name)) return Error("Введите название устройства", 400);
                if (acc.Devices.FirstOrDefault(d => d.Hwid == hwid) is not { } device) return Error("Устройство не найдено", 404);
                device.Name = body.Name.Trim();
                return Results.Ok();
            }));

        app.MapDelete("/account/devices/{hwid}", (HttpContext ctx, string hwid) =>
            state.WithAccount(ctx, acc =>
                acc.Devices.RemoveAll(d => d.Hwid == hwid) > 0 ? Results.Ok() : Error("Устройство не найдено", 404)));

        app.MapPost("/account/transfer", (HttpContext ctx) =>
            state.WithAccount(ctx, acc =>
            {
                var code = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(6)).ToLowerInvariant();
                transferCodes[code] = acc.Email;
                return Results.Json(new { url = $"{BaseUrl(ctx)}/t/{code}" });
            }));

        // Страница переноса: код срабатывает один раз.
        app.MapGet("/t/{code}", (string code) =>
        {
            lock (state.Gate)
                return transferCodes.Remove(code, out var email)
                    ? Results.Text($"Перенос подписки: установите Goji на новом устройстве и войдите с почтой {email}.")
                    : Error("Ссылка уже использована или неверна", 410);
        });

        app.MapGet("/r/{code}", (string code) =>
            Results.Text($"Приглашение в Goji (код {code}): установите приложение и войдите по почте."));

        // Друг, пришедший по ссылке, после входа присылает код приглашения.
        app.MapPost("/account/referral/claim", (HttpContext ctx, CodeBody body) =>
            state.WithAccount(ctx, acc =>
            {
                var owner = state.Accounts.Values.FirstOrDefault(a => a.ReferralCode == body.Code);
                if (owner is null || owner == acc) return Error("Неверный код приглашения", 400);
                if (referredBy.ContainsKey(acc.Email)) return Error("Код приглашения уже применён", 409);
                referredBy[acc.Email] = (owner.ReferralCode, DateTime.UtcNow);
                return Results.Ok();
            }));

        app.MapGet("/account/referral", (HttpContext ctx) =>
            state.WithAccount(ctx, acc =>
            {
                var entries = referredBy.Where(r => r.Value.Code == acc.ReferralCode).Select(r =>
                {
                    bool active = state.Accounts.TryGetValue(r.Key, out var friend) && friend.PaidUntil > DateTime.UtcNow;
                    var name = r.Key.Split('@')[0];
                    return new { username = name[..Math.Min(2, name.Length)] + "***", joinedAt = r.Value.At, isActive = active, rewardDays = active ? RewardDays : 0 };
                }).ToList();
                return Results.Json(new
                {
                    link = $"{BaseUrl(ctx)}/r/{acc.ReferralCode}",
                    totalReferrals = entries.Count,
                    activeReferrals = entries.Count(e => e.isActive),
                    totalBonusDays = entries.Sum(e => e.rewardDays),
                    entries,
                });
            }));

        app.MapGet("/news", (HttpContext ctx) =>
            state.WithAccount(ctx, _ => Results.Json(news)));
    }
}
