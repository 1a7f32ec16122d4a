namespace Syrifen.Contracts.Agent.V1;

/// <summary>POST v1/agent/enroll.</summary>
public sealed class EnrollRequest
{
    public string EnrollmentToken { get; set; } = "";
    public string Hostname { get; set; } = "";
    public string Fingerprint { get; set; } = "";
    public string AgentVersion { get; set; } = "";
    public string OsName { get; set; } = "";
    public string Domain { get; set; } = "";
    /// <summary>The identity held before, so the console can keep the same record.</summary>
    public Guid? PreviousAgentId { get; set; }
    public string? PreviousKey { get; set; }
}

/// <summary>The answer to an enrolment or a key rotation.</summary>
public sealed class EnrollReply
{
    public Guid AgentId { get; set; }
    public string? AgentKey { get; set; }
}
