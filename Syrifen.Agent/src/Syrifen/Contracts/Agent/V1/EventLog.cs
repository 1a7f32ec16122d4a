namespace Syrifen.Contracts.Agent.V1;

/// <summary>
/// An operator's request to read a Windows event log, carried by the heartbeat answer or a live
/// acknowledgement.
/// </summary>
public sealed class EventLogRequest
{
    public long RequestId { get; set; }
    /// <summary>A key of EventLogLimits.Logs.</summary>
    public string? Log { get; set; }
    public string? Source { get; set; }
    public DateTime FromUtc { get; set; }
    public DateTime ToUtc { get; set; }
    public int MaxEvents { get; set; }
    public string? Text { get; set; }
    /// <summary>Bit mask of levels: 1 critical, 2 error, 4 warning, 8 information.</summary>
    public int Levels { get; set; }
    public int? EventId { get; set; }
}

/// <summary>POST v1/agent/eventlog.</summary>
public sealed class EventLogResult
{
    public long RequestId { get; set; }
    public DateTime CollectedUtc { get; set; }
    public int ElapsedMs { get; set; }
    public List<EventLogEntry> Events { get; set; } = new();
    public int Scanned { get; set; }
    public bool Ok { get; set; }
    public string? Error { get; set; }
    /// <summary>A cap stopped the read early.</summary>
    public bool Truncated { get; set; }
}

public sealed class EventLogEntry
{
    public DateTime TimeUtc { get; set; }
    public int Level { get; set; }
    public string LevelName { get; set; } = "";
    public int EventId { get; set; }
    public string? Source { get; set; }
    public string? Task { get; set; }
    public long? RecordId { get; set; }
    public string? Message { get; set; }
}
