using System.Globalization;
using System.Text;

namespace Syrifen.Agent.Core;

/// <summary>What <see cref="MemoryGuard.Observe"/> decided; <c>Note</c>, when set, is worth a warning.</summary>
public sealed record GuardVerdict(bool Restart, string Why, string? Note);

/// <summary>
/// Restarts the agent when its private memory stays over the cap for three heartbeats in a row, so
/// a leak costs one restart instead of the machine's memory. Never while a job or an update runs,
/// and at most once a day: the time of the last restart is kept in the data folder.
/// </summary>
public sealed class MemoryGuard
{
    const long CapBytes = 512L * 1024 * 1024;
    const int Strikes = 3;
    static readonly TimeSpan Cooldown = TimeSpan.FromHours(24);
    static string StampFile => Path.Combine(AgentPaths.Root, "memory-restart.txt");
    static readonly GuardVerdict Fine = new(false, "under the memory cap", null);

    int _over;
    DateTime? _cooldownNoted;

    public GuardVerdict Observe(long privateBytes, bool busy)
    {
        if (privateBytes <= CapBytes) { _over = 0; return Fine; }
        if (++_over < Strikes) return new(false, "over the memory cap", null);

        var why = $"private memory {privateBytes / (1024 * 1024)} MiB has stayed over the {CapBytes / (1024 * 1024)} MiB cap for {_over} heartbeats";
        if (busy) return new(false, why, why + "; the restart waits until the running job or update is done.");

        var last = LastStamp();
        if (last is { } at && DateTime.UtcNow - at is var age && age >= TimeSpan.Zero && age < Cooldown)
        {
            // Said once per restart stamp; the guard stays quiet for the rest of the day.
            if (_cooldownNoted == at) return new(false, why, null);
            _cooldownNoted = at;
            return new(false, why, $"{why}; the agent already restarted for memory at {at:u}, so it does not restart again within 24 hours of that.");
        }
        return new(true, why, null);
    }

    /// <summary>Records the restart about to happen, so the next process sees it.</summary>
    public void Stamp()
        => AgentPaths.WriteAtomic(StampFile, Encoding.UTF8.GetBytes(DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture)));

    static DateTime? LastStamp()
    {
        try
        {
            return File.Exists(StampFile)
                ? DateTime.Parse(File.ReadAllText(StampFile).Trim(), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind).ToUniversalTime()
                : null;
        }
        catch { return null; }
    }
}
