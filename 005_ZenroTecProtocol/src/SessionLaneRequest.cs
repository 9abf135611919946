/*
 * JSON body of a SessionLaneAttach frame, carrying the ticket the accepting side checks.
 */
namespace ZenroTec.Protocol;

public sealed record SessionLaneRequest(string Ticket);
