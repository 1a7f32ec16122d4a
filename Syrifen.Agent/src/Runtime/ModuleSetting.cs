using Syrifen.Contracts.Agent.V1;

namespace Syrifen.Agent.Runtime;

/// <summary>
/// The effective schedule of one module (ConfigStore.Get); Server is the console's entry for it,
/// null when the console has not configured the module.
/// </summary>
public sealed record ModuleSetting(bool Enabled, int IntervalSeconds, ModuleConfig? Server);
