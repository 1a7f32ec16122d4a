using System.Diagnostics;
using Syrifen.Contracts.Agent.V1;

namespace Syrifen.Agent.Core;

/// <summary>The agent's own footprint, sent with every heartbeat and watched by <see cref="MemoryGuard"/>.</summary>
public sealed class SelfMeter
{
    readonly Process _self = Process.GetCurrentProcess();

    /// <summary>Null when the process figures cannot be read.</summary>
    public AgentFootprint? Sample()
    {
        try
        {
            _self.Refresh();
            return new AgentFootprint
            {
                PrivateBytes    = _self.PrivateMemorySize64,
                WorkingSetBytes = _self.WorkingSet64,
                Handles         = _self.HandleCount,
                Threads         = _self.Threads.Count
            };
        }
        catch { return null; }
    }
}
