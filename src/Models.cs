using System.Text.Json.Serialization;

namespace Jalnonia.Bridge;

/// <summary>Konvert zərfi: {"success":true,"data":...} / {"success":false,"error":{...}}</summary>
internal sealed class Envelope<T>
{
    [JsonPropertyName("success")] public bool Success { get; set; }
    /// <summary>
    /// Left null when "data" is absent; SendAsync passes that through as default.
    /// </summary>
    [JsonPropertyName("data")] public T? Data { get; set; }
    /// <summary>
    /// This is read only for non-success statuses; an error field on a 2xx response is ignored.
    /// </summary>
    [JsonPropertyName("error")] public ErrorBody? Error { get; set; }
}
internal sealed class ErrorBody
{
    [JsonPropertyName("code")] public string? Code { get; set; }
    [JsonPropertyName("message")] public string? Message { get; set; }
}

/// <summary>
/// Properties bind by camelCase through the shared Web serializer settings, e.g. "serverTime".
/// </summary>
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
    /// <summary>
    /// A duration in seconds.
    /// </summary>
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
    public string? From { get; set; }
    public string? To { get; set; }
    public OrderRef? Order { get; set; }
}
