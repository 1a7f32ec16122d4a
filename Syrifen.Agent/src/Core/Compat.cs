using System.Buffers.Binary;
using System.Security.Cryptography;

namespace Syrifen.Agent.Core;

/// <summary>
/// The few framework calls the agent's code goes through, kept in one place so the same sources
/// build for every flavour of the agent.
/// </summary>
public static class Compat
{
    public static int Clamp(int value, int min, int max) => Math.Clamp(value, min, max);

    public static double Clamp(double value, double min, double max) => Math.Clamp(value, min, max);

    /// <summary>Milliseconds since the machine started.</summary>
    public static long TickCount64 => Environment.TickCount64;

    /// <summary>
    /// A slot in 0..interval-1 taken from a hash of the id: the same agent always gets the same slot,
    /// and a fleet's ids spread evenly over the interval.
    /// </summary>
    public static int Phase(Guid agentId, int interval)
    {
        if (interval <= 1) return 0;
        var h = BinaryPrimitives.ReadUInt32LittleEndian(SHA256.HashData(agentId.ToByteArray()));
        return (int)(h % (uint)interval);
    }

    public static Task<byte[]> ReadAllBytesAsync(string path, CancellationToken ct) => File.ReadAllBytesAsync(path, ct);

    /// <summary>The first <paramref name="length"/> characters; "" for null.</summary>
    public static string Left(string? s, int length) =>
        s is null ? "" : s.Length <= length ? s : s[..Math.Max(0, length)];

    /// <summary>
    /// Awaits the task for at most <paramref name="timeout"/>, then throws <see cref="TimeoutException"/>;
    /// the task itself runs on.
    /// </summary>
    public static Task<T> WithTimeout<T>(Task<T> task, TimeSpan timeout, CancellationToken ct) => task.WaitAsync(timeout, ct);

    public static void MoveOverwrite(string source, string destination) => File.Move(source, destination, overwrite: true);
}
