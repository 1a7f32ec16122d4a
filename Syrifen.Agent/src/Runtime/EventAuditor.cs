using System.Security.Principal;
using System.Text.Json;
using Syrifen.Agent.Core;
using Syrifen.Contracts.Agent.V1;
using Microsoft.Extensions.Logging;
using static Syrifen.Agent.Runtime.ActivityWatcher;

namespace Syrifen.Agent.Runtime;

/// <summary>
/// Who did what: restarts and shutdowns, service changes and installs, products installed and
/// removed, read from the System and Application logs after a bookmark per log and queued as
/// one attribution batch per pass. The rows go out even while the agent is paused.
/// </summary>
public sealed class EventAuditor
{
    private static readonly string StateFile = Path.Combine(AgentPaths.Root, "audit-state.json");
    private static readonly TimeSpan Every = TimeSpan.FromMinutes(5);

    private readonly Outbox _outbox;
    private readonly AgentClock _clock;
    private readonly ILogger<EventAuditor> _log;
    private Dictionary<string, long> _bookmarks = [];

    public EventAuditor(Outbox outbox, AgentClock clock, ILogger<EventAuditor> log)
    {
        _outbox = outbox; _clock = clock; _log = log;
    }

    public async Task RunAsync(CancellationToken stop)
    {
        _bookmarks = WatchRecord.Load(StateFile);
        while (!stop.IsCancellationRequested)
        {
            Pass();
            try { await Task.Delay(Every, stop).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }

    private void Pass()
    {
        // Names are looked up once per SID per pass: an unresolvable domain SID can take seconds.
        var names = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        string? Name(string sid) => names.TryGetValue(sid, out var n) ? n : names[sid] = Account(sid);

        var batch = new AttributionBatch { CollectedUtc = _clock.UtcNow };
        var next = new Dictionary<string, long>
        {
            ["System"] = Take("System", "EventID=1074 or EventID=7040 or EventID=7045", batch, Name),
            ["Application"] = Take("Application", "Provider[@Name='MsiInstaller'] and (EventID=1033 or EventID=1034)", batch, Name),
        };
        // Not queued means the bookmarks stay, so the next pass reads the same records again.
        if (batch.Rows.Count > 0 && !_outbox.Enqueue("aud", "attribution", JsonSerializer.SerializeToUtf8Bytes(batch, AgentProtocol.Json))) return;
        if (next.All(kv => _bookmarks.GetValueOrDefault(kv.Key) == kv.Value)) return;
        _bookmarks = next;
        WatchRecord.Save(StateFile, next, _log);
    }

    /// <summary>Adds one log's rows to the batch and gives its new bookmark (the old one when unreadable).</summary>
    private long Take(string log, string ids, AttributionBatch batch, Func<string, string?> name)
    {
        var after = _bookmarks.GetValueOrDefault(log);
        try
        {
            var records = WatchRecord.Read(log, ids, after);
            batch.Rows.AddRange(Rows(records, name));
            return WatchRecord.Bookmark(after, records);
        }
        catch (Exception ex)
        {
            _log.LogWarning("Auditor: {Log} log unreadable on this pass ({Error}); next look in 5 minutes.", log, ex.Message);
            return after;
        }
    }

    /// <summary>The rows the records give; the user is the account name when the SID resolves, else the SID.</summary>
    internal static List<AttributionRow> Rows(IEnumerable<WatchRecord> records, Func<string, string?> name)
    {
        var rows = new List<AttributionRow>();
        foreach (var r in records)
        {
            var p = r.Props;
            var user = r.UserSid is { } sid ? name(sid) ?? sid : null;
            var (kind, subject, who, detail) = r.Id switch
            {
                1074 => ("shutdown", At(p, 0), At(p, 6), $"{At(p, 4)}: {At(p, 2)}"),
                7040 => ("service-start-type", At(p, 0), user, $"{At(p, 1)} -> {At(p, 2)}"),
                7045 => ("service-installed", At(p, 0), user, At(p, 1)),
                1033 => ("product-installed", At(p, 0), user, At(p, 1)),
                1034 => ("product-removed", At(p, 0), user, At(p, 1)),
                _ => (null, null, null, null)
            };
            if (kind == null) continue;
            rows.Add(new AttributionRow
            {
                TimeUtc = r.TimeUtc, Kind = kind, Subject = subject, User = who, Detail = detail,
                Log = r.Log, RecordId = r.RecordId
            });
        }
        return rows;
    }

    private static string? Account(string sid)
    {
        try { return new SecurityIdentifier(sid).Translate(typeof(NTAccount)).Value; }
        catch { return null; }
    }
}
