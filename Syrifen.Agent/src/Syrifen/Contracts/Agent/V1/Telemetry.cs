/*
 * Wire shapes for the periodic telemetry upload. A TelemetryBatch, tagged with a Guid and creation
 * time, bundles performance, ping, network and volume samples, plus watchdog and heavy-use samples
 * that stay null unless filled. Each sample carries its own timestamp T, so one batch can hold
 * readings from many sampling times.
 */
namespace Syrifen.Contracts.Agent.V1;

/// <summary>POST v1/agent/telemetry: the samples gathered since the last batch.</summary>
public sealed class TelemetryBatch
{
    public Guid BatchId { get; set; }
    public DateTime CreatedUtc { get; set; }
    /// <summary>
    /// These four lists start empty and are never null by default; Watchdog and Heavy start null.
    /// </summary>
    public List<PerfSample> Performance { get; set; } = new();
    public List<PingSample> Ping { get; set; } = new();
    public List<NetSample> Network { get; set; } = new();
    public List<VolumeSample> Volumes { get; set; } = new();
    /// <summary>Null unless the watchdog sent something.</summary>
    public List<WatchSample>? Watchdog { get; set; }
    public List<HeavySample>? Heavy { get; set; }
}

public sealed class PerfSample
{
    public DateTime T { get; set; }
    public decimal Cpu { get; set; }
    public decimal Ram { get; set; }
    /// <summary>
    /// Optional, unlike the Cpu and Ram figures beside it.
    /// </summary>
    public long? AvailBytes { get; set; }
}

public sealed class PingSample
{
    public DateTime T { get; set; }
    public string Target { get; set; } = "";
    public bool Ok { get; set; }
    /// <summary>
    /// Nullable, so a sample can record Ok without a time.
    /// </summary>
    public int? Ms { get; set; }
}

public sealed class NetSample
{
    public DateTime T { get; set; }
    public string Iface { get; set; } = "";
    public long RxBps { get; set; }
    public long TxBps { get; set; }
    /// <summary>
    /// Cumulative byte counts travel beside the per-second rates.
    /// </summary>
    public long RxBytes { get; set; }
    public long TxBytes { get; set; }
    public int Secs { get; set; }
}

public sealed class VolumeSample
{
    public DateTime T { get; set; }
    public string Drive { get; set; } = "";
    public long Total { get; set; }
    public long Free { get; set; }
}

/// <summary>One watched executable over one pulse (all its instances together).</summary>
public sealed class WatchSample
{
    public DateTime T { get; set; }
    public string Exe { get; set; } = "";
    public int Secs { get; set; }
    public int Inst { get; set; }
    public decimal Cpu { get; set; }
    public long Ram { get; set; }
    public long Priv { get; set; }
    public int Threads { get; set; }
    public int Handles { get; set; }
    /// <summary>
    /// One string for all process ids rather than a list.
    /// </summary>
    public string Pids { get; set; } = "";
    public string? Path { get; set; }
    public bool Partial { get; set; }
    public DateTime? Started { get; set; }
    public string? Parent { get; set; }
    /// <summary>
    /// Owner always has a value, empty by default, while Svc and Startup are optional.
    /// </summary>
    public string Owner { get; set; } = "";
    public string? Svc { get; set; }
    public string? Startup { get; set; }
}

/// <summary>A spell of heavy CPU or memory use by one executable.</summary>
public sealed class HeavySample
{
    public DateTime T { get; set; }
    public string Exe { get; set; } = "";
    public string? Desc { get; set; }
    public int Inst { get; set; }
    public decimal Cpu { get; set; }
    /// <summary>
    /// Peak is a second CPU figure kept beside Cpu for the same spell.
    /// </summary>
    public decimal Peak { get; set; }
    public long Ram { get; set; }
    public int Mins { get; set; }
    public bool Partial { get; set; }
}
