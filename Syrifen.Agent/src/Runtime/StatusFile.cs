/*
 * Keeps the agent's current state in memory and, on each Set call, writes a camel-cased JSON
 * snapshot of it with the outbox backlog to the status file. The heartbeat, upload and agent-id
 * setters write no file, so their values reach the file only at the next Set. The lock serializes
 * snapshots so concurrent Set calls cannot interleave.
 */
using System.Text.Json;
using Syrifen.Agent.Core;

namespace Syrifen.Agent.Runtime;

/// <summary>
/// Atomically written local status snapshot (<c>status.json</c>) that the
/// local tray reads to show agent / sync / buffer status.
/// </summary>
public sealed class StatusFile
{
    private readonly object _gate = new();
    public string State { get; private set; } = "starting";
    public string? Detail { get; private set; }
    public DateTime? LastHeartbeatUtc { get; set; }
    public DateTime? LastUploadUtc { get; set; }
    public Guid? AgentId { get; set; }

    public void Set(string state, string? detail = null, Outbox? outbox = null)
    {
        lock (_gate)
        {
            State = state;
            Detail = detail;
            // With no outbox passed, pending batches and bytes are reported as zero.
            var (pendingBatches, pendingBytes) = outbox?.Stats() ?? (0, 0L);
            var snapshot = new
            {
                State = state,
                Detail = detail,
                Version = AgentInfo.Version,
                AgentId,
                LastHeartbeatUtc,
                LastUploadUtc,
                PendingBatches = pendingBatches,
                PendingBytes = pendingBytes,
                DataSafe = false,
                UpdatedUtc = DateTime.UtcNow
            };
            var bytes = JsonSerializer.SerializeToUtf8Bytes(snapshot, new JsonSerializerOptions { WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase });
            // A failed write is swallowed, yet State and Detail keep their new values in memory.
            try { AgentPaths.WriteAtomic(AgentPaths.StatusFile, bytes); } catch { /* non-critical */ }
        }
    }
}
