using System.Globalization;
using System.Text;

namespace Syrifen.Agent.Core;

/// <summary>
/// The durable upload queue: one file per upload under outbox\, named
/// "{stamp}.{kind}.{label}.json" so that names sort in arrival order and carry the kind the upload
/// loop routes by. A file leaves the queue only when the server took it (Complete) or refused it
/// for good (Reject, into outbox\rejected\), so whatever a crash or restart interrupts is sent by
/// the next run: at least once.
/// </summary>
public sealed class Outbox
{
    const string Ext = ".json";
    static string Dir => AgentPaths.OutboxDir;
    static string RejectedDir => Path.Combine(AgentPaths.OutboxDir, "rejected");

    readonly ILogger<Outbox> _log;
    readonly object _gate = new();
    long _lastStamp;

    public Outbox(ILogger<Outbox> log)
    {
        _log = log;
        // Stamps continue above whatever is queued, so the order holds even if the clock went back.
        foreach (var file in Pending())
            if (long.TryParse(Path.GetFileName(file).Split('.')[0], NumberStyles.None, CultureInfo.InvariantCulture, out var s))
                _lastStamp = Math.Max(_lastStamp, s);
    }

    /// <summary>Queues one upload; false (and logged) when it could not be written.</summary>
    public bool Enqueue(string kind, string label, byte[] payload)
    {
        try
        {
            string name;
            lock (_gate)
            {
                _lastStamp = Math.Max(DateTime.UtcNow.Ticks, _lastStamp + 1);
                name = _lastStamp.ToString("D19", CultureInfo.InvariantCulture) + "." + Safe(kind) + "." + Safe(label) + Ext;
            }
            // Written under a ".tmp" name and moved into place, so Pending never lists half a file.
            AgentPaths.WriteAtomic(Path.Combine(Dir, name), payload);
            return true;
        }
        catch (Exception e)
        {
            _log.LogWarning(e, "Could not queue {Kind} upload '{Label}' ({Bytes} bytes).", kind, label, payload.Length);
            return false;
        }
    }

    /// <summary>Queued files, oldest first (a snapshot, so callers may complete files while walking it).</summary>
    public IEnumerable<string> Pending()
    {
        try
        {
            if (!Directory.Exists(Dir)) return [];
            var files = Directory.GetFiles(Dir, "*" + Ext, SearchOption.TopDirectoryOnly);
            Array.Sort(files, StringComparer.Ordinal);
            return files;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _log.LogWarning(e, "Could not list the outbox.");
            return [];
        }
    }

    /// <summary>The kind part of a queued file's name ("tel", "inv", "log", "act", "inc", "aud").</summary>
    public static string KindOf(string file)
    {
        var parts = Path.GetFileName(file).Split('.');
        return parts.Length >= 4 ? parts[1] : "";
    }

    /// <summary>Removes a delivered file. A file that cannot be removed is sent again later.</summary>
    public void Complete(string file)
    {
        try { File.Delete(file); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _log.LogWarning(e, "Could not remove delivered upload {File}; it may be sent again.", Path.GetFileName(file));
        }
    }

    /// <summary>Moves a file the server refused to outbox\rejected\, with the reason in a .reason.txt beside it.</summary>
    public void Reject(string file, string reason)
    {
        try
        {
            Directory.CreateDirectory(RejectedDir);
            var target = Path.Combine(RejectedDir, Path.GetFileName(file));
            File.Move(file, target, overwrite: true);
            File.WriteAllText(target + ".reason.txt", $"{DateTime.UtcNow:u} {reason}{Environment.NewLine}", Encoding.UTF8);
            _log.LogWarning("Upload {File} refused by the server ({Reason}); kept in {Dir}.", Path.GetFileName(file), reason, RejectedDir);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _log.LogWarning(e, "Could not set aside refused upload {File} ({Reason}).", Path.GetFileName(file), reason);
        }
    }

    /// <summary>Number and total size of the queued files.</summary>
    public (int Items, long Bytes) Stats()
    {
        int items = 0; long bytes = 0;
        foreach (var file in Pending())
        {
            try { bytes += new FileInfo(file).Length; items++; }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }   // completed meanwhile
        }
        return (items, bytes);
    }

    public int CountKind(string kind) => Pending().Count(f => KindOf(f) == kind);

    // Dots separate the name's parts, so only letters, digits, '-' and '_' are kept (at most 40).
    static string Safe(string s)
    {
        var sb = new StringBuilder(Math.Min(s.Length, 40));
        foreach (var c in s)
        {
            if (sb.Length == 40) break;
            if (char.IsAsciiLetterOrDigit(c) || c is '-' or '_') sb.Append(c);
        }
        return sb.Length == 0 ? "x" : sb.ToString();
    }
}
