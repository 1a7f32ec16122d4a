/*
 * Wire shapes for reporting security incidents: an IncidentBatch carries SecurityIncident records,
 * each with a kind, a severity, text and evidence JSON.
 */
namespace Syrifen.Contracts.Agent.V1;

/// <summary>
/// Only two levels exist; a default-constructed incident is High, the first member.
/// </summary>
public enum Severity
{
    High,
    Critical
}

/// <summary>POST v1/agent/incidents.</summary>
public sealed class IncidentBatch
{
    public List<SecurityIncident> Incidents { get; set; } = new();
}

public sealed class SecurityIncident
{
    public Guid IncidentId { get; set; }
    /// <summary>E.g. AgentTerminated, AgentStopped, AgentUninstalled.</summary>
    public string Kind { get; set; } = "";
    public Severity Severity { get; set; }
    public string Title { get; set; } = "";
    public string Detail { get; set; } = "";
    public string EvidenceJson { get; set; } = "";
    public DateTime DetectedUtc { get; set; }
}
