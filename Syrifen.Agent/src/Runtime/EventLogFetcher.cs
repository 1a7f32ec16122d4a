using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.Text;
using System.Text.Json;
using Syrifen.Agent.Core;
using Syrifen.Agent.Net;
using Syrifen.Contracts.Agent.V1;
using Microsoft.Extensions.Logging;

namespace Syrifen.Agent.Runtime;

/// <summary>
/// Answers EventLogRequests the console sends via the live socket.
///
/// THE RULE THIS PRESERVES: never open a session because of data that came in off the network. The
/// event rides the already-open socket (pushed by LiveStreamer); what we do with it is read our OWN log,
/// shape it, and post the bounded result back to the portal - a plain agent -> portal request, the
/// same direction as everything else the agent sends.
///
/// Reads are bounded: the time window is clamped to the last 7 days, the event count is capped,
/// and the read is cancelled past a wall-clock budget so a crafted window can never hold a worker.
/// </summary>
public sealed class EventLogFetcher
{
    /// <summary>
    /// This is the wall-clock cap for one read loop. It is checked between records, so a single
    /// slow ReadEvent can run past it.
    /// </summary>
    private static readonly TimeSpan MaxRun = TimeSpan.FromSeconds(60);

    private readonly ApiClient _api;
    private readonly ILogger<EventLogFetcher> _log;
    private readonly object _gate = new();
    /// <summary>
    /// Holds ids in completion order so that _done can be trimmed to the 100 most recent.
    /// </summary>
    private readonly Queue<long> _doneOrder = new();
    private readonly HashSet<long> _done = new();
    /// <summary>
    /// Id of the request being served, or 0 when idle. At most one read runs at a time.
    /// </summary>
    private long _running;

    public EventLogFetcher(ApiClient api, ILogger<EventLogFetcher> log)
    {
        _api = api;
        _log = log;
    }

    /// <summary>
    /// Take a request and serve it off the network task. Ignored if one is already active or this one
    /// was recently done, so a re-sent request is not read twice.
    /// </summary>
    public void Offer(EventLogRequest? req, CancellationToken stop)
    {
        // Ids of zero or below are never served, which also keeps 0 free as the idle value of
        // _running.
        if (req == null || req.RequestId <= 0) return;
        lock (_gate)
        {
            // A request that arrives while another runs is dropped, not queued.
            if (_running != 0 || _done.Contains(req.RequestId)) return;
            _running = req.RequestId;
        }
        // Runs on the thread pool so the socket handler is not held by the read or the retries.
        _ = Task.Run(async () =>
        {
            try { await ServeAsync(req, stop).ConfigureAwait(false); }
            catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
            catch (Exception e) { _log.LogWarning(e, "Event log request {Id} failed.", req.RequestId); }
            finally
            {
                // Cleared in finally so a failed or cancelled request never blocks later ones.
                lock (_gate) _running = 0;
            }
        });
    }

    private async Task ServeAsync(EventLogRequest req, CancellationToken stop)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var result = Read(req);
        result.RequestId = req.RequestId;
        result.CollectedUtc = DateTime.UtcNow;
        // Clamped so a very long run cannot overflow the int field.
        result.ElapsedMs = (int)Math.Min(int.MaxValue, sw.ElapsedMilliseconds);
        _log.LogInformation("Event log request {Id}: {Log}, {Count} event(s), {Scanned} scanned, {Ms} ms{Error}.",
            req.RequestId, req.Log, result.Events.Count, result.Scanned, result.ElapsedMs, result.Ok ? "" : " - " + result.Error);

        var body = JsonSerializer.SerializeToUtf8Bytes(result, AgentProtocol.Json);
        // Retry a few times: the console is waiting. A 404 means it stopped waiting, so give up at once.
        for (var attempt = 1; attempt <= 3; attempt++)
        {
            var r = await _api.PostRawAsync("v1/agent/eventlog", body, stop).ConfigureAwait(false);
            // These outcomes end the retries at once. Any other outcome waits 10, 20 and then 30
            // seconds after attempts 1, 2 and 3.
            if (r.Outcome is ApiOutcome.Ok or ApiOutcome.Gone || r.Outcome is ApiOutcome.Unauthorized or ApiOutcome.BadRequest or ApiOutcome.NotFound)
            {
                MarkDone(req.RequestId);
                return;
            }
            await Task.Delay(TimeSpan.FromSeconds(10 * attempt), stop).ConfigureAwait(false);
        }
        // Marked done even when every attempt failed, so a resend of the same id is not read
        // again.
        MarkDone(req.RequestId);
    }

    private void MarkDone(long id)
    {
        lock (_gate)
        {
            // A duplicate id returns early, so the queue never holds the same id twice.
            if (!_done.Add(id)) return;
            _doneOrder.Enqueue(id);
            while (_doneOrder.Count > 100) _done.Remove(_doneOrder.Dequeue());
        }
    }

    // =====================================================================
    // The read itself.
    // =====================================================================

    internal static EventLogResult Read(EventLogRequest req)
    {
        var result = new EventLogResult();

        // Only names in EventLogLimits.Logs map to a channel. A null log name is looked up as "".
        if (!EventLogLimits.Logs.TryGetValue(req.Log ?? "", out var channel))
            return Fail(result, "This log is not one the agent may read.");
        if (!EventLogLimits.IsSafeSource(req.Source))
            return Fail(result, "The source name contains characters the agent does not accept.");

        var now = DateTime.UtcNow;
        // A missing or future end becomes now. A given end is treated as UTC whatever its Kind.
        var to = req.ToUtc == default || req.ToUtc > now ? now : DateTime.SpecifyKind(req.ToUtc, DateTimeKind.Utc);
        var earliest = now.AddDays(-7);
        // The start is clamped to 7 days back, so a request starting 30 days ago reads from now
        // minus 7 days.
        var from = req.FromUtc == default || req.FromUtc < earliest ? earliest : DateTime.SpecifyKind(req.FromUtc, DateTimeKind.Utc);
        // This also catches an end earlier than the clamped start, for example an end 10 days
        // back.
        if (from >= to) return Fail(result, "The time window is empty.");

        // Keyword search can be slow, so the safeguards are: never read further back than the window,
        // and stop the query after a cap of scanned events, or MaxRun of wall clock, and say the result is partial.
        var max = Compat.Clamp(req.MaxEvents <= 0 ? 200 : req.MaxEvents, 1, 500);
        var isSecurity = string.Equals(req.Log, "security", StringComparison.OrdinalIgnoreCase);
        var text = string.IsNullOrWhiteSpace(req.Text) ? null : req.Text.Trim();
        if (text is { Length: > 100 }) text = text[..100];

        // Security always passes 15. That sets all four level bits and yields five clauses, so no
        // level filter is added.
        var xpath = BuildQuery(isSecurity ? 15 : req.Levels, from, to, req.EventId, req.Source);

        var sw = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            // Reads newest first, so when the cap is hit the most recent matches are the ones
            // kept.
            var query = new EventLogQuery(channel, PathType.LogName, xpath) { ReverseDirection = true };
            using var reader = new EventLogReader(query);

            while (true)
            {
                if (result.Events.Count >= max) { result.Truncated = true; break; }
                // The scan cap of 20,000 bounds text searches that rarely match, because skipped
                // records still count.
                if (result.Scanned >= 20000 || sw.Elapsed > MaxRun) { result.Truncated = true; break; }

                EventRecord? record;
                try { record = reader.ReadEvent(); }
                catch (EventLogException) { result.Scanned++; continue; }
                if (record == null) break;
                using (record)
                {
                    result.Scanned++;
                    var message = SafeMessage(record);
                    // The text matches, case-insensitively, in the message or the provider name. A
                    // record matching neither is dropped.
                    if (text != null &&
                        (message == null || message.IndexOf(text, StringComparison.OrdinalIgnoreCase) < 0) &&
                        (record.ProviderName == null || record.ProviderName.IndexOf(text, StringComparison.OrdinalIgnoreCase) < 0))
                        continue;

                    // A record without a creation time is stamped with the read time.
                    result.Events.Add(new EventLogEntry
                    {
                        TimeUtc = record.TimeCreated?.ToUniversalTime() ?? now,
                        Level = record.Level ?? 0,
                        LevelName = LevelName(record, isSecurity),
                        EventId = record.Id,
                        Source = record.ProviderName,
                        Task = SafeTask(record),
                        RecordId = record.RecordId,
                        Message = message,
                    });
                }
            }
            result.Ok = true;
            return result;
        }
        catch (EventLogNotFoundException)
        {
            // Failures come back as a result with a reason, so the console gets an answer instead
            // of silence.
            return Fail(result, $"The {channel} log does not exist on this machine (not installed or not enabled).");
        }
        catch (UnauthorizedAccessException)
        {
            return Fail(result, $"The agent is not allowed to read the {channel} log.");
        }
        catch (EventLogException e)
        {
            return Fail(result, $"The {channel} log could not be read: {e.Message}");
        }
        catch (Exception e)
        {
            return Fail(result, $"Reading the {channel} log failed: {e.GetType().Name}: {e.Message}");
        }
    }

    /// <summary>
    /// Build the XPath query. Everything that came from the portal is already constrained: times are ours
    /// to format, levels are a fixed set of numbers, the event id is an int, the source is a validated name.
    /// Free text is NOT in the XPath - it is applied after the read, where it cannot change the query shape.
    /// </summary>
    internal static string BuildQuery(int levels, DateTime fromUtc, DateTime toUtc, int? eventId, string? source)
    {
        var clauses = new List<string>();

        // Time bounds use @SystemTime (UTC): absolute and inclusive.
        clauses.Add($"TimeCreated[@SystemTime>='{Iso(fromUtc)}' and @SystemTime<='{Iso(toUtc)}']");

        var levelClauses = new List<string>();
        // Bits 1, 2, 4 and 8 select Windows levels 1, 2, 3 and 4. Bit 8 also takes level 0, which
        // LevelName shows as Information.
        if ((levels & 1) != 0) levelClauses.Add("Level=1");
        if ((levels & 2) != 0) levelClauses.Add("Level=2");
        if ((levels & 4) != 0) levelClauses.Add("Level=3");
        if ((levels & 8) != 0) { levelClauses.Add("Level=4"); levelClauses.Add("Level=0"); }
        // With no bits set, for example levels 0, only errors are read.
        if (levelClauses.Count == 0) levelClauses.Add("Level=2"); // never "read nothing", never "read everything"
        // Five clauses appear only when all four bits are set.
        if (levelClauses.Count < 5) // all five chosen = no constraint
            clauses.Add("(" + string.Join(" or ", levelClauses) + ")");

        // Event ids outside 0 to 65535 are left out of the query, not rejected.
        if (eventId is { } id && id is >= 0 and <= 65535) clauses.Add($"EventID={id}");

        // The source is a machine-visible name; EventLogLimits.IsSafeSource has already refused anything
        // that could alter the predicate. It is single-quoted.
        if (!string.IsNullOrWhiteSpace(source) && EventLogLimits.IsSafeSource(source))
            clauses.Add($"Provider[@Name='{source!.Trim()}']");

        // Example result: *[System[TimeCreated[...] and (Level=2 or Level=3) and EventID=7036]].
        return "*[System[" + string.Join(" and ", clauses) + "]]";
    }

    /// <summary>
    /// Invariant culture and a fixed pattern keep the XPath time literal the same on every machine
    /// culture.
    /// </summary>
    private static string Iso(DateTime utc) => utc.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);

    private static EventLogResult Fail(EventLogResult r, string why) { r.Ok = false; r.Error = why; return r; }

    /// <summary>
    /// The rendered message, or a best-effort reconstruction. FormatDescription can fail when the
    /// provider's message file is missing on this box; the operator still wants to see what happened,
    /// so fall back to the raw inserted values.
    /// </summary>
    private static string? SafeMessage(EventRecord rec)
    {
        string? s = null;
        try { s = rec.FormatDescription(); } catch { }
        if (string.IsNullOrWhiteSpace(s))
        {
            try
            {
                var sb = new StringBuilder();
                foreach (var p in rec.Properties)
                {
                    if (sb.Length > 0) sb.Append(" | ");
                    sb.Append(p.Value);
                    // Stops joining values once past 2048 characters. The final length cap is
                    // applied below.
                    if (sb.Length > 2048) break;
                }
                s = sb.Length == 0 ? null : sb.ToString();
            }
            catch { s = null; }
        }
        if (s == null) return null;
        s = s.Trim();
        // Longer text is cut to 2048 characters and marked with an ellipsis.
        return s.Length <= 2048 ? s : s[..2048] + " …";
    }

    /// <summary>
    /// TaskDisplayName can throw when provider metadata is missing. That is shown as no task.
    /// </summary>
    private static string? SafeTask(EventRecord rec) { try { return rec.TaskDisplayName; } catch { return null; } }

    private static string LevelName(EventRecord rec, bool security)
    {
        // The Security log names its entries by keyword rather than a real level.
        if (security)
        {
            var k = rec.Keywords ?? 0;
            if ((k & 0x0010000000000000L) != 0) return "Audit failure";
            if ((k & 0x0020000000000000L) != 0) return "Audit success";
        }
        // Level 4, level 0 and any unlisted value all display as Information.
        return rec.Level switch { 1 => "Critical", 2 => "Error", 3 => "Warning", 5 => "Verbose", _ => "Information" };
    }
}
