namespace ZenroTec.Protocol.Session;

/// <summary>
/// One entry of the session permission catalogue: its id and whether it works now.
/// </summary>
public sealed record SessionPermissionDefinition(string Id, SessionPermissionAvailability Availability);
