namespace Syrifen.Agent.Core;

/// <summary>
/// A plain trace of the process start in <c>logs/startup.log</c>, written before logging or the host
/// exist, so a service that dies while starting still says where. Every member swallows its own
/// failures.
/// </summary>
public static class StartupTrace
{
    const long MaxBytes = 256 * 1024;

    /// <summary>Also records exceptions nothing else catches.</summary>
    public static void Install()
    {
        try
        {
            AppDomain.CurrentDomain.UnhandledException += (_, e) =>
                Write((e.IsTerminating ? "UNHANDLED (process ends): " : "UNHANDLED: ") + e.ExceptionObject);
        }
        catch { }
    }

    public static void Mark(string message) => Write(message);

    public static void Fail(string phase, Exception ex) => Write($"FAILED in phase '{phase}': {ex}");

    static void Write(string text)
    {
        try
        {
            var pid = Environment.ProcessId;
            BoundedFile.Append(Path.Combine(AgentPaths.Logs, "startup.log"),
                $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [pid {pid}] {text}{Environment.NewLine}", MaxBytes);
        }
        catch { }
    }
}

/// <summary>Appends text to a file that, past its size limit, is moved aside to <c>.old</c> first.</summary>
internal static class BoundedFile
{
    static readonly object Gate = new();

    public static void Append(string path, string text, long maxBytes)
    {
        lock (Gate)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var file = new FileInfo(path);
            if (file.Exists && file.Length > maxBytes) File.Move(path, path + ".old", overwrite: true);
            File.AppendAllText(path, text);
        }
    }
}
