// Stand-in for Windows DPAPI: System.Security.Cryptography.ProtectedData and DataProtectionScope
// (package System.Security.Cryptography.ProtectedData), compiled into the agent only when it is not
// built on Windows. Like DPAPI with machine scope, it is bound to this machine: a random 256-bit key
// made once and kept outside the repo (/var/lib/syrifen-dpapi/machine.key, mode 600, root only)
// seals the data with AES-GCM, so data sealed elsewhere (or tampered with) fails with a
// CryptographicException. Both scopes use the machine key; the agent only asks for LocalMachine.
#pragma warning disable CA1416 // built only where Windows is not the target
namespace System.Security.Cryptography;

public enum DataProtectionScope { CurrentUser, LocalMachine }

public static class ProtectedData
{
    const string KeyDir = "/var/lib/syrifen-dpapi";
    const int NonceSize = 12, TagSize = 16;
    static readonly Lazy<byte[]> MachineKey = new(LoadOrCreateKey);

    // Blob: nonce | tag | ciphertext; the optional entropy is bound as associated data.
    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var blob = new byte[NonceSize + TagSize + userData.Length];
        RandomNumberGenerator.Fill(blob.AsSpan(0, NonceSize));
        using var gcm = new AesGcm(MachineKey.Value, TagSize);
        gcm.Encrypt(blob.AsSpan(0, NonceSize), userData, blob.AsSpan(NonceSize + TagSize), blob.AsSpan(NonceSize, TagSize), optionalEntropy);
        return blob;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < NonceSize + TagSize) throw new CryptographicException("The data is invalid.");
        var plain = new byte[encryptedData.Length - NonceSize - TagSize];
        using var gcm = new AesGcm(MachineKey.Value, TagSize);
        gcm.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize),
                    encryptedData.AsSpan(NonceSize, TagSize), plain, optionalEntropy);   // throws AuthenticationTagMismatchException
        return plain;
    }

    static byte[] LoadOrCreateKey()
    {
        var path = Path.Combine(KeyDir, "machine.key");
        if (!File.Exists(path))
        {
            Directory.CreateDirectory(KeyDir, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            var tmp = path + "." + Environment.ProcessId + ".tmp";
            using (var fs = new FileStream(tmp, new FileStreamOptions
                   { Mode = FileMode.Create, Access = FileAccess.Write, UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite }))
                fs.Write(RandomNumberGenerator.GetBytes(32));
            // Without overwrite: when another process made the key first, its key is the one kept.
            try { File.Move(tmp, path); } catch (IOException) { File.Delete(tmp); }
        }
        var key = File.ReadAllBytes(path);
        return key.Length == 32 ? key : throw new CryptographicException("The machine key " + path + " is damaged.");
    }
}
