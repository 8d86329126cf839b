/*
 * The stand-in's in-memory state: accounts by e-mail with their devices, the last sign-in codes and
 * their expiry, and the tokens handed out. Every access goes under Gate; WithAccount runs an
 * endpoint's work there for the account of the request's token.
 */
using System.Security.Cryptography;

namespace TorvaRo.Stubs.Backend;

public sealed class Account
{
    public long Id { get; set; }
    public string Email { get; set; } = "";
    /// <summary>Оплачено до; стенд никогда его не ставит — только тесты.</summary>
    public DateTime? PaidUntil { get; set; }
    public int DeviceLimit { get; set; } = 3;
    public List<Device> Devices { get; set; } = new();
    public string ReferralCode { get; set; } = "";
    /// <summary>Ключ ссылки подписки и UUID пользователя в её узлах.</summary>
    public string SubscriptionKey { get; set; } = Guid.NewGuid().ToString();
}

public sealed class Device
{
    public string Hwid { get; set; } = "";
    public string Name { get; set; } = "";
    public DateTime LastSeen { get; set; }
}

public sealed class BackendState
{
    public object Gate { get; } = new();
    public Dictionary<string, Account> Accounts { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, string> LastCodes { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, DateTime> CodeExpires { get; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>token → e-mail.</summary>
    public Dictionary<string, string> Tokens { get; } = new();

    /// <summary>Аккаунт по заголовку «Authorization: Bearer …»; null → Results.Unauthorized().</summary>
    public Account? Authorize(HttpContext ctx)
    {
        string header = ctx.Request.Headers.Authorization.ToString();
        if (!header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return null;
        lock (Gate)
            return Tokens.TryGetValue(header[7..].Trim(), out var email) ? Accounts.GetValueOrDefault(email) : null;
    }

    /// <summary>Runs body under Gate for the authorized account; a bad token answers 401.</summary>
    public IResult WithAccount(HttpContext ctx, Func<Account, IResult> body)
    {
        lock (Gate)
            return Authorize(ctx) is { } account ? body(account) : Results.Unauthorized();
    }

    /// <summary>Аккаунт по почте, новый — при первом входе.</summary>
    public Account GetOrCreate(string email)
    {
        lock (Gate)
        {
            if (!Accounts.TryGetValue(email, out var account))
                Accounts[email] = account = new Account
                {
                    Id = Accounts.Count + 1,
                    Email = email,
                    ReferralCode = Convert.ToHexString(RandomNumberGenerator.GetBytes(4)),
                };
            return account;
        }
    }
}
