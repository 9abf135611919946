namespace ZenroTec.Agent.Linux.SessionHost.Portal;

/// <summary>
/// One PipeWire stream the portal granted. Position and Size are (0, 0) unless HasGeometry.
/// </summary>
internal sealed record PortalScreenStream(uint NodeId, (int X, int Y) Position, (int Width, int Height) Size, bool HasGeometry);
