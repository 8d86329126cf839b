/*
 * HTTP/JSON client of the backend. The base address comes from the BELLATOR_API_URL environment
 * variable; nothing is built in. Every request carries the saved token as a Bearer header. A 401
 * clears the token and raises SessionExpired; any other failure (no connection, timeout, a 4xx/5xx
 * with {"error": "..."}, an unreadable answer) becomes an ApiException with a readable message.
 * The calls (sign-in, subscription, account, support) sit on top of these helpers; the records at
 * the end are the JSON answers of the account and support calls.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using TorvaRo.Models;

namespace TorvaRo.Services;

/// <summary>Ошибка обращения к бэкенду; Message — готовый для экрана текст.</summary>
public class ApiException : Exception
{
    /// <summary>HTTP-код ответа; 0 — ответа не было (нет связи, таймаут, нет адреса).</summary>
    public int StatusCode { get; }
    public ApiException(string message, int statusCode = 0, Exception? inner = null) : base(message, inner) => StatusCode = statusCode;
}

public class ApiClient
{
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    private readonly TokenStore _tokens;
    private Uri? _baseAddress;

    public ApiClient(TokenStore tokens) => _tokens = tokens;

    internal TokenStore Tokens => _tokens;

    /// <summary>Адрес бэкенда из BELLATOR_API_URL; без него — ApiException с понятным текстом.</summary>
    public static Uri DefaultBaseAddress =>
        Uri.TryCreate(Environment.GetEnvironmentVariable("BELLATOR_API_URL")?.Trim().TrimEnd('/') + "/", UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https"
            ? uri
            : throw new ApiException(Loc.T("Не задан адрес сервера (переменная BELLATOR_API_URL)"));

    public Uri BaseAddress => _baseAddress ??= DefaultBaseAddress;

    /// <summary>Сервер ответил 401: токен уже стёрт, нужен повторный вход.</summary>
    public event Action? SessionExpired;

    internal Task<T> GetAsync<T>(string path) => SendAsync<T>(HttpMethod.Get, path);

    internal Task<T> SendAsync<T>(HttpMethod method, string path, object? body = null) =>
        SendAsync<T>(Build(method, path, body));

    internal Task SendAsync(HttpMethod method, string path, object? body = null) =>
        SendRawAsync(Build(method, path, body));

    internal async Task<T> SendAsync<T>(HttpRequestMessage request)
    {
        string text = await SendRawAsync(request);
        try
        {
            return JsonSerializer.Deserialize<T>(text, Json) ?? throw new JsonException();
        }
        catch (JsonException ex) { throw new ApiException(Loc.T("Сервер прислал непонятный ответ"), 200, ex); }
    }

    private static HttpRequestMessage Build(HttpMethod method, string path, object? body) =>
        new(method, new Uri(path.TrimStart('/'), UriKind.Relative))
        {
            Content = body == null ? null : JsonContent.Create(body, body.GetType(), options: Json)
        };

    /// <summary>Отправляет запрос и возвращает тело успешного ответа.</summary>
    private async Task<string> SendRawAsync(HttpRequestMessage request)
    {
        using (request)
        {
            // Относительный путь (на Unix "/x" читается как file:///x) — от адреса бэкенда.
            if (request.RequestUri is not { IsAbsoluteUri: true, IsFile: false })
                request.RequestUri = new Uri(BaseAddress, request.RequestUri?.OriginalString.TrimStart('/') ?? "");
            if (_tokens.Token is { } token)
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

            int status;
            string text;
            try
            {
                using var response = await Http.SendAsync(request);
                status = (int)response.StatusCode;
                text = await response.Content.ReadAsStringAsync();
            }
            catch (TaskCanceledException ex) { throw new ApiException(Loc.T("Сервер не ответил вовремя"), 0, ex); }
            catch (HttpRequestException ex) { throw new ApiException(Loc.T("Нет связи с сервером"), 0, ex); }

            if (status == (int)HttpStatusCode.Unauthorized)
            {
                _tokens.Clear();
                SessionExpired?.Invoke();
                throw new ApiException(Loc.T("Сессия истекла — войдите снова"), status);
            }
            if (status is < 200 or > 299)
                throw new ApiException(ErrorText(text) ?? Loc.T("Ошибка сервера") + $" ({status})", status);
            return text;
        }
    }

    /// <summary>Текст из {"error": "..."}, если он есть.</summary>
    private static string? ErrorText(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            return doc.RootElement.TryGetProperty("error", out var e) && e.GetString() is { Length: > 0 } s ? Loc.T(s) : null;
        }
        catch { return null; }
    }

    private sealed record TokenAnswer(string? Token);
    private sealed record MessageAnswer(string? Message);

    /// <summary>Просит сервер отправить код входа на почту.</summary>
    public Task RequestCodeAsync(string email) =>
        SendAsync(HttpMethod.Post, "auth/request-code", new { email = email.Trim() });

    /// <summary>Проверяет код и сохраняет выданный токен.</summary>
    public async Task VerifyCodeAsync(string email, string code)
    {
        var answer = await SendAsync<TokenAnswer>(HttpMethod.Post, "auth/verify", new { email = email.Trim(), code = code.Trim() });
        if (string.IsNullOrEmpty(answer.Token)) throw new ApiException(Loc.T("Сервер не выдал токен"), 200);
        _tokens.Save(answer.Token);
    }

    /// <summary>Подписка; заодно сервер записывает это устройство в список устройств аккаунта.</summary>
    public Task<SubscriptionInfo> GetSubscriptionAsync(string hwid, string deviceName) =>
        GetAsync<SubscriptionInfo>($"subscription?hwid={Uri.EscapeDataString(hwid)}&device={Uri.EscapeDataString(deviceName)}");

    /// <summary>Включает пробный период; возвращает текст сервера для экрана.</summary>
    public async Task<string> ActivateTrialAsync() =>
        (await SendAsync<MessageAnswer>(HttpMethod.Post, "subscription/trial")).Message ?? Loc.T("Пробный период включён");

    public async Task<IReadOnlyList<Broadcast>> GetBroadcastsAsync() =>
        await GetAsync<List<Broadcast>>("broadcasts");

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

    public Task<SupportTicketPage> GetSupportTicketsAsync(bool closed, int page, int pageSize) =>
        GetAsync<SupportTicketPage>($"support/tickets?status={(closed ? "closed" : "open")}&page={page}&pageSize={pageSize}");

    /// <summary>Reading the messages also marks the support side's replies as read.</summary>
    public Task<List<SupportMessage>> GetSupportMessagesAsync(long ticketId) =>
        GetAsync<List<SupportMessage>>($"support/tickets/{ticketId}/messages");

    /// <summary>
    /// Each file is read whole before sending (shared read, so a log still being written can go too).
    /// </summary>
    public async Task<SupportMessage> SendSupportMessageAsync(long ticketId, string text, IEnumerable<string> filePaths)
    {
        var form = new MultipartFormDataContent { { new StringContent(text), "text" } };
        foreach (var path in filePaths)
        {
            await using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            var bytes = new MemoryStream();
            await file.CopyToAsync(bytes);
            form.Add(new ByteArrayContent(bytes.ToArray()), "files", Path.GetFileName(path));
        }
        var request = new HttpRequestMessage(HttpMethod.Post, $"support/tickets/{ticketId}/messages") { Content = form };
        return await SendAsync<SupportMessage>(request);
    }

    public Task<List<SupportQueue>> GetSupportQueuesAsync() => GetAsync<List<SupportQueue>>("support/queues");

    /// <summary>The open ticket that blocks a new one, or null.</summary>
    public async Task<SupportTicket?> GetActiveSupportTicketAsync() =>
        (await GetAsync<List<SupportTicket>>("support/tickets/active")).FirstOrDefault();

    public Task<SupportTicket> CreateSupportTicketAsync(string? queueId, string subject, string message, string? subscriptionId) =>
        SendAsync<SupportTicket>(HttpMethod.Post, "support/tickets", new { queueId, subject, message, subscriptionId });

    public Task CreateSupportTicketAsync(string subject, string message) =>
        CreateSupportTicketAsync(null, subject, message, null);

    public Task<List<FaqGroup>> GetFaqAsync() => GetAsync<List<FaqGroup>>("support/faq");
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

public sealed record SupportTicket(long Id, string Title, string? LastMessage, bool IsClosed, DateTime UpdatedAt, int UnreadCount);
public sealed record SupportTicketPage(List<SupportTicket> Items, bool HasMore);
public sealed record SupportAttachment(string Name, long Size);
public sealed record SupportMessage(long Id, string Text, bool IsEvent, bool IsMine, string? SenderName,
                                    List<SupportAttachment> Attachments, DateTime CreatedAt);
public sealed record SupportQueue(string Id, string Name);
public sealed record FaqEntry(string Question, string Answer);
public sealed record FaqGroup(string Name, List<FaqEntry> Items);
