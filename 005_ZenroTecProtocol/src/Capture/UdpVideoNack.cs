/*
 * Carries one UDP video NACK: session, sequence and missing fragment indices.
 */
namespace ZenroTec.Protocol.Capture;

public readonly record struct UdpVideoNack(Guid SessionId, uint Sequence, ushort[] MissingFragmentIndices);
