using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Syrifen.Agent.Collect;
using Syrifen.Agent.Core;
using Syrifen.Contracts.Agent.V1;

namespace Syrifen.Agent.Runtime;

/// <summary>
/// Port occupancy and sign-in history. Every pass is cheap: a socket table and two
/// event-log bookmarks. The state that outlives a restart is the last seen event
/// record number per log and the last seen ports, so nothing is counted twice and nothing is read twice.
///
/// Port usage is accumulated in memory and flushed once an hour, so a month of history is
/// a few thousand rows and not millions of per-minute readings nobody asked for.
/// </summary>
public sealed class ActivityWatcher
{
    private static readonly string StateFile = Path.Combine(AgentPaths.Root, "activity-state.json");
    private const string RdpChannel = "Microsoft-Windows-TerminalServices-LocalSessionManager/Operational";

    // The cap exists only so a pathological log cannot stall the watcher.
    private const int MaxRecordsPerCycle = 3000;

    private readonly Outbox _outbox;
    private readonly ILogger<ActivityWatcher> _log;
    public volatile bool Suspended;
    private bool _haveBaseline;                              // false on first pass and right after a resume
    private bool _securityDenied, _rdpMissing;
    /// <summary>
    /// Set by Reset from another thread and read by the loop.
    /// </summary>
    private volatile bool _resetRequested;

    // Cross-restart fields are public on purpose: JsonSerializer only persists public members,
    // and the state file needs to survive a restart.
    private sealed class State
    {
        public long SecurityRecord { get; set; }
        public long RdpRecord { get; set; }
        public Dictionary<string, PortSeen> Ports { get; set; } = [];
        public DateTime LastSnapshotUtc { get; set; }
        public int Format { get; set; }             // 2 = current; lower = legacy
    }
    private State _state = new();

    private sealed class PortSeen
    {
        public int Port { get; set; }
        public string? ProcessName { get; set; }
        public bool IsExposed { get; set; }
        public string Protocol { get; set; } = "TCP";
        public string BindAddress { get; set; } = string.Empty;
    }

    // In-memory hourly accumulators, keyed "TCP|port".
    private DateTime _hour = DateTime.MinValue;
    private readonly Dictionary<string, HourAcc> _usage = new(StringComparer.OrdinalIgnoreCase);
    private sealed class HourAcc
    {
        public int Port, MinutesOpen, MinutesInUse, Peak;
        public string? Process;
        public string Protocol = "TCP";
        public readonly Dictionary<string, int> Clients = new(StringComparer.OrdinalIgnoreCase);
    }

    // Remote sign-ins are deduplicated too, not only port churn. Windows writes a visit as
    // several events: one per authentication package the client offers and per service it
    // reaches, all seconds apart. Counting every Security 4624 therefore invents several
    // sign-ins for one person logging in once.
    //
    // The memory pairs successful user+address with the last time a sign-in was recorded for it,
    // so every poller that signs in again within the window counts once instead of once per packet.
    private readonly Dictionary<string, DateTime> _networkSent = new(StringComparer.OrdinalIgnoreCase);

    public ActivityWatcher(Outbox outbox, ILogger<ActivityWatcher> log)
    {
        _outbox = outbox;
        _log = log;
    }

    public async Task RunAsync(CancellationToken stop)
    {
        Load();
        try { await Task.Delay(TimeSpan.FromSeconds(40), stop).ConfigureAwait(false); }
        catch (OperationCanceledException) { return; }

        while (!stop.IsCancellationRequested)
        {
            var t0 = DateTime.UtcNow;
            if (!Suspended)
            {
                try { Cycle(); }
                catch (Exception ex) { _log.LogWarning(ex, "Activity watch cycle failed; next look in a minute."); }
            }
            else
            {
                _haveBaseline = false;             // changes during a suspension are not missed, they are gone
                // The partial hour is dropped, not flushed, so no usage row covers the suspension.
                _usage.Clear();
            }

            // A 12 s pass sleeps 48 s. A 58 s pass, or one over a minute, sleeps the 5 s floor.
            var nap = TimeSpan.FromMinutes(1) - (DateTime.UtcNow - t0);
            if (nap < TimeSpan.FromSeconds(5)) nap = TimeSpan.FromSeconds(5);
            try { await Task.Delay(nap, stop).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>Drop the port baseline so the next pass treats every open port as fresh.</summary>
    public void Reset() => _resetRequested = true;

    private void Cycle()
    {
        // A reset starts from nothing: state, baseline, usage and dedup memory are all dropped.
        if (_resetRequested)
        {
            // The flag is cleared first, so a Reset arriving during this pass is kept for the next
            // one.
            _resetRequested = false;
            // Format 2 is saved at the end of the pass, so a later Load keeps these zero bookmarks
            // rather than treating them as legacy. Zero means the next reads go back 7 days.
            _state = new State { Format = 2 };
            _haveBaseline = false;
            _usage.Clear();
            _networkSent.Clear();
            try { File.Delete(StateFile); } catch { }
        }

        var now = DateTime.UtcNow;
        var batch = new ActivityBatch { CollectedUtc = now };

        try { Ports(now, batch); }
        catch (Exception ex) { _log.LogWarning(ex, "Activity: socket table unreadable on this pass."); }

        // Read once per pass and shared by both readers. It is null when the registry is
        // unreadable.
        var rdpPort = RdpPort();
        try { RdpSessions(batch, rdpPort); }
        catch (Exception ex) { _log.LogWarning(ex, "Activity: Remote Desktop session log unreadable on this pass."); }

        try { SecuritySignIns(batch, rdpPort); }
        catch (Exception ex) { _log.LogWarning(ex, "Activity: Security log unreadable on this pass."); }

        Send(batch);
        Save();
    }

    /// <summary>
    /// The bind address is part of the key, so one port bound on two addresses makes two entries
    /// that open and close separately.
    /// </summary>
    private static string Key(string proto, int port, string bind) => $"{proto}|{port}|{bind}";

    private void Ports(DateTime now, ActivityBatch batch)
    {
        var socks = Collectors.Sockets();
        List<ProcRow>? procs = null;
        // The ports are still reported if the process list fails.
        try { procs = NativeSystem.Processes(); } catch { }
        var names = Collectors.NameMap(procs, socks);
        // && binds tighter than ||, so TCP always passes. UDP passes below 49152 when it is port
        // 53, below 1024, or not owned by "dns": 53 and 500 are kept, 5353 is kept unless its
        // owner is "dns", and 50000 is always dropped.
        var current = Collectors.BuildListeners(socks, names)
            .Where(l => l.Protocol != "UDP" || l.Port < 49152 && (l.Port == 53 || l.Port < 1024
                || !string.Equals(l.ProcessName, "dns", StringComparison.OrdinalIgnoreCase))) // UDP is mostly DNS client ephemeral ports; only announced services
            .ToList();

        var currentByKey = new Dictionary<string, ListenerInv>(StringComparer.OrdinalIgnoreCase);
        foreach (var l in current) currentByKey[Key(l.Protocol, l.Port, l.BindAddress)] = l;

        // First pass ever, and again once a day, this is reference data rather than history:
        // what exposure watching is comparing against, not something that happened.
        var snapshot = !_haveBaseline || now - _state.LastSnapshotUtc >= TimeSpan.FromHours(24);
        // After a resume _haveBaseline is false, so ports opened during the suspension come out as
        // "seen", not "opened". Ports that closed meanwhile are still reported closed, because
        // _state.Ports is kept.
        if (snapshot) _state.LastSnapshotUtc = now;

        foreach (var (key, l) in currentByKey)
        {
            // New since last pass is "opened", or "seen" on a snapshot pass. An owner change needs
            // both names non-empty, so a name that is missing on one pass raises nothing.
            var was = _state.Ports.TryGetValue(key, out var prev);
            if (!was) batch.Ports.Add(PortEvt(now, snapshot ? "seen" : "opened", l));
            else if (snapshot) batch.Ports.Add(PortEvt(now, "seen", l));

            // A listener that keeps its port but changes owner is worth knowing about: the
            // legitimate service stopped and something else took the port.
            if (was && !string.Equals(prev!.ProcessName ?? "", l.ProcessName ?? "", StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrEmpty(l.ProcessName) && !string.IsNullOrEmpty(prev.ProcessName))
                batch.Ports.Add(PortEvt(now, "owner", l, previous: prev.ProcessName));
        }

        // State loaded from the file counts as the previous pass, so ports that closed while the
        // agent was down are reported on the first pass. The stored fields describe the listener
        // because it no longer exists.
        foreach (var (key, prev) in _state.Ports)
            if (!currentByKey.ContainsKey(key))
                batch.Ports.Add(new PortEvent
                {
                    TimeUtc = now, Kind = "closed", Protocol = prev.Protocol, Port = prev.Port,
                    BindAddress = prev.BindAddress, ProcessName = prev.ProcessName, IsExposed = prev.IsExposed
                });

        // The state is replaced wholesale, so a closed port is forgotten and reports "opened" if
        // it returns.
        _state.Ports = currentByKey.ToDictionary(kv => kv.Key,
            kv => new PortSeen
            {
                Protocol = kv.Value.Protocol, Port = kv.Value.Port, BindAddress = kv.Value.BindAddress,
                ProcessName = kv.Value.ProcessName, IsExposed = kv.Value.IsExposed
            }, StringComparer.OrdinalIgnoreCase);
        _haveBaseline = true;

        // Port usage: sample which services have a connection ESTABLISHED on them this
        // instant, then fold it into the hour.
        var hour = new DateTime(now.Year, now.Month, now.Day, now.Hour, 0, 0, DateTimeKind.Utc);
        if (_hour != hour)
        {
            // Flush before moving _hour: FlushUsage stamps rows with _hour, so they carry the hour
            // that just ended. The first pass after a start has nothing to flush. The accumulators
            // live only in memory, so a restart loses the partial hour.
            if (_hour != DateTime.MinValue) FlushUsage(batch);
            _hour = hour;
        }

        // Listening sockets keyed by owner and LOCAL port. An established connection held by
        // the same process on the same local port is inbound to a service. In-use is per port,
        // not per process: a service is "used" when some connection is open on it.
        var listening = new Dictionary<(int pid, int port), string>();
        foreach (var s in socks)
            if (s.Protocol == "TCP" && s.State == Collectors.MIB_TCP_STATE_LISTEN) listening[(s.Pid, s.LocalPort)] = s.LocalAddress;

        var busyPorts = new Dictionary<int, (int conns, HashSet<string> clients)>();
        foreach (var s in socks)
        {
            if (s.Protocol != "TCP" || s.State != Collectors.MIB_TCP_STATE_ESTAB) continue;
            // An established socket counts as inbound only when the same process also listens on
            // that local port (state 2, the listening state, in the Windows TCP table). An
            // outbound connection sits on an ephemeral port its process is not listening on, so it
            // is skipped.
            if (!listening.ContainsKey((s.Pid, s.LocalPort))) continue; // inbound to us, not outbound
            if (!busyPorts.TryGetValue(s.LocalPort, out var b)) b = (0, new HashSet<string>(StringComparer.OrdinalIgnoreCase));
            // Loopback peers add to the connection count but not to the clients, so Peak can be
            // above zero with no distinct clients.
            if (s.RemoteAddress != null && !IsLoopback(s.RemoteAddress)) b.clients.Add(s.RemoteAddress);
            // The tuple is a copy, so it must be written back. The HashSet inside is shared.
            busyPorts[s.LocalPort] = (b.conns + 1, b.clients);
        }

        // MinutesOpen counts each port once. On a dual-stack host the same port is bound for
        // both v4 and v6, and summing per bind address would report 120 open-minutes in an
        // hour 60 minutes long. "In service this hour" is a port fact, not an endpoint one,
        // which is why usage keys on port and the bind address detail survives only in exposure.
        var countedThisPass = new HashSet<int>();
        foreach (var l in current)
        {
            if (l.Protocol != "TCP") continue;
            if (!countedThisPass.Add(l.Port)) continue;
            var ukey = $"TCP|{l.Port}";
            if (!_usage.TryGetValue(ukey, out var acc)) _usage[ukey] = acc = new HourAcc { Port = l.Port };
            // The last known owner name is kept when this pass cannot name the owner.
            acc.Process = l.ProcessName ?? acc.Process;
            acc.MinutesOpen++;
            // Peak is the highest connection count in any single sample, not a sum. Each client
            // scores one per sampled minute it was seen, so a client present for 12 minutes shows
            // as "address:12".
            if (busyPorts.TryGetValue(l.Port, out var b) && b.conns > 0)
            {
                acc.MinutesInUse++;
                if (b.conns > acc.Peak) acc.Peak = b.conns;
                foreach (var c in b.clients) acc.Clients[c] = acc.Clients.TryGetValue(c, out var n) ? n + 1 : 1;
            }
        }
    }

    private void FlushUsage(ActivityBatch batch)
    {
        foreach (var acc in _usage.Values)
        {
            // A port that was never in use in an hour teaches nothing, so it is not stored.
            if (acc.MinutesInUse == 0) continue;
            batch.Usage.Add(new PortUsage
            {
                HourUtc = _hour, Protocol = acc.Protocol, Port = acc.Port, ProcessName = acc.Process,
                MinutesOpen = acc.MinutesOpen, MinutesInUse = acc.MinutesInUse,
                PeakConnections = acc.Peak, DistinctClients = acc.Clients.Count,
                TopClients = acc.Clients.OrderByDescending(c => c.Value).Take(ActivityLimits.TopClients).Select(c => $"{c.Key}:{c.Value}").ToList()
            });
        }
        _usage.Clear();
    }

    private static PortEvent PortEvt(DateTime now, string kind, ListenerInv l, string? previous = null) => new()
    {
        TimeUtc = now, Kind = kind, Protocol = l.Protocol, Port = l.Port, BindAddress = l.BindAddress,
        ProcessName = l.ProcessName, ProcessPath = l.ProcessPath, PreviousProcess = previous, IsExposed = l.IsExposed
    };

    private static bool IsLoopback(string a) =>
        a.StartsWith("127.", StringComparison.Ordinal) || a == "::1" || a.StartsWith("::ffff:127.", StringComparison.OrdinalIgnoreCase);

    private static int? RdpPort()
    {
        try
        {
            using var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Control\Terminal Server\WinStations\RDP-Tcp");
            var v = k?.GetValue("PortNumber");
            // Only an integer value from 1 to 65535 is accepted. Anything else leaves the port
            // fields on sign-in rows empty.
            return v is int p && p is > 0 and < 65536 ? p : null;
        }
        catch { return null; }
    }

    /// <summary>Invariant-formatted XPath query: locale cannot change it.</summary>
    internal static EventLogReader Reader(string channel, string ids, long after)
    {
        const long SevenDaysMs = 7L * 24 * 3600 * 1000;
        // With a bookmark, only records strictly after it are read. With none (first run, legacy
        // state, reset), the last 7 days are read: 7 × 24 × 3600 × 1000 = 604,800,000 ms.
        var range = after > 0 ? $"EventRecordID>{after.ToString(System.Globalization.CultureInfo.InvariantCulture)}"
                              : $"TimeCreated[timediff(@SystemTime) <= {SevenDaysMs.ToString(System.Globalization.CultureInfo.InvariantCulture)}]";
        var query = new EventLogQuery(channel, PathType.LogName,
            $"*[System[({ids}) and {range}]]");
        return new EventLogReader(query);
    }

    private void RdpSessions(ActivityBatch batch, int? rdpPort)
    {
        if (_rdpMissing) return;
        EventLogReader? reader;
        try { reader = Reader(RdpChannel, "EventID=21 or EventID=23 or EventID=24 or EventID=25", _state.RdpRecord); }
        catch (EventLogNotFoundException) { _rdpMissing = true; return; }    // role not installed on this host

        using (reader)
            for (int n = 0; n < MaxRecordsPerCycle; n++)
            {
                EventRecord? rec;
                try { rec = reader.ReadEvent(); }
                catch (EventLogNotFoundException) { _rdpMissing = true; return; }
                catch (EventLogException) { continue; }
                if (rec == null) break;

                using (rec)
                {
                    // The bookmark advances before any filtering, so skipped records are not read
                    // again. Math.Max keeps it from moving backwards.
                    if (rec.RecordId is long rid) _state.RdpRecord = Math.Max(_state.RdpRecord, rid);
                    var p = Props(rec);
                    var (domain, user) = SplitUser(p.Count > 0 ? p[0] : null);
                    if (user == null) continue;
                    var session = p.Count > 1 && int.TryParse(p[1], System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture, out var s) ? s : (int?)null;
                    var address = p.Count > 2 ? p[2] : null;
                    // An empty or "LOCAL" address means a console session: no client address and
                    // no port.
                    var local = string.IsNullOrEmpty(address) || string.Equals(address, "LOCAL", StringComparison.OrdinalIgnoreCase);

                    // 25 is the only other id queried, so the default arm means reconnect.
                    var kind = rec.Id switch { 21 => "signin", 23 => "signout", 24 => "disconnect", _ => "reconnect" };
                    batch.SignIns.Add(new SignInEvent
                    {
                        TimeUtc = rec.TimeCreated?.ToUniversalTime() ?? DateTime.UtcNow,
                        Kind = kind,
                        Via = rec.Id == 23 ? "other" : (local ? "console" : "rdp"),
                        UserName = user, Domain = domain, SessionId = session,
                        ClientAddress = local ? null : Clip(address, 45),
                        Port = local || rec.Id == 23 ? null : rdpPort,
                        Source = "rdp", RecordId = rec.RecordId
                    });
                }
            }
    }

    private void SecuritySignIns(ActivityBatch batch, int? rdpPort)
    {
        if (_securityDenied) return;
        EventLogReader? reader;
        try { reader = Reader("Security", "EventID=4624 or EventID=4625", _state.SecurityRecord); }
        catch (UnauthorizedAccessException)
        {
            // The flag is never cleared here, so the warning is logged once per process.
            _securityDenied = true;
            _log.LogWarning("Activity: the agent may not read the Security log; network and failed sign-ins are not recorded.");
            return;
        }

        // Repeat failures with the same (user, peer, reason) inside one pass become one row
        // with a count. A lockout sweep produces thousands of records and none of them is
        // more useful than a single "failed, 4,200 times" row.
        var failedSeen = new Dictionary<string, SignInEvent>(StringComparer.OrdinalIgnoreCase);

        using (reader)
            for (int n = 0; n < MaxRecordsPerCycle; n++)
            {
                EventRecord? rec;
                try { rec = reader.ReadEvent(); }
                catch (UnauthorizedAccessException) { _securityDenied = true; return; }
                catch (EventLogException) { continue; }
                if (rec == null) break;

                using (rec)
                {
                    if (rec.RecordId is long rid) _state.SecurityRecord = Math.Max(_state.SecurityRecord, rid);
                    var p = Props(rec);
                    var when = rec.TimeCreated?.ToUniversalTime() ?? DateTime.UtcNow;

                    if (rec.Id == 4624)
                    {
                        // Logon type 3 only: network. Types 2/10/11 are already the RDP and console
                        // rows, and service and machine-account logons are constant background noise.
                        var type = Int(p, 8);
                        if (type != 3) continue;
                        var user = At(p, 5);                 // TargetUserName
                        var ip = At(p, 18);                  // IpAddress
                        if (Noise(user) || string.IsNullOrEmpty(ip) || ip == "-" || IsLoopback(ip)) continue;
                        // A minute is not enough and 15 in practice is: polling health checks and
                        // scanners sign in again every few minutes, and each probe typically retries
                        // through Negotiate, then NTLM, then Kerberos.
                        // Success dedup is deliberately wider than failure dedup: repeated FAILURES are
                        // a signal worth alerting on, repeated SUCCESSES are not.
                        var key = user + "|" + ip;
                        // The window is measured in event time and anchored at the first recorded
                        // sign-in, because the map is only updated when a row is written. Probes
                        // at 10:00, 10:10 and 10:20 give two rows: 10:10 folds into 10:00, and
                        // 10:20 is 20 minutes past the anchor.
                        if (_networkSent.TryGetValue(key, out var seen) && when - seen < TimeSpan.FromMinutes(ActivityLimits.NetworkDedupeMinutes))
                        {
                            // Same visit: keep the first record (it is the accurate connect time)
                            // and count the rest.
                            if (batch.SignIns.LastOrDefault(x => x.Via == "network" && x.Kind == "signin" &&
                                    x.UserName == user && x.ClientAddress == ip) is { } prev)
                                prev.Count++;
                            // If the first row went out in an earlier pass, nothing in this batch
                            // matches, and the repeat is dropped without being counted.
                            continue;
                        }
                        _networkSent[key] = when;
                        batch.SignIns.Add(new SignInEvent
                        {
                            TimeUtc = when, Kind = "signin", Via = "network", LogonType = 3,
                            UserName = Clip(user, 150), Domain = Clip(At(p, 6), 100),
                            ClientAddress = Clip(ip, 45), ClientName = Clip(Dash(At(p, 11)), 150),
                            Source = "security", RecordId = rec.RecordId
                        });
                    }
                    else
                    {
                        // 4625. SubStatus is the useful reason; Status is the fallback when SubStatus is 0x0.
                        var user = At(p, 5);
                        var ip = Dash(At(p, 19));
                        var ltype = Int(p, 10);
                        var why = Reason(At(p, 9), At(p, 7));
                        var dkey = user + "|" + ip + "|" + why;
                        if (failedSeen.TryGetValue(dkey, out var prev)) { prev.Count++; continue; }

                        var ev = new SignInEvent
                        {
                            TimeUtc = when, Kind = "failed", LogonType = ltype,
                            Via = ltype == 10 ? "rdp" : ltype == 3 ? "network" : ltype is 2 or 11 ? "console" : "other",
                            UserName = Clip(user ?? "(unknown)", 150), Domain = Clip(At(p, 6), 100),
                            ClientAddress = Clip(ip, 45), ClientName = Clip(Dash(At(p, 13)), 150),
                            Port = ltype == 10 ? rdpPort : null, Reason = why,
                            Source = "security", RecordId = rec.RecordId
                        };
                        failedSeen[dkey] = ev;
                        batch.SignIns.Add(ev);
                    }
                }
            }

        // Keep the dedup map from growing without bound.
        foreach (var k in _networkSent.Where(kv => DateTime.UtcNow - kv.Value > TimeSpan.FromMinutes(30)).Select(kv => kv.Key).ToList())
            _networkSent.Remove(k);
    }

    internal static List<string?> Props(EventRecord rec)
    {
        var list = new List<string?>();
        // A failure partway through keeps the properties read so far. At returns null for
        // positions beyond them.
        try { foreach (var v in rec.Properties) list.Add(v.Value?.ToString()); } catch { }
        return list;
    }

    internal static string? At(List<string?> p, int i) => i < p.Count ? p[i] : null;
    private static int? Int(List<string?> p, int i) =>
        int.TryParse(At(p, i), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : null;

    internal static string? Dash(string? s) => string.IsNullOrWhiteSpace(s) || s == "-" ? null : s.Trim();

    /// <summary>
    /// Clip("abcd", 2) gives "ab". Null stays null.
    /// </summary>
    private static string? Clip(string? s, int max) => s == null ? null : (s.Length <= max ? s : s[..max]);

    /// <summary>
    /// Logs often write the account as <c>DOMAIN\name</c>. Splitting it here
    /// means a search for a user finds the same person whether or not the log qualified
    /// the name.
    /// </summary>
    private static (string? Domain, string? User) SplitUser(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return (null, null);
        var i = raw.IndexOf('\\');
        // Splits at the first backslash only. "CORP\alice" gives ("CORP", "alice"). A leading
        // backslash (i = 0) leaves the whole string as the user.
        return i > 0 ? (raw[..i], raw[(i + 1)..]) : (null, raw);
    }

    private static bool Noise(string? user)
    {
        if (string.IsNullOrWhiteSpace(user) || user == "-") return true;
        var u = user.ToUpperInvariant();
        // Machine accounts end in "$". The comparison is case-insensitive through
        // ToUpperInvariant.
        return u.EndsWith("$", StringComparison.Ordinal) || u == "ANONYMOUS LOGON" || u == "SYSTEM"
            || u == "LOCAL SERVICE" || u == "NETWORK SERVICE" || u.StartsWith("DWM-", StringComparison.Ordinal)
            || u.StartsWith("UMFD-", StringComparison.Ordinal);
    }

    /// <summary>
    /// The common NTSTATUS codes, because a raw 0xc000006d is not something an MSP can
    /// act on, and "bad username or password" covers what it covers.
    /// </summary>
    internal static string Reason(string? subStatus, string? status)
    {
        // The event hands both codes over as unsigned integers in decimal text, so they become "0x"
        // and lower-case hex first. SubStatus is used unless it is null or exactly "0x0".
        // "3221225578" (0xc000006a) gives "Wrong password". An unlisted "0xABC" gives "Failed (0xabc)".
        static string? Hex(string? s) => long.TryParse(s, out var n) ? "0x" + ((uint)n).ToString("x") : s;
        subStatus = Hex(subStatus);
        var code = (subStatus is null or "0x0" ? Hex(status) : subStatus)?.Trim().ToUpperInvariant() ?? "";
        return code switch
        {
            "0XC000006A" => "Wrong password",
            "0XC0000064" => "Unknown user name",
            "0XC0000234" => "Account locked out",
            "0XC0000072" => "Account disabled",
            "0XC000006F" => "Outside allowed hours",
            "0XC0000070" => "Not allowed from this computer",
            "0XC0000193" => "Account expired",
            "0XC0000071" => "Password expired",
            "0XC0000224" => "Must change password",
            "0XC0000133" => "Clock out of sync",
            "0XC000015B" => "Sign-in type not allowed",
            "0XC000006D" => "Bad user name or password",
            _ => code.Length > 0 ? $"Failed ({code.ToLowerInvariant()})" : "Failed"
        };
    }

    private void Send(ActivityBatch batch)
    {
        // Chunk so one busy host never produces a POST large enough to time out. Sub-batches
        // are written to the outbox one at a time, each carrying only what it was given.
        var plist = batch.Ports;
        var ulist = batch.Usage;
        var slist = batch.SignIns;
        var parts = 0;
        while (plist.Count > 0 || ulist.Count > 0 || slist.Count > 0)
        {
            var part = new ActivityBatch
            {
                CollectedUtc = batch.CollectedUtc,
                Ports = plist.Take(ActivityLimits.MaxPortEvents).ToList(),
                Usage = ulist.Take(ActivityLimits.MaxUsage).ToList(),
                SignIns = slist.Take(ActivityLimits.MaxSignIns).ToList()
            };
            // Example: 1,200 port events and 2,500 sign-ins make three parts, 500/1000, 500/1000
            // and 200/500. An empty batch writes nothing.
            plist = plist.Skip(part.Ports.Count).ToList();
            ulist = ulist.Skip(part.Usage.Count).ToList();
            slist = slist.Skip(part.SignIns.Count).ToList();
            _outbox.Enqueue("act", "activity", JsonSerializer.SerializeToUtf8Bytes(part, AgentProtocol.Json));
            if (++parts > 20) break;    // never writes more than 21 parts in one pass
        }
    }

    private void Load()
    {
        // An unreadable file resets the bookmarks to zero, so the last 7 days are read again.
        try { if (File.Exists(StateFile)) _state = JsonSerializer.Deserialize<State>(File.ReadAllBytes(StateFile), AgentProtocol.Json) ?? new State(); }
        catch (Exception ex) { _log.LogWarning(ex, "Activity state unreadable; starting a new history."); _state = new State(); }

        // State written before format 2 keeps no trusted bookmarks: drop them and start again.
        if (_state.Format < 2) { _state.SecurityRecord = 0; _state.RdpRecord = 0; _state.Format = 2; }
    }

    private void Save()
    {
        // A failed save is retried with the current state on the next pass.
        try { AgentPaths.WriteAtomic(StateFile, JsonSerializer.SerializeToUtf8Bytes(_state, AgentProtocol.Json)); }
        catch (Exception ex) { _log.LogDebug(ex, "Activity state not saved."); }
    }
}
