/*
 * Wire shapes for the live view. The agent posts a LiveSnapshot frame and reads back a LiveAck
 * giving how many more seconds to stream and at what interval, optionally with an EventLogRequest.
 * A frame nests CPU and memory detail, per-disk, per-NIC and per-GPU figures, process and user
 * rows, and a History of LivePoint values for charts. Ports and Sql reuse the inventory's
 * ListenerInv and SqlInstanceInv shapes.
 */
namespace Syrifen.Contracts.Agent.V1;

/// <summary>POST v1/agent/live: one frame of the live view an operator is watching.</summary>
public sealed class LiveSnapshot
{
    public long Seq { get; set; }
    public DateTime CollectedUtc { get; set; }
    /// <summary>
    /// The interval the frame was sampled at, carried beside Seq and CollectedUtc.
    /// </summary>
    public int IntervalSeconds { get; set; }
    public long UptimeSeconds { get; set; }
    public string AgentVersion { get; set; } = "";
    /// <summary>Recent points for the charts.</summary>
    public List<LivePoint> History { get; set; } = new();
    /// <summary>
    /// Cpu and Memory start as new objects so they are never null, unlike Ports, Sql and Notes,
    /// which stay null unless set.
    /// </summary>
    public LiveCpu Cpu { get; set; } = new();
    public LiveMemory Memory { get; set; } = new();
    /// <summary>
    /// Same shapes as the inventory sections, so one listener or SQL record type serves both
    /// uploads.
    /// </summary>
    public List<ListenerInv>? Ports { get; set; }
    public List<SqlInstanceInv>? Sql { get; set; }
    public List<LiveDisk> Disks { get; set; } = new();
    public List<LiveNic> Nics { get; set; } = new();
    public List<LiveGpu> Gpus { get; set; } = new();
    public List<string>? Notes { get; set; }
    public int ProcessCount { get; set; }
    public List<LiveProc> Processes { get; set; } = new();
    public List<LiveUser> Users { get; set; } = new();
}

/// <summary>The answer to a live frame: how much longer to stream, and how often.</summary>
public sealed class LiveAck
{
    /// <summary>
    /// ContinueSeconds and IntervalSeconds both default to 0 when the answer leaves them out.
    /// </summary>
    public int ContinueSeconds { get; set; }
    public int IntervalSeconds { get; set; }
    /// <summary>
    /// Null when the ack carries no event-log request.
    /// </summary>
    public EventLogRequest? EventLog { get; set; }
}

public sealed class LivePoint
{
    /// <summary>
    /// T, Cpu, Mem, Rx and Tx become the JSON field names of every history point; renaming them
    /// changes the serialized form.
    /// </summary>
    public DateTime T { get; set; }
    public decimal Cpu { get; set; }
    public decimal Mem { get; set; }
    public long Rx { get; set; }
    public long Tx { get; set; }
}

public sealed class LiveCpu
{
    public string? Name { get; set; }
    public int? BaseMhz { get; set; }
    /// <summary>
    /// BaseMhz and SpeedMhz are both optional.
    /// </summary>
    public int? SpeedMhz { get; set; }
    public int Sockets { get; set; }
    public int Cores { get; set; }
    public int LogicalProcessors { get; set; }
    public long? L1Bytes { get; set; }
    public long? L2Bytes { get; set; }
    public long? L3Bytes { get; set; }
    /// <summary>
    /// Nullable so an unknown capability stays distinct from false.
    /// </summary>
    public bool? Virtualization { get; set; }
    public bool? Hypervisor { get; set; }
    /// <summary>
    /// Utilization is a decimal, unlike the integer counts around it.
    /// </summary>
    public decimal Utilization { get; set; }
    public int Processes { get; set; }
    public int Threads { get; set; }
    public int Handles { get; set; }
}

public sealed class LiveMemory
{
    /// <summary>
    /// Slot counts, speed and form factor may be absent; the byte figures below are always sent.
    /// </summary>
    public int? SlotsUsed { get; set; }
    public int? SlotsTotal { get; set; }
    public int? SpeedMhz { get; set; }
    public string? FormFactor { get; set; }
    public long TotalBytes { get; set; }
    public long AvailableBytes { get; set; }
    public long CommittedBytes { get; set; }
    public long CommitLimitBytes { get; set; }
    public long CachedBytes { get; set; }
    public long PagedPoolBytes { get; set; }
    public long NonPagedPoolBytes { get; set; }
    public decimal Utilization { get; set; }
}

public sealed class LiveDisk
{
    public string Name { get; set; } = "";
    public string? Model { get; set; }
    public string? MediaType { get; set; }
    public string? Bus { get; set; }
    public long? CapacityBytes { get; set; }
    public long ReadBps { get; set; }
    public long WriteBps { get; set; }
    /// <summary>
    /// Nullable so a disk without these counters still reports throughput.
    /// </summary>
    public decimal? ActivePercent { get; set; }
    public decimal? ResponseMs { get; set; }
}

public sealed class LiveGpu
{
    public string Name { get; set; } = "";
    public string? Driver { get; set; }
    public long? DedicatedBytes { get; set; }
    /// <summary>
    /// Usage figures are optional per GPU; Name is the only required field.
    /// </summary>
    public decimal? Utilization { get; set; }
    public long? DedicatedUsedBytes { get; set; }
    public long? SharedUsedBytes { get; set; }
}

public sealed class LiveNic
{
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public string Kind { get; set; } = "";
    public string? Ip { get; set; }
    /// <summary>
    /// LinkBps is nullable, while the receive and transmit rates are always present.
    /// </summary>
    public long? LinkBps { get; set; }
    public long RxBps { get; set; }
    public long TxBps { get; set; }
}

public sealed class LiveProc
{
    public int Pid { get; set; }
    public string Name { get; set; } = "";
    public int Session { get; set; }
    /// <summary>
    /// Nullable, so a process row can have no user name.
    /// </summary>
    public string? User { get; set; }
    public decimal Cpu { get; set; }
    public long Mem { get; set; }
    public long Io { get; set; }
    public int Threads { get; set; }
    public int Handles { get; set; }
    public string? Description { get; set; }
}

/// <summary>One signed-in user's session and what its processes use.</summary>
public sealed class LiveUser
{
    /// <summary>
    /// User may be null while Session, State and Type are always set.
    /// </summary>
    public string? User { get; set; }
    public int Session { get; set; }
    public string State { get; set; } = "";
    public string Type { get; set; } = "";
    public string? ClientName { get; set; }
    public int Processes { get; set; }
    public decimal Cpu { get; set; }
    public long Mem { get; set; }
}
