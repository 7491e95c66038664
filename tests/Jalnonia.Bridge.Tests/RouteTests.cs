/*
 * Runs the library's token and webhook routes on an in-memory TestServer whose BridgeClient sends
 * through FakeHandler. Each test checks what a route returns and which Bridge calls or handler
 * runs it caused. BridgeWebhook.Verify is also tested directly against a fixed clock.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;

namespace Jalnonia.Bridge.Tests;

public class RouteTests
{
    private const string Secret = "whsec-test";
    private readonly FakeHandler _h = new();
    private readonly List<BridgeEvent> _seen = new();

    /// <summary>
    /// The typed HttpClient registration routes BridgeClient's outgoing requests into _h, and the
    /// webhook handler appends each delivered event to _seen.
    /// </summary>
    private async Task<HttpClient> Host()
    {
        var b = WebApplication.CreateBuilder();
        b.WebHost.UseTestServer();
        b.Services.AddJalnoniaBridge(o => { o.BaseUrl = "http://bridge.test"; o.ApiKey = "k1"; });
        b.Services.AddHttpClient<BridgeClient>().ConfigurePrimaryHttpMessageHandler(() => _h);
        var app = b.Build();
        app.MapJalnoniaEsdToken("/esd/token", ctx => ctx.Request.Headers["X-Fin"].ToString());
        app.MapJalnoniaBridgeWebhook("/bridge/webhook", Secret, (e, _) => { _seen.Add(e); return Task.CompletedTask; });
        await app.StartAsync();
        return app.GetTestClient();
    }

    /// <summary>
    /// Builds a header t=…,v1=… where v1 is the lowercase hex HMAC-SHA256, keyed by secret, over
    /// the UTF-8 text t.body; Sign("{}", "1000") signs 1000.{}.
    /// </summary>
    private static string Sign(string body, string t, string secret = Secret)
        => $"t={t},v1={Convert.ToHexStringLower(HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret), Encoding.UTF8.GetBytes($"{t}.{body}")))}";

    private static Task<HttpResponseMessage> Post(HttpClient c, string path, string body, string header, string? value)
    {
        var req = new HttpRequestMessage(HttpMethod.Post, path) { Content = new StringContent(body) };
        if (value is not null) req.Headers.Add(header, value);
        return c.SendAsync(req);
    }

    [Fact]
    public async Task TokenRoute_AsksBridgeForFinSession()
    {
        _h.Ok("""{"token":"tok-1","expiresAt":"2026-12-13T10:10:00Z"}""");
        var c = await Host();
        var ok = await Post(c, "/esd/token", "", "X-Fin", "5ZJ7K2P");
        Assert.Equal(HttpStatusCode.OK, ok.StatusCode);
        Assert.Equal("""{"session":"tok-1","expiresAt":"2026-12-13T10:10:00Z"}""", await ok.Content.ReadAsStringAsync());
        Assert.Equal(("http://bridge.test/v1/docs/sessions", """{"fin":"5ZJ7K2P"}"""), (_h.Sent.Single().Url, _h.Sent.Single().Body));
        // A blank FIN gives 401, and the unchanged Sent count shows that no session was requested.
        Assert.Equal(HttpStatusCode.Unauthorized, (await Post(c, "/esd/token", "", "X-Fin", " ")).StatusCode);
        Assert.Single(_h.Sent);
    }

    [Fact]
    public async Task WebhookRoute_VerifiesThenParses()
    {
        var c = await Host();
        // Using the current time keeps the timestamp inside the freshness window.
        var t = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
        const string body = """{"id":7,"topic":"doc.signed","subject":"5ZJ7K2P","data":{"tx":"tx-1"},"createdAt":"c"}""";
        Assert.Equal(HttpStatusCode.OK, (await Post(c, "/bridge/webhook", body, "X-Bridge-Signature", Sign(body, t))).StatusCode);
        var e = Assert.Single(_seen);
        Assert.Equal((7L, "doc.signed", "5ZJ7K2P", "tx-1"), (e.Id, e.Topic, e.Subject, e.Data!.Value.GetProperty("tx").GetString()));
        // A signature made with another secret gives 401, and the handler is not called.
        Assert.Equal(HttpStatusCode.Unauthorized, (await Post(c, "/bridge/webhook", body, "X-Bridge-Signature", Sign(body, t, "other"))).StatusCode);
        Assert.Single(_seen);
        // A correctly signed body that is not JSON gives 400, so the signature passes and the body
        // then fails to parse.
        Assert.Equal(HttpStatusCode.BadRequest, (await Post(c, "/bridge/webhook", "not json", "X-Bridge-Signature", Sign("not json", t))).StatusCode);
    }

    [Fact]
    public void Verify_Rules()
    {
        var body = Encoding.UTF8.GetBytes("{}");
        var at = DateTimeOffset.FromUnixTimeSeconds(1000);
        var good = Sign("{}", "1000");
        Assert.True(BridgeWebhook.Verify(Secret, good, body, now: at));
        Assert.False(BridgeWebhook.Verify("other", good, body, now: at));
        Assert.False(BridgeWebhook.Verify(Secret, good, Encoding.UTF8.GetBytes("{ }"), now: at));
        // A 301-second skew in either direction is rejected.
        Assert.False(BridgeWebhook.Verify(Secret, good, body, now: at.AddSeconds(301)));
        Assert.False(BridgeWebhook.Verify(Secret, good, body, now: at.AddSeconds(-301)));
        // A header missing either the t part or the v1 part is rejected.
        Assert.False(BridgeWebhook.Verify(Secret, good.Split(',')[1], body, now: at));
        Assert.False(BridgeWebhook.Verify(Secret, good.Split(',')[0], body, now: at));
        // An empty secret is rejected even when the signature matches.
        Assert.False(BridgeWebhook.Verify("", Sign("{}", "1000", ""), body, now: at));
        // Uppercase hex in v1 is accepted.
        Assert.True(BridgeWebhook.Verify(Secret, "t=1000,v1=" + good.Split("v1=")[1].ToUpperInvariant(), body, now: at));
        // t=0123 signed as 0123.{} passes at time 123, so the timestamp is read as a number for
        // the window while the digest covers t as written. The next check shows that a digest over
        // 123 is then rejected.
        Assert.True(BridgeWebhook.Verify(Secret, Sign("{}", "0123"), body, now: DateTimeOffset.FromUnixTimeSeconds(123)));
        Assert.False(BridgeWebhook.Verify(Secret, "t=0123," + Sign("{}", "123").Split(',')[1], body, now: DateTimeOffset.FromUnixTimeSeconds(123)));
    }
}
