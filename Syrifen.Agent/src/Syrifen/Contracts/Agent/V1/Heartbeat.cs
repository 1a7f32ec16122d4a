/*
 * Defines the JSON contract between agent and console for heartbeats, jobs and log batches. The
 * agent posts a HeartbeatRequest and reads the HeartbeatResponse, whose flags tell it what to do
 * next, such as fetching jobs or configuration. The types hold data only; strings start as empty
 * strings, and nullable members are values a sender may leave out.
 */
namespace Syrifen.Contracts.Agent.V1;

/// <summary>POST v1/agent/heartbeat.</summary>
public sealed class HeartbeatRequest
{
    public DateTime AgentTimeUtc { get; set; }
    public string AgentVersion { get; set; } = "";
    public string Hostname { get; set; } = "";
    /// <summary>
    /// ConsoleState keeps this on the agent's record, so the console can tell which configuration
    /// the agent last applied.
    /// </summary>
    public string? AppliedConfigHash { get; set; }
    public int BeatIntervalSeconds { get; set; }
    public long UptimeSeconds { get; set; }
    public int OutboxItems { get; set; }
    public long OutboxBytes { get; set; }
    public decimal? CpuPercent { get; set; }
    public decimal? RamPercent { get; set; }
    public long? AvailableMemoryBytes { get; set; }
    public decimal? DiskPercentMax { get; set; }
    /// <summary>The letter of the drive DiskPercentMax belongs to.</summary>
    public string? DiskPercentDrive { get; set; }
    public int? LatencyMs { get; set; }
    public bool? PingReachable { get; set; }
    public UpdateStatusReport? Update { get; set; }
    public string Flavor { get; set; } = "";
    public string OsVersion { get; set; } = "";
    public int PendingIncidents { get; set; }
    public AgentFootprint? Footprint { get; set; }
}

/// <summary>The agent's own resource use.</summary>
public sealed class AgentFootprint
{
    public long PrivateBytes { get; set; }
    public long WorkingSetBytes { get; set; }
    public int Handles { get; set; }
    public int Threads { get; set; }
}

public sealed class HeartbeatResponse
{
    public DateTime ServerTimeUtc { get; set; }
    public int IngestPaceSeconds { get; set; }
    public bool Quarantined { get; set; }
    public bool Paused { get; set; }
    public DateTime? PausedUntilUtc { get; set; }
    public string? PauseReason { get; set; }
    /// <summary>The hash of the console's current configuration; a different one means fetch it.</summary>
    public string? ConfigHash { get; set; }
    /// <summary>
    /// True while the agent's job queue is not empty; a GET of v1/agent/jobs hands over the queue
    /// and empties it.
    /// </summary>
    public bool JobsPending { get; set; }
    /// <summary>
    /// The time the live window opened plus the live entry's seconds; null when no window is open.
    /// </summary>
    public DateTime? LiveUntilUtc { get; set; }
    public int LiveIntervalSeconds { get; set; }
    public bool UpdateAvailable { get; set; }
    public int? UpdateSpreadSeconds { get; set; }
    /// <summary>
    /// True while the agent has made fewer key rotations than the console's RotateKey count asks
    /// for.
    /// </summary>
    public bool RotateKey { get; set; }
    /// <summary>
    /// ConsoleState hands out each RequestId once, and sends none while the agent is paused or
    /// quarantined.
    /// </summary>
    public EventLogRequest? EventLog { get; set; }
}

/// <summary>An item of GET v1/agent/jobs.</summary>
public sealed class AgentJob
{
    public Guid JobId { get; set; }
    /// <summary>inventory.refresh, runtime.refresh, ping.now or agent.update-check.</summary>
    public string JobType { get; set; } = "";
}

/// <summary>POST v1/agent/jobs/result.</summary>
public sealed class AgentJobResult
{
    public Guid JobId { get; set; }
    public DateTime StartedUtc { get; set; }
    public DateTime EndedUtc { get; set; }
    /// <summary>"Completed" or "Rejected".</summary>
    public string Status { get; set; } = "";
    public string? Output { get; set; }
    public string? Error { get; set; }
}

/// <summary>POST v1/agent/logs: the agent's warnings and errors since the last batch.</summary>
public sealed class LogBatch
{
    /// <summary>
    /// Starts empty, so a new batch never has a null list.
    /// </summary>
    public List<LogEntry> Entries { get; set; } = new();
    /// <summary>Entries lost because the buffer was full.</summary>
    public int Dropped { get; set; }
}

public sealed class LogEntry
{
    public DateTime TimeUtc { get; set; }
    public string Level { get; set; } = "";
    public string Category { get; set; } = "";
    public string Message { get; set; } = "";
    public string? Exception { get; set; }
}
