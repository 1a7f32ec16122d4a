/*
 * Tests the parts of the event-log fetcher that need no Windows event log, plus the listener table
 * built from raw socket rows. BuildQuery is compared as exact XPath text for several level masks,
 * ids and sources. Read gets requests that must all fail, with either a fixed message or any
 * non-empty reason. BuildListeners gets a hand-made socket snapshot, and each resulting row is
 * checked for folding, client counts and exposure.
 */
using Syrifen.Agent.Collect;
using Syrifen.Agent.Runtime;
using Syrifen.Contracts.Agent.V1;
using Xunit;

namespace Syrifen.Agent.Tests;

/// <summary>The event-log request's query and refusals, and the listener table the socket rows make.</summary>
public sealed class EventLogTests
{
    /// <summary>
    /// Fixed UTC bounds make the SystemTime text predictable: milliseconds are always written and
    /// the zone is Z.
    /// </summary>
    static readonly DateTime From = new(2024, 1, 2, 3, 4, 5, DateTimeKind.Utc);
    static readonly DateTime To = From.AddHours(1);

    [Fact]
    public void BuildQuery_FormatsTimes_MapsLevels_AndDropsUnsafeParts()
    {
        // Mask 6 is bits 2 and 4, which become Level=2 and Level=3; the source is trimmed of its
        // outer spaces before it enters the Provider predicate.
        Assert.Equal("*[System[TimeCreated[@SystemTime>='2024-01-02T03:04:05.000Z' and @SystemTime<='2024-01-02T04:04:05.000Z']"
                   + " and (Level=2 or Level=3) and EventID=7036 and Provider[@Name='Service Control Manager']]]",
            EventLogFetcher.BuildQuery(6, From, To, 7036, " Service Control Manager "));

        // All four bits: no level clause. None: errors only. Bit 8 also takes level 0.
        Assert.Equal("*[System[TimeCreated[@SystemTime>='2024-01-02T03:04:05.000Z' and @SystemTime<='2024-01-02T04:04:05.000Z']]]",
            EventLogFetcher.BuildQuery(15, From, To, null, null));
        Assert.Contains(" and (Level=2)]]", EventLogFetcher.BuildQuery(0, From, To, null, null));
        Assert.Contains(" and (Level=4 or Level=0)]]", EventLogFetcher.BuildQuery(8, From, To, null, null));

        // An id outside 0..65535 and a source that could change the predicate are left out.
        var q = EventLogFetcher.BuildQuery(1, From, To, 70000, "x' or '1'='1");
        Assert.DoesNotContain("EventID", q);
        Assert.DoesNotContain("Provider", q);
    }

    [Fact]
    public void Read_RefusesUnknownLogs_UnsafeSources_EmptyWindows_AndAnswersWhenTheLogIsUnavailable()
    {
        var now = DateTime.UtcNow;
        // Each case pairs a request with the exact error expected, or with null where any
        // non-empty reason will do.
        var cases = new (EventLogRequest Req, string? Error)[]
        {
            (new() { Log = "sam" }, "This log is not one the agent may read."),
            (new() { Log = null }, "This log is not one the agent may read."),
            (new() { Log = "system", Source = "a]b" }, "The source name contains characters the agent does not accept."),
            (new() { Log = "system", ToUtc = now.AddDays(-10) }, "The time window is empty."),
            (new() { Log = "system", FromUtc = now.AddMinutes(-5), ToUtc = now.AddMinutes(-10) }, "The time window is empty."),
            // A valid request on a machine without the Windows event log still gets a reason back.
            (new() { Log = "System", EventId = 7036 }, null),
        };
        // Every case must come back not Ok and with no events, so a refusal never carries partial
        // results.
        foreach (var (req, error) in cases)
        {
            var r = EventLogFetcher.Read(req);
            Assert.False(r.Ok);
            if (error != null) Assert.Equal(error, r.Error);
            else Assert.False(string.IsNullOrEmpty(r.Error));
            Assert.Empty(r.Events);
        }
    }

    [Fact]
    public void BuildListeners_OneRowPerListener_TwinsFolded_ClientsCounted()
    {
        // Only these two TCP states appear in the rows; UDP rows set no state and still become
        // listeners.
        const int Listen = Collectors.MIB_TCP_STATE_LISTEN, Estab = Collectors.MIB_TCP_STATE_ESTAB;
        var socks = new List<SockRow>
        {
            new() { LocalAddress = "0.0.0.0", LocalPort = 445, State = Listen, Pid = 4 },
            new() { LocalAddress = "::", LocalPort = 445, State = Listen, Pid = 4, V6 = true },          // dual-stack twin
            new() { LocalAddress = "10.0.0.1", LocalPort = 445, State = Estab, Pid = 4, RemoteAddress = "10.0.0.5" },
            new() { LocalAddress = "10.0.0.1", LocalPort = 445, State = Estab, Pid = 4, RemoteAddress = "10.0.0.5" },
            new() { LocalAddress = "10.0.0.1", LocalPort = 445, State = Estab, Pid = 4, RemoteAddress = "10.0.0.6" },
            new() { LocalAddress = "10.0.0.1", LocalPort = 51000, State = Estab, Pid = 9, RemoteAddress = "1.1.1.1" }, // outbound
            new() { LocalAddress = "127.0.0.1", LocalPort = 5000, State = Listen, Pid = 7 },
            new() { LocalAddress = "::1", LocalPort = 8080, State = Listen, Pid = 9, V6 = true },      // v6 only: kept
            new() { Protocol = "UDP", LocalAddress = "0.0.0.0", LocalPort = 53, Pid = 5 },
            new() { Protocol = "UDP", LocalAddress = "::", LocalPort = 53, Pid = 5, V6 = true },         // twin
        };
        // Pids 7 and 9 have no entry, so their rows get no process name; pid 4 has a name but no
        // path.
        var names = new Dictionary<int, (string Name, string? Path)> { [4] = ("System", null), [5] = ("dns", @"C:\dns.exe") };

        var rows = Collectors.BuildListeners(socks, names);

        Assert.Equal(new[] { "UDP 53 0.0.0.0", "TCP 445 0.0.0.0", "TCP 5000 127.0.0.1", "TCP 8080 ::1" },
            rows.Select(r => $"{r.Protocol} {r.Port} {r.BindAddress}"));
        var smb = rows[1];
        // Port 445 has three established rows from two remote addresses, giving a count of 3 and 2
        // distinct clients; a wildcard bind counts as exposed.
        Assert.Equal(("System", 3, 2, true), (smb.ProcessName, smb.EstablishedCount, smb.DistinctClients, smb.IsExposed));
        // UDP has no connections, so its count is 0 and DistinctClients is null rather than 0.
        Assert.Equal(("dns", @"C:\dns.exe", 0, (int?)null, true),
            (rows[0].ProcessName, rows[0].ProcessPath, rows[0].EstablishedCount, rows[0].DistinctClients, rows[0].IsExposed));
        Assert.Null(rows[2].ProcessName);
        Assert.False(rows[2].IsExposed);
        Assert.False(rows[3].IsExposed);
    }
}
