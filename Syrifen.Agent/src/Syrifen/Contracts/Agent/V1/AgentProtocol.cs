using System.Text.Json;
using System.Text.Json.Serialization;

namespace Syrifen.Contracts.Agent.V1;

/// <summary>
/// The serializer options every wire and journal uses: web defaults (camelCase, case-insensitive
/// reads), nulls left out when writing. Created once; the options freeze on first use.
/// </summary>
public static class AgentProtocol
{
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    public static class Watchdog
    {
        /// <summary>
        /// One configured executable name as the key the watchdog compares with
        /// (ProcessName + ".exe") lower-cased: trimmed, folder part dropped, ".exe" added when
        /// missing. Null for an empty name or one a file name cannot hold.
        /// </summary>
        public static string? Normalize(string exe)
        {
            var name = exe?.Trim() ?? "";
            // Both separators, whatever the platform the agent runs on.
            var cut = name.LastIndexOfAny(['\\', '/']);
            if (cut >= 0) name = name[(cut + 1)..].Trim();
            if (name.Length == 0 || name.Length > 260 || name.IndexOfAny(Invalid) >= 0) return null;
            name = name.ToLowerInvariant();
            if (!name.EndsWith(".exe", StringComparison.Ordinal)) name += ".exe";
            return name == ".exe" ? null : name;
        }

        /// <summary>
        /// The characters Windows forbids in a file name (the list is fixed here, not taken from
        /// the running platform), plus control characters.
        /// </summary>
        private static readonly char[] Invalid =
            ['<', '>', ':', '"', '/', '\\', '|', '?', '*', .. Enumerable.Range(0, 32).Select(i => (char)i)];
    }
}

/// <summary>
/// What the console may ask EventLogFetcher to read: request log name (any case) to channel, and
/// the source names that are safe to put into its XPath.
/// </summary>
public static class EventLogLimits
{
    public static readonly IReadOnlyDictionary<string, string> Logs =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["application"] = "Application",
            ["system"] = "System",
            ["security"] = "Security",
            ["setup"] = "Setup",
            ["rdp"] = "Microsoft-Windows-TerminalServices-LocalSessionManager/Operational"
        };

    /// <summary>
    /// True for no source, or a name of letters, digits, space, '.', '-', '_' and '/' up to 128
    /// characters. A quote, bracket or '=' could change the query, so anything else is refused.
    /// </summary>
    public static bool IsSafeSource(string? source)
    {
        if (string.IsNullOrWhiteSpace(source)) return true;
        if (source.Length > 128) return false;
        foreach (var c in source)
            if (!(char.IsLetterOrDigit(c) || c is ' ' or '.' or '-' or '_' or '/')) return false;
        return true;
    }
}
