/*
 * Tests queue answers in the order requests will be made, then read Sent to check URLs, bodies and
 * attempt counts.
 */
using System.Net;
using System.Text;

namespace Jalnonia.Bridge.Tests;

/// <summary>Hər sorğunu yazan və cavabları növbədən verən saxta handler.</summary>
public sealed class FakeHandler : HttpMessageHandler
{
    public readonly Queue<HttpResponseMessage> Answers = new();
    public readonly List<(HttpRequestMessage Req, string Url, string? Body)> Sent = new();

    public FakeHandler Reply(HttpStatusCode status, string body, Action<HttpResponseMessage>? edit = null)
    {
        var r = new HttpResponseMessage(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") };
        edit?.Invoke(r);
        Answers.Enqueue(r);
        return this;
    }

    /// <summary>
    /// Wraps data in a success envelope: Ok with {"ok":true} answers
    /// {"success":true,"data":{"ok":true}}.
    /// </summary>
    public FakeHandler Ok(string data) => Reply(HttpStatusCode.OK, $$"""{"success":true,"data":{{data}}}""");

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage req, CancellationToken ct)
    {
        Sent.Add((req, req.RequestUri!.OriginalString, req.Content is null ? null : await req.Content.ReadAsStringAsync(ct)));
        // An empty queue makes Dequeue throw InvalidOperationException, so an unexpected extra
        // request fails the test.
        return Answers.Dequeue();
    }
}
