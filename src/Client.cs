/*
 * Typed client for the Bridge HTTP API, with its error type and options. Every public call goes
 * through SendAsync or RawAsync. RawAsync builds the absolute URL, adds the API key and the JSON
 * body, retries rate-limited or unavailable GETs with a capped backoff, and turns any other
 * failure into a BridgeException carrying the envelope's error code. SendAsync then unwraps the
 * data field of a successful response. Single-record lookups map 404 to null instead of throwing,
 * and GetAllEmployeesAsync pages through employees lazily.
 */
using System.Net;
using System.Runtime.CompilerServices;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace Jalnonia.Bridge;

/// <summary>API xətası.</summary>
public sealed class BridgeException : Exception
{
    /// <summary>
    /// RetryAfter holds the server's Retry-After delta when one is sent, so callers can back off
    /// after the built-in retries run out or on calls that are never retried.
    /// </summary>
    public BridgeException(HttpStatusCode statusCode, string code, string message, string? requestId, TimeSpan? retryAfter)
        : base(message) => (StatusCode, Code, RequestId, RetryAfter) = (statusCode, code, requestId, retryAfter);

    public HttpStatusCode StatusCode { get; }
    /// <summary>Zərfdəki xəta kodu və ya <c>HTTP_&lt;status&gt;</c>.</summary>
    public string Code { get; }
    public string? RequestId { get; }
    public TimeSpan? RetryAfter { get; }
}

/// <summary>
/// BaseUrl and ApiKey must be non-blank or the BridgeClient constructor throws; MaxRetries counts
/// extra attempts after the first, so the default of 2 allows up to three sends of a GET.
/// </summary>
public sealed class BridgeOptions
{
    public string BaseUrl { get; set; } = "";
    public string ApiKey { get; set; } = "";
    public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(60);
    public int MaxRetries { get; set; } = 2;
}

/// <summary>
/// Bridge API müştərisi (.NET 6+). BaseUrl və açar verilir;
/// zərf, <c>X-Api-Key</c>, təkrar cəhd və xəta xəritələşməsi burada.
/// </summary>
public sealed class BridgeClient
{
    private readonly HttpClient _http;
    private readonly BridgeOptions _options;

    public BridgeClient(HttpClient http, BridgeOptions options)
    {
        _http = http ?? throw new ArgumentNullException(nameof(http));
        _options = options ?? throw new ArgumentNullException(nameof(options));
        if (string.IsNullOrWhiteSpace(_options.BaseUrl)) throw new ArgumentException("BridgeOptions.BaseUrl yazılmayıb");
        if (string.IsNullOrWhiteSpace(_options.ApiKey)) throw new ArgumentException("BridgeOptions.ApiKey yazılmayıb");
        // HttpClient's default timeout is 100 seconds, and only while it still has that value is
        // it replaced by the option, so a timeout already set by the caller or the DI factory is
        // kept.
        if (_http.Timeout == TimeSpan.FromSeconds(100)) _http.Timeout = _options.Timeout;
    }

    /// <summary>IHttpClientFactory-siz sadə kənar (konsol proqramı üçün).</summary>
    public BridgeClient(BridgeOptions options) : this(new HttpClient(), options) { }

    /// <summary>
    /// Web defaults give camelCase, case-insensitive property matching, which the models rely on
    /// because they carry no attribute names; the webhook parser reuses this same instance.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    // ---- Ping ----
    public Task<PingResult> PingAsync(CancellationToken ct = default)
        => GetAsync<PingResult>("/v1/ping", ct);

    // ---- Kimlik ----
    public async Task<IdentityResult?> GetIdentityAsync(string fin, string? documentSeries, CancellationToken ct = default)
    {
        // Only 404 becomes null; every other failing status still throws BridgeException.
        try { return await SendAsync<IdentityResult>(HttpMethod.Post, "/v1/identity", new { fin, documentSeries }, ct).ConfigureAwait(false); }
        catch (BridgeException ex) when (ex.StatusCode == HttpStatusCode.NotFound) { return null; }
    }

    // ---- Əməkdaşlar ----
    public Task<EmployeePage> GetEmployeesAsync(EmployeeQuery? q = null, CancellationToken ct = default)
    {
        q ??= new EmployeeQuery();
        // Query drops null or empty filters, but page and pageSize are always sent, so the
        // defaults alone yield ?page=1&pageSize=100.
        var path = "/v1/employees" + Query(("status", q.Status), ("q", q.Q),
            ("updatedSince", q.UpdatedSince?.ToString("o")), ("page", q.Page.ToString()), ("pageSize", q.PageSize.ToString()));
        return GetAsync<EmployeePage>(path, ct);
    }

    /// <summary>Bütün səhifələri gəzən iterator.</summary>
    public async IAsyncEnumerable<Employee> GetAllEmployeesAsync(string? status = null,
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        for (var page = 1; ; page++)
        {
            var r = await GetEmployeesAsync(new EmployeeQuery { Status = status, Page = page, PageSize = 500 }, ct).ConfigureAwait(false);
            foreach (var e in r.Items) yield return e;
            // The loop stops on a short page or once page*500 reaches Total: with Total 1000 it
            // stops after page 2 without requesting an empty page 3, and with Total 1200 page 3
            // returns 200 items and ends it.
            if (r.Items.Count < 500 || page * 500 >= r.Total) break;
        }
    }

    public async Task<Employee?> GetEmployeeAsync(string id, CancellationToken ct = default)
    {
        // The id is percent-escaped so a slash or '?' stays inside one path segment.
        try { return await GetAsync<Employee>($"/v1/employees/{Uri.EscapeDataString(id)}", ct).ConfigureAwait(false); }
        catch (BridgeException ex) when (ex.StatusCode == HttpStatusCode.NotFound) { return null; }
    }

    public Task<ChangesPage> GetChangesAsync(long after, int limit = 500, CancellationToken ct = default)
        => GetAsync<ChangesPage>($"/v1/changes?after={after}&limit={limit}", ct);

    // ---- Əks (qarşı tərəfdən qaytarış) ----
    public Task<IngestResult> PutEmployeesAsync(IEnumerable<Employee> items, bool silent = false, CancellationToken ct = default)
        => SendAsync<IngestResult>(HttpMethod.Put, "/v1/kadr/employees", new { items = items.ToList(), silent }, ct);

    // ---- Sənədlər (imza) ----
    /// <summary>
    /// Verilən FİN üçün SDK sessiya nişanı yaradır.
    /// </summary>
    public Task<SdkSession> CreateSdkSessionAsync(string fin, CancellationToken ct = default)
        => SendAsync<SdkSession>(HttpMethod.Post, "/v1/docs/sessions", new { fin }, ct);

    public async Task<DocTransaction?> GetDocumentAsync(string transactionId, string fin, CancellationToken ct = default)
    {
        try { return await GetAsync<DocTransaction>($"/v1/docs/{Uri.EscapeDataString(transactionId)}?fin={Uri.EscapeDataString(fin)}", ct).ConfigureAwait(false); }
        catch (BridgeException ex) when (ex.StatusCode == HttpStatusCode.NotFound) { return null; }
    }

    /// <summary>
    /// Returns the raw response bytes with no envelope unwrapping; failures still throw through
    /// RawAsync, and because this is a GET, a 429 or 503 is retried.
    /// </summary>
    public async Task<byte[]> GetSignedPdfAsync(string transactionId, string fin, CancellationToken ct = default)
    {
        using var resp = await RawAsync(HttpMethod.Get, $"/v1/docs/{Uri.EscapeDataString(transactionId)}/pdf?fin={Uri.EscapeDataString(fin)}", null, ct).ConfigureAwait(false);
        return await resp.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
    }

    /// <summary>Sənədləri filtrlərlə sorğulayır.</summary>
    public Task<DocPage> ListDocumentsAsync(DocQuery? q = null, CancellationToken ct = default)
    {
        q ??= new DocQuery();
        var path = "/v1/docs" + Query(("fin", q.Fin), ("state", q.State),
            ("since", q.Since?.ToString("o")), ("page", q.Page.ToString()), ("pageSize", q.PageSize.ToString()));
        return GetAsync<DocPage>(path, ct);
    }

    // ---- Hadisələr ----
    public Task<EventsPage> GetEventsAsync(long after, IEnumerable<string>? topics = null, int limit = 100, CancellationToken ct = default)
        => GetAsync<EventsPage>($"/v1/events?after={after}&limit={limit}" +
            (topics is null ? "" : "&topics=" + Uri.EscapeDataString(string.Join(",", topics))), ct);

    /// <summary>Hadisə dərc edir; <c>idempotencyKey</c> könüllüdür.</summary>
    public Task<PublishResult> PublishEventAsync(string topic, object? data = null, string? subject = null, string? idempotencyKey = null, CancellationToken ct = default)
        => SendAsync<PublishResult>(HttpMethod.Post, "/v1/events", new { topic, subject, idempotencyKey, data }, ct);

    // ---- nüvə ----
    private static string Query(params (string Key, string? Val)[] items)
    {
        // Values are escaped with Uri.EscapeDataString, while keys are inserted as given.
        var parts = items.Where(i => !string.IsNullOrEmpty(i.Val)).Select(i => $"{i.Key}={Uri.EscapeDataString(i.Val!)}").ToList();
        return parts.Count == 0 ? "" : "?" + string.Join("&", parts);
    }

    private Task<T> GetAsync<T>(string path, CancellationToken ct)
        => SendAsync<T>(HttpMethod.Get, path, null, ct);

    private async Task<T> SendAsync<T>(HttpMethod method, string path, object? body, CancellationToken ct)
    {
        using var resp = await RawAsync(method, path, body, ct).ConfigureAwait(false);
        // Only the data field is returned, and success and error are not checked here because
        // RawAsync has already turned non-2xx responses into exceptions.
        var env = JsonSerializer.Deserialize<Envelope<T>>(await resp.Content.ReadAsStringAsync().ConfigureAwait(false), Json);
        return env is null ? default! : env.Data!;
    }

    private async Task<HttpResponseMessage> RawAsync(HttpMethod method, string path, object? body, CancellationToken ct)
    {
        for (var attempt = 0; ; attempt++)
        {
            // A fresh request is built on each attempt because an HttpRequestMessage cannot be
            // sent twice; TrimEnd avoids a double slash when BaseUrl ends with '/'.
            using var req = new HttpRequestMessage(method, _options.BaseUrl.TrimEnd('/') + path);
            req.Headers.Add("X-Api-Key", _options.ApiKey);
            req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            if (body is not null)
                req.Content = new StringContent(JsonSerializer.Serialize(body, Json), Encoding.UTF8, "application/json");

            // ResponseHeadersRead returns before the body is buffered; on success the response
            // goes to the caller, which then owns and disposes it.
            var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            if (resp.IsSuccessStatusCode) return resp;

            var rid = resp.Headers.TryGetValues("X-Request-Id", out var v) ? v.FirstOrDefault() : null;
            var retry = resp.Headers.RetryAfter?.Delta;
            string code = $"HTTP_{(int)resp.StatusCode}", msg = resp.ReasonPhrase ?? "Xəta";
            try
            {
                // The envelope's code and message replace the HTTP_<status> and reason-phrase
                // fallbacks only when they are present.
                var env = JsonSerializer.Deserialize<Envelope<JsonElement>>(await resp.Content.ReadAsStringAsync().ConfigureAwait(false), Json);
                if (env?.Error is { } er) { code = er.Code ?? code; msg = er.Message ?? msg; }
            }
            catch (JsonException) { /* zərf deyil (məs. proxy HTML) — statusla yetin */ }

            var transientStatus = resp.StatusCode == HttpStatusCode.TooManyRequests || resp.StatusCode == HttpStatusCode.ServiceUnavailable;
            resp.Dispose();

            // Yalnız oxuma GET-ləri təkrarlanır.
            if (transientStatus && method == HttpMethod.Get && attempt < _options.MaxRetries)
            {
                // A Retry-After delta wins when sent; otherwise waits grow as 2s and then 4s.
                // Every wait is capped at 30s, so a Retry-After of 45s waits 30s, and a
                // Retry-After given as a date has no Delta and uses the linear schedule.
                var wait = retry ?? TimeSpan.FromSeconds(2 * (attempt + 1));
                if (wait > TimeSpan.FromSeconds(30)) wait = TimeSpan.FromSeconds(30);
                await Task.Delay(wait, ct).ConfigureAwait(false);
                continue;
            }

            // This is reached for non-transient statuses, for non-GET methods, or once retries run
            // out; the response is already disposed here and only its status is used.
            throw new BridgeException(resp.StatusCode, code, msg, rid, retry);
        }
    }
}
