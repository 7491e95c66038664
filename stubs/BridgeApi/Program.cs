// Bridge API serverinin stand-in-i (əsl server deyil): BridgeClient-in etdiyi çağırışları yaddaşda
// cavablandırır. Kimliklər və sənədlər seed.json-dan yüklənir; əməkdaşlar və hadisələr boş başlayır.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Jalnonia.Bridge;

var app = WebApplication.CreateBuilder(args).Build();
var cfg = app.Configuration;
var seed = JsonSerializer.Deserialize<Seed>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "seed.json")), JsonSerializerOptions.Web)!;
var employees = new SortedDictionary<string, Employee>(StringComparer.Ordinal);
var changes = new List<Employee>();   // ardıcıllıq nömrəsi = indeks + 1
var events = new List<BridgeEvent>(); // id = indeks + 1
var keys = new Dictionary<string, long>();
var fetched = new Dictionary<string, string>();
var gate = new SemaphoreSlim(1);

app.Use(async (ctx, next) =>
{
    ctx.Response.Headers["X-Request-Id"] = Guid.NewGuid().ToString("N");
    if (ctx.Request.Headers["X-Api-Key"] != cfg["ApiKey"]) { await Err(401, "UNAUTHORIZED", "API açarı yanlışdır").ExecuteAsync(ctx); return; }
    await gate.WaitAsync();
    try { await next(ctx); } finally { gate.Release(); }
});

app.MapGet("/v1/ping", () => Ok(new PingResult
{
    Ok = true, Client = cfg["Client"] ?? "", Name = cfg["Name"] ?? "",
    Scopes = cfg.GetSection("Scopes").Get<List<string>>() ?? [], ServerTime = Now(),
}));

app.MapPost("/v1/identity", (FinRequest r) =>
{
    var id = seed.Identities.FirstOrDefault(i => i.Fin == r.Fin && (string.IsNullOrEmpty(r.DocumentSeries) || i.DocumentSeries == r.DocumentSeries));
    if (id is null) return NotFound();
    var hit = fetched.TryGetValue(id.Fin, out var at);
    if (!hit) fetched[id.Fin] = at = Now();
    id.Cache = new CacheInfo { State = hit ? "hit" : "miss", FetchedAt = at, TtlSec = cfg.GetValue<int>("TtlSec") };
    return Ok(id);
});

app.MapPut("/v1/kadr/employees", (Ingest r) =>
{
    var created = 0;
    foreach (var e in r.Items)
    {
        if (!employees.ContainsKey(e.Id)) created++;
        e.UpdatedAt = Now();
        employees[e.Id] = e;
        changes.Add(e);
        if (!r.Silent) AddEvent("employee.updated", e.Id, null);
    }
    return Ok(new IngestResult { Created = created, Updated = r.Items.Count - created });
});

app.MapGet("/v1/employees", (string? status, string? q, DateTimeOffset? updatedSince, int page = 1, int pageSize = 100) =>
{
    var found = employees.Values.Where(e => (status is null || e.Status == status)
        && (q is null || new[] { e.FirstName, e.LastName, e.Fin }.Any(s => s.Contains(q, StringComparison.OrdinalIgnoreCase)))
        && (updatedSince is null || DateTimeOffset.Parse(e.UpdatedAt!) >= updatedSince)).ToList();
    return Ok(new EmployeePage { Items = PageOf(found, page, pageSize), Total = found.Count });
});

app.MapGet("/v1/employees/{id}", (string id) => employees.TryGetValue(id, out var e) ? Ok(e) : NotFound());

app.MapGet("/v1/changes", (long after, int limit = 500) =>
{
    var items = changes.Skip((int)Math.Min(after, changes.Count)).Take(limit).ToList();
    return Ok(new ChangesPage { Items = items, Next = after + items.Count });
});

app.MapPost("/v1/docs/sessions", (FinRequest r) => string.IsNullOrWhiteSpace(r.Fin) ? Err(400, "BAD_REQUEST", "fin boşdur")
    : Ok(new SdkSession { Token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16)), ExpiresAt = DateTimeOffset.UtcNow.AddMinutes(10).ToString("o") }));

app.MapGet("/v1/docs/{id}", (string id, string? fin) => Doc(id, fin) is { } d ? Ok(d) : NotFound());

app.MapGet("/v1/docs/{id}/pdf", (string id, string? fin) => Doc(id, fin) is { } d ? Results.Bytes(Pdf(d), "application/pdf") : NotFound());

app.MapGet("/v1/docs", (string? fin, string? state, DateTimeOffset? since, int page = 1, int pageSize = 100) =>
{
    var found = seed.Documents.Where(d => (fin is null || d.Fin == fin) && (state is null || d.State == state)
        && (since is null || DateTimeOffset.Parse(d.CreatedAt) >= since)).ToList();
    return Ok(new DocPage { Items = PageOf(found, page, pageSize), Total = found.Count });
});

app.MapGet("/v1/events", (long after, string? topics, int limit = 100) =>
{
    var want = topics?.Split(',');
    var items = events.Where(e => e.Id > after && (want is null || want.Contains(e.Topic))).Take(limit).ToList();
    return Ok(new EventsPage { Items = items, Next = items.Count > 0 ? items[^1].Id : after });
});

app.MapPost("/v1/events", (Publish p) =>
{
    if (p.IdempotencyKey is { } k && keys.TryGetValue(k, out var first)) return Ok(new PublishResult { Id = first, Duplicate = true });
    var id = AddEvent(p.Topic, p.Subject, p.Data);
    if (p.IdempotencyKey is { } key) keys[key] = id;
    return Ok(new PublishResult { Id = id });
});

app.Run();

static string Now() => DateTimeOffset.UtcNow.ToString("o");
static IResult Ok(object data) => Results.Json(new { success = true, data });
static IResult Err(int status, string code, string message) => Results.Json(new { success = false, error = new { code, message } }, statusCode: status);
static IResult NotFound() => Err(404, "NOT_FOUND", "Tapılmadı");
static List<T> PageOf<T>(List<T> all, int page, int pageSize) => all.Skip((page - 1) * pageSize).Take(pageSize).ToList();

long AddEvent(string topic, string? subject, JsonElement? data)
{
    events.Add(new BridgeEvent { Id = events.Count + 1, Topic = topic, Subject = subject, Data = data, CreatedAt = Now() });
    return events.Count;
}

DocTransaction? Doc(string id, string? fin) => seed.Documents.FirstOrDefault(d => d.TransactionId == id && d.Fin == fin);

// Tranzaksiyanın sahələrindən bir səhifəlik minimal PDF (Helvetica, Latin-1).
static byte[] Pdf(DocTransaction d)
{
    static string Esc(string s) => s.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");
    string[] lines = [d.Title, "FIN: " + d.Fin, "State: " + d.State, "Signed: " + (d.SignedAt ?? "-")];
    var text = "BT /F1 12 Tf 16 TL 50 760 Td " + string.Join(" ", lines.Select(l => $"({Esc(l)}) '")) + " ET";
    string[] objs =
    [
        "<< /Type /Catalog /Pages 2 0 R >>",
        "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
        "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >>",
        "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
        $"<< /Length {text.Length} >>\nstream\n{text}\nendstream",
    ];
    var sb = new StringBuilder("%PDF-1.4\n");
    var offsets = new List<int>();
    for (var i = 0; i < objs.Length; i++) { offsets.Add(sb.Length); sb.Append($"{i + 1} 0 obj\n{objs[i]}\nendobj\n"); }
    var xref = sb.Length;
    sb.Append($"xref\n0 {objs.Length + 1}\n0000000000 65535 f \n");
    foreach (var o in offsets) sb.Append($"{o:D10} 00000 n \n");
    sb.Append($"trailer\n<< /Size {objs.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
    return Encoding.Latin1.GetBytes(sb.ToString());
}

record Seed(List<IdentityResult> Identities, List<DocTransaction> Documents);
record FinRequest(string? Fin, string? DocumentSeries);
record Ingest(List<Employee> Items, bool Silent);
record Publish(string Topic, string? Subject, string? IdempotencyKey, JsonElement? Data);
