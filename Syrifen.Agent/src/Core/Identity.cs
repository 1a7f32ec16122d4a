using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Syrifen.Agent.Core;

/// <summary>
/// Who this agent is to the server: the id and key handed out at enrolment, kept in identity.json
/// with the key DPAPI-protected for the machine. A copy taken to another machine does not
/// decrypt there, so that machine enrols as itself.
/// </summary>
public sealed class Identity
{
    public Guid AgentId { get; init; }
    public string? Key { get; init; }

    sealed class Stored
    {
        public Guid AgentId { get; set; }
        public string? ProtectedKey { get; set; }    // base64 of the DPAPI blob
    }

    /// <summary>The stored identity; null when there is none or it cannot be read or decrypted here.</summary>
    public static Identity? Load()
    {
        try
        {
            if (!File.Exists(AgentPaths.IdentityFile)) return null;
            var s = JsonSerializer.Deserialize<Stored>(File.ReadAllBytes(AgentPaths.IdentityFile));
            if (s is null || s.AgentId == Guid.Empty || string.IsNullOrEmpty(s.ProtectedKey)) return null;
            var key = ProtectedData.Unprotect(Convert.FromBase64String(s.ProtectedKey), null, DataProtectionScope.LocalMachine);
            return new Identity { AgentId = s.AgentId, Key = Encoding.UTF8.GetString(key) };
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException
                                    or FormatException or CryptographicException)
        {
            return null;
        }
    }

    public void Save()
    {
        var blob = ProtectedData.Protect(Encoding.UTF8.GetBytes(Key ?? ""), null, DataProtectionScope.LocalMachine);
        var s = new Stored { AgentId = AgentId, ProtectedKey = Convert.ToBase64String(blob) };
        AgentPaths.WriteAtomic(AgentPaths.IdentityFile, JsonSerializer.SerializeToUtf8Bytes(s, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>
    /// The enrolment token the installer left in token.dat (UTF-8, DPAPI machine scope); null when the
    /// file is absent, empty, or was not protected on this machine.
    /// </summary>
    public static string? EnrollmentToken()
    {
        try
        {
            if (!File.Exists(AgentPaths.TokenFile)) return null;
            var bytes = ProtectedData.Unprotect(File.ReadAllBytes(AgentPaths.TokenFile), null, DataProtectionScope.LocalMachine);
            var token = Encoding.UTF8.GetString(bytes).Trim();
            return token.Length == 0 ? null : token;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or CryptographicException)
        {
            return null;
        }
    }

    /// <summary>
    /// A stable hex SHA-256 of the machine's MachineGuid (empty when the registry cannot be read) and
    /// its name, so the server can tell a reinstall on the same machine from a new machine.
    /// </summary>
    public static string Fingerprint()
    {
        var machineGuid = "";
        try
        {
            using var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            machineGuid = k?.GetValue("MachineGuid") as string ?? "";
        }
        catch { }
        var text = machineGuid.Trim().ToLowerInvariant() + "|" + Environment.MachineName.ToUpperInvariant();
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
    }
}
