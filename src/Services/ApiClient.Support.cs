/*
 * Support calls of the backend client: tickets by tab with paging, a ticket's messages, sending a
 * message with attached files (multipart), the queues, the active ticket, creating a ticket and
 * the FAQ. The records below are the JSON shapes these calls exchange.
 */
namespace TorvaRo.Services;

public sealed record SupportTicket(long Id, string Title, string? LastMessage, bool IsClosed, DateTime UpdatedAt, int UnreadCount);
public sealed record SupportTicketPage(List<SupportTicket> Items, bool HasMore);
public sealed record SupportAttachment(string Name, long Size);
public sealed record SupportMessage(long Id, string Text, bool IsEvent, bool IsMine, string? SenderName,
                                    List<SupportAttachment> Attachments, DateTime CreatedAt);
public sealed record SupportQueue(string Id, string Name);
public sealed record FaqEntry(string Question, string Answer);
public sealed record FaqGroup(string Name, List<FaqEntry> Items);

public partial class ApiClient
{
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
