/*
 * Tests activation and update checks against branding settings written to a temporary file. One
 * test serves a single refusal from a local HTTP listener and checks both what the client sent and
 * what it reports back; another checks that an update feed must use HTTPS.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using PageCaptureStudio.Core.Branding;
using PageCaptureStudio.Core.Services;
using Xunit;

namespace PageCaptureStudio.Tests;

/// <summary>These replace AppBranding.Default and restore the defaults afterwards.</summary>
public sealed class ActivationAndUpdateTests : IDisposable
{
    private readonly TestHost _host = new();

    public void Dispose()
    {
        // The path is never written, so LoadOrDefault falls back to its default branding.
        AppBranding.LoadOrDefault(Path.Combine(_host.Root, "missing.json"));
        _host.Dispose();
    }

    private void UseBranding(string json)
    {
        // The host's root folder may not exist yet, so it is created before the branding file is
        // written.
        Directory.CreateDirectory(_host.Root);
        var path = Path.Combine(_host.Root, "branding.json");
        File.WriteAllText(path, json);
        AppBranding.LoadOrDefault(path);
    }

    [Fact]
    public async Task Without_a_server_activation_is_accepted_locally()
    {
        var outcome = await _host.Get<IActivationClient>().ActivateAsync("KEY", "MACHINE");

        Assert.True(outcome.Success);
    }

    [Fact]
    public async Task The_servers_refusal_comes_back_and_an_unreachable_server_only_blocks_activation()
    {
        // Using a port that was free at probe time keeps the test from colliding with other
        // listeners.
        var url = $"http://127.0.0.1:{FreePort()}/";
        UseBranding($$"""{ "ActivationApiUrl": "{{url}}" }""");
        var client = _host.Get<IActivationClient>();
        string path, body;
        ActivationOutcome refused;
        using (var listener = new HttpListener())
        {
            listener.Prefixes.Add(url);
            listener.Start();
            // Serves exactly one request: it reads the body, answers 403 with a JSON refusal and
            // hands back the request path and body for the asserts.
            var served = Task.Run(async () =>
            {
                var ctx = await listener.GetContextAsync();
                var request = await new StreamReader(ctx.Request.InputStream).ReadToEndAsync();
                ctx.Response.StatusCode = 403;
                ctx.Response.ContentType = "application/json";
                var bytes = Encoding.UTF8.GetBytes("""{"success":false,"message":"Key already used on 3 PCs."}""");
                await ctx.Response.OutputStream.WriteAsync(bytes);
                ctx.Response.Close();
                return (ctx.Request.Url!.AbsolutePath, request);
            });
            // The listener is already started here, because only the client's request completes
            // GetContextAsync.
            refused = await client.ActivateAsync("KEY-1", "MACHINE-1");
            (path, body) = await served;
        }

        Assert.False(refused.Success);
        Assert.Equal("Key already used on 3 PCs.", refused.Message);
        Assert.Equal("/api/activate", path);
        Assert.Contains("KEY-1", body);
        Assert.Contains("MACHINE-1", body);
        // The listener is gone: activation fails, while release still frees the key here.
        Assert.False((await client.ActivateAsync("KEY-1", "MACHINE-1")).Success);
        Assert.True((await client.DeactivateAsync("KEY-1", "MACHINE-1")).Success);
    }

    [Fact]
    public async Task A_feed_that_is_not_https_is_refused()
    {
        UseBranding("""{ "UpdateFeedUrl": "http://127.0.0.1:9/feed.json" }""");

        var result = await _host.Get<IUpdateService>().CheckAsync();

        Assert.False(result.CheckSucceeded);
        Assert.Contains("HTTPS required", result.ErrorMessage);
    }

    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        // Binding to port 0 lets the system pick a free port; stopping the probe releases it for
        // HttpListener.
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }
}
