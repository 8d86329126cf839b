/*
 * Builds the stand-in web app: refuses any non-loopback address, maps the sign-in, subscription,
 * trial, broadcast and page endpoints here and the account, support and update endpoints of the
 * other files, and opens a few loopback TCP ports (accept and close) that the paid subscription's
 * nodes point at, so ping and connect have something to reach.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace TorvaRo.Stubs.Backend;

public static class BackendServer
{
    private sealed record EmailBody(string? Email);
    private sealed record VerifyBody(string? Email, string? Code);

    internal static IResult Error(string text, int status = 400) => Results.Json(new { error = text }, statusCode: status);
    internal static string BaseUrl(HttpContext ctx) => $"{ctx.Request.Scheme}://{ctx.Request.Host}";

    private static IResult Html(string title, string text) => Results.Content(
        $"<!doctype html><html lang=\"ru\"><meta charset=\"utf-8\"><title>{title}</title><h1>{title}</h1><p>{text}</p></html>",
        "text/html; charset=utf-8");

    public static WebApplication Build(string[] args, BackendState state)
    {
        var builder = WebApplication.CreateBuilder(args);
        string urls = builder.Configuration["urls"] ?? "";
        if (urls.Length == 0)
            builder.WebHost.UseUrls("http://127.0.0.1:5077");
        foreach (var url in urls.Split(';', StringSplitOptions.RemoveEmptyEntries))
            if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var u) || !u.IsLoopback)
                throw new InvalidOperationException($"Стенд слушает только loopback-адреса, а не {url}");
        var app = builder.Build();

        // Узлы платной подписки: локальные порты, которые принимают соединение и сразу его закрывают.
        var listeners = new List<TcpListener>();
        for (int i = 0; i < 3; i++)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            listeners.Add(listener);
            _ = AcceptLoopAsync(listener);
        }
        app.Lifetime.ApplicationStopping.Register(() => listeners.ForEach(l => l.Stop()));
        string[] nodeNames = ["DE · Frankfurt", "NL · Amsterdam", "FI · Helsinki"];


        app.MapPost("/auth/request-code", (EmailBody body) =>
        {
            string email = body.Email?.Trim() ?? "";
            int at = email.IndexOf('@');
            if (at <= 0 || at == email.Length - 1 || email.Contains(' '))
                return Error("Неверный адрес почты");
            string code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
            lock (state.Gate)
            {
                state.LastCodes[email] = code;
                state.CodeExpires[email] = DateTime.UtcNow.AddMinutes(10);
            }
            // No mail goes out in this stub: the six-digit code is only printed to the console,
            // and it must be read from there to finish the sign-in.
            Console.WriteLine($"Код для {email}: {code}");
            return Results.Ok(new { sent = true });
        });

        app.MapPost("/auth/verify", (VerifyBody body) =>
        {
            string email = body.Email?.Trim() ?? "";
            lock (state.Gate)
            {
                if (!state.LastCodes.TryGetValue(email, out var code))
                    return Error("Сначала запросите код");
                if (state.CodeExpires.GetValueOrDefault(email) < DateTime.UtcNow)
                    return Error("Код истёк — запросите новый");
                if (code != body.Code?.Trim())
                    return Error("Неверный код");
                state.LastCodes.Remove(email);
                state.CodeExpires.Remove(email);
                state.GetOrCreate(email);
                string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
                state.Tokens[token] = email;
                return Results.Ok(new { token });
            }
        });

        app.MapGet("/subscription", (HttpContext ctx, string? hwid, string? device) => state.WithAccount(ctx, account =>
        {
            if (!string.IsNullOrWhiteSpace(hwid))
            {
                var known = account.Devices.FirstOrDefault(d => d.Hwid == hwid);
                if (known == null)
                {
                    if (account.Devices.Count >= account.DeviceLimit)
                        return Error("Достигнут лимит устройств — удалите одно из них в разделе «Устройства»", 403);
                    account.Devices.Add(known = new Device
                        { Hwid = hwid, Name = string.IsNullOrWhiteSpace(device) ? "Компьютер" : device.Trim() });
                }
                known.LastSeen = DateTime.UtcNow;
            }
            bool paid = account.PaidUntil > DateTime.UtcNow;
            return Results.Ok(new
            {
                id = account.Id,
                isActive = paid,
                daysLeft = paid ? (int)Math.Ceiling((account.PaidUntil!.Value - DateTime.UtcNow).TotalDays) : 0,
                expiresAt = paid ? account.PaidUntil : null,
                trialAvailable = !paid,
                subscriptionUrl = paid ? $"{BaseUrl(ctx)}/sub/{account.SubscriptionKey}" : null,
                cabinetUrl = $"{BaseUrl(ctx)}/cabinet",
                deviceLimit = account.DeviceLimit,
            });
        }));

        // Ссылка подписки: base64 со share-ссылками на локальные порты стенда.
        app.MapGet("/sub/{key}", (string key) =>
        {
            Account? account;
            lock (state.Gate)
                account = state.Accounts.Values.FirstOrDefault(a => a.SubscriptionKey == key);
            if (account == null || !(account.PaidUntil > DateTime.UtcNow)) return Results.NotFound();
            var lines = listeners.Select((l, i) =>
                $"vless://{account.SubscriptionKey}@127.0.0.1:{((IPEndPoint)l.LocalEndpoint).Port}?type=tcp&security=none#{Uri.EscapeDataString(nodeNames[i])}");
            return Results.Text(Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(string.Join("\n", lines))));
        });

        app.MapPost("/subscription/trial", (HttpContext ctx) =>
            state.Authorize(ctx) is null ? Results.Unauthorized() : Error("Пробный период сейчас недоступен", 403));

        var started = DateTime.UtcNow;
        app.MapGet("/broadcasts", (HttpContext ctx) =>
            state.Authorize(ctx) is null ? Results.Unauthorized() : Results.Ok(new object[]
            {
                new { id = "b1", date = started.AddDays(-2), text = "Добавили серверы в Нидерландах и Финляндии.", buttons = Array.Empty<object>() },
                new { id = "b2", date = started.AddHours(-3), text = "Плановые работы сегодня ночью: возможны короткие перерывы.",
                      buttons = new[] { new { text = "Подробнее", url = $"{BaseUrl(ctx)}/cabinet" } } },
            }));

        app.MapGet("/terms", () => Html("Условия использования", "Стенд: текст условий использования сервиса."));
        app.MapGet("/privacy", () => Html("Политика конфиденциальности", "Стенд: текст политики конфиденциальности."));
        app.MapGet("/cabinet", () => Html("Личный кабинет", "Стенд: оплата здесь недоступна — подписка не активна."));

        AccountEndpoints.Map(app, state);
        SupportEndpoints.Map(app, state);
        UpdateEndpoints.Map(app, state);
        return app;
    }

    private static async Task AcceptLoopAsync(TcpListener listener)
    {
        try
        {
            while (true) (await listener.AcceptTcpClientAsync()).Dispose();
        }
        catch { /* слушатель остановлен */ }
    }
}
