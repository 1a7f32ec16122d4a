namespace Syrifen.Contracts.Agent.V1;

/// <summary>POST v1/agent/activity: port and sign-in activity since the last batch.</summary>
public sealed class ActivityBatch
{
    public DateTime CollectedUtc { get; set; }
    public List<PortEvent> Ports { get; set; } = new();
    public List<PortUsage> Usage { get; set; } = new();
    public List<SignInEvent> SignIns { get; set; } = new();
}

public sealed class PortEvent
{
    public DateTime TimeUtc { get; set; }
    /// <summary>opened, seen, owner or closed (ActivityLimits).</summary>
    public string Kind { get; set; } = "";
    public string Protocol { get; set; } = "";
    public int Port { get; set; }
    public string BindAddress { get; set; } = "";
    public string? ProcessName { get; set; }
    public string? ProcessPath { get; set; }
    public string? PreviousProcess { get; set; }
    public bool IsExposed { get; set; }
}

/// <summary>One listening port over one hour.</summary>
public sealed class PortUsage
{
    public DateTime HourUtc { get; set; }
    public string Protocol { get; set; } = "";
    public int Port { get; set; }
    public string? ProcessName { get; set; }
    public int MinutesOpen { get; set; }
    public int MinutesInUse { get; set; }
    public int PeakConnections { get; set; }
    public int DistinctClients { get; set; }
    /// <summary>"address:count", busiest first.</summary>
    public List<string> TopClients { get; set; } = new();
}

public sealed class SignInEvent
{
    public DateTime TimeUtc { get; set; }
    /// <summary>signin, signout, disconnect, reconnect or failed (ActivityLimits).</summary>
    public string Kind { get; set; } = "";
    /// <summary>console, rdp, network or other.</summary>
    public string Via { get; set; } = "";
    public string? UserName { get; set; }
    public string? Domain { get; set; }
    public int? SessionId { get; set; }
    public string? ClientAddress { get; set; }
    public string? ClientName { get; set; }
    public int? Port { get; set; }
    /// <summary>The log it came from: rdp or security.</summary>
    public string Source { get; set; } = "";
    public long? RecordId { get; set; }
    public int? LogonType { get; set; }
    public string? Reason { get; set; }
    /// <summary>Repeats folded into this row.</summary>
    public int Count { get; set; }
}
