/*
 * Gathers performance, network, disk, system, software, service, patch, user, security, runtime
 * and watchdog data from the local Windows machine, one collector pass per public *Async method.
 * The sources are kernel32 counters, NetworkInformation, DriveInfo, the registry, WMI, WTS session
 * calls, IP helper socket tables and the Windows Update COM session. Results take one of two
 * routes. Time-series samples go to the TelemetryBuffer, with the latest values mirrored into
 * LiveState; inventory sections are built as InventorySnapshot objects and funneled through
 * EnqueueInventory into the Outbox. Several collectors compare against values kept in instance
 * fields from the previous pass (CPU times, NIC counters, watchdog readings, last-send times), so
 * one instance must be reused across passes. A source that fails is caught locally, and a section
 * whose source failed outright is skipped rather than sent empty.
 */
using Syrifen.Agent.Runtime;
using Microsoft.Win32;
using System.Management;
using Syrifen.Agent.Core;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using Syrifen.Contracts.Agent.V1;
using System.ServiceProcess;
using Microsoft.Extensions.Logging;

namespace Syrifen.Agent.Collect;

public sealed class Collectors
{
    /// <summary>
    /// _buffer receives per-pass samples (perf, ping, net, volume, watchdog), _live holds the
    /// latest headline values, and _outbox receives serialized inventory sections through
    /// EnqueueInventory.
    /// </summary>
    private readonly TelemetryBuffer _buffer;
    private readonly LiveState _live;
    private readonly Outbox _outbox;
    private readonly ConfigStore _config;
    private readonly AgentClock _clock;
    private readonly ILogger<Collectors> _log;

    public Collectors(TelemetryBuffer buffer, LiveState live, Outbox outbox, ConfigStore config, AgentClock clock, ILogger<Collectors> log)
    { _buffer = buffer; _live = live; _outbox = outbox; _config = config; _clock = clock; _log = log; }

    /// <summary>
    /// Funnel for every inventory section in this class: it assigns a fresh sequential batch id,
    /// fills CollectedUtc from the agent clock only when the builder left it at default, serializes
    /// with AgentProtocol.Json and enqueues under kind "inv" with the section name as the key.
    /// </summary>
    private void EnqueueInventory(InventorySnapshot s)
    {
        s.BatchId = TelemetryBuffer.SequentialGuid();
        // A snapshot whose builder already set CollectedUtc keeps that value; only the default
        // DateTime is replaced.
        if (s.CollectedUtc == default) s.CollectedUtc = _clock.UtcNow;
        _outbox.Enqueue("inv", s.Section, JsonSerializer.SerializeToUtf8Bytes(s, AgentProtocol.Json));
    }

    // ---- PERF -----------------------------------------------------------

    private ulong _pIdle, _pKernel, _pUser;

    /// <summary>
    /// Value joins the two 32-bit halves into one 64-bit tick count, e.g. High = 1, Low = 5 gives
    /// 4294967301.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct FILETIME { public uint Low; public uint High; public ulong Value => ((ulong)High << 32) | Low; }

    /// <summary>
    /// Declared as a class, so the instance is passed by reference and the [In, Out] marshalling
    /// writes results back into the same object without a ref parameter.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    private sealed class MEMORYSTATUSEX
    {
        /// <summary>
        /// GlobalMemoryStatusEx requires dwLength to hold the structure size before the call, so
        /// the initializer sets it for every new instance.
        /// </summary>
        public uint dwLength = (uint)Marshal.SizeOf<MEMORYSTATUSEX>();
        public uint dwMemoryLoad;
        public ulong ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile,
                     ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
    }

    /// <summary>
    /// Returns cumulative idle, kernel and user times since boot; kernel time includes idle time,
    /// which is why PerformanceAsync subtracts idle from kernel + user to get busy time.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetSystemTimes(out FILETIME idle, out FILETIME kernel, out FILETIME user);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx([In, Out] MEMORYSTATUSEX buffer);

    /// <summary>
    /// CPU percent comes from two GetSystemTimes readings. _pKernel == 0 means no baseline exists
    /// yet, so the first call samples, waits one second and then samples again. Later calls measure
    /// over the whole interval since the previous pass. A failed Sample writes zeros, which forces
    /// a fresh baseline on the next call.
    /// </summary>
    public async Task PerformanceAsync(CancellationToken ct)
    {
        if (_pKernel == 0) { Sample(out _pIdle, out _pKernel, out _pUser); await Task.Delay(1000, ct); }

        Sample(out var idle, out var kernel, out var user);
        // Both kernel and user deltas are needed because idle time is counted inside kernel time.
        var total = (kernel - _pKernel) + (user - _pUser);
        // Worked example: kernel delta 800, user delta 200 and idle delta 600 give total 1000 and
        // busy 400, so CPU is 40%. A zero total, such as two identical readings, yields 0 instead
        // of dividing by zero.
        var cpu = total == 0 ? 0d : (double)(total - (idle - _pIdle)) / total * 100d;
        // The current readings become the baseline, so the next pass measures the interval between
        // the two passes.
        _pIdle = idle; _pKernel = kernel; _pUser = user;

        // ram stays 0 and avail stays null when the memory call fails or reports no physical
        // memory.
        decimal ram = 0;
        long? avail = null;
        var mem = new MEMORYSTATUSEX();
        if (GlobalMemoryStatusEx(mem) && mem.ullTotalPhys > 0)
        {
            // Used percentage rounded to two places, e.g. 16 GiB total with 4 GiB available gives
            // 75.00.
            ram = (decimal)Math.Round((mem.ullTotalPhys - mem.ullAvailPhys) * 100.0 / mem.ullTotalPhys, 2);
            avail = (long)mem.ullAvailPhys;
        }

        // Clamped to 0..100 before rounding, so counter jitter cannot push a value past the range
        // into the sample or LiveState.
        var cpuR = (decimal)Math.Round(Compat.Clamp(cpu, 0, 100), 2);
        // The same rounded values go into the buffered sample and into LiveState, so both views
        // agree for this pass.
        _buffer.Add(new PerfSample { T = _clock.UtcNow, Cpu = cpuR, Ram = ram, AvailBytes = avail });
        _live.Cpu = cpuR;
        _live.Ram = ram;
        _live.AvailBytes = avail;
    }

    /// <summary>
    /// On API failure all three outputs are zero, which PerformanceAsync treats as "no baseline"
    /// through the _pKernel check.
    /// </summary>
    private static void Sample(out ulong idle, out ulong kernel, out ulong user)
    {
        if (!GetSystemTimes(out var i, out var k, out var u)) { idle = kernel = user = 0; return; }
        idle = i.Value; kernel = k.Value; user = u.Value;
    }

    // ---- PING -----------------------------------------------------------

    public async Task PingAsync(CancellationToken ct)
    {
        // The target comes from the PingModule's server Extra "target" value, trimmed, when it is
        // non-blank; otherwise the first IPv4 default gateway is used.
        var mod = _config.Get("PingModule");
        string? target = null;
        if (mod.Server?.Extra.TryGetValue("target", out var configured) == true && !string.IsNullOrWhiteSpace(configured))
            target = configured.Trim();
        target ??= DefaultGateway();
        // With no target, reachability is set to null (unknown) and no sample is buffered, which
        // differs from a false "unreachable".
        if (target is null) { _live.Reachable = null; return; }

        var times = new List<long>();
        using var ping = new Ping();
        // Up to four echoes with a 2-second timeout each and a 250 ms pause between them.
        // Cancellation stops the loop early; a cancelled Task.Delay throws
        // OperationCanceledException to the caller.
        for (var i = 0; i < 4 && !ct.IsCancellationRequested; i++)
        {
            try
            {
                var reply = await ping.SendPingAsync(target, 2000);
                // Replies other than Success, and PingException below, count as losses; only
                // successful round-trip times are kept.
                if (reply.Status == IPStatus.Success) times.Add(reply.RoundtripTime);
            }
            catch (PingException) { }
            if (i < 3) await Task.Delay(250, ct);
        }

        var answered = times.Count > 0;
        // Latency is the element at index Count/2 of the sorted times. [10, 12, 30] gives 12; with
        // four replies [5, 8, 9, 40] it gives 9, the upper middle value. No replies means ms is
        // null.
        int? ms = answered ? (int)times.OrderBy(x => x).ElementAt(times.Count / 2) : null;
        _buffer.Add(new PingSample { T = _clock.UtcNow, Target = target, Ok = answered, Ms = ms });
        _live.Reachable = answered;
        _live.LatencyMs = ms;
    }

    private static string? DefaultGateway()
    {
        try
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up
                         && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .SelectMany(n => n.GetIPProperties().GatewayAddresses)
                .Select(g => g.Address)
                .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork && !a.Equals(IPAddress.Any))
                ?.ToString();
        }
        catch { return null; }
    }

    // ---- NETWORK --------------------------------------------------------

    private readonly Dictionary<string, (long rx, long tx, DateTime utc)> _net = new();
    /// <summary>
    /// Fingerprint of the last interface inventory sent; a change in name, IP, MAC, up state or
    /// speed triggers a resend.
    /// </summary>
    private string _nicSignature = string.Empty;
    private DateTime _nicSentUtc = DateTime.MinValue;
    /// <summary>
    /// Static, so the cached public address and its refresh schedule are shared by every Collectors
    /// instance in the process.
    /// </summary>
    private static string? _publicIp;
    private static DateTime _publicNextUtc = DateTime.MinValue;
    /// <summary>
    /// 0 = idle, 1 = a public-IP lookup is running; switched only with Interlocked.Exchange so that
    /// at most one lookup runs at a time.
    /// </summary>
    private static int _publicBusy;

    /// <summary>
    /// Keeps down adapters so the inventory can list them with IsUp = false; only loopback and
    /// tunnel types are excluded.
    /// </summary>
    private static IEnumerable<NetworkInterface> Nics() =>
        NetworkInterface.GetAllNetworkInterfaces().Where(n =>
            n.NetworkInterfaceType is not NetworkInterfaceType.Loopback and not NetworkInterfaceType.Tunnel);

    /// <summary>
    /// One pass builds the interface inventory for every NIC and, for up NICs, a throughput sample
    /// computed against the counters saved in _net on the previous pass, keyed by nic.Id.
    /// </summary>
    public Task NetworkAsync(CancellationToken ct)
    {
        var utcNow = DateTime.UtcNow;
        var present = new List<InterfaceInv>();

        foreach (var nic in Nics())
        {
            try
            {
                var ip = nic.GetIPProperties().UnicastAddresses.Select(u => u.Address)
                    .OrderBy(a => a.AddressFamily == AddressFamily.InterNetwork ? 0 : 1)
                    .FirstOrDefault(a => !a.IsIPv6LinkLocal)?.ToString();
                // An empty byte array gives a null MAC; otherwise bytes are hex pairs joined by
                // colons, e.g. {0x0A, 0x1B} becomes "0A:1B".
                var mac = nic.GetPhysicalAddress().GetAddressBytes();
                present.Add(new InterfaceInv
                {
                    Name = nic.Name, Description = nic.Description, IpAddress = ip,
                    MacAddress = mac.Length == 0 ? null : string.Join(":", mac.Select(b => b.ToString("X2"))),
                    SpeedBps = nic.Speed > 0 ? nic.Speed : null,
                    IsUp = nic.OperationalStatus == OperationalStatus.Up,
                });

                // Down NICs appear in the inventory but store no counters, so their last saved
                // entry stays, and the first sample after they come back up averages over the
                // whole gap.
                if (nic.OperationalStatus != OperationalStatus.Up) continue;
                var stats = nic.GetIPStatistics();

                if (_net.TryGetValue(nic.Id, out var previous))
                {
                    var seconds = (utcNow - previous.utc).TotalSeconds;
                    // Readings less than a second apart produce no sample, but the entry at the
                    // end of the loop is still overwritten with the new counters.
                    if (seconds >= 1)
                    {
                        // A counter lower than the saved one (reset or wrap) uses the current
                        // value as the delta, e.g. saved 5000 and now 1200 gives 1200.
                        var rx = stats.BytesReceived >= previous.rx ? stats.BytesReceived - previous.rx : stats.BytesReceived;
                        var tx = stats.BytesSent >= previous.tx ? stats.BytesSent - previous.tx : stats.BytesSent;
                        // Rates are bytes divided by elapsed seconds, e.g. 6,000,000 received over
                        // 60 s gives RxBps 100,000; Secs is the rounded interval.
                        _buffer.Add(new NetSample
                        {
                            T = _clock.UtcNow, Iface = nic.Name,
                            RxBps = (long)(rx / seconds), TxBps = (long)(tx / seconds),
                            RxBytes = rx, TxBytes = tx, Secs = (int)Math.Round(seconds),
                        });
                    }
                }
                // Saved after the sample, so the next pass measures from this reading.
                _net[nic.Id] = (stats.BytesReceived, stats.BytesSent, utcNow);
            }
            catch (Exception ex) { _log.LogDebug(ex, "NIC {Nic} skipped.", nic.Name); }
        }

        // NICs are inventory: sent when the set changes, and at least every 12 h.
        var signature = string.Join("|", present.OrderBy(i => i.Name)
            .Select(i => $"{i.Name};{i.IpAddress};{i.MacAddress};{i.IsUp};{i.SpeedBps}"));
        // Rows are sorted by name before joining, so adapter enumeration order alone cannot change
        // the signature. An unchanged set is still resent once more than 12 hours have passed
        // since the last send.
        if (signature != _nicSignature || DateTime.UtcNow - _nicSentUtc > TimeSpan.FromHours(12))
        {
            EnqueueInventory(new InventorySnapshot { Section = "interfaces", Interfaces = present });
            // Signature and send time are updated only when a snapshot was actually enqueued.
            _nicSignature = signature;
            _nicSentUtc = DateTime.UtcNow;
        }
        return Task.CompletedTask;
    }

    // ---- DISK -----------------------------------------------------------

    public Task DiskAsync(CancellationToken ct)
    {
        // Adds one VolumeSample per ready fixed drive and sends the volumes inventory. LiveState
        // gets the drive with the highest used percentage; worst starts at -1 so that any readable
        // drive, even at 0%, wins the first comparison.
        var volumes = new List<VolumeInv>();
        decimal worst = -1;
        string? worstDrive = null;
        var now = _clock.UtcNow;

        foreach (var d in DriveInfo.GetDrives())
        {
            try
            {
                // Skipping drives whose TotalSize is not positive also guards the division when
                // the used percentage is computed.
                if (d.DriveType != DriveType.Fixed || !d.IsReady || d.TotalSize <= 0) continue;
                // "C:\" becomes "C:", the form used as the drive key in both the inventory and the
                // sample.
                var letter = d.Name.TrimEnd('\\');
                volumes.Add(new VolumeInv
                {
                    DriveLetter = letter, Label = d.VolumeLabel, FileSystem = d.DriveFormat,
                    TotalBytes = d.TotalSize, FreeBytes = d.TotalFreeSpace,
                });
                _buffer.Add(new VolumeSample { T = now, Drive = letter, Total = d.TotalSize, Free = d.TotalFreeSpace });

                // Used percent rounded to two places, e.g. 500 GB total with 125 GB free gives
                // 75.00.
                var used = Math.Round((decimal)(d.TotalSize - d.TotalFreeSpace) * 100 / d.TotalSize, 2);
                // Strictly greater, so on a tie the first drive enumerated keeps the worst slot.
                if (used > worst) { worst = used; worstDrive = letter; }
            }
            catch (IOException) { /* unready/locked; never aborts the pass */ }
            catch (UnauthorizedAccessException) { }
        }

        // When no fixed drive was read, LiveState keeps its previous disk values instead of being
        // cleared.
        if (worstDrive is not null) { _live.DiskMax = worst; _live.DiskDrive = worstDrive; }
        // The volumes section is sent even when the list is empty.
        EnqueueInventory(new InventorySnapshot { Section = "volumes", Volumes = volumes });
        return Task.CompletedTask;
    }

    // ---- SYSTEM INFO ----------------------------------------------------

    public Task SystemInfoAsync(CancellationToken ct)
    {
        // OS, computer, processor and BIOS rows are each read with a 60-second WMI timeout. The
        // profile is built only when the OS and computer rows are both present; missing processor
        // or BIOS rows just leave their fields to fallbacks or null.
        var shortTimeout = TimeSpan.FromSeconds(60);
        var os = Wmi.Query(@"root\cimv2", "SELECT Caption, Version, BuildNumber FROM Win32_OperatingSystem", shortTimeout)?.FirstOrDefault();
        var computer = Wmi.Query(@"root\cimv2", "SELECT Manufacturer, Model, Domain, PartOfDomain, TotalPhysicalMemory FROM Win32_ComputerSystem", shortTimeout)?.FirstOrDefault();
        // All processor rows are kept so that core counts can be summed across sockets.
        var procs = Wmi.Query(@"root\cimv2", "SELECT Name, NumberOfCores, NumberOfLogicalProcessors FROM Win32_Processor", shortTimeout);
        var bios = Wmi.Query(@"root\cimv2", "SELECT SerialNumber, Manufacturer, Version FROM Win32_BIOS", shortTimeout)?.FirstOrDefault();

        if (os is null || computer is null)
        {
            _log.LogWarning("SystemInfo: WMI unavailable; profile not sent this cycle.");
            return Task.CompletedTask;
        }

        var build = Wmi.Str(os, "BuildNumber");
        try
        {
            // The 64-bit registry view is opened explicitly so a 32-bit process still reads the
            // real CurrentVersion key.
            using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var cv = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            // UBR is appended only when it is a DWORD and WMI gave a build, e.g. build "19045"
            // with UBR 1234 becomes "19045.1234".
            if (cv?.GetValue("UBR") is int ubr && build is not null) build = $"{build}.{ubr}";
        }
        catch { /* keeps the base build number */ }

        var manufacturer = Wmi.Str(computer, "Manufacturer");
        var model = Wmi.Str(computer, "Model");
        var mem = Wmi.Long(computer, "TotalPhysicalMemory");
        // When WMI reports no or a non-positive TotalPhysicalMemory, the total from
        // GlobalMemoryStatusEx is used instead.
        if (mem is null or <= 0)
        {
            var status = new MEMORYSTATUSEX();
            if (GlobalMemoryStatusEx(status)) mem = (long)status.ullTotalPhys;
        }
        var (ip, mac) = PrimaryAddress();

        // Cpu takes the first non-blank processor name. CpuCores sums NumberOfCores over all
        // processor rows (two sockets of 8 give 16) and falls back to Environment.ProcessorCount
        // when the sum is 0 or the query failed. Domain is "WORKGROUP" unless PartOfDomain is
        // true. LastRebootUtc subtracts Compat.TickCount64, as milliseconds, from the current
        // time. PublicIp may start a background lookup and returns the value cached so far.
        var profile = new MachineProfileInv
        {
            Hostname = Environment.MachineName,
            OperatingSystem = Wmi.Str(os, "Caption"),
            OsVersion = Wmi.Str(os, "Version"),
            OsBuild = build,
            Cpu = procs?.Select(c => Wmi.Str(c, "Name")).FirstOrDefault(n => !string.IsNullOrWhiteSpace(n)),
            CpuCores = procs is null ? Environment.ProcessorCount
                : (int)procs.Sum(c => Wmi.Long(c, "NumberOfCores") ?? 0) is > 0 and var cores ? cores : Environment.ProcessorCount,
            TotalMemoryBytes = mem,
            Manufacturer = manufacturer, Model = model,
            SerialNumber = bios is null ? null : Wmi.Str(bios, "SerialNumber"),
            Virtualization = DetectVirtualization(manufacturer, model,
                bios is null ? null : Wmi.Str(bios, "Manufacturer"),
                bios is null ? null : Wmi.Str(bios, "Version")),
            PrimaryIpAddress = ip,
            AllIpAddresses = AllAddresses(),
            PublicIpAddress = PublicIp(),
            MacAddress = mac,
            Domain = Wmi.Bool(computer, "PartOfDomain") == true ? Wmi.Str(computer, "Domain") : "WORKGROUP",
            LastRebootUtc = DateTime.UtcNow.AddMilliseconds(-Compat.TickCount64),
        };

        EnqueueInventory(new InventorySnapshot { Section = "profile", Profile = profile });
        return Task.CompletedTask;
    }

    /// <summary>
    /// Collects distinct IPv4 unicast addresses of up, non-loopback adapters, skips 169.254.x.x
    /// link-local ones, stops at 40 entries, and on an exception returns whatever was gathered
    /// before it.
    /// </summary>
    private static List<string> AllAddresses()
    {
        var result = new List<string>();
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up
                    || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                foreach (var address in nic.GetIPProperties().UnicastAddresses)
                {
                    var ip = address.Address;
                    if (ip.AddressFamily != AddressFamily.InterNetwork || IPAddress.IsLoopback(ip)) continue;
                    var text = ip.ToString();
                    if (text.StartsWith("169.254.", StringComparison.Ordinal)) continue;     // APIPA carries no meaning
                    if (!result.Contains(text)) result.Add(text);
                    // Returns at once on reaching 40, so later adapters are never enumerated.
                    if (result.Count >= 40) return result;
                }
            }
        }
        catch { /* an unreadable stack keeps what was read so far */ }
        return result;
    }

    /// <summary>
    /// The endpoint's public address, observed from the outside. Queried lazily,
    /// at most every 6 h, on a background task.
    /// </summary>
    private string? PublicIp()
    {
        // A PublicIpModule that is absent from the config lets the lookup proceed; only a module
        // present and disabled suppresses it. The static cache is not cleared in that case.
        var module = _config.Current.Modules.FirstOrDefault(x =>
            string.Equals(x.ModuleKey, "PublicIpModule", StringComparison.OrdinalIgnoreCase));
        if (module is not null && !module.IsEnabled) return null;

        // Runs a lookup only once the 6-hour deadline has passed and only if it can flip
        // _publicBusy from 0 to 1, so concurrent callers never start a second fetch.
        if (DateTime.UtcNow >= _publicNextUtc && Interlocked.Exchange(ref _publicBusy, 1) == 0)
        {
            // The deadline moves before the fetch starts, so a lookup that fails on both services
            // is not retried for another 6 hours.
            _publicNextUtc = DateTime.UtcNow.AddHours(6);
            // Fire-and-forget: this call returns the previous cached value immediately, and a
            // result found by the task appears only on a later call.
            _ = Task.Run(async () =>
            {
                try
                {
                    using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
                    // The two services are tried in order with a 5-second timeout each; the first
                    // reply that parses as an IPv4 address is cached and ends the loop.
                    foreach (var url in new[] { "https://api.ipify.org", "https://icanhazip.com" })
                    {
                        try
                        {
                            var value = (await http.GetStringAsync(url)).Trim();
                            if (System.Net.IPAddress.TryParse(value, out var ip)
                                && ip.AddressFamily == AddressFamily.InterNetwork)
                            { _publicIp = value; return; }
                        }
                        catch { /* the next probe may answer */ }
                    }
                }
                finally { Interlocked.Exchange(ref _publicBusy, 0); }
            });
        }
        return _publicIp;
    }

    /// <summary>
    /// Picks the primary adapter among up, non-loopback ones. Adapters with an IPv4 gateway sort
    /// first because true orders above false in the descending sort, and the stable sort keeps
    /// enumeration order among ties. Returns that adapter's first IPv4 address and its
    /// colon-separated MAC; no adapter or any exception gives (null, null).
    /// </summary>
    private static (string? ip, string? mac) PrimaryAddress()
    {
        try
        {
            var nic = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up
                         && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .OrderByDescending(n => n.GetIPProperties().GatewayAddresses
                    .Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork))
                .FirstOrDefault();
            if (nic is null) return (null, null);
            var ip = nic.GetIPProperties().UnicastAddresses.Select(u => u.Address)
                .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)?.ToString();
            var mac = nic.GetPhysicalAddress().GetAddressBytes();
            return (ip, mac.Length == 0 ? null : string.Join(":", mac.Select(b => b.ToString("X2"))));
        }
        catch { return (null, null); }
    }

    /// <summary>
    /// The four strings are joined and lowercased, and substrings are tested in a fixed order where
    /// the first match wins, so a value containing markers of two vendors resolves to the earlier
    /// check. Null inputs become empty text, and no match returns "Physical".
    /// </summary>
    private static string? DetectVirtualization(string? man, string? model, string? biosMan, string? biosVer)
    {
        var blob = $"{man} {model} {biosMan} {biosVer}".ToLowerInvariant();
        if (blob.Contains("vmware")) return "VMware";
        if (blob.Contains("virtualbox") || blob.Contains("innotek")) return "VirtualBox";
        // Both words must be present, so "microsoft" alone in the manufacturer does not count as
        // virtual.
        if (blob.Contains("microsoft") && blob.Contains("virtual")) return "Hyper-V";
        if (blob.Contains("qemu") || blob.Contains("kvm") || blob.Contains("red hat") || blob.Contains("proxmox")) return "KVM";
        if (blob.Contains("nutanix") || blob.Contains("ahv")) return "Nutanix AHV";
        if (blob.Contains("xen")) return "Xen";
        if (blob.Contains("amazon ec2")) return "AWS EC2";
        if (blob.Contains("google compute")) return "Google Cloud";
        return "Physical";
    }

    // ---- SOFTWARE -------------------------------------------------------

    public Task SoftwareAsync(CancellationToken ct)
    {
        // Entries are keyed by "name|version", case-insensitive, and added with TryAdd, so the
        // first source to report a product wins. The order is 64-bit HKLM, then 32-bit HKLM, then
        // per-user hives, and duplicates from later sources are dropped.
        var apps = new Dictionary<string, SoftwareInv>(StringComparer.OrdinalIgnoreCase);
        // Only an HKLM view failure clears this flag; failures under HKU never block the send.
        var clean = true;

        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            try
            {
                using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
                ReadUninstall(root, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", apps);
            }
            catch (Exception ex) { clean = false; _log.LogWarning(ex, "Software: HKLM {View} unreadable.", view); }
        }

        // Per-user installs live under HKU.
        try
        {
            using var users = RegistryKey.OpenBaseKey(RegistryHive.Users, RegistryView.Registry64);
            // Only S-1-5-21- user SIDs are read, and their _Classes companion hives are skipped.
            // Only hives currently present under HKU are enumerated.
            foreach (var sid in users.GetSubKeyNames().Where(n => n.StartsWith("S-1-5-21-", StringComparison.Ordinal)
                                                               && !n.EndsWith("_Classes", StringComparison.Ordinal)))
            {
                try
                {
                    using var hive = users.OpenSubKey(sid);
                    if (hive is not null)
                        ReadUninstall(hive, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", apps);
                }
                catch { /* one unloaded profile never loses the rest */ }
            }
        }
        catch { /* HKU unreadable: machine-wide installs still arrive above */ }

        // A failed read must mean "no changes", never "no software":
        // an unreadable root would otherwise wipe the device's software list.
        if (!clean) return Task.CompletedTask;

        EnqueueInventory(new InventorySnapshot
        {
            Section = "software",
            Software = apps.Values.OrderBy(a => a.Name).ToList(),
        });
        return Task.CompletedTask;
    }

    /// <summary>
    /// Skips entries with no DisplayName, those with SystemComponent = 1, children that name a
    /// ParentKeyName, and update-type ReleaseType values. Version, publisher and an eight-digit
    /// InstallDate are read for the rest; a malformed date just leaves InstallDate null.
    /// </summary>
    private static void ReadUninstall(RegistryKey root, string path, Dictionary<string, SoftwareInv> apps)
    {
        using var u = root.OpenSubKey(path);
        if (u is null) return;
        foreach (var name in u.GetSubKeyNames())
        {
            try
            {
                using var k = u.OpenSubKey(name);
                if (k is null) continue;
                var display = (k.GetValue("DisplayName") as string)?.Trim();
                if (string.IsNullOrEmpty(display)) continue;
                // The pattern needs a DWORD value of 1; a string or missing value does not hide
                // the entry.
                if (k.GetValue("SystemComponent") is int sc && sc == 1) continue;
                if (!string.IsNullOrEmpty(k.GetValue("ParentKeyName") as string)) continue;
                var release = k.GetValue("ReleaseType") as string;
                if (release is "Update" or "Hotfix" or "Security Update" or "Service Pack") continue;

                var version = (k.GetValue("DisplayVersion") as string)?.Trim();
                DateTime? installed = null;
                if (k.GetValue("InstallDate") is string raw
                    && DateTime.TryParseExact(raw.Trim(), "yyyyMMdd", null,
                        System.Globalization.DateTimeStyles.None, out var d))
                    installed = d;

                // TryAdd keeps an entry already seen under the same name and version, so that pair
                // appears only once across both registry views and all user hives.
                apps.TryAdd(display + "|" + version, new SoftwareInv
                {
                    Name = display,
                    Version = version,
                    Publisher = (k.GetValue("Publisher") as string)?.Trim(),
                    InstallDate = installed,
                });
            }
            catch { /* one uninstall entry never loses the rest */ }
        }
    }

    // ---- SERVICES (full inventory replaces) -----------------------------

    public Task ServicesAsync(CancellationToken ct)
    {
        // A failed service enumeration sends nothing, so the server's existing service list is not
        // replaced by an empty one.
        ServiceController[] controllers;
        try { controllers = ServiceController.GetServices(); }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Services: SCM enumeration failed; not sent.");
            return Task.CompletedTask;
        }

        var list = new List<ServiceInv>(controllers.Length);
        // One 64-bit HKLM handle is opened for the whole loop and reused for each delayed-start
        // lookup.
        using var reg = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        foreach (var sc in controllers)
        {
            // Each ServiceController is disposed after its row is built, including rows skipped by
            // continue.
            using (sc)
            {
                string name;
                // A service whose name cannot be read is left out entirely; other unreadable
                // fields keep the defaults set on the next line.
                try { name = sc.ServiceName; } catch { continue; }
                // Defaults: DisplayName falls back to the service name, and Status and StartupType
                // to "Unknown", so a partly readable service still appears.
                var entry = new ServiceInv { ServiceName = name, DisplayName = name, Status = "Unknown", StartupType = "Unknown" };
                try { entry.DisplayName = sc.DisplayName; } catch { /* display name unreadable */ }
                try { entry.Status = sc.Status.ToString(); } catch { /* status unreadable */ }
                try
                {
                    entry.StartupType = sc.StartType.ToString();
                    // ServiceController exposes no delayed flag, so the SCM record does.
                    if (sc.StartType == ServiceStartMode.Automatic)
                    {
                        using var svc = reg.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + name);
                        // Only Automatic services are checked; DelayedAutostart = 1 changes the
                        // StartupType text to "AutomaticDelayed".
                        if (svc?.GetValue("DelayedAutostart") is int d && d == 1)
                            entry.StartupType = "AutomaticDelayed";
                    }
                }
                catch { /* start mode unreadable */ }
                list.Add(entry);
            }
        }
        EnqueueInventory(new InventorySnapshot { Section = "services", Services = list });
        return Task.CompletedTask;
    }

    // ---- PATCHES (WUA search, bounded) ----------------------------------

    public async Task PatchesAsync(CancellationToken ct)
    {
        // The Windows Update search runs through COM on a dedicated STA background thread, and its
        // result comes back through this TaskCompletionSource. RunContinuationsAsynchronously
        // keeps the awaiting code from resuming on that thread when the result is set.
        var tcs = new TaskCompletionSource<List<PatchInv>?>(TaskCreationOptions.RunContinuationsAsynchronously);
        var apartment = new Thread(() =>
        {
            try
            {
                var session = Type.GetTypeFromProgID("Microsoft.Update.Session");
                // A missing ProgID completes with null, which makes the caller send nothing.
                if (session is null) { tcs.TrySetResult(null); return; }
                dynamic s = Activator.CreateInstance(session)!;
                s.ClientApplicationID = "Syrifen Agent";
                dynamic searcher = s.CreateUpdateSearcher();
                // Criteria: updates that are not installed, not hidden and of type Software.
                dynamic result = searcher.Search("IsInstalled=0 and IsHidden=0 and Type='Software'");

                var list = new List<PatchInv>();
                int count = result.Updates.Count;
                for (var i = 0; i < count; i++)
                {
                    dynamic u = result.Updates.Item(i);
                    string? kb = null;
                    // Only the first KB article id is used, prefixed with "KB"; an update with
                    // none gets a null KbNumber.
                    foreach (var k in (System.Collections.IEnumerable)u.KBArticleIDs) { kb = "KB" + k; break; }
                    list.Add(new PatchInv
                    {
                        KbNumber = kb,
                        Title = (string?)u.Title ?? "(untitled update)",
                        Severity = string.IsNullOrWhiteSpace((string?)u.MsrcSeverity) ? "Unspecified" : (string)u.MsrcSeverity,
                        UpdateId = (string?)u.Identity.UpdateID,
                    });
                }
                tcs.TrySetResult(list);
            }
            catch (Exception ex) { tcs.TrySetException(ex); }
        }) { IsBackground = true, Name = "ixmefen-wua" };
        // The apartment must be set before Start; it cannot be changed afterwards.
        apartment.SetApartmentState(ApartmentState.STA);
        apartment.Start();

        List<PatchInv>? list;
        // The wait is bounded at 20 minutes. On timeout nothing stops the search thread, but as a
        // background thread it does not keep the process alive. Cancellation propagates because
        // the catch below excludes OperationCanceledException.
        try { list = await Compat.WithTimeout(tcs.Task, TimeSpan.FromMinutes(20), ct); }
        catch (System.TimeoutException)
        {
            _log.LogWarning("Patches: Windows Update search exceeded 20 minutes; not sent.");
            return;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log.LogWarning("Patches: Windows Update search failed ({Error}); not sent.", ex.Message);
            return;
        }
        // A null list means the update session was unavailable, so no patches section is sent.
        if (list is null) return;
        EnqueueInventory(new InventorySnapshot { Section = "patches", Patches = list });
    }

    // ---- USERS ----------------------------------------------------------

    private const int MaxDirectoryUsers = 20000;
    /// <summary>
    /// MinValue makes the first pass on a domain controller send the directory section immediately.
    /// </summary>
    private DateTime _directorySentUtc = DateTime.MinValue;
    private static readonly TimeSpan DirectoryInterval = TimeSpan.FromHours(6);

    private static Dictionary<string, bool> Sessions()
    {
        var map = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        if (!WTSEnumerateSessions(IntPtr.Zero, 0, 1, out var info, out var count)) return map;
        try
        {
            var size = Marshal.SizeOf<WTS_SESSION_INFO>();
            for (var i = 0; i < count; i++)
            {
                // Entries lie back to back in the buffer, so entry i starts at info + i × the
                // marshalled struct size.
                var s = Marshal.PtrToStructure<WTS_SESSION_INFO>(info + i * size);
                var user = SessionText(s.SessionId, WTSUserName);
                var domain = SessionText(s.SessionId, WTSDomainName);
                if (string.IsNullOrEmpty(user)) continue;
                var account = string.IsNullOrEmpty(domain) ? user : domain + "\\" + user;
                map[account] = map.GetValueOrDefault(account) || s.State == 0; // WTSActive
            }
        }
        finally { WTSFreeMemory(info); }
        return map;
    }

    internal static string? SessionText(int session, int cls)
    {
        if (!WTSQuerySessionInformation(IntPtr.Zero, session, cls, out var buf, out _)) return null;
        try { return Marshal.PtrToStringUni(buf); }
        finally { WTSFreeMemory(buf); }
    }

    /// <summary>Local accounts, foreign administrators and signed-in session users; on a DC, the directory users too.</summary>
    public Task UsersAsync(CancellationToken ct)
    {
        var shortTimeout = TimeSpan.FromSeconds(60);
        var machine = Environment.MachineName;
        var roleRow = Wmi.Query(@"root\cimv2", "SELECT DomainRole FROM Win32_ComputerSystem", shortTimeout)?.FirstOrDefault();
        // A DomainRole of 4 or 5 marks a backup or primary domain controller; a missing row counts
        // as not a DC.
        var isDc = roleRow is not null && Wmi.Long(roleRow, "DomainRole") >= 4;

        // The built-in Administrators group is found by its well-known SID, so the lookup works
        // whatever the group is called in the local language.
        var admin = Wmi.Query(@"root\cimv2",
            "SELECT Name FROM Win32_Group WHERE LocalAccount = True AND SID = 'S-1-5-32-544'", shortTimeout)
            ?.FirstOrDefault();
        var adminName = admin is null ? null : Wmi.Str(admin, "Name");

        var adminSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var foreignAdmins = new List<(string Name, string Source)>();
        if (adminName is not null)
        {
            // Single quotes in the group name are escaped before it goes into the ASSOCIATORS
            // path. A null result aborts the whole users section, so accounts are not sent with
            // wrong admin roles.
            var members = Wmi.Query(@"root\cimv2",
                $"ASSOCIATORS OF {{Win32_Group.Domain='{machine}',Name='{adminName.Replace("'", "\\'")}'}} " +
                "WHERE AssocClass = Win32_GroupUser Role = GroupComponent", shortTimeout);
            if (members is null)
            {
                _log.LogWarning("Users: administrators membership unreadable; not sent.");
                return Task.CompletedTask;
            }
            foreach (var m in members)
            {
                var name = Wmi.Str(m, "Name");
                var domain = Wmi.Str(m, "Domain");
                if (string.IsNullOrEmpty(name)) continue;
                // A member whose domain equals the machine name is local and keyed by bare name;
                // any other member is keyed "DOMAIN\name" and recorded as a foreign admin, with
                // "DomainGroup" for groups and "Domain" for users.
                var local = string.Equals(domain, machine, StringComparison.OrdinalIgnoreCase);
                var account = local ? name : domain + "\\" + name;
                adminSet.Add(account);
                if (!local) foreignAdmins.Add((account, m.ClassPath?.ClassName == "Win32_Group" ? "DomainGroup" : "Domain"));
            }
        }

        var lastLogons = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        // Last logon times are keyed by SID from non-special user profiles and converted from CIM
        // datetime text to UTC; a failed query yields an empty list.
        foreach (var p in Wmi.Query(@"root\cimv2", "SELECT SID, LastUseTime FROM Win32_UserProfile WHERE Special = False", shortTimeout) ?? new List<ManagementBaseObject>())
        {
            var sid = Wmi.Str(p, "SID");
            var lastUse = Wmi.Str(p, "LastUseTime");
            if (sid is null || string.IsNullOrEmpty(lastUse)) continue;
            try { lastLogons[sid] = ManagementDateTimeConverter.ToDateTime(lastUse).ToUniversalTime(); }
            catch { /* malformed date text never sinks the row */ }
        }

        var sessions = Sessions();
        var users = new Dictionary<string, UserInv>(StringComparer.OrdinalIgnoreCase);

        // On a domain controller local accounts are not queried; the list then holds only foreign
        // administrators and signed-in session users.
        if (!isDc)
        {
            var locals = Wmi.Query(@"root\cimv2",
                "SELECT Name, Disabled, SID FROM Win32_UserAccount WHERE LocalAccount = True", shortTimeout);
            if (locals is null)
            {
                _log.LogWarning("Users: local accounts unreadable; not sent.");
                return Task.CompletedTask;
            }
            foreach (var a in locals)
            {
                var name = Wmi.Str(a, "Name");
                if (string.IsNullOrEmpty(name)) continue;
                var sid = Wmi.Str(a, "SID");
                // IsSessionActive matches an active session under either the bare name or
                // "MACHINE\name"; a Disabled value that cannot be read counts as enabled.
                users[name] = new UserInv
                {
                    UserName = name, Source = "Local",
                    AccountRole = adminSet.Contains(name) ? "Administrator" : "User",
                    IsEnabled = !(Wmi.Bool(a, "Disabled") ?? false),
                    IsSessionActive = sessions.Any(s => s.Value && (s.Key.Equals(name, StringComparison.OrdinalIgnoreCase)
                                                                 || s.Key.Equals(machine + "\\" + name, StringComparison.OrdinalIgnoreCase))),
                    LastLoginUtc = sid is not null && lastLogons.TryGetValue(sid, out var last) ? last : null,
                };
            }
        }

        // TryAdd keeps an entry already present under the same key; foreign admins always carry a
        // backslash, so they never collide with bare local names.
        foreach (var (account, source) in foreignAdmins)
            users.TryAdd(account, new UserInv
            {
                UserName = account, Source = source, AccountRole = "Administrator", IsEnabled = true,
                IsSessionActive = sessions.GetValueOrDefault(account),
            });

        foreach (var (account, active) in sessions)
        {
            // Session accounts on this machine are reduced to the bare name so they line up with
            // local accounts, e.g. "PC1\alice" becomes "alice". Users already listed are left
            // untouched.
            var key = account.StartsWith(machine + "\\", StringComparison.OrdinalIgnoreCase) ? account[(machine.Length + 1)..] : account;
            if (!users.ContainsKey(key))
                users[key] = new UserInv
                {
                    UserName = key, Source = key.IndexOf('\\') >= 0 ? "Domain" : "Local",
                    AccountRole = adminSet.Contains(key) ? "Administrator" : "User",
                    IsEnabled = true, IsSessionActive = active,
                };
        }

        EnqueueInventory(new InventorySnapshot
        {
            Section = "users",
            Users = users.Values.OrderBy(u => u.UserName).ToList(),
        });

        // The directory inventory runs on its own clock (DirectoryInterval).
        if (isDc && DateTime.UtcNow - _directorySentUtc > DirectoryInterval)
        {
            // Success stamps the send time. On failure the stamp is set back so that the interval
            // check passes again after 30 minutes; see the comment below.
            var directory = DirectoryUsers();
            if (directory is not null)
            {
                EnqueueInventory(new InventorySnapshot { Section = "directory", DirectoryUsers = directory });
                _directorySentUtc = DateTime.UtcNow;
            }
            else
            {
                // Read failed on a DC: retry in 30 minutes instead of a full interval.
                _directorySentUtc = DateTime.UtcNow - DirectoryInterval + TimeSpan.FromMinutes(30);
            }
        }
        return Task.CompletedTask;
    }

    /// <summary>Domain user accounts read through the LDAP WMI provider; null when unreadable.</summary>
    private List<DirectoryUserInv>? DirectoryUsers()
    {
        // Reads every ds_user through the LDAP WMI provider with a 120-second timeout. Null means
        // the read failed, which UsersAsync uses to schedule an early retry.
        var timeout = TimeSpan.FromSeconds(120);
        var rows = Wmi.Query(@"root\directory\LDAP",
            "SELECT DS_sAMAccountName, DS_displayName, DS_userPrincipalName, DS_userAccountControl, DS_lastLogonTimestamp, " +
            "DS_pwdLastSet, DS_accountExpires, DS_whenCreated, DS_memberOf, DS_distinguishedName, DS_adminCount, DS_lockoutTime FROM ds_user",
            timeout);
        if (rows is null)
        {
            _log.LogWarning("Directory: AD users unreadable through root\\directory\\LDAP; not sent.");
            return null;
        }

        long? maxPwdAge = null;
        // The directory stores the maximum password age as a negative interval in 100-ns ticks, so
        // only negative values are accepted and negated; zero or no row leaves maxPwdAge null.
        var domainRow = Wmi.Query(@"root\directory\LDAP", "SELECT DS_maxPwdAge FROM ds_domain", timeout)?.FirstOrDefault();
        if ((domainRow is null ? null : Wmi.Long(domainRow, "DS_maxPwdAge")) is long age && age < 0)
            maxPwdAge = -age;

        var now = DateTime.UtcNow;
        var result = new List<DirectoryUserInv>();
        foreach (var row in rows)
        {
            // Only rows whose class is exactly ds_user are kept, so rows of other classes returned
            // by the query are skipped.
            if (!string.Equals(Wmi.Str(row, "__CLASS"), "ds_user", StringComparison.OrdinalIgnoreCase)) continue;
            var sam = Wmi.Str(row, "DS_sAMAccountName");
            // Names ending in "$" are machine accounts and are excluded.
            if (string.IsNullOrEmpty(sam) || sam.EndsWith("$")) continue;

            var uac = Wmi.Long(row, "DS_userAccountControl") ?? 0;
            // In userAccountControl, 0x10000 is the password-never-expires flag and 2 (tested
            // below) is the account-disabled flag.
            var neverExpires = (uac & 0x10000) != 0;
            var pwdLastSet = FileTimeUtc(Wmi.Long(row, "DS_pwdLastSet"));
            var lockout = Wmi.Long(row, "DS_lockoutTime") ?? 0;
            // Group membership is reduced to common names and filtered against PrivilegedGroups
            // case-insensitively.
            var groups = MemberOf(row).Where(g => PrivilegedGroups.Contains(g, StringComparer.OrdinalIgnoreCase)).ToList();
            var dn = Wmi.Str(row, "DS_distinguishedName");

            // PasswordExpired is true when the password may expire and either pwdLastSet is 0
            // (change required at next logon) or set time plus max age lies in the past; e.g. a
            // 42-day max age and a password set 50 days ago gives true. OrgUnit is the DN after
            // its first comma, e.g. "CN=Ann,OU=Sales,DC=ex,DC=test" gives
            // "OU=Sales,DC=ex,DC=test".
            result.Add(new DirectoryUserInv
            {
                SamAccountName = sam,
                DisplayName = Wmi.Str(row, "DS_displayName"),
                UserPrincipalName = Wmi.Str(row, "DS_userPrincipalName"),
                IsEnabled = (uac & 2) == 0,
                IsLocked = lockout > 0,
                LastLogonUtc = FileTimeUtc(Wmi.Long(row, "DS_lastLogonTimestamp")),
                PasswordLastSetUtc = pwdLastSet,
                PasswordNeverExpires = neverExpires,
                PasswordExpired = !neverExpires
                    && ((Wmi.Long(row, "DS_pwdLastSet") ?? -1) == 0
                        || (maxPwdAge is long maxAge && pwdLastSet is DateTime set && set.AddTicks(maxAge) < now)),
                AccountExpiresUtc = FileTimeUtc(Wmi.Long(row, "DS_accountExpires")),
                CreatedUtc = CimUtc(Wmi.Str(row, "DS_whenCreated")),
                IsAdmin = groups.Count > 0 || Wmi.Long(row, "DS_adminCount") == 1,
                AdminGroups = groups.Count > 0 ? string.Join(", ", groups) : null,
                OrgUnit = dn is null ? null : dn.IndexOf(",", StringComparison.Ordinal) is > 0 and var comma ? dn[(comma + 1)..] : dn,
            });

            // Collection stops after MaxDirectoryUsers rows, so the cut follows provider order;
            // sorting by account name happens only afterwards.
            if (result.Count >= MaxDirectoryUsers)
            {
                _log.LogWarning("Directory: more than {Max} users; the rest are not sent.", MaxDirectoryUsers);
                break;
            }
        }
        return result.OrderBy(u => u.SamAccountName, StringComparer.OrdinalIgnoreCase).ToList();

        // Zero, negative and long.MaxValue FILETIMEs mean "never" or "not set" and map to null, as
        // do values DateTime cannot represent.
        static DateTime? FileTimeUtc(long? ft)
        {
            if (ft is not long value || value <= 0 || value == long.MaxValue) return null;
            try { return DateTime.FromFileTimeUtc(value); }
            catch { return null; }
        }
    }

    /// <summary>Common names of the groups listed in DS_memberOf.</summary>
    internal static IEnumerable<string> MemberOf(ManagementBaseObject o)
    {
        // A missing DS_memberOf attribute yields no groups. Each group DN that begins with "CN="
        // gives the text up to its first comma, e.g. "CN=Domain Admins,CN=Users,DC=ex" gives
        // "Domain Admins"; a DN without a comma gives the rest of the string.
        string[]? groups = null;
        try { groups = o["DS_memberOf"] as string[]; }
        catch { /* attribute absent */ }
        foreach (var dn in groups ?? Array.Empty<string>())
        {
            if (!dn.StartsWith("CN=", StringComparison.OrdinalIgnoreCase)) continue;
            var comma = dn.IndexOf(',');
            yield return dn.Substring(3, (comma > 3 ? comma : dn.Length) - 3);
        }
    }

    /// <summary>
    /// Null, empty or unparseable CIM datetime text gives null; otherwise the value is converted to
    /// UTC.
    /// </summary>
    internal static DateTime? CimUtc(string? cim)
    {
        if (string.IsNullOrEmpty(cim)) return null;
        try { return ManagementDateTimeConverter.ToDateTime(cim).ToUniversalTime(); }
        catch { return null; }
    }

    // ---- SECURITY -------------------------------------------------------

    public Task SecurityAsync(CancellationToken ct)
    {
        var shortTimeout = TimeSpan.FromSeconds(60);
        // The firewall state comes from the registry (see Firewall); antivirus and BitLocker come
        // from WMI below.
        var p = new PostureInv { FirewallStatus = Firewall() };

        // SecurityCenter2: only productState tells an installed product from an
        // enabled one. Defender's own root is the fallback when no product is registered.
        var av = Wmi.Query(@"root\SecurityCenter2", "SELECT displayName, productState FROM AntiVirusProduct", shortTimeout);
        if (av is { Count: > 0 })
        {
            // Products whose state nibble (bits 12–15) equals 1 sort first, so an enabled
            // product's productState drives the status when several are registered. For example,
            // ps = 0x61000 gives (ps >> 12) & 0xF = 1 (enabled) and (ps >> 4) & 0xF = 0 (up to
            // date).
            var ps = Wmi.Long(av.OrderByDescending(x => (((Wmi.Long(x, "productState") ?? 0) >> 12) & 0xF) == 1).First(),
                              "productState") ?? 0;
            var enabled = ((ps >> 12) & 0xF) == 1;
            var upToDate = ((ps >> 4) & 0xF) == 0;
            // The product text lists the distinct non-empty display names of all registered
            // products, joined by commas.
            p.AntivirusProduct = string.Join(", ", av.Select(x => Wmi.Str(x, "displayName")).Where(n => !string.IsNullOrEmpty(n)).Distinct());
            p.AntivirusStatus = !enabled ? "Disabled" : upToDate ? "Enabled, up to date" : "Enabled, definitions out of date";
        }
        else
        {
            var def = Wmi.Query(@"root\Microsoft\Windows\Defender",
                "SELECT AntivirusEnabled, RealTimeProtectionEnabled, AntivirusSignatureAge FROM MSFT_MpComputerStatus", shortTimeout)?.FirstOrDefault();
            if (def is not null)
            {
                p.AntivirusProduct = "Microsoft Defender Antivirus";
                // Enabled only when both antivirus and real-time protection report true;
                // signatures older than 7 days produce the "definitions N days old" text.
                var enabled = Wmi.Bool(def, "AntivirusEnabled") == true && Wmi.Bool(def, "RealTimeProtectionEnabled") == true;
                var age = Wmi.Long(def, "AntivirusSignatureAge") ?? 0;
                p.AntivirusStatus = !enabled ? "Disabled" : age > 7 ? $"Enabled, definitions {age} days old" : "Enabled, up to date";
            }
            else p.AntivirusStatus = "Not detected";
        }

        // The system drive is taken from the system directory, e.g. "C:\Windows\system32" gives
        // "C:"; "C:" is the fallback when no root is found.
        var drive = Path.GetPathRoot(Environment.SystemDirectory)?.TrimEnd('\\') ?? "C:";
        var bl = Wmi.Query(@"root\CIMV2\Security\MicrosoftVolumeEncryption",
            $"SELECT ProtectionStatus, ConversionStatus FROM Win32_EncryptableVolume WHERE DriveLetter = '{drive}'", shortTimeout);
        var vol = bl?.FirstOrDefault();
        // ConversionStatus 2 or 3 wins first. Status 1 with protection 0 is "Suspended". Otherwise
        // ProtectionStatus maps 0 to "Off", 1 to "On" and anything else or missing to "Unknown
        // (locked)"; e.g. conversion 1 with protection 1 gives "On".
        p.BitLockerStatus = vol is null ? "Not available" : (Wmi.Long(vol, "ConversionStatus") ?? 0) switch
        {
            2 => "Encrypting", 3 => "Decrypting",
            1 when (Wmi.Long(vol, "ProtectionStatus") ?? 2) == 0 => "Suspended",
            _ => (Wmi.Long(vol, "ProtectionStatus") ?? 2) switch { 0 => "Off", 1 => "On", _ => "Unknown (locked)" },
        };

        EnqueueInventory(new InventorySnapshot { Section = "posture", Posture = p });
        return Task.CompletedTask;
    }

    /// <summary>
    /// Per-profile enable state: the policy hive's value, when present,
    /// overrides the local SharedAccess setting.
    /// </summary>
    private static string Firewall()
    {
        // Each of the three profiles reads EnableFirewall from the policy key first and the local
        // key second. Only an explicit DWORD 0 counts as off, so a missing value counts as on. The
        // result is "On", "Off" for all three, or e.g. "Off for Public"; any registry exception
        // gives "Unknown".
        try
        {
            using var hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            var profiles = new[] { ("Domain", "DomainProfile"), ("Private", "StandardProfile"), ("Public", "PublicProfile") };
            var off = new List<string>();
            foreach (var (name, profile) in profiles)
            {
                using var policy = hive.OpenSubKey($@"SOFTWARE\Policies\Microsoft\WindowsFirewall\{profile}");
                using var local = hive.OpenSubKey($@"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\{profile}");
                var value = policy?.GetValue("EnableFirewall") ?? local?.GetValue("EnableFirewall");
                if (value is int i && i == 0) off.Add(name);
            }
            return off.Count == 0 ? "On" : off.Count == 3 ? "Off" : "Off for " + string.Join(", ", off);
        }
        catch { return "Unknown"; }
    }

    // ---- RUNTIME --------------------------------------------------------

    /// <summary>Group names that grant domain-wide or machine-wide rights.</summary>
    private static readonly string[] PrivilegedGroups =
    {
        "Domain Admins", "Enterprise Admins", "Schema Admins", "Administrators",
        "Account Operators", "Backup Operators", "Server Operators",
    };

    /// <summary>
    /// Windows address family values, used both for the socket table calls and to read the family
    /// field in a session's client address.
    /// </summary>
    private const int AF_INET = 2;
    private const int AF_INET6 = 23;
    /// <summary>
    /// Table class selectors that ask for rows carrying the owning PID; the TCP one returns all
    /// states, not only listeners.
    /// </summary>
    private const int TCP_TABLE_OWNER_PID_ALL = 5;
    private const int UDP_TABLE_OWNER_PID = 1;

    [DllImport("iphlpapi.dll", SetLastError = true)]
    private static extern uint GetExtendedTcpTable(IntPtr table, ref int size, bool order, int af, int tableClass, int reserved);

    [DllImport("iphlpapi.dll", SetLastError = true)]
    private static extern uint GetExtendedUdpTable(IntPtr table, ref int size, bool order, int af, int tableClass, int reserved);

    /// <summary>
    /// Layout of one IPv4 TCP row with owner PID. Addresses hold the network-order bytes as a uint,
    /// and ports use only the low 16 bits in network byte order (see PortOf and AddrOf).
    /// </summary>
    private struct MIB_TCPROW_OWNER_PID
    {
        public uint State;
        public uint LocalAddr;
        public uint LocalPort;
        public uint RemoteAddr;
        public uint RemotePort;
        public uint OwningPid;
    }

    /// <summary>
    /// IPv6 rows carry 16-byte address arrays, marshalled inline by ByValArray, plus scope ids.
    /// </summary>
    private struct MIB_TCP6ROW_OWNER_PID
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public byte[] LocalAddr;
        public uint LocalScopeId;
        public uint LocalPort;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public byte[] RemoteAddr;
        public uint RemoteScopeId;
        public uint RemotePort;
        public uint State;
        public uint OwningPid;
    }

    private struct MIB_UDPROW_OWNER_PID
    {
        public uint LocalAddr;
        public uint LocalPort;
        public uint OwningPid;
    }

    private struct MIB_UDP6ROW_OWNER_PID
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public byte[] LocalAddr;
        public uint LocalScopeId;
        public uint LocalPort;
        public uint OwningPid;
    }

    /// <summary>
    /// Swaps the two low bytes from network to host order, e.g. raw 0xBB01 gives 0x01BB = 443.
    /// </summary>
    private static int PortOf(uint raw) => ((int)raw & 0xFF) << 8 | (int)(raw >> 8) & 0xFF;

    /// <summary>
    /// BitConverter.GetBytes yields the uint's bytes in machine order, which on little-endian
    /// Windows restores the wire order, e.g. 0x0100007F gives 127.0.0.1.
    /// </summary>
    private static string AddrOf(uint raw) => new IPAddress(BitConverter.GetBytes(raw)).ToString();

    /// <summary>
    /// An array that is null, not 16 bytes long, or rejected by IPAddress renders as "::".
    /// </summary>
    private static string Addr6Of(byte[]? raw)
    {
        if (raw is not { Length: 16 }) return "::";
        try { return new IPAddress(raw).ToString(); }
        catch { return "::"; }
    }

    // State values actually used by the agent: 5=ESTAB - 2=LISTEN (MIB_TCP_STATE).
    internal const int MIB_TCP_STATE_LISTEN = 2, MIB_TCP_STATE_ESTAB = 5;

    internal static bool Exposed(string bind) =>
        !bind.StartsWith("127.", StringComparison.Ordinal) && bind != "::1" && bind.Length > 0;

    /// <summary>Current rows of one extended socket table, via the GetExtended* size negotiation.</summary>
    private static List<T> ReadTable<T>(Func<IntPtr, int, (uint rc, int size)> call, int headerSize) where T : struct
    {
        // The first call with a null buffer only learns the needed size. The buffer is then
        // allocated with 16 KB of headroom because the table can grow between calls. Error 122
        // (buffer too small) triggers one retry with the newly reported size, and any other error
        // returns an empty list.
        var rows = new List<T>();
        // A reported size of zero skips the loop entirely and returns no rows.
        var size = call(IntPtr.Zero, 0).size;
        for (var attempt = 0; attempt < 2 && size > 0; attempt++)
        {
            var ptr = Marshal.AllocHGlobal(size + 16 * 1024); // headroom if the zero-length peek is stale
            try
            {
                var (rc, n) = call(ptr, size + 16 * 1024);
                if (rc == 122) { size = n; continue; }    // buffer too small: retry with the reported size
                if (rc != 0) break;
                // The table starts with a 32-bit row count; rows follow at headerSize and are
                // spaced by the marshalled size of T.
                var count = Marshal.ReadInt32(ptr);
                var stride = Marshal.SizeOf<T>();
                var row = IntPtr.Add(ptr, headerSize);
                for (var i = 0; i < count; i++, row = IntPtr.Add(row, stride))
                    rows.Add(Marshal.PtrToStructure<T>(row));
                break;
            }
            finally { Marshal.FreeHGlobal(ptr); }
        }
        return rows;
    }

    /// <summary>
    /// Concatenates the IPv4 TCP, IPv6 TCP, IPv4 UDP and IPv6 UDP tables. Each lambda copies the
    /// size into a local so the API can update it, and returns the updated value with the result
    /// code. Remote addresses are kept only for established TCP rows.
    /// </summary>
    internal static List<SockRow> Sockets()
    {
        var rows = new List<SockRow>(1024);

        foreach (var r in ReadTable<MIB_TCPROW_OWNER_PID>(
                     (buf, sz) => { var s = sz; return (GetExtendedTcpTable(buf, ref s, false, AF_INET, TCP_TABLE_OWNER_PID_ALL, 0), s); }, 4))
            rows.Add(new SockRow
            {
                Protocol = "TCP", LocalAddress = AddrOf(r.LocalAddr), LocalPort = PortOf(r.LocalPort),
                RemoteAddress = r.State == MIB_TCP_STATE_ESTAB ? AddrOf(r.RemoteAddr) : null,
                State = (int)r.State, Pid = (int)r.OwningPid,
            });

        foreach (var r in ReadTable<MIB_TCP6ROW_OWNER_PID>(
                     (buf, sz) => { var s = sz; return (GetExtendedTcpTable(buf, ref s, false, AF_INET6, TCP_TABLE_OWNER_PID_ALL, 0), s); }, 4))
            rows.Add(new SockRow
            {
                Protocol = "TCP", LocalAddress = Addr6Of(r.LocalAddr), LocalPort = PortOf(r.LocalPort),
                RemoteAddress = r.State == MIB_TCP_STATE_ESTAB ? Addr6Of(r.RemoteAddr) : null,
                State = (int)r.State, Pid = (int)r.OwningPid, V6 = true,
            });

        foreach (var r in ReadTable<MIB_UDPROW_OWNER_PID>(
                     (buf, sz) => { var s = sz; return (GetExtendedUdpTable(buf, ref s, false, AF_INET, UDP_TABLE_OWNER_PID, 0), s); }, 4))
            rows.Add(new SockRow
            {
                Protocol = "UDP", LocalAddress = AddrOf(r.LocalAddr), LocalPort = PortOf(r.LocalPort), Pid = (int)r.OwningPid,
            });

        foreach (var r in ReadTable<MIB_UDP6ROW_OWNER_PID>(
                     (buf, sz) => { var s = sz; return (GetExtendedUdpTable(buf, ref s, false, AF_INET6, UDP_TABLE_OWNER_PID, 0), s); }, 4))
            rows.Add(new SockRow
            {
                Protocol = "UDP", LocalAddress = Addr6Of(r.LocalAddr), LocalPort = PortOf(r.LocalPort), Pid = (int)r.OwningPid, V6 = true,
            });

        return rows;
    }

    /// <summary>
    /// First counts established TCP connections and distinct remote addresses per (pid, local
    /// port); e.g. three connections from two clients to pid 900 on port 443 give count 3 and 2
    /// clients. Then one row is emitted per listening TCP socket and per UDP socket, with those
    /// counts attached.
    /// </summary>
    internal static List<ListenerInv> BuildListeners(List<SockRow> socks, IDictionary<int, (string Name, string? Path)> procs)
    {
        var established = new Dictionary<(int pid, int port), (int count, HashSet<string> clients)>();
        foreach (var s in socks)
        {
            if (s.Protocol != "TCP" || s.State != MIB_TCP_STATE_ESTAB) continue;
            var key = (s.Pid, s.LocalPort);
            if (!established.TryGetValue(key, out var v)) v = (0, new HashSet<string>(StringComparer.OrdinalIgnoreCase));
            if (s.RemoteAddress is not null) v.clients.Add(s.RemoteAddress);
            established[key] = (v.count + 1, v.clients);
        }

        // A v6 row whose pid already owns the same protocol and port on v4 (any UDP socket,
        // or a TCP listener) is the dual-stack twin of that socket and is skipped.
        // One row per listening socket, clients aggregated.
        var v4Sockets = new HashSet<(string Protocol, int Port, int Pid)>();
        // Records which IPv4 sockets exist, UDP of any kind and TCP only in LISTEN, so that their
        // IPv6 twins can be recognized below.
        foreach (var s in socks)
            if (!s.V6 && (s.Protocol == "UDP" || s.State == MIB_TCP_STATE_LISTEN))
                v4Sockets.Add((s.Protocol, s.LocalPort, s.Pid));

        var rows = new Dictionary<(string proto, int port, string bind), ListenerInv>();
        // IPv4 rows sort ahead of IPv6 rows, so a v4 socket claims its key before a matching v6
        // row is considered.
        foreach (var s in socks.OrderBy(x => x.V6))
        {
            if (s.Protocol == "TCP" && s.State != MIB_TCP_STATE_LISTEN) continue;
            if (s.V6 && v4Sockets.Contains((s.Protocol, s.LocalPort, s.Pid))) continue;
            // The key has no PID, so when two processes report the same protocol, port and bind
            // address, only the first row seen is kept.
            var key = (proto: s.Protocol, port: s.LocalPort, bind: s.LocalAddress);
            if (rows.ContainsKey(key)) continue;
            // Missing process or connection entries leave defaults: null names, and a zero count
            // with a null client set, which reports as 0 clients.
            procs.TryGetValue(s.Pid, out var p);
            established.TryGetValue((s.Pid, s.LocalPort), out var e);
            rows[key] = new ListenerInv
            {
                Protocol = s.Protocol, Port = s.LocalPort, BindAddress = s.LocalAddress,
                ProcessName = p.Name, ProcessPath = p.Path,
                EstablishedCount = s.Protocol == "TCP" ? e.count : 0,
                DistinctClients = s.Protocol == "TCP" ? e.clients?.Count ?? 0 : null,
                IsExposed = Exposed(s.LocalAddress),
            };
        }
        // Output is ordered by port, then protocol, then bind address.
        return rows.Values.OrderBy(x => x.Port).ThenBy(x => x.Protocol).ThenBy(x => x.BindAddress).ToList();
    }

    // ---- shared session plumbing WTS API -------------------------------

    private struct WTS_SESSION_INFO
    {
        public int SessionId;
        public IntPtr WinStationName;
        public int State;
    }

    /// <summary>
    /// The entry point is named explicitly so the Unicode variant is bound regardless of name
    /// resolution.
    /// </summary>
    [DllImport("wtsapi32.dll", EntryPoint = "WTSEnumerateSessionsW", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool WTSEnumerateSessions(IntPtr server, int reserved, int version, out IntPtr sessions, out int count);

    [DllImport("wtsapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool WTSQuerySessionInformation(IntPtr server, int sessionId, int infoClass, out IntPtr buffer, out int bytes);

    [DllImport("wtsapi32.dll")]
    private static extern void WTSFreeMemory(IntPtr memory);

    /// <summary>
    /// Maps WTS connect-state numbers 0–6 to names; any other value becomes "Other".
    /// </summary>
    private static string StateName(int state) => state switch
    {
        0 => "Active", 1 => "Connected", 2 => "Connecting",
        3 => "Shadowing", 4 => "Disconnected", 5 => "Idle",
        6 => "Listening", _ => "Other",
    };

    // WTS_INFO_CLASS members used below.
    private const int WTSUserName = 5, WTSDomainName = 7, WTSClientName = 10, WTSClientAddress = 14, WTSSessionInfo = 24;

    /// <summary>
    /// Returns the session property as a Unicode string, or null when the query fails; the returned
    /// buffer is always freed.
    /// </summary>
    private static string? QuerySession(int session, int infoClass)
    {
        if (!WTSQuerySessionInformation(IntPtr.Zero, session, infoClass, out var buf, out _)) return null;
        try { return Marshal.PtrToStringUni(buf); }
        finally { WTSFreeMemory(buf); }
    }

    /// <summary>Client address of an RDP session (address family first, then the address bytes at offset 6).</summary>
    private static string? QueryClientAddress(int session)
    {
        // The buffer holds the family as a 32-bit value followed by the address bytes at offset 6.
        // Replies shorter than 24 bytes give null. IPv4 reads 4 bytes and IPv6 16; an all-zero
        // address also gives null.
        if (!WTSQuerySessionInformation(IntPtr.Zero, session, WTSClientAddress, out var buf, out var len)) return null;
        try
        {
            if (len < 24) return null;
            var af = Marshal.ReadInt32(buf);
            if (af == AF_INET)
            {
                var b = new byte[4];
                for (var i = 0; i < 4; i++) b[i] = Marshal.ReadByte(buf, 6 + i);
                return b.All(x => x == 0) ? null : new IPAddress(b).ToString();
            }
            if (af == AF_INET6 && len >= 22)
            {
                var b = new byte[16];
                for (var i = 0; i < 16; i++) b[i] = Marshal.ReadByte(buf, 6 + i);
                return b.All(x => x == 0) ? null : new IPAddress(b).ToString();
            }
            return null;
        }
        catch { return null; }
        finally { WTSFreeMemory(buf); }
    }

    /// <summary>
    /// Logon instant and idle interval of one session, from the FILETIMEs of
    /// WTSINFO (last input at 192, logon at 200, current time at 208); either
    /// is absent when the system does not track it.
    /// </summary>
    private static (DateTime? logon, int? idleSeconds) QueryTimes(int session)
    {
        // Requires at least 216 bytes so that all three FILETIMEs at offsets 192, 200 and 208 are
        // inside the buffer.
        if (!WTSQuerySessionInformation(IntPtr.Zero, session, WTSSessionInfo, out var buf, out var len))
            return (null, null);
        try
        {
            if (len < 216) return (null, null);
            var lastInputTime = Marshal.ReadInt64(buf, 192);
            var logonTime = Marshal.ReadInt64(buf, 200);
            var currentTime = Marshal.ReadInt64(buf, 208);
            // A logon time of zero or less is unknown. Idle seconds come from current minus last
            // input, divided by ticks per second because FILETIME and TimeSpan ticks are both 100
            // ns: a 3,000,000,000-tick difference gives 300 s. The result is capped at
            // int.MaxValue.
            return (
                logonTime > 0 ? DateTime.FromFileTimeUtc(logonTime) : null,
                lastInputTime > 0 && currentTime >= lastInputTime ? (int)Math.Min(int.MaxValue, (currentTime - lastInputTime) / TimeSpan.TicksPerSecond) : null);
        }
        catch { return (null, null); }
        finally { WTSFreeMemory(buf); }
    }

    /// <summary>
    /// One row per WTS session keyed by session id. The type follows the station name prefix:
    /// "RDP…" is RDP, "Console…" is Console, "ICA…" is ICA, and an empty name or "Services…" is
    /// Service. User, client name, logon time and idle time are queried only for sessions with a
    /// user, and the client address only for RDP sessions.
    /// </summary>
    internal static Dictionary<int, SessionRow> SessionTable()
    {
        var map = new Dictionary<int, SessionRow>();
        if (!WTSEnumerateSessions(IntPtr.Zero, 0, 1, out var info, out var count)) return map;
        try
        {
            var stride = Marshal.SizeOf<WTS_SESSION_INFO>();
            for (var i = 0; i < count; i++)
            {
                var raw = Marshal.PtrToStructure<WTS_SESSION_INFO>(IntPtr.Add(info, i * stride));
                var user = QuerySession(raw.SessionId, WTSUserName);
                var station = Marshal.PtrToStringUni(raw.WinStationName) ?? "";
                var row = new SessionRow
                {
                    SessionId = raw.SessionId, Station = station,
                    Type = station.StartsWith("RDP", StringComparison.OrdinalIgnoreCase) ? "RDP"
                         : station.StartsWith("Console", StringComparison.OrdinalIgnoreCase) ? "Console"
                         : station.StartsWith("ICA", StringComparison.OrdinalIgnoreCase) ? "ICA"
                         : station.Length == 0 || station.StartsWith("Services", StringComparison.OrdinalIgnoreCase) ? "Service" : "Other",
                    State = StateName(raw.State),
                };
                if (!string.IsNullOrWhiteSpace(user))
                {
                    var domain = QuerySession(raw.SessionId, WTSDomainName);
                    row.User = string.IsNullOrWhiteSpace(domain) ? user : domain + "\\" + user;
                    row.ClientName = QuerySession(raw.SessionId, WTSClientName);
                    if (row.Type == "RDP") row.ClientAddress = QueryClientAddress(raw.SessionId);
                    var (logon, idle) = QueryTimes(raw.SessionId);
                    row.LogonUtc = logon; row.IdleSeconds = idle;
                }
                // Blank client names are stored as null so empty strings never reach the
                // inventory.
                if (string.IsNullOrWhiteSpace(row.ClientName)) row.ClientName = null;
                map[raw.SessionId] = row;
            }
        }
        finally { if (info != IntPtr.Zero) WTSFreeMemory(info); }
        return map;
    }

    /// <summary>
    /// Sums a process count and the private working set per session, leaving out pid 0. Only
    /// sessions with a signed-in user are returned, ordered by id. When the process table failed,
    /// the counts are null rather than a misleading 0.
    /// </summary>
    private static List<SessionInv> LogonSessions(Dictionary<int, SessionRow> sessions, List<ProcRow>? procs)
    {
        // Process count and private working set per session; the idle process (pid 0) is left out.
        var perSession = new Dictionary<int, (int procs, long ws)>();
        if (procs is not null) foreach (var p in procs) if (p.Pid != 0)
        {
            perSession.TryGetValue(p.SessionId, out var v);
            perSession[p.SessionId] = (v.procs + 1, v.ws + p.PrivateWorkingSet);
        }
        return sessions.Values.Where(s => s.User is not null).OrderBy(s => s.SessionId)
            .Select(s =>
            {
                perSession.TryGetValue(s.SessionId, out var v);
                return new SessionInv
                {
                    SessionId = s.SessionId, UserName = s.User,
                    SessionType = s.Type, State = s.State,
                    ClientName = s.ClientName, ClientAddress = s.ClientAddress,
                    LogonUtc = s.LogonUtc, IdleSeconds = s.IdleSeconds,
                    ProcessCount = procs is null ? null : v.procs,
                    WorkingSetBytes = procs is null ? null : v.ws,
                };
            }).ToList();
    }

    /// <summary>
    /// One probe is kept for the lifetime of this Collectors instance and used by each RuntimeAsync
    /// pass.
    /// </summary>
    private readonly SqlProbe _sql = new();

    /// <summary>Listeners, sessions, running processes and per-user load in one pass.</summary>
    public Task RuntimeAsync(CancellationToken ct)
    {
        // Each source fails on its own: none of the three may hold back the others.
        List<ProcRow>? procs = null;
        // A failed process read leaves procs null; the sections that depend on it are then
        // skipped, and the sessions section reports null counts.
        try { procs = NativeSystem.Processes(); }
        catch (Exception ex) { _log.LogWarning(ex, "Runtime: process table unreadable on this pass."); }

        Dictionary<int, SessionRow> sessions;
        try { sessions = SessionTable(); }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Runtime: session table unreadable on this pass.");
            // A failed session read becomes an empty table, so the sessions section is still sent,
            // only empty, and process owners fall back to generic labels.
            sessions = new Dictionary<int, SessionRow>();
        }

        List<SockRow>? socks = null;
        try { socks = Sockets(); }
        catch (Exception ex) { _log.LogWarning(ex, "Runtime: socket tables unreadable on this pass."); }

        // Built once per pass and shared by the listener rows; with no process table every
        // listener gets null names.
        var names = NameMap(procs, socks);

        if (socks is not null)
            TryEnqueue("listeners", () => new InventorySnapshot
            { Section = "listeners", Listeners = BuildListeners(socks, names) });

        TryEnqueue("sessions", () => new InventorySnapshot
        { Section = "sessions", Sessions = LogonSessions(sessions, procs) });

        if (procs is not null)
        {
            TryEnqueue("processes", () => new InventorySnapshot
            { Section = "processes", Processes = RunningProcesses(procs) });
            TryEnqueue("userprocesses", () => new InventorySnapshot
            { Section = "userprocesses", UserProcesses = UserProcesses(procs, sessions) });
        }

        // SQL and RDS probes run only if the pass has not been cancelled; they get the same
        // possibly-null socket and process data as the other sections.
        if (!ct.IsCancellationRequested)
            TryEnqueue("sql", () =>
            {
                var rows = _sql.Collect(socks, procs, _log);
                return new InventorySnapshot { Section = "sql", SqlInstances = rows };
            });

        if (!ct.IsCancellationRequested)
            TryEnqueue("rds", () => new InventorySnapshot
            { Section = "rds", Rds = RdsProbe.Collect(sessions, _log, ct) });

        return Task.CompletedTask;
    }

    /// <summary>One section's frame that cannot be built must never cost the others theirs.</summary>
    private void TryEnqueue(string what, Func<InventorySnapshot> build)
    {
        // build() runs inside the try, so an exception thrown while assembling a section is caught
        // and logged just like one thrown while enqueuing it.
        try { EnqueueInventory(build()); }
        catch (Exception ex) { _log.LogWarning(ex, "Runtime: {What} not collected on this pass.", what); }
    }

    /// <summary>
    /// PID -> (image name, image path) for the sockets of one pass.
    /// Only socket owners get the path.
    /// </summary>
    internal static Dictionary<int, (string Name, string? Path)> NameMap(List<ProcRow>? procs, List<SockRow>? socks)
    {
        // Image paths are looked up only for PIDs that own a socket, keeping the number of path
        // queries small; other processes map to their name with a null path. A null process list
        // gives an empty map.
        var result = new Dictionary<int, (string, string?)>();
        if (procs is null) return result;
        var owners = socks is null ? new HashSet<int>() : new HashSet<int>(socks.Select(s => s.Pid));
        foreach (var p in procs)
            result[p.Pid] = (p.Name, owners.Contains(p.Pid) ? NativeSystem.ImagePath(p.Pid, p.CreateTime) : null);
        return result;
    }

    /// <summary>
    /// Groups processes by name case-insensitively, skipping pid 0, and sums instances and working
    /// set per name. Results are ordered by instance count descending, then by name.
    /// </summary>
    private static List<ProcessInv> RunningProcesses(List<ProcRow> procs)
    {
        var apps = new Dictionary<string, ProcessInv>(StringComparer.OrdinalIgnoreCase);
        foreach (var r in procs)
        {
            if (r.Pid == 0) continue;
            if (!apps.TryGetValue(r.Name, out var a))
                apps[r.Name] = a = new ProcessInv { Name = r.Name, Instances = 0, WorkingSetBytes = 0 };
            a.Instances++;
            a.WorkingSetBytes += r.WorkingSet;
            // ??= keeps trying later instances until one path lookup succeeds, so the first
            // readable instance supplies the path.
            a.Path ??= NativeSystem.ImagePath(r.Pid, r.CreateTime);   // a denied process never blanks the others
            if (r.CreateTime > 0)
                try
                {
                    // A create time of zero means unknown and is skipped; the earliest valid start
                    // among a name's instances is kept.
                    var started = DateTime.FromFileTimeUtc(r.CreateTime);  // oldest instance of the name
                    if (a.OldestStartUtc is null || started < a.OldestStartUtc) a.OldestStartUtc = started;
                }
                catch (ArgumentOutOfRangeException) { /* out-of-range FILETIME: leave the start time unset */ }
        }
        return apps.Values.OrderByDescending(x => x.Instances).ThenBy(x => x.Name).ToList();
    }

    internal static List<UserProcessInv> UserProcesses(List<ProcRow> procs, Dictionary<int, SessionRow> sessions)
    {
        // Caps the rows per user so that one user with many distinct executables cannot grow the
        // payload without limit.
        const int PER_USER_CAP = 60;
        var map = new Dictionary<(string user, string proc), UserProcessInv>();
        foreach (var r in procs)
        {
            if (r.Pid == 0 || r.Pid == 4) continue; // idle and System carry no per-user work
            // A session missing from the table is labelled by id: session 0 is the services
            // bucket, any other is "(unknown) session N".
            var owner = sessions.TryGetValue(r.SessionId, out var s)
                ? s.Owner
                : (r.SessionId == 0 ? "Services (session 0)" : $"(unknown) session {r.SessionId}");
            // Both parts are lowercased so that name casing differences land in the same row.
            var k = (owner.ToLowerInvariant(), r.Name.ToLowerInvariant());
            if (!map.TryGetValue(k, out var row))
                map[k] = row = new UserProcessInv { UserName = owner, ProcessName = r.Name, Instances = 0, WorkingSetBytes = 0 };
            row.Instances++;
            // Sums the private working set, not the full working set, so shared pages are not
            // counted once per process.
            row.WorkingSetBytes = (row.WorkingSetBytes ?? 0) + r.PrivateWorkingSet;
        }

        // Bound the payload: keep each user's top rows only.
        return map.Values.GroupBy(x => x.UserName, StringComparer.OrdinalIgnoreCase)
            .SelectMany(g => g.OrderByDescending(x => x.Instances).ThenByDescending(x => x.WorkingSetBytes).Take(PER_USER_CAP))
            .OrderBy(x => x.UserName).ThenByDescending(x => x.Instances).ToList();
    }

    // ---- WATCHDOG (watch pulse) -------------------------------------------

    // The CPU% of a process needs two readings of its accumulated CPU time
    // over the wall clock between them, spread across all cores.
    private readonly object _wdGate = new();
    /// <summary>
    /// CPU time per process from the previous pulse, keyed by (pid, create time) so that a reused
    /// PID never inherits another process's counter; it is replaced wholesale each pulse, which
    /// drops exited processes.
    /// </summary>
    private Dictionary<(int pid, long created), long> _wdPrevCpu = new();
    /// <summary>
    /// default until the first pulse completes; WatchdogAsync treats default as "no reference yet".
    /// </summary>
    private DateTime _wdPrevUtc;
    /// <summary>
    /// Ongoing heavy spells per executable name, case-insensitive; removed as soon as the
    /// executable drops below both thresholds.
    /// </summary>
    private readonly Dictionary<string, HeavyTrack> _wdHeavy = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Service lookup results cached across pulses per (pid, create time); cleared wholesale once
    /// it exceeds 512 entries.
    /// </summary>
    private readonly Dictionary<(int pid, long created), (string? Service, string? Startup)> _wdSvc = new();

    /// <summary>
    /// One heavy spell: Since is when it started, CpuSum / N gives the average CPU over its pulses,
    /// and Peak is the highest single-pulse value.
    /// </summary>
    private sealed class HeavyTrack
    {
        public DateTime Since;
        public decimal CpuSum;
        public decimal Peak;
        public int N;
    }

    /// <summary>Who ran what, how much, right now — the lookup behind "my PC is slow".</summary>
    public Task WatchdogAsync(CancellationToken ct)
    {
        // Nothing runs until the server has sent a WatchdogModule configuration; the first pulse
        // after that only records reference CPU times.
        var module = _config.Get("WatchdogModule");
        if (module.Server is null) return Task.CompletedTask;

        var extra = module.Server.Extra ?? new();
        var exes = new List<string>();
        // "exes" is a "|"-separated list. Each piece is normalized, duplicates and rejects are
        // dropped, and at most 25 are kept.
        if (extra.TryGetValue("exes", out var raw) && !string.IsNullOrEmpty(raw))
            foreach (var piece in raw.Split('|'))
            {
                var n = AgentProtocol.Watchdog.Normalize(piece);
                if (n is not null && !exes.Contains(n) && exes.Count < 25) exes.Add(n);
            }

        // Thresholds are clamped: CPU 25% (5–100), RAM 2048 MB (256 MB up to 1,048,576 MB) and
        // duration 5 minutes (1–1440).
        var heavyCpu = (decimal)ReadInt(extra, "heavyCpu", 25, 5, 100);
        // The 1024L factors make the multiplication 64-bit, so large MB values do not overflow;
        // 2048 becomes 2,147,483,648 bytes.
        var heavyRam = ReadInt(extra, "heavyRamMb", 2048, 256, 1_048_576) * 1024L * 1024L;
        var heavyMinutes = ReadInt(extra, "heavyMinutes", 5, 1, 1440);

        var procs = NativeSystem.Processes();
        if (procs is null)
        {
            _log.LogWarning("Watchdog: process snapshot failed; nothing sent this pulse.");
            return Task.CompletedTask;
        }

        // The previous readings, heavy tracks and service cache are read and replaced together
        // under this lock, so overlapping pulses cannot interleave their updates.
        lock (_wdGate)
        {
            // The gap uses this wall-clock reading. stampUtc is the agent clock used only to stamp the
            // rows.
            var now = DateTime.UtcNow;
            // Rows are stamped with the agent clock, while the CPU gap below uses DateTime.UtcNow
            // on both ends so that the two readings share one time base.
            var stampUtc = _clock.UtcNow;
            var cores = Math.Max(1, Environment.ProcessorCount);
            var first = _wdPrevUtc == default;

            // CPU delta needs the gap between THIS read and the previous one.
            long gap = first ? 0 : (now - _wdPrevUtc).Ticks;
            var prev = _wdPrevCpu;
            var current = new Dictionary<(int, long), long>(procs.Count);
            var cpuOf = new Dictionary<ProcRow, decimal>(procs.Count);
            foreach (var p in procs)
            {
                if (p.Pid == 0) continue;
                var key = (p.Pid, p.CreateTime);
                current[key] = p.CpuTime;
                decimal pct = 0;
                // Known processes use the CPU-time delta over the gap, per core. For example, a
                // delta of 12,000,000 over a 600,000,000-tick gap on 4 cores gives 12e6 × 100 /
                // 6e8 / 4 = 0.5%. A counter that went backwards is floored at 0.
                if (prev.TryGetValue(key, out var before) && gap > 0)
                    pct = (decimal)Math.Max(0L, p.CpuTime - before) * 100 / gap / cores;
                else if (!first && p.CreateTime > 0)
                {
                    // Born since the last pass: measured over its own life, not the gap
                    // (a process alive 3 s weighs 3 s, not the 60 s since the previous pass).
                    var liveTicks = now.ToFileTimeUtc() - p.CreateTime;
                    // A process born since the last pulse divides its total CPU time by its own
                    // lifetime (capped at the gap). For example, 15,000,000 ticks used over 3 s
                    // (30,000,000 ticks) on 2 cores gives 25%.
                    if (liveTicks > 0)
                        pct = (decimal)Math.Max(0L, p.CpuTime) * 100 / Math.Min(liveTicks, Math.Max(1L, gap)) / cores;
                }
                // Per-process values are capped at 100 and otherwise rounded to two places.
                cpuOf[p] = pct > 100 ? 100 : Math.Round(pct, 2);
            }
            _wdPrevCpu = current;
            _wdPrevUtc = now;
            // On the first pulse every process's value stays 0, so nothing is reported; the
            // readings saved above become the reference for the next pulse.
            if (first) return Task.CompletedTask; // first pass is the reference

            var secs = (int)Math.Round(TimeSpan.FromTicks(gap).TotalSeconds);

            var byPid = new Dictionary<int, ProcRow>();
            foreach (var p in procs) byPid[p.Pid] = p;

            var byExe = new Dictionary<string, List<ProcRow>>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in procs)
            {
                if (p.Pid == 0) continue;
                // Executables are keyed as the lowercased name plus ".exe", the form against which
                // the configured entries are matched.
                var key = (p.Name + ".exe").ToLowerInvariant();
                if (!byExe.TryGetValue(key, out var list)) byExe[key] = list = new();
                list.Add(p);
            }

            // Configured selections - always reported, running or not
            var sessionOwners = new Dictionary<int, string>();
            // At most 5 new service lookups per pulse keep the WMI queries for session-0 processes
            // bounded.
            var svcBudget = 5; // service lookups per pass, bound by design
            foreach (var exe in exes)
            {
                // Every configured executable gets a row each pulse; one that is not running keeps
                // only the time, name and interval.
                var row = new WatchSample { T = stampUtc, Exe = exe, Secs = secs };
                if (byExe.TryGetValue(exe, out var instances) && instances.Count > 0)
                {
                    // Sorted by working set, largest first, so the lead instance, used for path,
                    // parent and service, is the biggest one.
                    instances.Sort((a, b) => b.WorkingSet.CompareTo(a.WorkingSet));
                    var lead = instances[0];

                    decimal cpu = 0;
                    long ram = 0, priv = 0;
                    int threads = 0, handles = 0;
                    long firstStart = long.MaxValue;
                    foreach (var p in instances)
                    {
                        cpu += cpuOf.TryGetValue(p, out var c) ? c : 0;
                        ram += p.WorkingSet;
                        priv += p.PrivateWorkingSet;
                        threads += p.Threads;
                        handles += p.Handles;
                        if (p.CreateTime > 0 && p.CreateTime < firstStart) firstStart = p.CreateTime;
                    }

                    row.Inst = instances.Count;
                    row.Cpu = cpu > 100 ? 100 : Math.Round(cpu, 2);
                    row.Ram = ram;
                    row.Priv = priv;
                    row.Threads = threads;
                    row.Handles = handles;
                    // The first 8 PIDs are listed, then a count of the rest, e.g. 11 instances
                    // give eight PIDs followed by " +3".
                    row.Pids = string.Join(", ", instances.Take(8).Select(r => r.Pid.ToString()))
                               + (instances.Count > 8 ? $" +{instances.Count - 8}" : "");
                    row.Path = NativeSystem.ImagePath(lead.Pid, lead.CreateTime);
                    row.Partial = row.Path is null;                       // a denied image path is declared, not blank
                    if (firstStart != long.MaxValue)
                        try { row.Started = DateTime.FromFileTimeUtc(firstStart); } catch { }

                    // The parent is shown only if its PID is still present, is not 0, and was
                    // created no later than the lead; a process created afterwards under that PID
                    // cannot be the real parent.
                    if (byPid.TryGetValue(lead.ParentPid, out var parent) && parent.Pid != 0 && parent.CreateTime <= lead.CreateTime)
                        row.Parent = $"{parent.Name}.exe ({parent.Pid})"; // shown only when the parent predates the process

                    // Each distinct session id is resolved once per pulse through the
                    // sessionOwners cache; one distinct owner is shown by name, several as "N
                    // sessions".
                    var owners = instances.Select(r => r.SessionId).Distinct().Select(sid =>
                        sessionOwners.TryGetValue(sid, out var o) ? o : sessionOwners[sid] = SessionOwner(sid)).Distinct().ToList();
                    row.Owner = owners.Count == 1 ? owners[0] : $"{owners.Count} sessions";

                    var svcKey = (lead.Pid, lead.CreateTime);
                    // The cache is checked first; a new lookup happens only for a session-0 lead
                    // while budget remains, and the budget is decremented only when the earlier
                    // conditions hold. Otherwise svc stays (null, null) for this pulse.
                    if (!_wdSvc.TryGetValue(svcKey, out var svc) && lead.SessionId == 0 && svcBudget-- > 0)
                    {
                        svc = ServiceOf(lead.Pid);
                        if (_wdSvc.Count > 512) _wdSvc.Clear(); // bounded under PID churn
                        _wdSvc[svcKey] = svc;
                    }
                    row.Svc = svc.Service;
                    row.Startup = svc.Startup;
                }
                _buffer.Add(row);
            }

            // Heavy processes not selected but above threshold: the "why is it slow" answer
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var heavyRows = new List<(string exe, List<ProcRow> inst, decimal cpu, long ram, HeavyTrack track)>();
            foreach (var (exe, instances) in byExe)
            {
                // Configured executables are reported above, so they are excluded from heavy
                // tracking.
                if (exes.Contains(exe)) continue;
                decimal cpu = 0; long ram = 0;
                foreach (var p in instances) { cpu += cpuOf.TryGetValue(p, out var c) ? c : 0; ram += p.WorkingSet; }
                if (cpu > 100) cpu = 100;
                // An executable is heavy when it reaches either threshold, e.g. 30% CPU with 500
                // MB RAM qualifies under the defaults.
                if (cpu < heavyCpu && ram < heavyRam) continue;
                seen.Add(exe);

                if (!_wdHeavy.TryGetValue(exe, out var track))
                {
                    // No more than 200 spells are tracked; an executable beyond that is neither
                    // tracked nor reported this pulse.
                    if (_wdHeavy.Count >= 200) continue; // bounded no matter how many executables appear
                    _wdHeavy[exe] = track = new HeavyTrack { Since = now };
                }
                track.CpuSum += cpu;
                track.N++;
                if (cpu > track.Peak) track.Peak = cpu;

                // A spell is reported only once it has lasted heavyMinutes, e.g. with the default
                // 5, only from the pulse at least five minutes after it was first seen.
                if ((now - track.Since).TotalMinutes >= heavyMinutes)
                    heavyRows.Add((exe, instances, cpu, ram, track));
            }

            // Below threshold again = the spell is over; the next one starts at zero
            foreach (var k in _wdHeavy.Keys.Where(k => !seen.Contains(k)).ToList()) _wdHeavy.Remove(k);

            // At most 10 heavy rows per pulse, chosen by current CPU and then RAM. Each reports
            // the spell's average CPU, its peak and the current RAM.
            foreach (var (exe, instances, cpuNow, ramNow, track) in heavyRows.OrderByDescending(x => x.cpu)
                         .ThenByDescending(x => x.ram).Take(10))
            {
                var lead = instances.OrderByDescending(r => r.WorkingSet).First();
                var path = NativeSystem.ImagePath(lead.Pid, lead.CreateTime);
                _buffer.Add(new HeavySample
                {
                    T = stampUtc, Exe = lead.Name + ".exe", Desc = NativeSystem.Description(path),
                    Inst = instances.Count,
                    Cpu = Math.Round(track.CpuSum / Math.Max(1, track.N), 2), Peak = track.Peak, Ram = ramNow,
                    Mins = (int)(now - track.Since).TotalMinutes,
                    Partial = path is null,   // visible on the inventory, never a silent gap
                });
            }
        }
        return Task.CompletedTask;
    }

    /// <summary>One integer config value, clamped to [min, max]; the fallback when absent or unparsable.</summary>
    private static int ReadInt(Dictionary<string, string> extra, string key, int fallback, int min, int max)
        => extra.TryGetValue(key, out var raw) && int.TryParse(raw, out var n)
            ? (n < min ? min : n > max ? max : n)
            : fallback;

    /// <summary>
    /// Session 0 is the services bucket; a session with no user, or an exception while querying it,
    /// gets a labelled placeholder instead of a name.
    /// </summary>
    private static string SessionOwner(int sessionId)
    {
        if (sessionId == 0) return "Services (session 0)";
        try
        {
            var user = QuerySession(sessionId, WTSUserName);
            if (string.IsNullOrEmpty(user)) return $"(nobody signed in) session {sessionId}";
            var domain = QuerySession(sessionId, WTSDomainName);
            return string.IsNullOrEmpty(domain) ? user : domain + "\\" + user;
        }
        catch { return $"session {sessionId}"; }
    }

    /// <summary>
    /// Windows service hosted in this process and its startup mode.
    /// Bounded WMI query; only invoked for session 0 processes.
    /// </summary>
    private static (string? Service, string? Startup) ServiceOf(int pid)
    {
        // Lists the services hosted by the process, each named once: up to three names, then "+N"
        // for the rest. The start mode is taken from the first row; "Auto" becomes "Automatic", or
        // "Automatic (Delayed)" when the first service's registry key has DelayedAutostart = 1,
        // and other modes pass through as WMI returns them. No rows, no names or any exception
        // gives (null, null).
        try
        {
            // The PID is an int, so formatting it into the WQL text yields only digits; the
            // 8-second timeout bounds each lookup.
            var rows = Syrifen.Agent.Core.Wmi.Query(@"root\cimv2",
                $"SELECT Name, StartMode FROM Win32_Service WHERE ProcessId = {pid}", TimeSpan.FromSeconds(8));
            if (rows is null || rows.Count == 0) return (null, null);
            var names = rows.Select(r => Syrifen.Agent.Core.Wmi.Str(r, "Name")).Where(n => !string.IsNullOrEmpty(n)).Select(n => n!).ToList();
            if (names.Count == 0) return (null, null);
            var startMode = Syrifen.Agent.Core.Wmi.Str(rows[0], "StartMode");
            // Raw WMI value; delayed autostart comes from the SCM record
            if (string.Equals(startMode, "Auto", StringComparison.OrdinalIgnoreCase))
            {
                startMode = "Automatic";
                try
                {
                    using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                    using var svc = root.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + names[0]);
                    if (svc?.GetValue("DelayedAutostart") is int d && d == 1) startMode = "Automatic (Delayed)";
                }
                catch { }
            }
            return (names.Count <= 3 ? string.Join(", ", names) : string.Join(", ", names.Take(3)) + $" +{names.Count - 3}", startMode);
        }
        catch { return (null, null); }
    }
}
