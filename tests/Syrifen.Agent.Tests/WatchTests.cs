/*
 * Feeds hand-made WatchRecord lists to ThreatSentinel.Detect and EventAuditor.Rows and checks the
 * incidents and audit rows they produce. It also checks the per-log bookmark arithmetic and its
 * file, and starts both watch loops where the event log cannot be read. Rec numbers every record
 * from one static counter, so record ids rise across all records made in the class and each
 * record's time is T0 plus its id in seconds. Failed builds a failed sign-in record with only the
 * user and address slots set.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Syrifen.Agent.Core;
using Syrifen.Agent.Runtime;
using Syrifen.Contracts.Agent.V1;
using Xunit;

namespace Syrifen.Agent.Tests;

/// <summary>The sentinel's and the auditor's rules, fed records without the Windows event log.</summary>
public sealed class WatchTests
{
    static readonly DateTime T0 = new(2024, 5, 1, 8, 0, 0, DateTimeKind.Utc);
    /// <summary>
    /// Shared by every Rec call; the pre-increment makes the first record id 101.
    /// </summary>
    static long _rid = 100;

    static WatchRecord Rec(int id, params string?[] props) => Rec("Security", id, null, props);
    static WatchRecord Rec(string log, int id, string? sid, params string?[] props) =>
        new(log, id, ++_rid, T0.AddSeconds(_rid), [.. props], sid);

    // 4625: user at 5, address at 19.
    static WatchRecord Failed(string user, string ip)
    {
        // Twenty-one slots so that index 19 exists; every other property stays null.
        var p = new string?[21];
        p[5] = user; p[19] = ip;
        return Rec(4625, p);
    }

    [Fact]
    public async Task Loops_WithoutTheEventLog_WarnAndGoOn_UntilStopped()
    {
        var warnings = new Warnings();
        // Only the services the two loops need are registered, with Warnings as the only logging
        // provider.
        using var services = new ServiceCollection().AddLogging(b => b.AddProvider(warnings))
            .AddSingleton<AgentClock>().AddSingleton<Outbox>().AddSingleton<ConfigStore>()
            .AddSingleton<ThreatSentinel>().AddSingleton<EventAuditor>().BuildServiceProvider();
        var sentinel = services.GetRequiredService<ThreatSentinel>();
        var raised = false;
        // Any incident raised because of a failed read would set this flag.
        sentinel.Incident += () => raised = true;
        using var stop = new CancellationTokenSource();
        var loops = new[] { sentinel.RunAsync(stop.Token), services.GetRequiredService<EventAuditor>().RunAsync(stop.Token) };

        // Polls for at most about ten seconds (100 waits of 100 ms) until three warnings arrive,
        // one per unreadable log across the two loops.
        for (var i = 0; i < 100 && warnings.Seen.Count < 3; i++) await Task.Delay(100);
        // The second word of each message is the log name; sorting makes the check independent of
        // which loop warned first.
        Assert.Equal(new[] { "Application", "Security", "System" },
            warnings.Seen.Select(w => w.Split(' ')[1]).Order());           // "<Loop>: <Log> log unreadable on this pass ..."
        Assert.DoesNotContain(loops, l => l.IsCompleted);                 // waiting for the next pass
        stop.Cancel();
        // Awaiting Task.WhenAll rethrows if a loop faulted or ended cancelled, so both loops must
        // return normally once the token is cancelled.
        await Task.WhenAll(loops);
        Assert.False(raised);
    }

    /// <summary>
    /// One object is both the provider and the logger for every category, so warnings from both
    /// loops gather in one queue. The queue is concurrent because the loops may log from
    /// thread-pool threads.
    /// </summary>
    sealed class Warnings : ILoggerProvider, ILogger
    {
        public readonly ConcurrentQueue<string> Seen = new();
        public ILogger CreateLogger(string category) => this;
        public void Dispose() { }
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        /// <summary>
        /// Only Warning and above are collected; lower levels are dropped in Log.
        /// </summary>
        public bool IsEnabled(LogLevel level) => level >= LogLevel.Warning;
        public void Log<TState>(LogLevel level, EventId id, TState state, Exception? ex, Func<TState, Exception?, string> format)
        { if (IsEnabled(level)) Seen.Enqueue(format(state, ex)); }
    }

    [Fact]
    public void Sentinel_RaisesClearedAdminCreated_AndFloodsAtTheConfiguredCount()
    {
        // The records are one 1102 and two 4732, of which only the first names the Administrators
        // group, then one 4720. The failed sign-ins are three from one address under two spellings
        // of one user plus another user, two from a second address, and three with "-" as the
        // address.
        var records = new List<WatchRecord>
        {
            Rec(1102, "S-1-5-21-9-500", "alice"),
            Rec(4732, "-", "S-1-5-21-9-1001", "Administrators", "BUILTIN", "S-1-5-32-544", "S-1-5-21-9-500", "bob"),
            Rec(4732, "-", "S-1-5-21-9-1002", "Remote Desktop Users", "BUILTIN", "S-1-5-32-555", "S-1-5-21-9-500", "bob"),
            Rec(4720, "eve", "HOST", "S-1-5-21-9-1003", "S-1-5-21-9-500", "bob"),
            Failed("admin", "10.0.0.9"), Failed("Admin", "10.0.0.9"), Failed("root", "10.0.0.9"),
            Failed("admin", "10.0.0.8"), Failed("admin", "10.0.0.8"),
            Failed("admin", "-"), Failed("admin", "-"), Failed("admin", "-"),
        };
        var now = T0.AddDays(1);
        // The setting asks for 3 failed sign-ins from one address.
        var flood = new ModuleConfig { Extra = { ["failedSignIns"] = "3" } };

        var found = ThreatSentinel.Detect(records, ThreatSentinel.FloodThreshold(flood), now);

        // The 4732 for the other group gives no incident, the second address stays below 3, and
        // "-" is not counted as an address even at 3, so exactly four incidents come out in this
        // order.
        Assert.Equal(new[] { "LogCleared", "AdminAdded", "AccountCreated", "SignInFlood" }, found.Select(i => i.Kind));
        Assert.Equal(new[] { Severity.Critical, Severity.Critical, Severity.High, Severity.High }, found.Select(i => i.Severity));
        // Every incident carries the detection time passed in, not the time of its record.
        Assert.All(found, i => Assert.Equal(now, i.DetectedUtc));
        Assert.Equal(4, found.Select(i => i.IncidentId).Distinct().Count());

        var cleared = JsonDocument.Parse(found[0].EvidenceJson).RootElement;
        // The evidence of the cleared log names who cleared it and the id of that record.
        Assert.Equal(("alice", records[0].RecordId), (cleared.GetProperty("who").GetString(), cleared.GetProperty("recordId").GetInt64()));
        Assert.Contains("S-1-5-21-9-1001", found[1].Title);                    // MemberName "-": the SID names the member
        Assert.Contains("bob", found[1].Detail);
        Assert.Contains("eve", found[2].Title);

        var ev = JsonDocument.Parse(found[3].EvidenceJson).RootElement;
        // Only the first address reaches 3. Its users list keeps the first spelling and drops the
        // repeat that differs only in case, then adds the other user.
        Assert.Equal(("10.0.0.9", 3), (ev.GetProperty("address").GetString(), ev.GetProperty("count").GetInt32()));
        Assert.Equal(new[] { "admin", "root" }, ev.GetProperty("users").EnumerateArray().Select(u => u.GetString()));

        // Without the setting (or with a useless one) the flood needs 20 from one address.
        Assert.Equal(20, ThreatSentinel.FloodThreshold(null));
        Assert.Equal(20, ThreatSentinel.FloodThreshold(new ModuleConfig { Extra = { ["failedSignIns"] = "0" } }));
        Assert.Equal(20, ThreatSentinel.FloodThreshold(new ModuleConfig { Extra = { ["failedSignIns"] = "many" } }));
        // With a threshold of 20, three failures from one address fall far short.
        Assert.DoesNotContain(ThreatSentinel.Detect(records, 20, now), i => i.Kind == "SignInFlood");
        var twenty = Enumerable.Range(0, 20).Select(_ => Failed("x", "10.0.0.7")).ToList();
        // Exactly 20 from one address is enough, so reaching the threshold counts.
        Assert.Single(ThreatSentinel.Detect(twenty, 20, now));
    }

    [Fact]
    public void Auditor_TurnsRecordsIntoRows_WithTheResolvedUserOrTheSid()
    {
        const string Known = "S-1-5-21-9-1001", Unknown = "S-1-5-21-9-1002";
        var records = new List<WatchRecord>
        {
            Rec("System", 1074, "S-1-5-18", @"C:\Windows\system32\shutdown.exe (HOST)", "HOST", "Other (Planned)", "0x80000000", "restart", "", @"CORP\ann"),
            Rec("System", 7040, Known, "Print Spooler", "auto start", "disabled", "Spooler"),
            Rec("System", 7045, Unknown, "Evil", @"C:\t\evil.exe", "user mode service", "auto start", "LocalSystem"),
            Rec("Application", 1033, null, "Tool", "1.2.3", "1033", "0", "Maker"),
            Rec("Application", 1034, Known, "Tool", "1.2.3", "1033", "0", "Maker"),
            Rec("System", 7036, Known, "Print Spooler", "running"),                // not a row
        };

        // The resolver knows one SID and returns null for any other.
        var rows = EventAuditor.Rows(records, sid => sid == Known ? @"CORP\svc" : null);

        // Each row is kind, subject, user, detail and log. The shutdown row takes its user from
        // the record's own properties even though its SID does not resolve. An unresolved SID
        // appears as itself, a record without a SID leaves the user empty, and 7036 yields no row.
        Assert.Equal(new[]
        {
            @"shutdown|C:\Windows\system32\shutdown.exe (HOST)|CORP\ann|restart: Other (Planned)|System",
            @"service-start-type|Print Spooler|CORP\svc|auto start -> disabled|System",
            @"service-installed|Evil|S-1-5-21-9-1002|C:\t\evil.exe|System",
            "product-installed|Tool||1.2.3|Application",
            @"product-removed|Tool|CORP\svc|1.2.3|Application",
        }, rows.Select(r => $"{r.Kind}|{r.Subject}|{r.User}|{r.Detail}|{r.Log}"));
        // Rows keep the record id and time of their source records, in input order.
        Assert.Equal(records.Take(5).Select(r => (r.RecordId, r.TimeUtc)), rows.Select(r => (r.RecordId, r.TimeUtc)));
    }

    [Fact]
    public void Bookmark_AdvancesToTheHighestRecord_NeverBack_AndSurvivesInItsFile()
    {
        WatchRecord At(long? rid) => new("Security", 4625, rid, T0, [], null);
        // The bookmark is the highest of the current value and the record ids, ignoring null ids:
        // 100 with 101, 150 and 120 gives 150.
        Assert.Equal(150, WatchRecord.Bookmark(100, [At(101), At(null), At(150), At(120)]));
        // A lower record id never moves the bookmark back, so 200 stays.
        Assert.Equal(200, WatchRecord.Bookmark(200, [At(150)]));
        // With no records, the current value is kept.
        Assert.Equal(5, WatchRecord.Bookmark(5, []));

        var file = Path.Combine(Path.GetTempPath(), $"watch-{Guid.NewGuid():N}.json");
        try
        {
            // A missing file loads as an empty map.
            Assert.Empty(WatchRecord.Load(file));
            WatchRecord.Save(file, new() { ["System"] = 42, ["Application"] = 7 }, Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance);
            Assert.Equal(42, WatchRecord.Load(file)["System"]);
            File.WriteAllText(file, "{not json");
            Assert.Empty(WatchRecord.Load(file));                                // unreadable: start over from the window
        }
        finally { File.Delete(file); }
    }
}
