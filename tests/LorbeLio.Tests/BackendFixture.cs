/*
 * Runs the backend stand-in in-process on a free loopback port for the tests, points the client at
 * it (BELLATOR_API_URL) and keeps the app's data in a fresh temporary HOME, set when the test
 * assembly loads, before anything reads the data folder. SignInAsync goes through the real sign-in
 * with the code the stand-in would mail; MakePaid is the only place an account becomes paid.
 */
using System.Runtime.CompilerServices;
using Microsoft.AspNetCore.Builder;
using TorvaRo.Services;
using TorvaRo.Stubs.Backend;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TorvaRo.Tests;

internal static class TestHome
{
    public static readonly string Path = Directory.CreateTempSubdirectory("lorbelio-tests-").FullName;

    [ModuleInitializer]
    internal static void Init()
    {
        Environment.SetEnvironmentVariable("HOME", Path);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", System.IO.Path.Combine(Path, ".local", "share"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", System.IO.Path.Combine(Path, ".config"));
    }
}

[CollectionDefinition("backend")]
public class BackendCollection : ICollectionFixture<BackendFixture> { }

public sealed class BackendFixture : IDisposable
{
    private readonly WebApplication _app;

    public BackendFixture()
    {
        TestHome.Init();
        _app = BackendServer.Build(["--urls", "http://127.0.0.1:0"], State);
        _app.StartAsync().GetAwaiter().GetResult();
        Url = _app.Urls.First().TrimEnd('/');
        Environment.SetEnvironmentVariable("BELLATOR_API_URL", Url);
    }

    public string Url { get; }
    public BackendState State { get; } = new();

    /// <summary>Вход как у пользователя: запрос кода, код «из письма» (State.LastCodes), проверка.</summary>
    public async Task<(ApiClient Api, TokenStore Tokens)> SignInAsync(string email)
    {
        var tokens = new TokenStore();
        var api = new ApiClient(tokens);
        await api.RequestCodeAsync(email);
        string code;
        lock (State.Gate) code = State.LastCodes[email];
        await api.VerifyCodeAsync(email, code);
        return (api, tokens);
    }

    public void MakePaid(string email, int days = 30)
    {
        lock (State.Gate) State.Accounts[email].PaidUntil = DateTime.UtcNow.AddDays(days);
    }

    public void Dispose()
    {
        _app.StopAsync().GetAwaiter().GetResult();
        ((IDisposable)_app).Dispose();
    }
}
