using System.Security.Cryptography;
using System.Text;
using Syrifen.Agent.Core;
using Xunit;

namespace Syrifen.Agent.Tests;

// Identity and token files in the real data folder; whatever was there before is put back afterwards.
public sealed class CoreStateTests : IDisposable
{
    readonly bool _rootExisted = Directory.Exists(AgentPaths.Root);
    readonly Dictionary<string, byte[]?> _saved = new[] { AgentPaths.IdentityFile, AgentPaths.TokenFile }
        .ToDictionary(f => f, f => File.Exists(f) ? File.ReadAllBytes(f) : null);

    public void Dispose()
    {
        if (!_rootExisted) { if (Directory.Exists(AgentPaths.Root)) Directory.Delete(AgentPaths.Root, true); return; }
        foreach (var (f, bytes) in _saved)
            if (bytes is null) File.Delete(f); else File.WriteAllBytes(f, bytes);
    }

    [Fact]
    public void IdentityRoundTripsWithItsKeyProtected_AndOnlyATokenProtectedHereIsRead()
    {
        var key = "k-" + Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
        var id = new Identity { AgentId = Guid.NewGuid(), Key = key };
        id.Save();
        Assert.DoesNotContain(key, File.ReadAllText(AgentPaths.IdentityFile));
        var loaded = Identity.Load();
        Assert.Equal((id.AgentId, key), (loaded?.AgentId, loaded?.Key));

        // What the installer writes.
        AgentPaths.WriteAtomic(AgentPaths.TokenFile,
            ProtectedData.Protect(Encoding.UTF8.GetBytes("tok-123\n"), null, DataProtectionScope.LocalMachine));
        Assert.Equal("tok-123", Identity.EnrollmentToken());

        // Sealed under another machine's key: without that key it is indistinguishable from random bytes.
        File.WriteAllBytes(AgentPaths.TokenFile, RandomNumberGenerator.GetBytes(64));
        Assert.Null(Identity.EnrollmentToken());
        File.Delete(AgentPaths.TokenFile);
        Assert.Null(Identity.EnrollmentToken());
    }

    [Fact]
    public void ClockTakesTheServerOffsetAgainstTheRoundTripMidpoint_AndIgnoresAMissingServerTime()
    {
        var clock = new AgentClock();
        var sent = DateTime.UtcNow;
        // The server is 10 minutes ahead and answered in the middle of a 4 s round trip.
        clock.Observe(sent.AddSeconds(2).AddMinutes(10), sent, sent.AddSeconds(4));
        clock.Observe(default, sent, sent.AddSeconds(4));
        Assert.InRange((clock.UtcNow - DateTime.UtcNow).TotalSeconds, 599.5, 600.5);
    }
}
