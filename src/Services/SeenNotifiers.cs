/*
 * Three notifiers that raise NotificationRequested(title, text) once per new thing: a newer app
 * version, a subscription that ends within three days or has ended, a broadcast not seen before.
 * What was already announced is kept as a list of ids in a file of the app data folder, so a
 * restart does not repeat it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TorvaRo.Models;

namespace TorvaRo.Services;

public abstract class SeenNotifier
{
    private readonly string _path;
    private readonly HashSet<string> _seen;

    public event Action<string, string>? NotificationRequested;

    protected SeenNotifier(string fileName)
    {
        _path = SecretFile.PathFor(fileName);
        _seen = SecretFile.ReadJson<HashSet<string>>(_path) ?? new();
    }

    /// <summary>Raises the notification unless this id was announced before.</summary>
    protected void Notify(string id, string title, string text)
    {
        if (!_seen.Add(id)) return;
        try { SecretFile.WriteJson(_path, _seen); }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException) { }
        NotificationRequested?.Invoke(title, text);
    }
}

public sealed class UpdateNotifier() : SeenNotifier("seen-updates.json")
{
    public void Check(UpdateInfo update) =>
        Notify(update.Version, Loc.T("Доступна новая версия Goji"), Loc.T("Версия") + " " + update.Version);
}

public sealed class SubscriptionNotifier() : SeenNotifier("seen-subscription.json")
{
    public void Check(SubscriptionInfo s)
    {
        // Without an end date there was no paid period to end.
        if (s.ExpiresAt is not { } end) return;
        var left = end.ToUniversalTime() - DateTime.UtcNow;
        if (!s.IsActive || left <= TimeSpan.Zero)
            Notify($"{s.Id}:{end:yyyyMMddHHmm}:ended", Loc.T("Подписка закончилась"), Loc.T("Продлите подписку, чтобы VPN продолжал работать"));
        else if (left <= TimeSpan.FromDays(3))
            Notify($"{s.Id}:{end:yyyyMMddHHmm}:soon", Loc.T("Подписка скоро закончится"),
                   Loc.T("Осталось дней:") + " " + Math.Max(1, (int)Math.Ceiling(left.TotalDays)));
    }
}

public sealed class BroadcastNotifier() : SeenNotifier("seen-broadcasts.json")
{
    public void Check(IReadOnlyList<Broadcast> broadcasts)
    {
        foreach (var b in broadcasts.Where(b => b.Id != ""))
            Notify(b.Id, Loc.T("Сообщение от Goji"), b.Text.Length > 140 ? b.Text[..140] + "…" : b.Text);
    }
}
