using System.Collections;
using StandInServers;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

// J3, J4, J27, J28 against the backend stand-in, through the app's own services.
public class BackendTests
{
    class Host : MonoBehaviour { }

    static void RunCoroutine(IEnumerator routine)
    {
        bool done = false;
        IEnumerator Wrap() { yield return routine; done = true; }
        new GameObject("Host").AddComponent<Host>().StartCoroutine(Wrap());
        var clock = System.Diagnostics.Stopwatch.StartNew();
        while (!done && clock.Elapsed.TotalSeconds < 10)
        {
            Player.Frame(1f / 60f);
            System.Threading.Thread.Sleep(1);
        }
        Assert.True(done);
    }

    [Fact]
    public async System.Threading.Tasks.Task GuestSignsInAndFetchesTheCatalog()
    {
        await using var backend = await BackendServer.Start(0, new BackendOptions());
        Player.Reset();
        BuildConfig.ApiUrl = backend.Url;

        var catalog = new AnimationConfigService();
        RunCoroutine(catalog.Fetch(BuildConfig.ApiUrl, "not-a-token"));
        Assert.Empty(catalog.Characters); // 401: nothing cached

        string error = null;
        RunCoroutine(LoginService.SignInAnonymous(_ => { }, e => error = e));
        Assert.Null(error);
        Assert.True(LoginService.HasStoredAuth);
        var (token, userId) = LoginService.LoadAuth();
        Assert.False(string.IsNullOrEmpty(userId));

        RunCoroutine(catalog.Fetch(BuildConfig.ApiUrl, token));
        Assert.Equal(new[] { "yuki", "kai" }, System.Linq.Enumerable.Select(catalog.Characters, c => c.sceneId));
        Assert.NotNull(catalog.GetForCharacter("kai")); // from the 3.0 fallback fetch

        LoginService.ClearAuth();
        Assert.False(LoginService.HasStoredAuth);
    }

    static async System.Threading.Tasks.Task<(RunningServer backend, string token)> SignedInGuest()
    {
        var backend = await BackendServer.Start(0, new BackendOptions());
        Player.Reset();
        BuildConfig.ApiUrl = backend.Url;
        RunCoroutine(LoginService.SignInAnonymous(_ => { }, _ => { }));
        return (backend, LoginService.LoadAuth().token);
    }

    [Fact]
    public async System.Threading.Tasks.Task TelegramLinkThenBotListed()
    {
        var (backend, token) = await SignedInGuest();
        await using var _ = backend;
        TelegramLinkService.InitResponse link = null;
        RunCoroutine(TelegramLinkService.Init(BuildConfig.ApiUrl, token, "yuki", r => link = r, _ => { }));
        Assert.StartsWith("https://t.me/", link.deepLinkUrl);

        TelegramStatusService.Bot[] bots = null;
        bool unauthorized = false;
        RunCoroutine(TelegramStatusService.GetBots(BuildConfig.ApiUrl, token, b => bots = b, _ => { }));
        Assert.Equal("yuki", Assert.Single(bots).characterId);
        RunCoroutine(TelegramStatusService.GetBots(BuildConfig.ApiUrl, "stale", _ => { }, _ => { }, () => unauthorized = true));
        Assert.True(unauthorized);
    }

    [Fact]
    public async System.Threading.Tasks.Task DeletedAccountCanNoLongerCountMemories()
    {
        var (backend, token) = await SignedInGuest();
        await using var _ = backend;
        int count = -1;
        RunCoroutine(AccountService.FetchMemoryCount(token, "yuki", c => count = c, _ => { }));
        Assert.Equal(0, count);

        bool deleted = false;
        string error = null;
        RunCoroutine(AccountService.DeleteAccount(token, () => deleted = true, _ => { }));
        RunCoroutine(AccountService.FetchMemoryCount(token, "yuki", _ => { }, e => error = e));
        Assert.True(deleted);
        Assert.NotNull(error);
    }
}
