namespace Syrifen.Agent.Core;

/// <summary>
/// The agent's data folder (C:\ProgramData\Syrifen\Agent on Windows) and the files in it.
/// The tray reads status.json, logs\ and the three files under shared\.
/// </summary>
public static class AgentPaths
{
    public static readonly string Root = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Syrifen", "Agent");

    public static readonly string Logs = Path.Combine(Root, "logs");
    public static readonly string Updates = Path.Combine(Root, "updates");
    public static readonly string OutboxDir = Path.Combine(Root, "outbox");
    public static readonly string Shared = Path.Combine(Root, "shared");

    public static readonly string StatusFile = Path.Combine(Root, "status.json");
    public static readonly string SettingsFile = Path.Combine(Root, "settings.json");
    public static readonly string TokenFile = Path.Combine(Root, "token.dat");
    public static readonly string IdentityFile = Path.Combine(Root, "identity.json");
    public static readonly string ConfigFile = Path.Combine(Root, "config.json");
    public static readonly string UpdateStateFile = Path.Combine(Root, "update-state.json");
    public static readonly string UpdateResultFile = Path.Combine(Root, "update-result.json");
    public static readonly string TrayPolicyFile = Path.Combine(Shared, "tray-policy.json");
    public static readonly string TriggerFile = Path.Combine(Shared, "check-update.trigger");
    public static readonly string ScheduleFile = Path.Combine(Shared, "schedule.json");

    public static void EnsureCreated()
    {
        foreach (var dir in new[] { Root, Logs, Updates, OutboxDir, Shared }) Directory.CreateDirectory(dir);
    }

    /// <summary>
    /// Writes a temp file beside the target, flushed to disk, then moves it over the target, so a
    /// reader (or a crash) sees the old file or the new one, never half of one. The temp name ends in
    /// ".tmp", never in the target's extension.
    /// </summary>
    public static void WriteAtomic(string path, byte[] bytes)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var tmp = path + "." + Guid.NewGuid().ToString("N")[..8] + ".tmp";
        try
        {
            using (var fs = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                fs.Write(bytes);
                fs.Flush(flushToDisk: true);
            }
            File.Move(tmp, path, overwrite: true);
        }
        catch
        {
            try { File.Delete(tmp); } catch { }
            throw;
        }
    }
}
