using ZenroTec.ConnectionFile;

namespace ZenroTec.Agent;

/// <summary>
/// A platform step run before a new connection is registered (e.g. setting the GNOME Remote
/// Login credentials on Linux); it may ask the user and may refuse.
/// </summary>
public interface IConnectionCreationPreparation
{
    Task<ConnectionCreationPreparationResult> PrepareAsync(ConnectionCreationPreparationRequest request, CancellationToken cancellationToken);
}

public sealed record ConnectionCreationPreparationRequest(string RdpUserName, string RdpDomain, RdpLaunchMode LaunchMode);

public enum ConnectionCreationPreparationResult
{
    Success,
    Cancelled,
    Failed,
}

/// <summary>Used where the platform needs no preparation: always succeeds.</summary>
public sealed class NoOpConnectionCreationPreparation : IConnectionCreationPreparation
{
    public static NoOpConnectionCreationPreparation Instance { get; } = new();

    public Task<ConnectionCreationPreparationResult> PrepareAsync(ConnectionCreationPreparationRequest request, CancellationToken cancellationToken)
        => Task.FromResult(ConnectionCreationPreparationResult.Success);
}
