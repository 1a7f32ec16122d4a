/*
 * Checks three agent diagnostics against the real machine. MemoryGuard gets a sequence of memory
 * readings and must decide when to restart, and a second guard shows how a stamp left by a restart
 * holds the next process back. LogShipper is plugged into a standard LoggerFactory and then
 * drained once. EnrollmentLog probes a port that was just released. Only the guard test depends on
 * the stamp setup done in the constructor and undone in Dispose.
 */
using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.Logging;
using Syrifen.Agent.Core;
using Xunit;

namespace Syrifen.Agent.Tests;

/// <summary>
/// MemoryGuard's restart rules, LogShipper's buffer and the enrolment network probe. The guard's stamp
/// file in the real data folder is set aside before each test and put back after it.
/// </summary>
public sealed class DiagnosticsTests : IDisposable
{
    /// <summary>
    /// Over is 600 MiB and Under is 300 MiB, one on each side of the 512 MiB cap that the restart
    /// reason names.
    /// </summary>
    const long Over = 600L * 1024 * 1024, Under = 300L * 1024 * 1024;
    static readonly string StampFile = Path.Combine(AgentPaths.Root, "memory-restart.txt");
    /// <summary>
    /// Null means no stamp existed before the test, so Dispose deletes the file rather than writing
    /// it back.
    /// </summary>
    readonly byte[]? _savedStamp;

    public DiagnosticsTests()
    {
        // The data folder must exist before the stamp file is read or deleted; deleting a stamp
        // that is not there is not an error.
        AgentPaths.EnsureCreated();
        _savedStamp = File.Exists(StampFile) ? File.ReadAllBytes(StampFile) : null;
        File.Delete(StampFile);
    }

    public void Dispose()
    {
        if (_savedStamp is null) File.Delete(StampFile); else File.WriteAllBytes(StampFile, _savedStamp);
    }

    [Fact]
    public void MemoryGuard_RestartsAfterThreeOverCap_DefersWhileBusy_ResetsOnDip_WaitsADayAfterStamp()
    {
        var guard = new MemoryGuard();
        // A single over-cap reading never restarts; the guard counts readings in a row.
        Assert.False(guard.Observe(Over, false).Restart);
        Assert.False(guard.Observe(Over, false).Restart);
        Assert.False(guard.Observe(Under, false).Restart);   // a dip starts the count again
        Assert.False(guard.Observe(Over, false).Restart);
        Assert.False(guard.Observe(Over, false).Restart);

        // This is the third over-cap reading since the dip, but busy is true, so the restart is
        // put off and Note explains why.
        var busy = guard.Observe(Over, true);
        Assert.False(busy.Restart);
        Assert.Contains("waits", busy.Note);

        // The next idle reading, still over the cap, is the one that restarts, and Why cites the
        // cap.
        var verdict = guard.Observe(Over, false);
        Assert.True(verdict.Restart);
        Assert.Contains("512 MiB", verdict.Why);

        // The restarted process sees the stamp and stays up.
        guard.Stamp();
        // A fresh guard plays the restarted process and learns of the earlier restart only through
        // the file that Stamp just wrote.
        var next = new MemoryGuard();
        next.Observe(Over, false); next.Observe(Over, false);
        // Without a stamp, three over-cap readings would restart this guard; with a recent stamp
        // it holds and says it waits 24 hours.
        var held = next.Observe(Over, false);
        Assert.False(held.Restart);
        Assert.Contains("24 hours", held.Note);
    }

    [Fact]
    public void LogShipper_KeepsWarningsOnly_DropsOldestWhenFull_DrainEmpties()
    {
        var shipper = new LogShipper();
        // The minimum level Information lets the routine message reach the provider, so its
        // absence from the batch shows that the shipper drops it itself.
        using (var factory = LoggerFactory.Create(b => b.AddProvider(shipper).SetMinimumLevel(LogLevel.Information)))
        {
            var log = factory.CreateLogger("Syrifen.Test");
            log.LogInformation("routine");
            // 505 warnings plus one error make 506 entries for 500 places, so the six oldest,
            // warnings 0 to 5, are dropped and warning 6 comes first.
            for (var i = 0; i < 505; i++) log.LogWarning("warning {N}", i);
            log.LogError(new InvalidOperationException("boom"), "failed");
        }

        var batch = shipper.Drain();
        Assert.NotNull(batch);
        Assert.Equal(500, batch.Entries.Count);
        Assert.Equal(6, batch.Dropped);
        Assert.Equal("warning 6", batch.Entries[0].Message);
        Assert.DoesNotContain(batch.Entries, e => e.Message == "routine");
        var last = batch.Entries[^1];
        Assert.Equal(("Error", "Syrifen.Test", "failed"), (last.Level, last.Category, last.Message));
        Assert.Contains("boom", last.Exception);

        // Drain takes everything that is held, so a second call with nothing new returns null
        // instead of an empty batch.
        Assert.Null(shipper.Drain());
    }

    [Fact]
    public async Task EnrollmentProbe_ClosedPort_SaysItRefuses()
    {
        // Binding port 0 lets the OS pick a free port, and stopping the listener at once leaves
        // that port closed, so the probe's connect is refused.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        var line = await EnrollmentLog.ProbeAsync($"http://127.0.0.1:{port}/", CancellationToken.None);
        Assert.Contains($"127.0.0.1:{port} refuses", line);
    }
}
