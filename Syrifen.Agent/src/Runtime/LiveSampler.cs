using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Syrifen.Agent.Collect;
using Syrifen.Agent.Core;
using Syrifen.Contracts.Agent.V1;
using Microsoft.Extensions.Logging;
using System.Runtime.InteropServices;

namespace Syrifen.Agent.Runtime;

/// <summary>
/// Builds the once-a-second live frame. Two speeds, on purpose: static facts (CPU name, clock,
/// cache, RAM speed, disk model …) are read ONCE and cached; only the moving numbers
/// (percentages, bytes, processes) are re-read each second.
/// </summary>
internal sealed class LiveSampler : IDisposable
{
    // Win32 GetSystemTimes is the *idle* figure; this kit is positive load, so idle is inverted.
    private readonly ILogger _log;
    private ulong _idle, _kernel, _user;
    private decimal _cpuNow;
    private readonly List<LivePoint> _history = new();
    private readonly List<string> _notes = new();

    private long _nicPrevTicks;
    private Dictionary<string, (long rx, long tx)> _nicPrev = new();
    private Dictionary<string, (long rx, long tx)> _nicRate = new();
    private List<NetworkInterface> _nics = new();
    private DateTime _nicsReadUtc = DateTime.MinValue;

    private long _procPrevTicks;
    private Dictionary<(int pid, long createTime), (long cpuTime, long io)> _procPrev = new();
    private readonly int _logical = Math.Max(1, Environment.ProcessorCount);

    /// <summary>
    /// Disk activity is WMI, and WMI is the slow road: on a busy server the PhysicalDisk counter
    /// class can take seconds to enumerate. A read slower than 2.5 s switches disk activity off
    /// for the rest of the session.
    /// </summary>
    private const string DiskQuery = "SELECT * FROM Win32_PerfRawData_PerfDisk_PhysicalDisk";
    private Dictionary<string, ulong[]>? _diskPrev;
    private bool _diskOff;

    /// <summary>
    /// GPU utilisation is an engine counter, and the engine-type shape is WDDM 2.x.
    /// A card with no engine counters still gets its name, driver, and memory.
    /// </summary>
    private Dictionary<string, (ulong util, ulong ts)>? _gpuPrev;
    private List<LiveGpu> _gpuLast = new();
    private bool _gpuOff;

    /// <summary>SQL is the one block here that is not live counters at all — it is an inventory.</summary>
    private readonly SqlProbe _sql = new();
    private List<SqlInstanceInv>? _sqlLast;
    private int _frames;

    /// <summary>Static facts — read once and cached for the session.</summary>
    private LiveCpu? _cpuStatic;
    private LiveMemory? _memStatic;
    private Dictionary<int, (string? model, string? media, string? bus, long? size)>? _diskStatic;
    private List<(string name, string? driver, long? ded)>? _gpuStatic;

    private static readonly TimeSpan FastWmi = TimeSpan.FromSeconds(4);
    private static readonly TimeSpan SlowWmi = TimeSpan.FromSeconds(20);

    public LiveSampler(ILogger log) => _log = log;

    /// <summary>
    /// The first read of every counter source, so that the second frame is a delta, not a cliff.
    /// The static facts are read here too, so their slow queries are paid before the first frame.
    /// </summary>
    public void Prime()
    {
        ReadCpu(out _idle, out _kernel, out _user);
        _procPrevTicks = Stopwatch.GetTimestamp();
        var p = NativeSystem.Processes();
        // Without a process table the previous map stays empty, so the first frame shows zero CPU
        // and I/O.
        if (p is not null) _procPrev = ProcKeys(p);
        ReadNics(prime: true);
        try { _diskPrev = DiskRaw(); }
        catch
        {
            // A failed first read switches disk activity off for the whole session, and later
            // frames send an empty disk list.
            _diskOff = true;
        }
        CpuStatic();
        // Passing null only fills the static memory cache; no live figures are read.
        MemoryFrame(null);
        DiskStatic();
    }

    /// <summary>Once-a-second sample: CPU, memory, and NIC rates folded into the 60-point history.</summary>
    public void Second()
    {
        ReadCpu(out var idle, out var kernel, out var user);
        // GetSystemTimes counts idle time inside kernel time, so kernel+user is all elapsed CPU
        // time and busy time is that minus idle. For example, kernel +8,000,000 (of which idle is
        // +6,000,000) and user +2,000,000 give sys 10,000,000 and busy 4,000,000, which is 40.0%.
        var sys = (kernel - _kernel) + (user - _user);
        // A zero interval keeps the previous reading instead of dividing by zero.
        if (sys > 0)
            _cpuNow = (decimal)Math.Round(Compat.Clamp((double)(sys - (idle - _idle)) / sys * 100.0, 0, 100), 1);
        _idle = idle; _kernel = kernel; _user = user;

        var perf = NativeSystem.Performance();
        var mem = perf is not null && perf.PhysicalTotal > 0
            ? (decimal)Math.Round((perf.PhysicalTotal - perf.PhysicalAvailable) * 100.0 / perf.PhysicalTotal, 1) : 0;

        ReadNics(prime: false);
        long rx = 0, tx = 0;
        foreach (var r in _nicRate.Values) { rx += r.rx; tx += r.tx; }
        _history.Add(new LivePoint { T = DateTime.UtcNow, Cpu = _cpuNow, Mem = mem, Rx = rx, Tx = tx });
        // Sixty one-second points make the one-minute history; the oldest point goes first.
        if (_history.Count > 60) _history.RemoveAt(0);
    }

    // ── CPU ─────────────────────────────────────────────────────────────

    /// <summary>GetSystemTimes — elevation-safe and cheap.</summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetSystemTimes(out FILETIME idle, out FILETIME kernel, out FILETIME user);

    [StructLayout(LayoutKind.Sequential)]
    private struct FILETIME
    {
        public uint Low, High;
        public ulong Value => ((ulong)High << 32) | Low;
    }

    private static void ReadCpu(out ulong idle, out ulong kernel, out ulong user)
    {
        // A failed call reports zeros for all three times.
        if (GetSystemTimes(out var i, out var k, out var u))
        { idle = i.Value; kernel = k.Value; user = u.Value; }
        else idle = kernel = user = 0;
    }

    // ── NICs ────────────────────────────────────────────────────────────

    /// <summary>
    /// The adapter list only changes with plugging and wake, so it is read on its own slow
    /// clock. The per-second cost is then one GetIPStatistics per adapter, plus one enumeration
    /// every fifteen seconds. The rate reuses the interval measured here, because ticks are not
    /// reliably whole seconds.
    /// </summary>
    private void ReadNics(bool prime)
    {
        try
        {
            // _nicsReadUtc starts at MinValue, so the first call always enumerates.
            if (DateTime.UtcNow - _nicsReadUtc > TimeSpan.FromSeconds(15))
            {
                _nics = NetworkInterface.GetAllNetworkInterfaces().Where(n =>
                    n.OperationalStatus == OperationalStatus.Up &&
                    n.NetworkInterfaceType is not (NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel)).ToList();
                _nicsReadUtc = DateTime.UtcNow;
            }
            var now = Stopwatch.GetTimestamp();
            // On the priming call _nicPrevTicks is still 0, so dt is meaningless; the prime flag
            // keeps it from producing a rate.
            var dt = (double)(now - _nicPrevTicks) / Stopwatch.Frequency;
            var cur = new Dictionary<string, (long, long)>();
            var rate = new Dictionary<string, (long, long)>();
            foreach (var n in _nics)
            {
                try
                {
                    var s = n.GetIPStatistics();
                    cur[n.Id] = (s.BytesReceived, s.BytesSent);
                    // dt is in seconds. For example, 5,000,000 bytes received over 1.25 s is
                    // 4,000,000 B/s. Intervals under 0.2 s are skipped, and so are counters that
                    // went backwards, so no negative rate is produced.
                    if (!prime && dt > 0.2 && _nicPrev.TryGetValue(n.Id, out var prev) &&
                        s.BytesReceived >= prev.rx && s.BytesSent >= prev.tx)
                        rate[n.Id] = ((long)((s.BytesReceived - prev.rx) / dt), (long)((s.BytesSent - prev.tx) / dt));
                }
                catch
                {
                    // Benign race: NetworkInterface list churns between enumeration and stat read.
                }
            }
            _nicPrev = cur; _nicPrevTicks = now;
            // Priming leaves the rates alone. Otherwise the table is replaced, and an adapter
            // without a fresh rate reads as 0 in NicsFrame.
            if (!prime) _nicRate = rate;
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "Live: NIC read failed.");
        }
    }

    // ── frame ───────────────────────────────────────────────────────────

    public LiveSnapshot Frame(long seq, int interval)
    {
        _frames++;
        _notes.Clear();

        var snap = new LiveSnapshot
        {
            Seq = seq,
            CollectedUtc = DateTime.UtcNow,
            IntervalSeconds = interval,
            UptimeSeconds = Compat.TickCount64 / 1000,
            AgentVersion = AgentInfo.Version,
            History = new List<LivePoint>(_history),
        };

        var perf = NativeSystem.Performance();
        snap.Cpu = CpuStatic();
        snap.Cpu.Utilization = _cpuNow;
        Clock(snap.Cpu, NativeSystem.CpuClock());
        if (perf is not null)
        {
            snap.Cpu.Processes = perf.Processes;
            snap.Cpu.Threads = perf.Threads;
            snap.Cpu.Handles = perf.Handles;
        }

        snap.Memory = MemoryFrame(perf);

        var procs = NativeSystem.Processes();
        var sessions = SafeSessions();
        if (procs is not null) BuildProcesses(snap, procs, sessions);
        else _notes.Add("Process table unavailable on this pass.");

        try
        {
            var socks = Collectors.Sockets();
            snap.Ports = Collectors.BuildListeners(socks, Collectors.NameMap(procs, socks));
            // _frames is 1 on the first frame, so SQL is collected on frames 1, 4, 7 and so on,
            // and whenever nothing is cached yet. Other frames resend the last inventory.
            if (_sqlLast is null || _frames % 3 == 1)
                _sqlLast = _sql.Collect(socks, procs, _log);
            snap.Sql = _sqlLast;
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "Live: sockets unavailable.");
            _notes.Add("Port table unavailable on this pass.");
        }

        snap.Disks = Disks();
        snap.Nics = NicsFrame();
        // GPU utilisation is one of the pricier queries in the sampler (the WDDM engine-type
        // shape, one row per GPU engine), so it runs on odd frames only instead of riding along
        // on every frame.
        if (_frames % 2 == 1) _gpuLast = Gpus();
        snap.Gpus = _gpuLast;
        if (_notes.Count > 0) snap.Notes = new List<string>(_notes);
        return snap;
    }

    /// <summary>Frame's clocks from CpuClock's (rated, current) pair.</summary>
    internal static void Clock(LiveCpu cpu, (int? maxMhz, int? currentMhz) clock)
    {
        (var liveBase, cpu.SpeedMhz) = clock;
        // The live base clock only fills in when the cached read gave none; a cached value is
        // never overwritten.
        cpu.BaseMhz ??= liveBase;
    }

    private Dictionary<int, SessionRow> SafeSessions()
    {
        try { return Collectors.SessionTable(); }
        catch { return new(); }
    }

    // ── processes ───────────────────────────────────────────────────────

    private static Dictionary<(int pid, long createTime), (long cpuTime, long io)> ProcKeys(List<ProcRow> procs)
    {
        var m = new Dictionary<(int, long), (long, long)>(procs.Count);
        foreach (var p in procs) m[(p.Pid, p.CreateTime)] = (p.CpuTime, p.IoBytes);
        return m;
    }

    /// <summary>
    /// Keyed on (pid, create-time): a Windows PID is recycled the instant its process dies, so a
    /// PID alone turns a quick restart into a spurious multi-gigabyte read-rate spike.
    /// </summary>
    private void BuildProcesses(LiveSnapshot snap, List<ProcRow> procs, Dictionary<int, SessionRow> sessions)
    {
        var now = Stopwatch.GetTimestamp();
        // The 0.2 s floor stops a very short gap between frames from inflating rates.
        var elapsed = Math.Max(0.2, (double)(now - _procPrevTicks) / Stopwatch.Frequency);
        // CpuTime is treated as 100-ns ticks, so the budget is every core for the whole interval.
        // For example, 8 logical processors over 1 s is 80,000,000 ticks; a process that used
        // 20,000,000 shows 25.0%.
        var cpuBudget = elapsed * TimeSpan.TicksPerSecond * _logical; // CPU-time available across all cores

        var rows = new List<LiveProc>(procs.Count);
        foreach (var p in procs)
        {
            if (p.Pid == 0) continue; // System Idle Process — a measurement artefact, not a process
            decimal cpu = 0; long io = 0;
            // A process first seen on this pass, or one whose PID was reused, has no previous
            // entry and shows 0 CPU and 0 I/O until the next frame.
            if (_procPrev.TryGetValue((p.Pid, p.CreateTime), out var prev))
            {
                var dc = p.CpuTime - prev.cpuTime;
                var di = p.IoBytes - prev.io;
                if (dc > 0) cpu = (decimal)Math.Round(Compat.Clamp(dc / cpuBudget * 100.0, 0, 100), 1);
                if (di > 0) io = (long)(di / elapsed);
            }
            sessions.TryGetValue(p.SessionId, out var sess);
            rows.Add(new LiveProc
            {
                Pid = p.Pid, Name = p.Name, Session = p.SessionId,
                User = sess?.Owner ?? (p.SessionId == 0 ? SessionRow.ServicesLabel : null),
                Cpu = cpu, Mem = p.PrivateWorkingSet, Io = io, Threads = p.Threads, Handles = p.Handles,
            });
        }

        // The previous table is replaced wholesale, so exited processes drop out.
        _procPrev = ProcKeys(procs);
        _procPrevTicks = now;
        snap.ProcessCount = rows.Count;
        // ProcessCount counts every row before the list is cut to the 400 busiest by CPU, then by
        // memory.
        snap.Processes = rows.OrderByDescending(r => r.Cpu).ThenByDescending(r => r.Mem).Take(400).ToList();

        // FileVersionInfo per process is not free: resolved against the kernel's create-time (so
        // a recycled PID cannot inherit the previous holder's description), and narrowed to the
        // returned rows — a long list on a bloated host pays only for the rows the panel draws.
        var createTimes = new Dictionary<int, long>(procs.Count);
        // If two rows share a PID, the last one wins.
        foreach (var p in procs) createTimes[p.Pid] = p.CreateTime;
        foreach (var r in snap.Processes)
            if (createTimes.TryGetValue(r.Pid, out var c)) r.Description = NativeSystem.Description(NativeSystem.ImagePath(r.Pid, c));

        snap.Users = sessions.Values.Where(s => s.User is not null)
            .Select(s =>
            {
                var mine = rows.Where(r => r.Session == s.SessionId).ToList();
                return new LiveUser
                {
                    User = s.User, Session = s.SessionId, State = s.State, Type = s.Type, ClientName = s.ClientName,
                    Processes = mine.Count, Cpu = Math.Min(100, mine.Sum(r => r.Cpu)), Mem = mine.Sum(r => r.Mem),
                };
            })
            .OrderByDescending(u => u.Cpu).ThenBy(u => u.User).ToList();
    }

    // ── eager blocks ────────────────────────────────────────────────────

    private LiveCpu CpuStatic()
    {
        if (_cpuStatic is null)
        {
            var topo = NativeSystem.CpuTopology();
            var cpu = new LiveCpu
            {
                Name = NativeSystem.CpuName(),
                BaseMhz = NativeSystem.CpuClock().maxMhz,
                Sockets = topo?.Sockets ?? 1,
                Cores = topo?.Cores ?? _logical,
                LogicalProcessors = topo?.Logical ?? _logical,
                L1Bytes = topo?.L1, L2Bytes = topo?.L2, L3Bytes = topo?.L3,
            };

            var virt = Wmi.Query(@"root\cimv2", "SELECT VirtualizationFirmwareEnabled FROM Win32_Processor", SlowWmi)?.FirstOrDefault();
            // A missing row gives null, meaning unknown, not false.
            cpu.Virtualization = virt is null ? null : Wmi.Bool(virt, "VirtualizationFirmwareEnabled");
            var cs = Wmi.Query(@"root\cimv2", "SELECT HypervisorPresent FROM Win32_ComputerSystem", SlowWmi)?.FirstOrDefault();
            cpu.Hypervisor = cs is null ? null : Wmi.Bool(cs, "HypervisorPresent");
            _cpuStatic = cpu;
        }

        // A fresh copy goes out each frame because Frame writes Utilization, SpeedMhz, BaseMhz and
        // the process counts onto it; returning the cached object would let those per-frame values
        // leak into the cache.
        var s = _cpuStatic;
        return new LiveCpu
        {
            Name = s.Name, BaseMhz = s.BaseMhz, Sockets = s.Sockets, Cores = s.Cores,
            LogicalProcessors = s.LogicalProcessors, L1Bytes = s.L1Bytes, L2Bytes = s.L2Bytes, L3Bytes = s.L3Bytes,
            Virtualization = s.Virtualization, Hypervisor = s.Hypervisor,
        };
    }

    private LiveMemory MemoryFrame(NativeSystem.PerfInfo? perf)
    {
        if (_memStatic is null)
        {
            var s = new LiveMemory();
            var sticks = Wmi.Query(@"root\cimv2", "SELECT Speed, ConfiguredClockSpeed, FormFactor FROM Win32_PhysicalMemory", SlowWmi);
            if (sticks is { Count: > 0 })
            {
                s.SlotsUsed = sticks.Count;
                // The first stick's configured speed is NOT the memory speed — on a mixed population
                // it is the slowest channel. The MT/s figure is the highest any stick settled at.
                var speed = sticks.Select(x => Wmi.Long(x, "ConfiguredClockSpeed") ?? Wmi.Long(x, "Speed") ?? 0)
                    .Where(v => v > 0).DefaultIfEmpty(0).Max();
                s.SpeedMhz = speed > 0 ? (int?)speed : null;
                // The form factor is taken from the first stick only.
                s.FormFactor = (Wmi.Long(sticks[0], "FormFactor") ?? 0) switch
                {
                    8 => "DIMM", 12 => "SODIMM", 13 => "SRIMM", 0 => null, var o => $"Type {o}",
                };
            }
            var arrays = Wmi.Query(@"root\cimv2", "SELECT MemoryDevices FROM Win32_PhysicalMemoryArray", SlowWmi);
            // Slot counts from every memory array are added together; a total of 0 is sent as
            // null, meaning unknown.
            var slots = arrays?.Sum(a => Wmi.Long(a, "MemoryDevices") ?? 0) ?? 0;
            s.SlotsTotal = slots > 0 ? (int?)slots : null;
            _memStatic = s;
        }

        var m = new LiveMemory
        {
            SpeedMhz = _memStatic.SpeedMhz, SlotsUsed = _memStatic.SlotsUsed,
            SlotsTotal = _memStatic.SlotsTotal, FormFactor = _memStatic.FormFactor,
        };
        if (perf is not null)
        {
            m.TotalBytes = perf.PhysicalTotal;
            m.AvailableBytes = perf.PhysicalAvailable;
            m.CommittedBytes = perf.CommitTotal;
            m.CommitLimitBytes = perf.CommitLimit;
            m.CachedBytes = perf.SystemCache;
            m.PagedPoolBytes = perf.KernelPaged;
            m.NonPagedPoolBytes = perf.KernelNonpaged;
            m.Utilization = perf.PhysicalTotal > 0
                ? (decimal)Math.Round((perf.PhysicalTotal - perf.PhysicalAvailable) * 100.0 / perf.PhysicalTotal, 1) : 0;
        }
        return m;
    }

    private List<LiveNic> NicsFrame()
    {
        var list = new List<LiveNic>();
        // An adapter that throws, for example one removed since the list was read, is left out of
        // the frame.
        foreach (var n in _nics) try
        {
            _nicRate.TryGetValue(n.Id, out var r);
            // IPv4 is preferred, and IPv6 link-local addresses are never chosen.
            var address = n.GetIPProperties().UnicastAddresses
                .Select(u => u.Address).OrderBy(a => a.AddressFamily == AddressFamily.InterNetwork ? 0 : 1)
                .FirstOrDefault(a => !a.IsIPv6LinkLocal)?.ToString();
            list.Add(new LiveNic
            {
                Name = n.Name, Description = n.Description,
                Kind = n.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 ? "Wi-Fi"
                     : n.NetworkInterfaceType is NetworkInterfaceType.Ethernet or NetworkInterfaceType.FastEthernetT
                       or NetworkInterfaceType.GigabitEthernet ? "Ethernet" : "Other",
                Ip = address, LinkBps = n.Speed > 0 ? n.Speed : null,
                RxBps = r.rx, TxBps = r.tx,
            });
        }
        catch { }
        // The busiest adapter by combined receive and transmit comes first.
        return list.OrderByDescending(n => n.RxBps + n.TxBps).ThenBy(n => n.Name).ToList();
    }

    // ── disk + GPU ──────────────────────────────────────────────────────

    /// <summary>The raw PhysicalDisk counters per disk instance; throws when the class cannot be read.</summary>
    private static Dictionary<string, ulong[]> DiskRaw()
    {
        var rows = Wmi.Query(@"root\cimv2", DiskQuery, FastWmi)
            ?? throw new InvalidOperationException("PhysicalDisk counters unavailable");
        var d = new Dictionary<string, ulong[]>(StringComparer.OrdinalIgnoreCase);
        foreach (var r in rows)
        {
            var name = Wmi.Str(r, "Name");
            // "_Total" aggregates the other instances; keeping it would count every disk twice.
            if (string.IsNullOrEmpty(name) || name == "_Total") continue;
            // The index layout is fixed and Disks reads by position: 0 read bytes, 1 write bytes,
            // 2 idle, 3 idle base, 4 sec-per-transfer, 5 its base (transfer count), 6 PerfTime
            // timestamp, 7 PerfTime frequency, 8 Sys100NS timestamp.
            d[name] = new[]
            {
                Wmi.ULong(r,"DiskReadBytesPersec")??0, Wmi.ULong(r,"DiskWriteBytesPersec")??0,
                Wmi.ULong(r,"PercentIdleTime")??0, Wmi.ULong(r,"PercentIdleTime_Base")??0,
                Wmi.ULong(r,"AvgDisksecPerTransfer")??0, Wmi.ULong(r,"AvgDisksecPerTransfer_Base")??0,
                Wmi.ULong(r,"Timestamp_PerfTime")??0, Wmi.ULong(r,"Frequency_PerfTime")??0,
                Wmi.ULong(r,"Timestamp_Sys100NS")??0,
            };
        }
        return d;
    }

    /// <summary>
    /// Transfer speed from the byte counters; RESPONSE from AvgDisksecPerTransfer — never from
    /// service time, which a cached RAID controller makes meaningless by construction. Active
    /// time is from PercentIdleTime, against its base or, failing that, the 100-ns clock.
    /// </summary>
    private List<LiveDisk> Disks()
    {
        var list = new List<LiveDisk>();
        if (_diskOff) return list;

        var sw = Stopwatch.StartNew();
        Dictionary<string, ulong[]> cur;
        try { cur = DiskRaw(); }
        catch
        {
            _diskOff = true;
            _notes.Add("Disk activity counters are not available on this machine.");
            return list;
        }
        // The slow read still supplies this frame's figures; only later frames are skipped.
        if (sw.Elapsed > TimeSpan.FromSeconds(2.5))
        {
            _diskOff = true;
            _notes.Add("Disk counters were too slow on this machine and were switched off for this session.");
        }

        var statics = DiskStatic();
        foreach (var kv in cur.OrderBy(k => k.Key, StringComparer.OrdinalIgnoreCase))
        {
            var c = kv.Value;
            var d = new LiveDisk { Name = DiskLabel(kv.Key) };
            // The first word of the instance name ("0" in "0 C:") is matched to the storage
            // DeviceId; a name that does not parse gets no model, media, bus or size.
            if (int.TryParse(kv.Key.Split(' ')[0], out var n) && statics.TryGetValue(n, out var st))
            { d.Model = st.model; d.MediaType = st.media; d.Bus = st.bus; d.CapacityBytes = st.size; }

            // Rates need a previous sample for the same instance, a nonzero frequency and a
            // timestamp that moved forward; otherwise only the name and static facts are sent.
            if (_diskPrev is not null && _diskPrev.TryGetValue(kv.Key, out var p) && c[7] > 0 && c[6] > p[6])
            {
                // Seconds between samples in the counter's own clock. For example, 20,000,000
                // ticks at a frequency of 10,000,000 is 2 s, so a 50,000,000-byte read delta
                // becomes 25,000,000 B/s.
                var dt = (double)(c[6] - p[6]) / c[7];
                d.ReadBps = (long)(Delta(c[0], p[0]) / dt);
                d.WriteBps = (long)(Delta(c[1], p[1]) / dt);
                // The idle base is preferred; when it does not advance, the 100-ns system clock is
                // used, and when neither advances ActivePercent stays unset.
                var baseTicks = c[3] > p[3] ? c[3] - p[3] : (c[8] > p[8] ? c[8] - p[8] : 0UL);
                if (baseTicks > 0)
                {
                    var idle = Delta(c[2], p[2]) / baseTicks * 100.0;
                    d.ActivePercent = (decimal)Math.Round(Compat.Clamp(100 - idle, 0, 100), 1);
                }
                var xfers = Delta(c[5], p[5]);
                if (xfers > 0)
                    d.ResponseMs = (decimal)Math.Round(Delta(c[4], p[4]) / c[7] / xfers * 1000.0, 1);
            }
            list.Add(d);
        }
        _diskPrev = cur;
        return list;
    }

    /// <summary>
    /// A counter that went backwards, as after a reset, counts as zero activity instead of wrapping
    /// to a huge unsigned delta.
    /// </summary>
    private static double Delta(ulong now, ulong prev) => now >= prev ? (double)(now - prev) : 0;

    /// <summary>"0" / "0 C:" → "Disk 0 (C:)" — the row label the panel draws.</summary>
    private static string DiskLabel(string raw)
    {
        var sp = raw.IndexOf(' ');
        return sp < 0 ? "Disk " + raw : $"Disk {raw[..sp]} ({raw[(sp + 1)..].Trim()})";
    }

    /// <summary>
    /// Model / media / bus / capacity — storage-management data that PerfDisk cannot
    /// supply. Cached: none of it changes during a session.
    /// </summary>
    private Dictionary<int, (string? model, string? media, string? bus, long? size)> DiskStatic()
    {
        // A failed storage query is cached as an empty map, so it is not retried during the
        // session.
        if (_diskStatic is not null) return _diskStatic;
        var m = new Dictionary<int, (string?, string?, string?, long?)>();
        // Storage management, not WMI proper: the physical disks live in the Storage namespace,
        // and the friendly name is the vendor's model string (e.g. "ATA INTEL SSDSC2KG48").
        var rows = Wmi.Query(@"root\Microsoft\Windows\Storage",
            "SELECT DeviceId, FriendlyName, MediaType, BusType, Size FROM MSFT_PhysicalDisk", SlowWmi);
        if (rows is not null) foreach (var r in rows)
        {
            // A row whose DeviceId is not an integer cannot be matched to a PerfDisk instance, so
            // it is skipped.
            if (!int.TryParse(Wmi.Str(r, "DeviceId"), out var dev)) continue;
            string? media = (Wmi.Long(r, "MediaType") ?? 0) switch { 3 => "HDD", 4 => "SSD", 5 => "SCM", _ => null };
            string? bus = (Wmi.Long(r, "BusType") ?? 0) switch
            {
                1 => "SCSI", 3 => "ATA", 7 => "USB", 8 => "RAID", 9 => "iSCSI", 10 => "SAS", 11 => "SATA",
                12 => "SD", 13 => "MMC", 15 => "File-backed virtual", 16 => "Storage Spaces", 17 => "NVMe", _ => null,
            };
            m[dev] = (Wmi.Str(r, "FriendlyName"), media, bus, Wmi.Long(r, "Size"));
        }
        _diskStatic = m;
        return m;
    }

    /// <summary>
    /// GPU adapters with live utilisation. Dedicated and shared memory use are both reported.
    /// </summary>
    private List<LiveGpu> Gpus()
    {
        // An empty or failed query is cached as an empty list and never retried. A controller
        // without a name is shown as "GPU".
        _gpuStatic ??= (Wmi.Query(@"root\cimv2", "SELECT Name, DriverVersion, AdapterRAM FROM Win32_VideoController", SlowWmi) ?? new())
            .Select(v => (Wmi.Str(v, "Name") ?? "GPU", Wmi.Str(v, "DriverVersion"), Wmi.Long(v, "AdapterRAM"))).ToList();
        var list = _gpuStatic.Select(g => new LiveGpu
        {
            Name = g.name, Driver = g.driver, DedicatedBytes = g.ded > 0 ? g.ded : null,
        }).ToList();

        // Without a controller row there is nothing to attach figures to, so the counter queries
        // are never run.
        if (_gpuOff || list.Count == 0) return list;

        var sw = Stopwatch.StartNew();
        var engineRows = Wmi.Query(@"root\cimv2", "SELECT Name, UtilizationPercentage, Timestamp_Sys100NS "
                                    + "FROM Win32_PerfRawData_GPUPerformanceCounters_GPUEngine", FastWmi);
        // Unlike disks, the slow GPU read's figures are dropped for this frame as well.
        if (engineRows is null || sw.Elapsed > TimeSpan.FromSeconds(3))
        {
            _gpuOff = true;
            _notes.Add(engineRows is null ? "GPU utilisation counters are not available on this machine."
                                     : "GPU counters were too slow and were switched off for this session.");
            return list;
        }

        // Instance names encode the adapter LUID, the physical adapter, and the engine TYPE:
        // "pid_…_luid_0x00000000_0x0000BEB7_phys_0_eng_6_engtype_3D". Utilisation is the busiest
        // engine of an adapter.
        var cur = new Dictionary<string, (ulong util, ulong ts)>(StringComparer.OrdinalIgnoreCase);
        var perAdapter = new Dictionary<string, Dictionary<string, double>>(StringComparer.OrdinalIgnoreCase);
        foreach (var r in engineRows)
        {
            var name = Wmi.Str(r, "Name");
            if (string.IsNullOrEmpty(name)) continue;
            var u = Wmi.ULong(r, "UtilizationPercentage") ?? 0;
            var ts = Wmi.ULong(r, "Timestamp_Sys100NS") ?? 0;
            cur[name] = (u, ts);
            // A first sample, or a timestamp that did not advance, gives no utilisation for that
            // engine on this pass.
            if (_gpuPrev is not null && _gpuPrev.TryGetValue(name, out var p) && ts > p.ts)
            {
                // The raw utilisation counter is read as accumulated busy time. For example,
                // +5,000,000 over +10,000,000 Sys100NS is 50%.
                var pct = Delta(u, p.util) / (ts - p.ts) * 100.0;
                // luid_0x0000_0x000B53BE_phys_0_eng_14_engtype_Compute
                var adapter = Between(name, "luid_", "_phys") ?? "0";
                var type = After(name, "engtype_") ?? "other";
                if (!perAdapter.TryGetValue(adapter, out var byType)) perAdapter[adapter] = byType = new(StringComparer.OrdinalIgnoreCase);
                // Instances with the same adapter and engine type are added together. Names
                // without the markers fall under adapter "0" or type "other".
                byType[type] = byType.TryGetValue(type, out var sum) ? sum + pct : pct;
            }
        }
        _gpuPrev = cur;

        // Adapter memory in use, per LUID.
        var memRows = Wmi.Query(@"root\cimv2", "SELECT Name, DedicatedUsage, SharedUsage FROM Win32_PerfRawData_GPUPerformanceCounters_GPUAdapterMemory", FastWmi);
        var memuse = new Dictionary<string, (long ded, long shr)>(StringComparer.OrdinalIgnoreCase);
        if (memRows is not null) foreach (var r in memRows)
        {
            var luid = Between(Wmi.Str(r, "Name") ?? "", "luid_", "_phys");
            if (luid is not null) memuse[luid] = ((long)(Wmi.ULong(r, "DedicatedUsage") ?? 0), (long)(Wmi.ULong(r, "SharedUsage") ?? 0));
        }

        // An adapter's figure is its busiest engine type.
        var byAdapter = perAdapter.ToDictionary(k => k.Key, k => k.Value.Values.DefaultIfEmpty(0).Max(), StringComparer.OrdinalIgnoreCase);
        // The majority case is one adapter: it takes the busiest engine across every LUID and
        // the memory row with the most dedicated use.
        if (list.Count == 1)
        {
            list[0].Utilization = byAdapter.Count == 0 ? 0 : (decimal)Math.Round(Compat.Clamp(byAdapter.Values.Max(), 0, 100), 1);
            if (memuse.Count > 0)
            {
                var busy = memuse.OrderByDescending(x => x.Value.ded).First().Value;
                list[0].DedicatedUsedBytes = busy.ded;
                list[0].SharedUsedBytes = busy.shr;
            }
        }
        else
        {
            // Several adapters: the LUIDs fill the controller list in LUID order.
            var utils = byAdapter.OrderBy(x => x.Key, StringComparer.OrdinalIgnoreCase).ToList();
            // Controllers and LUIDs are paired by position: the lowest LUID goes to the first
            // controller row, and so on, whichever card is busy. Extra rows on either side stay unset.
            for (int i = 0; i < list.Count && i < utils.Count; i++)
            {
                list[i].Utilization = (decimal)Math.Round(Compat.Clamp(utils[i].Value, 0, 100), 1);
                if (memuse.TryGetValue(utils[i].Key, out var ml))
                { list[i].DedicatedUsedBytes = ml.ded; list[i].SharedUsedBytes = ml.shr; }
            }
        }
        return list;
    }

    private static string? Between(string s, string a, string b)
    { var i = s.IndexOf(a, StringComparison.OrdinalIgnoreCase); if (i < 0) return null; i += a.Length;
      // Returns null unless both markers are present, the second one after the first.
      var j = s.IndexOf(b, i, StringComparison.OrdinalIgnoreCase); return j < 0 ? null : s[i..j]; }
    private static string? After(string s, string a) { var i = s.IndexOf(a, StringComparison.OrdinalIgnoreCase); return i < 0 ? null : s[(i + a.Length)..]; }

    public void Dispose() { _history.Clear(); _procPrev.Clear(); }
}
