using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

// J27: the subscriptions flag WindowsAppLoop pushes to the web UI, polled from PostHog (a local server here).
public class PostHogFeatureFlagServiceTests
{
    public class CoroutineHost : MonoBehaviour { }

    [Theory]
    [InlineData(200, "{\"featureFlags\":{\"subscriptions\":true},\"featureFlagPayloads\":{\"subscriptions\":\"{\\\"approachingThresholdPercent\\\":80}\"}}", "True/80")]
    [InlineData(200, "{\"featureFlags\":{\"subscriptions\":false}}", "False/")]
    [InlineData(200, "{\"featureFlags\":{}}", null)]
    [InlineData(500, "{\"featureFlags\":{\"subscriptions\":true}}", null)]
    public void FlagAnswers(int status, string answer, string reported)
    {
        Player.Reset();
        int port;
        using (var probe = new TcpListener(IPAddress.Loopback, 0)) { probe.Start(); port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop(); }
        using var server = new HttpListener();
        server.Prefixes.Add($"http://127.0.0.1:{port}/");
        server.Start();
        JObject request = null;
        var served = Task.Run(() =>
        {
            var ctx = server.GetContext();
            using (var reader = new StreamReader(ctx.Request.InputStream)) request = JObject.Parse(reader.ReadToEnd());
            var bytes = Encoding.UTF8.GetBytes(answer);
            ctx.Response.StatusCode = status;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        });

        BuildConfig.PostHogHost = $"http://127.0.0.1:{port}";
        BuildConfig.PostHogApiKey = "phc_test";
        string got = null;
        string userId = null;
        var host = new GameObject("host").AddComponent<CoroutineHost>();
        host.StartCoroutine(PostHogFeatureFlagService.Run(() => userId, f => got = $"{f.enabled}/{f.approachingThresholdPercent}"));
        Player.Run(5);
        Assert.False(served.IsCompleted); // no signed-in user yet: nothing is asked

        userId = "user-7";
        var clock = Stopwatch.StartNew();
        Player.Run(() => served.IsCompleted || clock.Elapsed > TimeSpan.FromSeconds(10));
        clock.Restart();
        Player.Run(() => got != null || clock.Elapsed > TimeSpan.FromSeconds(1));
        Player.Reset();
        BuildConfig.PostHogApiKey = "";

        Assert.Equal("phc_test", request["api_key"].Value<string>());
        Assert.Equal("user-7", request["distinct_id"].Value<string>());
        Assert.Equal(reported, got);
    }
}
