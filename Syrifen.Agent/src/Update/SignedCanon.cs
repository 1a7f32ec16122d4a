using System.Globalization;

namespace Syrifen.Agent.Update;

/// <summary>
/// The exact texts signatures cover, so signer and agent agree byte for byte.
/// </summary>
public static class SignedCanon
{
    const string ReleasePrefix = "syrifen-release-v1";

    /// <summary>True only for exactly <paramref name="length"/> characters, all lower-case hex.</summary>
    public static bool IsHex(string? s, int length) =>
        s is not null && s.Length == length && s.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');

    /// <summary>
    /// What a release signature covers: the prefix, flavour, version, lower-case SHA-256 and size,
    /// one per line ('\n', none after the last).
    /// </summary>
    public static string Release(string flavor, string version, string? sha256, long sizeBytes) =>
        string.Join('\n', ReleasePrefix, flavor, version, sha256?.ToLowerInvariant() ?? "",
            sizeBytes.ToString(CultureInfo.InvariantCulture));
}
