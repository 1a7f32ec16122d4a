/*
 * Checks that an update is trusted only through its release signature. UpdateService runs against
 * a TestConsole that serves a manifest signed with a key the test made. Signatures.Verify is tried
 * with good and bad keys, payloads and encodings, and SignedCanon's exact text and hex check are
 * fixed. Sign makes the fixed-width signature form that Verify accepts. The first test saves and
 * restores the update state file, because a refused release is counted there.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using Syrifen.Agent.Core;
using Syrifen.Agent.Net;
using Syrifen.Agent.Runtime;
using Syrifen.Agent.Update;
using Syrifen.Contracts.Agent.V1;
using Xunit;

namespace Syrifen.Agent.Tests;

public class UpdateTrustTests
{
    /// <summary>
    /// A well-formed lowercase hex hash of 64 characters.
    /// </summary>
    static readonly string Hash = new('a', 64);

    /// <summary>
    /// IEEE P1363 gives r and s as raw fixed-width values placed end to end, not a DER sequence.
    /// </summary>
    static string Sign(ECDsa key, string payload) => Convert.ToBase64String(
        key.SignData(Encoding.UTF8.GetBytes(payload), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation));

    [Fact]
    public async Task UpdateService_refuses_a_release_not_signed_by_a_trusted_key_and_counts_the_attempt()
    {
        using var console = new TestConsole();
        var savedState = File.Exists(AgentPaths.UpdateStateFile) ? File.ReadAllBytes(AgentPaths.UpdateStateFile) : null;
        try
        {
            // Signed correctly, but by a key of the test's own that claims the trusted key id.
            using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            // Every field is well formed, so the signature from the wrong key is the only thing
            // that fails.
            var manifest = new UpdateManifest
            {
                Version = "99.0.0", Sha256 = Hash, SizeBytes = 1000, Flavor = "modern",
                PackagePath = "v1/agent/update/package/99.0.0.zip", KeyId = "syrifen-release-1",
                Signature = Sign(key, SignedCanon.Release("modern", "99.0.0", Hash, 1000))
            };
            console.Answer = c => TestConsole.Send(c, 200, JsonSerializer.Serialize(manifest, AgentProtocol.Json));
            var update = new UpdateService(new ApiClient(NullLogger<ApiClient>.Instance), new ConfigStore(NullLogger<ConfigStore>.Instance),
                new StatusFile(), new Outbox(NullLogger<Outbox>.Instance), NullLogger<UpdateService>.Instance);

            await update.CheckAsync(true, default);
            // The refusal becomes a pending Failed report that carries the reason.
            Assert.Equal(("Failed", "release signature missing or invalid - not installed"), (update.PendingReport?.State, update.PendingReport?.Detail));
            // The last request was the manifest fetch, so the package at PackagePath was never
            // requested.
            Assert.Equal("/v1/agent/update", console.LastUrl!.AbsolutePath);   // nothing was downloaded
            // The state file counts attempts per version, and 99.0.0 now has one.
            Assert.Contains("\"99.0.0\":1", File.ReadAllText(AgentPaths.UpdateStateFile));

            // The Answer lambda serializes the manifest on each request, so this change reaches
            // the next check.
            manifest.Sha256 = "not-a-hash";
            await update.CheckAsync(true, default);
            // A malformed hash is rejected with a reason of its own, separate from the signature
            // failure.
            Assert.Equal("manifest rejected (hash/size/path invalid)", update.PendingReport?.Detail);
        }
        finally
        {
            if (savedState is not null) File.WriteAllBytes(AgentPaths.UpdateStateFile, savedState);
            else File.Delete(AgentPaths.UpdateStateFile);
        }
    }

    [Fact]
    public void Verify_accepts_only_a_known_p256_key_signing_this_exact_payload()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var p384 = ECDsa.Create(ECCurve.NamedCurves.nistP384);
        var anchors = new Dictionary<string, string>
        {
            ["test-1"] = Convert.ToBase64String(key.ExportSubjectPublicKeyInfo()),
            ["p384"] = Convert.ToBase64String(p384.ExportSubjectPublicKeyInfo()),
            ["junk"] = "not a key",
        };
        var payload = SignedCanon.Release("modern", "1.5.0", Hash, 1234);
        var signature = Sign(key, payload);

        Assert.True(Signatures.Verify(anchors, "test-1", payload, signature));
        // Each false case changes one thing: an unknown or null key id, a missing, non-base64,
        // short or DER-encoded signature, a different version in the payload, a P-384 key, or a
        // key entry that does not parse.
        Assert.False(Signatures.Verify(anchors, "unknown", payload, signature));
        Assert.False(Signatures.Verify(anchors, null, payload, signature));
        Assert.False(Signatures.Verify(anchors, "test-1", payload, null));
        Assert.False(Signatures.Verify(anchors, "test-1", payload, "not base64!"));
        Assert.False(Signatures.Verify(anchors, "test-1", payload, Convert.ToBase64String(new byte[10])));
        Assert.False(Signatures.Verify(anchors, "test-1", payload,
            Convert.ToBase64String(key.SignData(Encoding.UTF8.GetBytes(payload), HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence))));
        Assert.False(Signatures.Verify(anchors, "test-1", SignedCanon.Release("modern", "1.5.1", Hash, 1234), signature));
        // The signature is valid for its own key, yet it fails, so a key on a curve other than
        // P-256 is refused.
        Assert.False(Signatures.Verify(anchors, "p384", payload,
            Convert.ToBase64String(p384.SignData(Encoding.UTF8.GetBytes(payload), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation))));
        Assert.False(Signatures.Verify(anchors, "junk", payload, signature));
        // The build trusts its one release key and nothing the test made.
        Assert.Equal(["syrifen-release-1"], TrustAnchors.Current.Release.Keys);
        // The test key's id is not among the built-in anchors, so its signature fails against
        // them.
        Assert.False(Signatures.Verify(TrustAnchors.Current.Release, "test-1", payload, signature));
    }

    [Fact]
    public void SignedCanon_fixes_the_release_text_and_the_hex_rule()
    {
        // The text is a fixed prefix, then flavor, version, hash and size, joined by newlines; the
        // hash is lowercased before it is joined.
        Assert.Equal("syrifen-release-v1\nmodern\n1.5.0\n" + Hash + "\n536870912",
            SignedCanon.Release("modern", "1.5.0", Hash.ToUpperInvariant(), 536_870_912L));

        // IsHex takes a required length and accepts only lowercase hex of exactly that length;
        // null gives false.
        Assert.True(SignedCanon.IsHex("0123456789abcdef", 16));
        Assert.False(SignedCanon.IsHex("0123456789ABCDEF", 16));
        Assert.False(SignedCanon.IsHex("0123456789abcdeg", 16));
        Assert.False(SignedCanon.IsHex("0123456789abcde", 16));
        Assert.False(SignedCanon.IsHex(null, 16));
    }
}
