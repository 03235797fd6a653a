using System.Collections;
using StandInServers;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

// J3/J4 against the backend stand-in: a guest signs in, the session is stored, and the catalog needs its token.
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
}
