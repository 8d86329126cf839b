/*
 * Keeps the sign-in token. It is read from the app's data folder at start (so a restart stays
 * signed in), written on Save and deleted on Clear; Clear raises Cleared so the account's data can
 * be dropped.
 */
using System;
using System.IO;

namespace TorvaRo.Services;

public sealed class TokenStore
{
    private static string FilePath => SecretFile.PathFor("token");

    public TokenStore()
    {
        try { Token = SecretFile.Read(FilePath)?.Trim() is { Length: > 0 } t ? t : null; }
        catch { Token = null; }
    }

    public string? Token { get; private set; }
    public bool IsLoggedIn => Token != null;

    /// <summary>Вызывается после выхода или истёкшей сессии.</summary>
    public event Action? Cleared;

    public void Save(string token)
    {
        Token = token;
        SecretFile.Write(FilePath, token);
    }

    public void Clear()
    {
        Token = null;
        try { File.Delete(FilePath); } catch { }
        Cleared?.Invoke();
    }
}
