/*
 * Exercises BridgeClient against FakeHandler: each test queues canned answers in the order its
 * calls will send requests, then checks the recorded URLs, methods and bodies along with what the
 * client parsed. Most answers are wrapped by FakeHandler.Ok, so the client is expected to unwrap
 * the data of a success envelope. An extra request would find the queue empty, so the number of
 * queued answers also fixes how many attempts each call may make.
 */
using System.Net;
using System.Net.Http.Headers;

namespace Jalnonia.Bridge.Tests;

public class ClientTests
{
    private readonly FakeHandler _h = new();

    private BridgeClient Client(int maxRetries = 2)
        => new(new HttpClient(_h), new BridgeOptions { BaseUrl = "http://bridge.test/", ApiKey = "k1", MaxRetries = maxRetries });

    /// <summary>
    /// Builds the data part of a page with count copies of one item and the given total; Page(1200,
    /// 500) yields 500 items with total 1200.
    /// </summary>
    private static string Page(int total, int count)
        => $$"""{"items":[{{string.Join(",", Enumerable.Repeat("""{"id":"e"}""", count))}}],"total":{{total}}}""";

    [Fact]
    public async Task Ping_SendsKeyAndReadsEnvelope()
    {
        _h.Ok("""{"ok":true,"client":"c","name":"n","scopes":["a","b"],"serverTime":"2026-01-01"}""");
        var r = await Client().PingAsync();
        var (req, url, _) = _h.Sent.Single();
        Assert.Equal("http://bridge.test/v1/ping", url);
        Assert.Equal("k1", req.Headers.GetValues("X-Api-Key").Single());
        Assert.Equal("application/json", req.Headers.Accept.Single().MediaType);
        Assert.True(r.Ok);
        Assert.Equal(("c", "n", "a,b", "2026-01-01"), (r.Client, r.Name, string.Join(",", r.Scopes), r.ServerTime));
    }

    [Fact]
    public async Task EmployeePage_BuildsQueryAndReadsItems()
    {
        _h.Ok("""{"items":[{"id":"7","fin":"F1","firstName":"Əli","assignments":[{"assignmentId":"a1"}]}],"total":31}""");
        var r = await Client().GetEmployeesAsync(new EmployeeQuery
        { Q = "Əli x&y", UpdatedSince = new DateTimeOffset(2026, 1, 2, 3, 4, 5, TimeSpan.Zero), Page = 2, PageSize = 10 });
        // The expected URL puts the query in the order q, updatedSince, page, pageSize and leaves
        // out null fields. The Ə is sent as its UTF-8 bytes, the space as %20 and the ampersand as
        // %26, and the timestamp is in round-trip form with its colons and plus sign escaped.
        Assert.Equal("http://bridge.test/v1/employees?q=%C6%8Fli%20x%26y&updatedSince=2026-01-02T03%3A04%3A05.0000000%2B00%3A00&page=2&pageSize=10", _h.Sent.Single().Url);
        Assert.Equal(31, r.Total);
        Assert.Equal(("7", "F1", "Əli", "a1"), (r.Items[0].Id, r.Items[0].Fin, r.Items[0].FirstName, r.Items[0].Assignments[0].AssignmentId));
    }

    [Fact]
    public async Task NotFound_GivesNullButServerErrorThrows()
    {
        const string nf = """{"success":false,"error":{"code":"NOT_FOUND","message":"yox"}}""";
        // One 404 is queued per lookup, so each getter is expected to turn NOT_FOUND into null
        // after a single request.
        for (var i = 0; i < 3; i++) _h.Reply(HttpStatusCode.NotFound, nf);
        var c = Client();
        Assert.Null(await c.GetEmployeeAsync("a/b"));
        Assert.Null(await c.GetIdentityAsync("F1", null));
        Assert.Null(await c.GetDocumentAsync("t1", "F1"));
        // The slash in the id is escaped so it stays inside one path segment.
        Assert.Equal("http://bridge.test/v1/employees/a%2Fb", _h.Sent[0].Url);
        // Only one 500 is queued per call, so the test expects server errors to be raised as
        // BridgeException without another attempt.
        _h.Reply(HttpStatusCode.InternalServerError, nf).Reply(HttpStatusCode.InternalServerError, nf).Reply(HttpStatusCode.InternalServerError, nf);
        Assert.Equal(HttpStatusCode.InternalServerError, (await Assert.ThrowsAsync<BridgeException>(() => c.GetEmployeeAsync("x"))).StatusCode);
        await Assert.ThrowsAsync<BridgeException>(() => c.GetIdentityAsync("F1", null));
        await Assert.ThrowsAsync<BridgeException>(() => c.GetDocumentAsync("t1", "F1"));
    }

    [Fact]
    public async Task GetAllEmployees_StopsWhenTotalIsCovered()
    {
        // Pages of 500, 500 and 200 reach the total of 1200, so paging stops after the third
        // request with nothing left in the queue.
        _h.Ok(Page(1200, 500)).Ok(Page(1200, 500)).Ok(Page(1200, 200));
        Assert.Equal(1200, await Client().GetAllEmployeesAsync("active").CountAsync());
        Assert.Equal("http://bridge.test/v1/employees?status=active&page=3&pageSize=500", _h.Sent[2].Url);
        _h.Sent.Clear();
        // Two full pages already cover a total of 1000, so no third request is made even though
        // the last page was full.
        _h.Ok(Page(1000, 500)).Ok(Page(1000, 500));
        Assert.Equal(1000, await Client().GetAllEmployeesAsync().CountAsync());
        Assert.Equal(2, _h.Sent.Count);
    }

    [Fact]
    public async Task Cursors_AndDocumentList_BuildQueriesAndReadPages()
    {
        _h.Ok("""{"items":[{"id":"1"}],"next":42}""")
          .Ok("""{"items":[{"id":5,"topic":"a b","subject":"s","data":{"x":1},"createdAt":"t"}],"next":5}""")
          .Ok("""{"items":[{"transactionId":"t1","fin":"F1","state":"signed"}],"total":1}""");
        var c = Client();
        var ch = await c.GetChangesAsync(7, 50);
        // Topics are joined with commas and the whole value is escaped, giving a%20b%2Cc%2Cd; the
        // comma inside c,d then looks the same as the separator.
        var ev = await c.GetEventsAsync(3, ["a b", "c,d"]);
        // Page and pageSize are not set on DocQuery, and they appear as 1 and 100 in the expected
        // URL.
        var docs = await c.ListDocumentsAsync(new DocQuery { Fin = "F1", State = "signed", Since = new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero) });
        Assert.Equal(["http://bridge.test/v1/changes?after=7&limit=50",
            "http://bridge.test/v1/events?after=3&limit=100&topics=a%20b%2Cc%2Cd",
            "http://bridge.test/v1/docs?fin=F1&state=signed&since=2026-01-01T00%3A00%3A00.0000000%2B00%3A00&page=1&pageSize=100"], _h.Sent.Select(s => s.Url));
        Assert.Equal((42L, "1"), (ch.Next, ch.Items[0].Id));
        Assert.Equal((5L, 5L, "s", 1), (ev.Next, ev.Items[0].Id, ev.Items[0].Subject, ev.Items[0].Data!.Value.GetProperty("x").GetInt32()));
        Assert.Equal((1, "t1", "signed"), (docs.Total, docs.Items[0].TransactionId, docs.Items[0].State));
    }

    [Fact]
    public async Task Writes_SendMethodPathAndJsonBody()
    {
        _h.Ok("""{"created":1,"updated":0}""").Ok("""{"token":"tok","expiresAt":"later"}""").Ok("""{"id":9,"duplicate":true}""");
        var c = Client();
        var ing = await c.PutEmployeesAsync([new Employee { Id = "7", Fin = "F1" }], silent: true);
        var s = await c.CreateSdkSessionAsync("F1");
        var p = await c.PublishEventAsync("hr.x", new { a = 1 }, "s1", "k-1");
        Assert.Equal([HttpMethod.Put, HttpMethod.Post, HttpMethod.Post], _h.Sent.Select(x => x.Req.Method));
        Assert.Equal(["http://bridge.test/v1/kadr/employees", "http://bridge.test/v1/docs/sessions", "http://bridge.test/v1/events"], _h.Sent.Select(x => x.Url));
        // Only the prefix and suffix are checked, because the serialized Employee carries more
        // camelCase fields between them.
        Assert.StartsWith("""{"items":[{"id":"7","fin":"F1",""", _h.Sent[0].Body);
        Assert.EndsWith("""],"silent":true}""", _h.Sent[0].Body);
        Assert.Equal("""{"fin":"F1"}""", _h.Sent[1].Body);
        Assert.Equal("""{"topic":"hr.x","subject":"s1","idempotencyKey":"k-1","data":{"a":1}}""", _h.Sent[2].Body);
        Assert.Equal((1, 0, "tok", "later", 9L, true), (ing.Created, ing.Updated, s.Token, s.ExpiresAt, p.Id, p.Duplicate));
    }

    [Fact]
    public async Task SignedPdf_ReturnsRawBytes()
    {
        // The zero byte and 0xFF would not survive a UTF-8 text round trip, so matching bytes show
        // the body comes back raw.
        byte[] pdf = [0x25, 0x50, 0x44, 0x46, 0x00, 0xFF];
        // This answer is queued directly rather than through Ok, so there is no success envelope
        // around the body.
        _h.Answers.Enqueue(new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(pdf) });
        Assert.Equal(pdf, await Client().GetSignedPdfAsync("t 1", "F1"));
        Assert.Equal("http://bridge.test/v1/docs/t%201/pdf?fin=F1", _h.Sent.Single().Url);
    }

    [Fact]
    public async Task Errors_MapEnvelopeOrStatus()
    {
        // The 403 carries an error envelope, a request id and a seven-second Retry-After. The 502
        // has an HTML body, so its expected code falls back to HTTP_ plus the status number and
        // its message to the reason phrase. One answer per call means neither may be retried.
        _h.Reply(HttpStatusCode.Forbidden, """{"success":false,"error":{"code":"FORBIDDEN","message":"icazə yoxdur"}}""", r =>
        {
            r.Headers.Add("X-Request-Id", "rid-1");
            r.Headers.RetryAfter = new RetryConditionHeaderValue(TimeSpan.FromSeconds(7));
        }).Reply(HttpStatusCode.BadGateway, "<html>proxy</html>");
        var c = Client();
        var ex = await Assert.ThrowsAsync<BridgeException>(() => c.PingAsync());
        Assert.Equal((HttpStatusCode.Forbidden, "FORBIDDEN", "icazə yoxdur", "rid-1", TimeSpan.FromSeconds(7)),
            (ex.StatusCode, ex.Code, ex.Message, ex.RequestId, ex.RetryAfter));
        ex = await Assert.ThrowsAsync<BridgeException>(() => c.PingAsync());
        Assert.Equal(("HTTP_502", "Bad Gateway", null), (ex.Code, ex.Message, ex.RequestId));
    }

    [Fact]
    public async Task Retries_OnlyTransientGets()
    {
        // A zero Retry-After lets retries go ahead without waiting.
        Action<HttpResponseMessage> now = r => r.Headers.RetryAfter = new RetryConditionHeaderValue(TimeSpan.Zero);
        _h.Reply(HttpStatusCode.ServiceUnavailable, "", now).Ok("""{"ok":true}""");
        Assert.True((await Client().PingAsync()).Ok);
        Assert.Equal(2, _h.Sent.Count);

        _h.Sent.Clear();
        // With MaxRetries 2, three 429 answers cover the first attempt plus two retries, after
        // which a BridgeException with code HTTP_429 is expected.
        for (var i = 0; i < 3; i++) _h.Reply(HttpStatusCode.TooManyRequests, "", now);
        Assert.Equal("HTTP_429", (await Assert.ThrowsAsync<BridgeException>(() => Client(2).PingAsync())).Code);
        Assert.Equal(3, _h.Sent.Count);

        _h.Sent.Clear();
        // The same 503 on a POST is expected to fail at once, after a single request.
        _h.Reply(HttpStatusCode.ServiceUnavailable, "", now);
        await Assert.ThrowsAsync<BridgeException>(() => Client().PublishEventAsync("t"));
        Assert.Single(_h.Sent);
    }
}
