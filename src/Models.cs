/*
 * Data shapes exchanged with the API. Envelope and ErrorBody describe the wrapper the client
 * expects around JSON responses and stay internal to it. The public classes are either payloads
 * found inside data or query objects the client turns into URL parameters. Their string defaults
 * mean a field the server omits deserializes as an empty string rather than null.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Jalnonia.Bridge;

/// <summary>Konvert zərfi: {"success":true,"data":...} / {"success":false,"error":{...}}</summary>
internal sealed class Envelope<T>
{
    /// <summary>
    /// These explicit names match what the Web serializer defaults would produce anyway.
    /// </summary>
    [JsonPropertyName("success")] public bool Success { get; set; }
    /// <summary>
    /// Being generic lets SendAsync deserialize the payload straight into the target type, while
    /// RawAsync reads errors using JsonElement.
    /// </summary>
    [JsonPropertyName("data")] public T? Data { get; set; }
    [JsonPropertyName("error")] public ErrorBody? Error { get; set; }
}
internal sealed class ErrorBody
{
    [JsonPropertyName("code")] public string? Code { get; set; }
    [JsonPropertyName("message")] public string? Message { get; set; }
}

public sealed class PingResult
{
    public bool Ok { get; set; }
    public string Client { get; set; } = "";
    public string Name { get; set; } = "";
    public List<string> Scopes { get; set; } = new();
    public string ServerTime { get; set; } = "";
}

public sealed class CacheInfo
{
    public string State { get; set; } = "";
    public string? FetchedAt { get; set; }
    public int TtlSec { get; set; }
}

public sealed class OrderRef
{
    public string Number { get; set; } = "";
    public string Date { get; set; } = "";
}
public sealed class Assignment
{
    public string AssignmentId { get; set; } = "";
    public bool Primary { get; set; }
    public string StructureCode { get; set; } = "";
    public string StructureName { get; set; } = "";
    public string PositionCode { get; set; } = "";
    public string PositionName { get; set; } = "";
    public string? Category { get; set; }
    public double? Fte { get; set; }
    /// <summary>
    /// Dates arrive as strings and are not parsed, so their format is whatever the server sends.
    /// </summary>
    public string? From { get; set; }
    public string? To { get; set; }
    public OrderRef? Order { get; set; }
}

public sealed class Employee
{
    public string Id { get; set; } = "";
    public string Fin { get; set; } = "";
    public string FirstName { get; set; } = "";
    public string LastName { get; set; } = "";
    public string? Patronymic { get; set; }
    public string Status { get; set; } = "";
    public string? UpdatedAt { get; set; }
    public List<Assignment> Assignments { get; set; } = new();
}
public sealed class EmployeeQuery
{
    public string? Status { get; set; }
    public string? Q { get; set; }
    /// <summary>
    /// This is serialized with the round-trip "o" format, which keeps the offset.
    /// </summary>
    public DateTimeOffset? UpdatedSince { get; set; }
    /// <summary>
    /// Pages are 1-based: GetAllEmployeesAsync starts at 1, and the defaults send page=1.
    /// </summary>
    public int Page { get; set; } = 1;
    public int PageSize { get; set; } = 100;
}
public sealed class EmployeePage
{
    public List<Employee> Items { get; set; } = new();
    public int Total { get; set; }
}
/// <summary>Kursordan sonra dəyişən əməkdaşlar; <c>Next</c> növbəti <c>after</c> üçündür.</summary>
public sealed class ChangesPage
{
    public List<Employee> Items { get; set; } = new();
    /// <summary>
    /// Pass this value as after in the next GetChangesAsync call to continue from where this page
    /// ended.
    /// </summary>
    public long Next { get; set; }
}
public sealed class IngestResult
{
    public int Created { get; set; }
    public int Updated { get; set; }
}

public sealed class IdentityResult
{
    public string Fin { get; set; } = "";
    public string FirstName { get; set; } = "";
    public string LastName { get; set; } = "";
    public string? Patronymic { get; set; }
    public string? BirthDate { get; set; }
    public string? DocumentSeries { get; set; }
    public CacheInfo? Cache { get; set; }
}

public sealed class SdkSession
{
    /// <summary>
    /// The session-token endpoint relays this unchanged as session, and ExpiresAt as expiresAt.
    /// </summary>
    public string Token { get; set; } = "";
    public string ExpiresAt { get; set; } = "";
}
public sealed class DocTransaction
{
    public string TransactionId { get; set; } = "";
    public string Fin { get; set; } = "";
    public string State { get; set; } = "";
    public string Title { get; set; } = "";
    public string CreatedAt { get; set; } = "";
    public string? SignedAt { get; set; }
}
public sealed class DocQuery
{
    public string? Fin { get; set; }
    public string? State { get; set; }
    public DateTimeOffset? Since { get; set; }
    public int Page { get; set; } = 1;
    public int PageSize { get; set; } = 100;
}
public sealed class DocPage
{
    public List<DocTransaction> Items { get; set; } = new();
    public int Total { get; set; }
}

public sealed class BridgeEvent
{
    public long Id { get; set; }
    public string Topic { get; set; } = "";
    public string? Subject { get; set; }
    /// <summary>
    /// The payload is kept as a raw JsonElement so a handler can deserialize each topic's data into
    /// its own type, and it is nullable so a missing data field stays null.
    /// </summary>
    public JsonElement? Data { get; set; }
    public string CreatedAt { get; set; } = "";
}
public sealed class EventsPage
{
    public List<BridgeEvent> Items { get; set; } = new();
    /// <summary>
    /// This works as the cursor for the next GetEventsAsync after value, in the same way as
    /// ChangesPage.Next.
    /// </summary>
    public long Next { get; set; }
}
/// <summary><c>Duplicate</c>: idempotentlik açarı əvvəl görülüb, ilk hadisənin id-si qaytarılıb.</summary>
public sealed class PublishResult
{
    public long Id { get; set; }
    public bool Duplicate { get; set; }
}
