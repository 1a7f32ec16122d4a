using System.Security.Cryptography;
using System.Text;

namespace Syrifen.Agent.Update;

public static class Signatures
{
    /// <summary>
    /// True only when <paramref name="keyId"/> names a key in <paramref name="keys"/> (an ECDSA P-256
    /// SubjectPublicKeyInfo, base64) and <paramref name="signature"/> (base64, IEEE P1363) is that
    /// key's signature over SHA-256 of the UTF-8 <paramref name="payload"/>. Never throws.
    /// </summary>
    public static bool Verify(IReadOnlyDictionary<string, string> keys, string? keyId, string payload, string? signature)
    {
        if (string.IsNullOrEmpty(keyId) || string.IsNullOrEmpty(signature) || !keys.TryGetValue(keyId, out var spki))
            return false;
        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(spki), out _);
            if (ecdsa.ExportParameters(false).Curve.Oid.Value != ECCurve.NamedCurves.nistP256.Oid.Value) return false;
            return ecdsa.VerifyData(Encoding.UTF8.GetBytes(payload), Convert.FromBase64String(signature),
                HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch (Exception) { return false; }   // bad base64, a key that does not import, a wrong-sized signature
    }
}
