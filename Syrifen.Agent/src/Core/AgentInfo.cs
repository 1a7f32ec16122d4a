using System.Reflection;

namespace Syrifen.Agent.Core;

public static class AgentInfo
{
    /// <summary>
    /// The build's version (the project's &lt;Version&gt;) without the "+commit" suffix the SDK appends,
    /// so System.Version.TryParse accepts it. Read from the agent's own assembly, which is the entry
    /// assembly whenever the agent runs.
    /// </summary>
    public static readonly string Version =
        (typeof(AgentInfo).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
         ?? typeof(AgentInfo).Assembly.GetName().Version?.ToString() ?? "0.0.0").Split('+')[0];
}
