using System.Management;

namespace Syrifen.Agent.Core;

/// <summary>
/// Safe WMI query helper. Returns a list of result objects, or <c>null</c> if the
/// class is unavailable (e.g. ROOT\SecurityCenter2 on server editions or WMI issues).
/// Any <see cref="ManagementException"/> or other WMI failure is swallowed and null is returned.
/// </summary>
public static class Wmi
{
    /// <summary>
    /// Run a WQL query against a WMI scope.
    /// </summary>
    /// <param name="scope">Fully-qualified namespace, e.g. @"\\.\ROOT\SecurityCenter2".</param>
    /// <param name="wql">WQL query string.</param>
    /// <param name="timeout">Timeout used for both the connection and the enumeration.</param>
    /// <returns>List of result objects; null if the class/query is unavailable.</returns>
    public static List<ManagementBaseObject>? Query(string scope, string wql, TimeSpan timeout)
        => Query(scope, wql, timeout, packetPrivacy: false);

    /// <summary>
    /// Never throws: returns null on any failure, and an empty list when the query succeeds but
    /// matches nothing, so callers can tell the two apart.
    /// </summary>
    public static List<ManagementBaseObject>? Query(string scope, string wql, TimeSpan timeout, bool packetPrivacy)
    {
        try
        {
            var connOptions = new ConnectionOptions
            {
                Timeout = timeout,
                EnablePrivileges = true,
            };
            if (packetPrivacy)
                connOptions.Authentication = AuthenticationLevel.PacketPrivacy;

            var mgmtScope = new ManagementScope(scope, connOptions);
            // Connecting throws for a missing namespace, which the first catch turns into null.
            mgmtScope.Connect();

            var query = new ObjectQuery(wql);
            // A forward-only, non-rewindable result can be walked only once, so it is copied into
            // a list below.
            var searcherOptions = new System.Management.EnumerationOptions
            {
                Timeout = timeout,
                ReturnImmediately = true,
                Rewindable = false,
            };

            using var searcher = new ManagementObjectSearcher(mgmtScope, query, searcherOptions);
            var results = new List<ManagementBaseObject>();

            // If enumeration fails partway, rows already read are dropped and null is returned.
            foreach (ManagementBaseObject item in searcher.Get())
                results.Add(item);

            return results;
        }
        catch (ManagementException ex) when (ex.ErrorCode is ManagementStatus.InvalidNamespace or ManagementStatus.InvalidClass)
        {
            // Class or namespace does not exist (e.g. SecurityCenter2 on Server edition).
            return null;
        }
        catch (Exception)
        {
            // Any other WMI/COM failure - treat as unavailable.
            return null;
        }
    }

    /// <summary>Safe string accessor for a WMI property.</summary>
    public static string? Str(this ManagementBaseObject o, string prop)
    {
        // A missing property and a null value both give null; a whitespace-only value gives an
        // empty string.
        try { return o[prop]?.ToString()?.Trim(); }
        catch { return null; }
    }

    /// <summary>Safe long accessor for a WMI property.</summary>
    public static long? Long(this ManagementBaseObject o, string prop)
    {
        try
        {
            var v = o[prop];
            // Values that do not convert or overflow give null, e.g. a ulong above long.MaxValue.
            return v is null ? null : Convert.ToInt64(v);
        }
        catch { return null; }
    }

    /// <summary>Safe ulong accessor for a WMI property.</summary>
    public static ulong? ULong(this ManagementBaseObject o, string prop)
    {
        try
        {
            var v = o[prop];
            // A negative value overflows here and gives null.
            return v is null ? null : Convert.ToUInt64(v);
        }
        catch { return null; }
    }

    /// <summary>Safe bool accessor for a WMI property.</summary>
    public static bool? Bool(this ManagementBaseObject o, string prop)
    {
        try
        {
            var v = o[prop];
            // Nonzero numbers give true; strings must read "True" or "False", or null is returned.
            return v is null ? null : Convert.ToBoolean(v);
        }
        catch { return null; }
    }
}
