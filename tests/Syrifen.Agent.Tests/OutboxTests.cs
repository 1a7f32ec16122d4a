using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using Syrifen.Agent.Core;
using Xunit;

namespace Syrifen.Agent.Tests;

// The outbox in the real data folder. Every file made here carries this run's tag in its label and is
// removed afterwards (the whole data folder when it did not exist before).
public sealed class OutboxTests : IDisposable
{
    readonly bool _rootExisted = Directory.Exists(AgentPaths.Root);
    readonly string _tag = "t" + Guid.NewGuid().ToString("N")[..12];
    static string Rejected => Path.Combine(AgentPaths.OutboxDir, "rejected");

    public void Dispose()
    {
        if (!_rootExisted) { if (Directory.Exists(AgentPaths.Root)) Directory.Delete(AgentPaths.Root, true); return; }
        foreach (var dir in new[] { AgentPaths.OutboxDir, Rejected })
            if (Directory.Exists(dir))
                foreach (var f in Directory.GetFiles(dir, "*" + _tag + "*")) File.Delete(f);
    }

    string[] Mine(Outbox o) => o.Pending().Where(f => f.Contains(_tag)).ToArray();

    [Fact]
    public void QueuedFilesKeepArrivalOrderAndKindAcrossARestart_AndHalfWrittenFilesAreNeverPending()
    {
        var first = new Outbox(NullLogger<Outbox>.Instance);
        var (items0, bytes0) = first.Stats();
        var inc0 = first.CountKind("inc");
        var kinds = new[] { "tel", "inv", "log", "act", "inc", "aud" };
        foreach (var k in kinds)
            Assert.True(first.Enqueue(k, _tag + ".Hardware/Disks", Encoding.UTF8.GetBytes("{\"k\":\"" + k + "\"}")));
        // What a crash in the middle of a write leaves behind.
        File.WriteAllText(Path.Combine(AgentPaths.OutboxDir, "0000000000000000001.tel." + _tag + ".json.1a2b3c4d.tmp"), "{");

        var queued = Mine(first);
        Assert.Equal(kinds, queued.Select(Outbox.KindOf));
        Assert.Equal(kinds.Select(k => "{\"k\":\"" + k + "\"}"), queued.Select(File.ReadAllText));
        var (items, bytes) = first.Stats();
        Assert.Equal((items0 + 6, bytes0 + queued.Sum(f => new FileInfo(f).Length)), (items, bytes));
        Assert.Equal(inc0 + 1, first.CountKind("inc"));

        // A new instance is the next run: it finds the same files in the same order and queues after them.
        var next = new Outbox(NullLogger<Outbox>.Instance);
        Assert.Equal(queued, Mine(next));
        Assert.True(next.Enqueue("tel", _tag, [1]));
        var after = Mine(next);
        Assert.Equal(queued, after[..6]);
        Assert.Equal("tel", Outbox.KindOf(after[6]));
    }

    [Fact]
    public void CompleteRemovesAFile_RejectSetsItAsideWithTheReason()
    {
        var outbox = new Outbox(NullLogger<Outbox>.Instance);
        outbox.Enqueue("tel", _tag, [1, 2, 3]);
        outbox.Enqueue("inv", _tag, [4]);
        var (done, refused) = (Mine(outbox)[0], Mine(outbox)[1]);

        outbox.Complete(done);
        outbox.Reject(refused, "HTTP 400: schema mismatch");

        Assert.Empty(Mine(outbox));
        Assert.False(File.Exists(done));
        var kept = Path.Combine(Rejected, Path.GetFileName(refused));
        Assert.Equal([4], File.ReadAllBytes(kept));
        Assert.Contains("HTTP 400: schema mismatch", File.ReadAllText(kept + ".reason.txt"));
    }
}
