using Microsoft.Win32;

namespace Syrifen.Agent.Runtime;

/// <summary>
/// The agent's LOCAL policy for overriding the server's otherwise-authoritative
/// schedule.
///
/// These settings live under HKLM\SOFTWARE\CalbeTor\Syrifen\Agent and are
/// deliberately NOT part of the server contract: a remote configuration must
/// never be able to flip them. They are read fresh on each access, so an
/// installer/admin change takes effect without restarting the service.
/// </summary>
public static class LocalPolicy
{
    private const string KeyPath = @"SOFTWARE\CalbeTor\Syrifen\Agent";

    /// <summary>
    /// When true, a server-side disable of the SentinelModule is honoured.
    /// Default false: the SentinelModule is ALWAYS collected locally, even if
    /// the server contract says IsEnabled=false.
    /// </summary>
    public static bool AllowSentinelOff
    {
        get
        {
            try
            {
                // The 64-bit view reads the same key whether the process is 32- or 64-bit.
                using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                using var key = baseKey.OpenSubKey(KeyPath);
                // Only a DWORD equal to 1 enables it. A missing key, another value type or any
                // error means false.
                return (key?.GetValue("AllowSentinelOff") is int v) && v == 1;
            }
            catch { return false; }
        }
    }
}
