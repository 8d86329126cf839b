/*
 * The backend's answers about the account: the subscription state (days left, expiry, whether a
 * trial is offered, the link with the node list, the web cabinet address, the device limit) and the
 * service broadcasts with their optional link buttons. Plain data, read as camelCase JSON.
 */
using System;
using System.Collections.Generic;

namespace TorvaRo.Models;

/// <summary>Подписка аккаунта так, как её отдаёт бэкенд.</summary>
public sealed class SubscriptionInfo
{
    public long Id { get; set; }
    public bool IsActive { get; set; }
    public int DaysLeft { get; set; }
    public DateTime? ExpiresAt { get; set; }
    public bool TrialAvailable { get; set; }
    /// <summary>Ссылка со списком узлов (share-ссылки или JSON-конфиги); null без активной подписки.</summary>
    public string? SubscriptionUrl { get; set; }
    public string? CabinetUrl { get; set; }
    public int DeviceLimit { get; set; }
}

/// <summary>Оповещение сервиса (раздел «Новости» и уведомления).</summary>
public sealed class Broadcast
{
    public string Id { get; set; } = "";
    public DateTime Date { get; set; }
    public string Text { get; set; } = "";
    public List<BroadcastButton> Buttons { get; set; } = new();
}

public sealed class BroadcastButton
{
    public string Text { get; set; } = "";
    public string Url { get; set; } = "";
}
