namespace Syrifen.Contracts.Agent.V1;

/// <summary>
/// Who did what on the machine, as EventAuditor reads it from the System and Application logs.
/// Queued as kind "aud" and posted to v1/agent/attribution.
/// </summary>
public sealed class AttributionBatch
{
    public DateTime CollectedUtc { get; set; }
    public List<AttributionRow> Rows { get; set; } = [];
}

public sealed class AttributionRow
{
    public DateTime TimeUtc { get; set; }
    /// <summary>shutdown, service-start-type, service-installed, product-installed or product-removed.</summary>
    public string Kind { get; set; } = string.Empty;
    /// <summary>The process, service or product the row is about.</summary>
    public string? Subject { get; set; }
    /// <summary>The account name when the record's SID resolves, else the SID.</summary>
    public string? User { get; set; }
    public string? Detail { get; set; }
    public string Log { get; set; } = string.Empty;
    public long? RecordId { get; set; }
}
