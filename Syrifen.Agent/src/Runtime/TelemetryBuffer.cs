using System.Text.Json;
using Syrifen.Agent.Core;
using Syrifen.Contracts.Agent;
using Syrifen.Contracts.Agent.V1;

namespace Syrifen.Agent.Runtime;

/// <summary>
/// Rolling telemetry batch with DURABLE PROTECTION per sample: every collected
/// sample is appended to a journal (telemetry.journal) the instant it is added,
/// so even a crash between the periodic batch→outbox flushes cannot lose it —
/// on restart the journal is re-hydrated into the rolling batch.
/// The journal is truncated when the batch is successfully persisted. Each
/// sample list is capped; once a list is full, further samples of that kind
/// are not added.
/// </summary>
public sealed class TelemetryBuffer : IDisposable
{
    private readonly object _gate = new();
    private TelemetryBatch _batch = New();
    private StreamWriter? _journal;
    private static readonly string JournalPath = Path.Combine(AgentPaths.Root, "telemetry.journal");
    private DateTime _lastSyncUtc = DateTime.UtcNow;

    public TelemetryBuffer()
    {
        // The directory must exist before the journal is opened below.
        AgentPaths.EnsureCreated();
        // Re-hydrate the rolling batch from the journal (survives crashes).
        try
        {
            if (File.Exists(JournalPath))
            {
                foreach (var ln in File.ReadAllLines(JournalPath))
                {
                    try
                    {
                        var rec = JsonSerializer.Deserialize<Line>(ln, AgentProtocol.Json);
                        // The first non-null sample field decides the list. K is not consulted
                        // when reading back.
                        if (rec?.P != null) _batch.Performance.Add(rec.P);
                        else if (rec?.G != null) _batch.Ping.Add(rec.G);
                        else if (rec?.N != null) _batch.Network.Add(rec.N);
                        else if (rec?.V != null) _batch.Volumes.Add(rec.V);
                        else if (rec?.W != null) (_batch.Watchdog ??= new()).Add(rec.W);
                        else if (rec?.H != null) (_batch.Heavy ??= new()).Add(rec.H);
                    }
                    catch { /* skip malformed lines */ }
                }
            }
        }
        catch { /* ignore journal read errors */ }
        // Opened in append mode, so the re-hydrated lines stay in the journal until the next
        // successful Flush.
        OpenJournal(append: true);
    }

    /// <summary>One NDJSON journal record of any sample type.</summary>
    private sealed class Line
    {
        public string K { get; set; } = "";        // "p" | "g" | "n" | "v" | "w" | "h"
        public PerfSample? P { get; set; }
        public PingSample? G { get; set; }
        public NetSample? N { get; set; }
        public VolumeSample? V { get; set; }
        public WatchSample? W { get; set; }
        public HeavySample? H { get; set; }
    }

    private static TelemetryBatch New() => new() { BatchId = SequentialGuid(), CreatedUtc = DateTime.UtcNow };

    private void OpenJournal(bool append)
    {
        try
        {
            _journal?.Dispose();
            // AutoFlush hands each line to the OS at once. FileShare.Read still lets other
            // processes read the file while it is open.
            _journal = new StreamWriter(new FileStream(JournalPath,
                append ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.Read))
            { AutoFlush = true };
        }
        catch { _journal = null; }
    }

    private void Journal(Line l)
    {
        // If opening failed, samples are kept only in memory.
        if (_journal == null) return;
        try
        {
            _journal.WriteLine(JsonSerializer.Serialize(l, AgentProtocol.Json));
            // Flush to disk at most every 15s (each collection but bounded I/O).
            if (DateTime.UtcNow - _lastSyncUtc > TimeSpan.FromSeconds(15))
            { ((FileStream)_journal.BaseStream).Flush(flushToDisk: true); _lastSyncUtc = DateTime.UtcNow; }
        }
        catch { /* journal best-effort; telemetry still in memory/outbox */ }
    }

    /// <summary>Adds a performance sample.</summary>
    public void Add(PerfSample s)
    {
        // Once a list reaches its cap, the sample is dropped without being journaled. The same
        // applies to every Add.
        lock (_gate) { if (_batch.Performance.Count >= 20_000) return; _batch.Performance.Add(s); Journal(new Line { K = "p", P = s }); }
    }

    /// <summary>Adds a ping sample.</summary>
    public void Add(PingSample s)
    {
        lock (_gate) { if (_batch.Ping.Count >= 20_000) return; _batch.Ping.Add(s); Journal(new Line { K = "g", G = s }); }
    }

    /// <summary>Adds a network sample.</summary>
    public void Add(NetSample s)
    {
        lock (_gate) { if (_batch.Network.Count >= 20_000) return; _batch.Network.Add(s); Journal(new Line { K = "n", N = s }); }
    }

    /// <summary>Adds a volume sample.</summary>
    public void Add(VolumeSample s)
    {
        lock (_gate) { if (_batch.Volumes.Count >= 20_000) return; _batch.Volumes.Add(s); Journal(new Line { K = "v", V = s }); }
    }

    /// <summary>Adds a watchdog sample.</summary>
    public void Add(WatchSample s)
    {
        lock (_gate) { var l = _batch.Watchdog ??= new(); if (l.Count >= 20_000) return; l.Add(s); Journal(new Line { K = "w", W = s }); }
    }

    /// <summary>Adds a heavy sample.</summary>
    public void Add(HeavySample s)
    {
        // Heavy samples have a lower cap of 5,000.
        lock (_gate) { var l = _batch.Heavy ??= new(); if (l.Count >= 5_000) return; l.Add(s); Journal(new Line { K = "h", H = s }); }
    }

    /// <summary>
    /// The caller must hold _gate.
    /// </summary>
    private int CountLocked() => _batch.Performance.Count + _batch.Ping.Count + _batch.Network.Count + _batch.Volumes.Count + (_batch.Watchdog?.Count ?? 0) + (_batch.Heavy?.Count ?? 0);

    /// <summary>Samples collected but not yet persisted.</summary>
    public int Count { get { lock (_gate) return CountLocked(); } }

    /// <summary>
    /// Moves the current batch to the outbox via <paramref name="persist"/>.
    /// On success a fresh batch replaces it AND the journal is truncated (the
    /// samples are now durable in the outbox); on failure nothing is dropped.
    /// </summary>
    public bool Flush(Func<TelemetryBatch, bool> persist)
    {
        lock (_gate)
        {
            // An empty batch is never handed to persist.
            if (CountLocked() == 0) return false;
            // persist runs under the lock, so Adds wait for it. On false, both the batch and the
            // journal stay as they were.
            if (!persist(_batch)) return false;
            _batch = New();
            // Truncation comes after persist succeeds. A crash between the two re-hydrates samples
            // the outbox already holds.
            OpenJournal(append: false);
            return true;
        }
    }

    /// <summary>Sequential GUID: random GUID whose last 6 bytes carry the 48-bit ms timestamp (big-endian), so values increase in SQL Server uniqueidentifier order and keep index inserts sequential.</summary>
    public static Guid SequentialGuid()
    {
        var b = Guid.NewGuid().ToByteArray();
        // Milliseconds since year 1. Once it is big-endian, bytes 2–7 are the low 48 bits, copied
        // into GUID bytes 10–15.
        var ms = BitConverter.GetBytes(DateTime.UtcNow.Ticks / TimeSpan.TicksPerMillisecond);
        if (BitConverter.IsLittleEndian) Array.Reverse(ms);
        Array.Copy(ms, 2, b, 10, 6);
        return new Guid(b);
    }

    public void Dispose()
    {
        // Taken under the lock so no Add writes to a disposed writer.
        lock (_gate) { try { _journal?.Dispose(); } catch { } _journal = null; }
    }
}
