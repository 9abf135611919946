/*
 * Marks a session permission as either implemented or only planned.
 */
namespace ZenroTec.Protocol.Session;

public enum SessionPermissionAvailability
{
    Implemented,
    Planned
}
