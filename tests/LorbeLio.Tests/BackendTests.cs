/*
 * Backend client and stores against the in-process stand-in: sign-in with the right, wrong and
 * expired code; a 401 clears the token and raises SessionExpired; an unpaid account gives no nodes
 * and a reason; a paid one gets reachable nodes from its link; JSON configs in a subscription; share
 * links keep their transport and port; the refused trial.
 */
using System.Net.Sockets;
using TorvaRo.Services;
using Xunit;

namespace TorvaRo.Tests;

/// <summary>
/// Every test shares the one in-process backend and its State through the backend collection. Each
/// test that signs in uses its own address, so accounts, devices and codes never overlap between
/// tests. Where a test needs a state that requests alone never reach, such as an expired code or a
/// paid account, it writes into backend.State under its Gate. Repo builds a SubscriptionRepository
/// from a signed-in client with new hardware-id, subscription and custom-node helpers on each call.
/// </summary>
[Collection("backend")]
public class BackendTests(BackendFixture backend)
{
    /// <summary>
    /// Each call returns a new instance, which lets the paid test read a selection back through a
    /// second repository.
    /// </summary>
    private static SubscriptionRepository Repo(ApiClient api) =>
        new(api, new SubscriptionService(new HwidProvider()), new CustomNodeStore());

    [Fact]
    public async Task SignIn_RightCode_WrongCode_ExpiredCode()
    {
        var (_, tokens) = await backend.SignInAsync("right@example.org");
        Assert.True(tokens.IsLoggedIn);

        // A separate client with its own empty token store; requesting a code for this address
        // stores the code that the next two checks use.
        var api = new ApiClient(new TokenStore());
        await api.RequestCodeAsync("wrong@example.org");
        // "000000x" has seven characters, and the server only makes six-digit codes (D6 of a value
        // below 1,000,000), so verify finds the stored code, a future expiry and then the
        // mismatch.
        var wrong = await Assert.ThrowsAsync<ApiException>(() => api.VerifyCodeAsync("wrong@example.org", "000000x"));
        Assert.Equal(Loc.T("Неверный код"), wrong.Message);

        // The failed attempt left the stored code in place, because verify removes it only on
        // success. Moving the expiry a minute into the past makes verify stop at the expiry check,
        // which runs before the comparison, even with the right code.
        lock (backend.State.Gate) backend.State.CodeExpires["wrong@example.org"] = DateTime.UtcNow.AddMinutes(-1);
        string code;
        lock (backend.State.Gate) code = backend.State.LastCodes["wrong@example.org"];
        var expired = await Assert.ThrowsAsync<ApiException>(() => api.VerifyCodeAsync("wrong@example.org", code));
        Assert.Equal(Loc.T("Код истёк — запросите новый"), expired.Message);
    }

    [Fact]
    public async Task Unauthorized_ClearsToken_RaisesSessionExpired()
    {
        var (api, tokens) = await backend.SignInAsync("expired@example.org");
        bool expired = false, cleared = false;
        api.SessionExpired += () => expired = true;
        tokens.Cleared += () => cleared = true;
        // The server never issued this token, so Authorize finds nothing in Tokens and /broadcasts
        // answers 401. The second TokenStore below starts from what was saved, so it shows that
        // the clearing reached storage.
        tokens.Save("stale-token");

        var ex = await Assert.ThrowsAsync<ApiException>(() => api.GetBroadcastsAsync());
        Assert.Equal(401, ex.StatusCode);
        Assert.False(tokens.IsLoggedIn);
        Assert.False(new TokenStore().IsLoggedIn);   // и после «перезапуска»
        Assert.True(expired && cleared);
    }

    [Fact]
    public async Task Unpaid_NoNodes_ReasonKept_DeviceRecorded()
    {
        var (api, _) = await backend.SignInAsync("unpaid@example.org");
        var repo = Repo(api);

        // The account has no PaidUntil, so /subscription answers isActive false, trialAvailable
        // true and no subscription link, and the refresh gives false with a reason.
        Assert.False(await repo.RefreshAsync());
        Assert.False(repo.Subscription!.IsActive);
        Assert.True(repo.Subscription.TrialAvailable);
        Assert.Null(repo.Subscription.SubscriptionUrl);
        Assert.Equal(Loc.T("Нет активной подписки"), repo.LoadError);
        Assert.DoesNotContain(repo.Nodes, n => !n.IsCustom);
        // Any authorized caller gets the same two broadcasts.
        Assert.Equal(2, repo.Broadcasts.Count);
        // The server adds a device only when /subscription receives a hwid, so this confirms that
        // the refresh sends one.
        lock (backend.State.Gate)
            Assert.Single(backend.State.Accounts["unpaid@example.org"].Devices);

        // /subscription/trial answers 403 to every authorized caller.
        var trial = await Assert.ThrowsAsync<ApiException>(() => api.ActivateTrialAsync());
        Assert.Equal(Loc.T("Пробный период сейчас недоступен"), trial.Message);
    }

    [Fact]
    public async Task Paid_NodesFromLink_AreReachable_AndSelectionKept()
    {
        var (api, tokens) = await backend.SignInAsync("paid@example.org");
        // The account exists only after verify has called GetOrCreate, so MakePaid has to come
        // after sign-in.
        backend.MakePaid("paid@example.org", 30);
        var repo = Repo(api);

        Assert.True(await repo.RefreshAsync());
        Assert.Null(repo.LoadError);
        // daysLeft is the ceiling of the time left. A moment after MakePaid that is just under 30
        // days, which rounds up to 30.
        Assert.Equal(30, repo.Subscription!.DaysLeft);
        var nodes = repo.Nodes.Where(n => !n.IsCustom).ToList();
        // There is one node per loopback listener, in the order DE, NL, FI. The first link's
        // fragment "DE · Frankfurt" gives country DE and city Frankfurt.
        Assert.Equal(3, nodes.Count);
        Assert.Equal(("DE", "Frankfurt"), (nodes[0].CountryCode, nodes[0].City));
        foreach (var n in nodes)
        {
            // Each connect succeeds because the server's accept loop takes the connection and then
            // closes it.
            using var tcp = new TcpClient();
            await tcp.ConnectAsync(n.Host, n.Port);
        }

        // The selection is set on one repository and read from a new one, so it must be kept
        // outside the instance.
        repo.SelectedNode = nodes[1];
        Assert.Equal(nodes[1].Id, Repo(api).SelectedNode?.Id);

        // After sign-out the subscription and all nodes that are not custom are gone; custom nodes
        // are not checked here.
        tokens.Clear();
        repo.ClearAccount();
        Assert.Null(repo.Subscription);
        Assert.DoesNotContain(repo.Nodes, n => !n.IsCustom);
    }

    [Fact]
    public void Subscription_JsonConfigs_And_Base64Links()
    {
        const string config = """
            {"remarks":"🇳🇱 Amsterdam","outbounds":[{"protocol":"vless","settings":{"vnext":[{"address":"nl.example.org","port":8443,
            "users":[{"id":"11111111-2222-3333-4444-555555555555"}]}]}},{"protocol":"freedom"}]}
            """;
        // The config has two outbounds but yields a single node, so the freedom outbound gives
        // none.
        var fromJson = Assert.Single(SubscriptionService.ParseContent(config));
        Assert.Equal(("🇳🇱 Amsterdam", "nl.example.org", 8443), (fromJson.Name, fromJson.Host, fromJson.Port));
        // Only the remarks text names the place, and NL and Amsterdam are read from it.
        Assert.Equal(("NL", "Amsterdam"), (fromJson.CountryCode, fromJson.City));
        Assert.Equal("11111111-2222-3333-4444-555555555555", fromJson.Uuid);
        Assert.Contains("nl.example.org", fromJson.ConnectPayloadJson);

        // ReplaceLineEndings("") puts the JSON on one line, so the base64 content holds a share
        // link and a JSON config as two lines. %20%C2%B7%20 is the URL-encoded " · ".
        string links = "vless://u1@de.example.org:443?type=tcp#DE%20%C2%B7%20Berlin\n" + config.ReplaceLineEndings("");
        var mixed = SubscriptionService.ParseContent(Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(links)));
        Assert.Equal(["DE · Berlin", "🇳🇱 Amsterdam"], mixed.Select(n => n.Name));
        Assert.Equal("Berlin", mixed[0].City);
        Assert.All(mixed, n => Assert.StartsWith("sub-", n.Id));

        // The link's transport reaches the stream settings, and a path after the port is not part of it.
        var ws = NodeLinkParser.Parse("vless://u1@de.example.org:8443/?type=ws&path=%2Fws#ws").Node!;
        Assert.Equal(8443, ws.Port);
        Assert.Contains("\"network\":\"ws\"", ws.ConnectPayloadJson);
        // A vmess link is base64 JSON, and its net field, grpc here, becomes the network.
        var vmess = NodeLinkParser.Parse("vmess://" + Convert.ToBase64String("""{"add":"v.example.org","port":443,"id":"u2","net":"grpc"}"""u8)).Node!;
        Assert.Contains("\"network\":\"grpc\"", vmess.ConnectPayloadJson);
        // The user part is base64 of method:password. The "/?plugin=" after the port does not
        // change the host or the port.
        var ss = NodeLinkParser.Parse("ss://" + Convert.ToBase64String("aes-256-gcm:pw"u8) + "@s.example.org:8388/?plugin=obfs-local#ss").Node!;
        Assert.Equal(("s.example.org", 8388), (ss.Host, ss.Port));
    }
}
