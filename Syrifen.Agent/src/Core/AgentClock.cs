namespace Syrifen.Agent.Core;

/// <summary>
/// UTC corrected to the server's clock, so samples from a machine whose clock is off still line
/// up in the console. The offset comes from each heartbeat answer.
/// </summary>
public sealed class AgentClock
{
    long _offsetTicks;

    public DateTime UtcNow => DateTime.UtcNow.AddTicks(Interlocked.Read(ref _offsetTicks));

    /// <summary>
    /// The server stamped its time somewhere inside the round trip; the midpoint is the best guess
    /// of when, so the offset is the server time minus that midpoint. An answer without a server
    /// time, or a round trip that ran backwards (the local clock was set meanwhile), is ignored.
    /// </summary>
    public void Observe(DateTime serverUtc, DateTime sentUtc, DateTime receivedUtc)
    {
        if (serverUtc == default || receivedUtc < sentUtc) return;
        var midpoint = sentUtc + (receivedUtc - sentUtc) / 2;
        Interlocked.Exchange(ref _offsetTicks, (serverUtc - midpoint).Ticks);
    }
}
