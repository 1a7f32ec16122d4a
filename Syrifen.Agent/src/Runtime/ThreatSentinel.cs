using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.Text.Json;
using Syrifen.Agent.Core;
using Syrifen.Contracts.Agent.V1;
using Microsoft.Extensions.Logging;
using static Syrifen.Agent.Runtime.ActivityWatcher;

namespace Syrifen.Agent.Runtime;

/// <summary>
/// Watches the Security log for the few records that mean someone is taking the machine over:
/// the log cleared, an account made an administrator, an account created, a burst of failed
/// sign-ins from one address. Each pass reads only what came after the record-number bookmark,
/// queues what it found as one incident batch and wakes the upload.
/// </summary>
public sealed class ThreatSentinel
{
    private static readonly string StateFile = Path.Combine(AgentPaths.Root, "sentinel-state.json");
    private const string Ids = "EventID=1102 or EventID=4732 or EventID=4720 or EventID=4625";
    private const string AdministratorsSid = "S-1-5-32-544";
    private const int DefaultFloodAt = 20;

    private readonly ConfigStore _config;
    private readonly Outbox _outbox;
    private readonly AgentClock _clock;
    private readonly ILogger<ThreatSentinel> _log;
    private long _bookmark;

    /// <summary>Raised once after a pass that queued at least one incident.</summary>
    public event Action? Incident;

    public ThreatSentinel(ConfigStore config, Outbox outbox, AgentClock clock, ILogger<ThreatSentinel> log)
    {
        _config = config; _outbox = outbox; _clock = clock; _log = log;
    }

    public async Task RunAsync(CancellationToken stop)
    {
        _bookmark = WatchRecord.Load(StateFile).GetValueOrDefault("Security");
        while (!stop.IsCancellationRequested)
        {
            // Read every pass, so a new interval or switch takes effect on the next one.
            var module = _config.Get("SentinelModule");
            if (module.Enabled)
            {
                try { Pass(FloodThreshold(module.Server)); }
                catch (Exception ex) { _log.LogWarning("Sentinel: Security log unreadable on this pass ({Error}); next look in {Seconds} s.", ex.Message, module.IntervalSeconds); }
            }
            try { await Task.Delay(TimeSpan.FromSeconds(module.IntervalSeconds), stop).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }

    private void Pass(int floodAt)
    {
        var after = _bookmark;
        var records = WatchRecord.Read("Security", Ids, after);
        var incidents = Detect(records, floodAt, _clock.UtcNow);
        if (incidents.Count > 0)
        {
            var batch = new IncidentBatch();
            batch.Incidents.AddRange(incidents);
            // Not queued means the bookmark stays, so the next pass finds the same records again.
            if (!_outbox.Enqueue("inc", "incident", JsonSerializer.SerializeToUtf8Bytes(batch, AgentProtocol.Json))) return;
            foreach (var i in incidents) _log.LogWarning("{Kind}: {Title}", i.Kind, i.Title);
            Incident?.Invoke();
        }
        var next = WatchRecord.Bookmark(after, records);
        if (next == _bookmark) return;
        _bookmark = next;
        WatchRecord.Save(StateFile, new() { ["Security"] = next }, _log);
    }

    /// <summary>The module's Extra["failedSignIns"] when it is a positive number, else 20.</summary>
    internal static int FloodThreshold(ModuleConfig? server) =>
        server?.Extra?.TryGetValue("failedSignIns", out var s) == true
        && int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) && n > 0 ? n : DefaultFloodAt;

    /// <summary>The incidents one pass's records give; failed sign-ins count per address within the pass.</summary>
    internal static List<SecurityIncident> Detect(IReadOnlyList<WatchRecord> records, int floodAt, DateTime nowUtc)
    {
        var found = new List<SecurityIncident>();
        var failed = new Dictionary<string, List<WatchRecord>>(StringComparer.OrdinalIgnoreCase);
        foreach (var r in records)
        {
            var p = r.Props;
            switch (r.Id)
            {
                case 1102:
                    found.Add(Make("LogCleared", Severity.Critical, "Security log cleared",
                        $"The Windows Security log was cleared by {At(p, 1) ?? "an unknown account"}.",
                        new { recordId = r.RecordId, timeUtc = r.TimeUtc, who = At(p, 1) }, nowUtc));
                    break;
                case 4732 when string.Equals(At(p, 4), AdministratorsSid, StringComparison.OrdinalIgnoreCase):
                    // Local accounts are written with MemberName "-", so the member SID names them.
                    var member = Dash(At(p, 0)) ?? At(p, 1);
                    found.Add(Make("AdminAdded", Severity.Critical, $"{member} added to Administrators",
                        $"{member} was added to the local Administrators group by {At(p, 6)}.",
                        new { recordId = r.RecordId, timeUtc = r.TimeUtc, member = At(p, 0), memberSid = At(p, 1), group = At(p, 4), by = At(p, 6) }, nowUtc));
                    break;
                case 4720:
                    found.Add(Make("AccountCreated", Severity.High, $"Account {At(p, 0)} created",
                        $"The user account {At(p, 0)} was created by {At(p, 4)}.",
                        new { recordId = r.RecordId, timeUtc = r.TimeUtc, account = At(p, 0), by = At(p, 4) }, nowUtc));
                    break;
                case 4625 when Dash(At(p, 19)) is { } ip:
                    if (!failed.TryGetValue(ip, out var list)) failed[ip] = list = [];
                    list.Add(r);
                    break;
            }
        }

        foreach (var (ip, list) in failed)
        {
            if (list.Count < floodAt) continue;
            var users = list.Select(r => Dash(At(r.Props, 5))).OfType<string>()
                .Distinct(StringComparer.OrdinalIgnoreCase).Take(100).ToList();
            found.Add(Make("SignInFlood", Severity.High, $"{list.Count} failed sign-ins from {ip}",
                $"{list.Count} failed sign-ins from {ip} for {users.Count} account(s): {string.Join(", ", users.Take(10))}.",
                new
                {
                    address = ip, count = list.Count, users,
                    firstRecordId = list[0].RecordId, firstUtc = list[0].TimeUtc,
                    lastRecordId = list[^1].RecordId, lastUtc = list[^1].TimeUtc
                }, nowUtc));
        }
        return found;
    }

    private static SecurityIncident Make(string kind, Severity severity, string title, string detail, object evidence, DateTime nowUtc) => new()
    {
        IncidentId = Guid.NewGuid(), Kind = kind, Severity = severity, Title = title, Detail = detail,
        EvidenceJson = JsonSerializer.Serialize(evidence), DetectedUtc = nowUtc,
    };
}

/// <summary>
/// One event-log record as the watch loops use it. Their rules take these, so they run without
/// the Windows event log; reading and bookmarks live here too, shared by ThreatSentinel and
/// EventAuditor.
/// </summary>
internal sealed record WatchRecord(string Log, int Id, long? RecordId, DateTime TimeUtc, List<string?> Props, string? UserSid)
{
    // The cap exists only so a pathological log cannot stall a pass; the rest comes next pass.
    private const int MaxRecordsPerPass = 3000;

    /// <summary>The highest record number seen; never moves backwards from <paramref name="after"/>.</summary>
    internal static long Bookmark(long after, IEnumerable<WatchRecord> records) =>
        records.Aggregate(after, (b, r) => r.RecordId is long id ? Math.Max(b, id) : b);

    /// <summary>Records after the bookmark (with none, ActivityWatcher's 7-day window), oldest first.</summary>
    internal static List<WatchRecord> Read(string log, string ids, long after)
    {
        var list = new List<WatchRecord>();
        using var reader = ActivityWatcher.Reader(log, ids, after);
        for (var n = 0; n < MaxRecordsPerPass; n++)
        {
            EventRecord? rec;
            try { rec = reader.ReadEvent(); }
            catch (EventLogException) { continue; }
            if (rec == null) break;
            using (rec)
            {
                string? sid = null;
                try { sid = rec.UserId?.Value; } catch { }
                list.Add(new WatchRecord(log, rec.Id, rec.RecordId, rec.TimeCreated?.ToUniversalTime() ?? DateTime.UtcNow,
                    ActivityWatcher.Props(rec), sid));
            }
        }
        return list;
    }

    /// <summary>Bookmarks by log name; an unreadable file starts over from the window.</summary>
    internal static Dictionary<string, long> Load(string file)
    {
        try { if (File.Exists(file)) return JsonSerializer.Deserialize<Dictionary<string, long>>(File.ReadAllBytes(file)) ?? []; }
        catch { }
        return [];
    }

    internal static void Save(string file, Dictionary<string, long> bookmarks, ILogger log)
    {
        // A failed save is retried with the newer bookmarks after the next pass.
        try { AgentPaths.WriteAtomic(file, JsonSerializer.SerializeToUtf8Bytes(bookmarks)); }
        catch (Exception ex) { log.LogDebug(ex, "Watch bookmarks not saved."); }
    }
}
