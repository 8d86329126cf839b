/*
 * Support part of the backend stand-in, state in memory per account: tickets (open / closed) with
 * their messages and the names and sizes of uploaded files, paged lists, the queues, the active
 * ticket (an open ticket blocks a new one) and the FAQ groups. The stand-in "support" answers each
 * new ticket once; POST /support/tickets/{id}/close is the operator's side closing a ticket.
 */
using static TorvaRo.Stubs.Backend.BackendServer;

namespace TorvaRo.Stubs.Backend;

/// <summary>
/// Ticket ids and message ids come from one shared counter, so they are unique across both and grow
/// in creation order; the counter and the per-account lists change only inside WithAccount, under
/// Gate. The message post reads its multipart form before taking the lock, then checks the ticket,
/// its state and the content under it.
/// </summary>
public static class SupportEndpoints
{
    public sealed record Attachment(string Name, long Size);
    public sealed record Message(long Id, string Text, bool IsEvent, bool IsMine, string? SenderName, List<Attachment> Attachments, DateTime CreatedAt);
    public sealed record Queue(string Id, string Name);
    public sealed record FaqItem(string Question, string Answer);
    public sealed record FaqGroup(string Name, FaqItem[] Items);
    public sealed record NewTicket(string? QueueId, string? Subject, string? Message, string? SubscriptionId);

    private sealed class Ticket
    {
        public long Id;
        public string Title = "";
        public string? QueueId, SubscriptionId;
        public bool IsClosed;
        public int Unread;
        public readonly List<Message> Messages = [];
    }

    private static readonly Queue[] Queues =
        [new("tech", "Не работает VPN"), new("billing", "Оплата и подписка"), new("other", "Другое")];

    private static readonly FaqGroup[] Faq =
    [
        new("Подключение", [
            new("VPN не подключается", "Обновите список серверов и выберите другой сервер. Если не помогло — напишите нам и приложите логи."),
            new("Упала скорость", "Проверьте пинг серверов и выберите ближайший с наименьшей задержкой.")]),
        new("Оплата", [
            new("Как продлить подписку?", "Откройте вкладку «Аккаунт» и нажмите «Оплатить» — продление проходит в личном кабинете."),
            new("Сколько устройств можно подключить?", "Лимит устройств указан во вкладке «Аккаунт», лишние устройства можно удалить там же.")])
    ];

    private static object Dto(Ticket t) => new
    {
        t.Id, t.Title, lastMessage = t.Messages.LastOrDefault(m => !m.IsEvent)?.Text, t.IsClosed,
        updatedAt = t.Messages[^1].CreatedAt, unreadCount = t.Unread
    };

    public static void Map(WebApplication app, BackendState state)
    {
        var tickets = new Dictionary<long, List<Ticket>>();   // account id -> its tickets
        long nextId = 0;

        List<Ticket> TicketsOf(Account a) => tickets.TryGetValue(a.Id, out var list) ? list : tickets[a.Id] = [];
        Message Msg(string text, bool isEvent, bool mine, string? sender = null, List<Attachment>? files = null) =>
            new(++nextId, text, isEvent, mine, sender, files ?? [], DateTime.UtcNow);

        app.MapGet("/support/tickets", (HttpContext ctx, string? status, int? page, int? pageSize) => state.WithAccount(ctx, a =>
        {
            int p = Math.Max(page ?? 1, 1), size = Math.Clamp(pageSize ?? 20, 1, 100);
            var all = TicketsOf(a).Where(t => t.IsClosed == (status == "closed")).OrderByDescending(t => t.Messages[^1].CreatedAt).ToList();
            return Results.Json(new { items = all.Skip((p - 1) * size).Take(size).Select(Dto).ToList(), hasMore = all.Count > p * size });
        }));

        app.MapGet("/support/tickets/active", (HttpContext ctx) =>
            state.WithAccount(ctx, a => Results.Json(TicketsOf(a).Where(t => !t.IsClosed).Select(Dto).ToList())));

        app.MapPost("/support/tickets", (HttpContext ctx, NewTicket body) => state.WithAccount(ctx, a =>
        {
            if (string.IsNullOrWhiteSpace(body.Message)) return Error("Напишите сообщение");
            if (TicketsOf(a).Any(t => !t.IsClosed)) return Error("Уже есть активное обращение", 409);
            var queue = Queues.FirstOrDefault(q => q.Id == body.QueueId);
            var t = new Ticket { Id = ++nextId, QueueId = queue?.Id, SubscriptionId = body.SubscriptionId, Unread = 1 };
            t.Title = string.IsNullOrWhiteSpace(body.Subject) ? $"{queue?.Name ?? "Обращение"} №{t.Id}" : body.Subject.Trim();
            t.Messages.Add(Msg(body.Message.Trim(), false, true));
            t.Messages.Add(Msg("Здравствуйте! Мы получили обращение и ответим в ближайшее время.", false, false, "Поддержка"));
            TicketsOf(a).Add(t);
            return Results.Json(Dto(t));
        }));

        app.MapGet("/support/tickets/{id:long}/messages", (HttpContext ctx, long id) => state.WithAccount(ctx, a =>
        {
            if (TicketsOf(a).FirstOrDefault(t => t.Id == id) is not { } t) return Error("Обращение не найдено", 404);
            t.Unread = 0;
            return Results.Json(t.Messages.ToList());
        }));

        app.MapPost("/support/tickets/{id:long}/messages", async (HttpContext ctx, long id) =>
        {
            var form = ctx.Request.HasFormContentType ? await ctx.Request.ReadFormAsync() : null;
            var text = form?["text"].ToString().Trim() ?? "";
            var files = form?.Files.Select(f => new Attachment(f.FileName, f.Length)).ToList() ?? [];
            return state.WithAccount(ctx, a =>
            {
                if (TicketsOf(a).FirstOrDefault(t => t.Id == id) is not { } t) return Error("Обращение не найдено", 404);
                if (t.IsClosed) return Error("Обращение закрыто");
                if (text.Length == 0 && files.Count == 0) return Error("Пустое сообщение");
                var m = Msg(text, false, true, null, files);
                t.Messages.Add(m);
                return Results.Json(m);
            });
        });

        app.MapPost("/support/tickets/{id:long}/close", (HttpContext ctx, long id) => state.WithAccount(ctx, a =>
        {
            if (TicketsOf(a).FirstOrDefault(t => t.Id == id) is not { } t) return Error("Обращение не найдено", 404);
            t.IsClosed = true;
            t.Messages.Add(Msg("Обращение закрыто", true, false));
            return Results.Json(Dto(t));
        }));

        app.MapGet("/support/queues", (HttpContext ctx) => state.WithAccount(ctx, _ => Results.Json(Queues)));
        app.MapGet("/support/faq", (HttpContext ctx) => state.WithAccount(ctx, _ => Results.Json(Faq)));
    }
}
