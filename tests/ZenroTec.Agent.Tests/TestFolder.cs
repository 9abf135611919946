using ZenroTec.Agent;

namespace ZenroTec.Agent.Tests;

/// <summary>A private temp folder laid out like the agent's state and config folders.</summary>
internal sealed class TestFolder : IAgentPathLayout, IDisposable
{
    public string Root { get; } = Directory.CreateTempSubdirectory("zenrotec-agent-tests-").FullName;

    public string GetOptionsPath() => Path.Combine(Root, "agent-options.json");

    public string GetConnectionRegistryPath() => Path.Combine(Root, "agent-connections.dat");

    public string GetStateRoot() => Root;

    public string GetViewerTokenPath() => Path.Combine(Root, "viewer-token.txt");

    public void Dispose() => Directory.Delete(Root, recursive: true);
}
