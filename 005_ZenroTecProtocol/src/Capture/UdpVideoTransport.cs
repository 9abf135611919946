/*
 * Builds the optional UDP video path from a negotiated capture payload, and splits encoded access
 * units into numbered fragments for it. Both factories return null in two cases: when negotiation
 * did not enable UDP video, and when construction throws. In the second case they also write the
 * exception message to Trace, so callers see the same null result either way. The receiver is
 * started before it is returned; the sender is returned as constructed.
 */
using System.Net;

namespace ZenroTec.Protocol.Capture;

public static class UdpVideoTransport
{
    public static UdpVideoSender? CreateSenderIfSupported(CaptureNegotiatedPayload negotiated, IPEndPoint? agentUdpEndpoint, Guid sessionId)
    {
        // The sender also needs the agent's UDP endpoint; the receiver only needs the flag.
        if (!negotiated.UseUdpVideo || agentUdpEndpoint == null)
        {
            return null;
        }

        try
        {
            return new UdpVideoSender(sessionId, agentUdpEndpoint);
        }
        catch (Exception ex)
        {
            System.Diagnostics.Trace.WriteLine($"Failed to create UdpVideoSender (will fallback to TCP): {ex.Message}");
            return null;
        }
    }

    public static UdpVideoReceiver? CreateReceiverIfSupported(CaptureNegotiatedPayload negotiated, IPEndPoint local, Guid sessionId, Action<UdpVideoNack>? nackSender)
    {
        if (!negotiated.UseUdpVideo)
        {
            return null;
        }

        try
        {
            var receiver = new UdpVideoReceiver(local, sessionId, nackSender);
            receiver.Start();
            return receiver;
        }
        catch (Exception ex)
        {
            System.Diagnostics.Trace.WriteLine($"Failed to create UdpVideoReceiver (will fallback to TCP): {ex.Message}");
            return null;
        }
    }

    public static IEnumerable<(ushort FragmentIndex, ushort FragmentCount, byte[] Chunk)> FragmentForUdp(byte[] accessUnit)
    {
        if (accessUnit is null || accessUnit.Length == 0)
        {
            yield break;
        }

        // Example: a 2500-byte unit gives count (2500 + 1162) / 1163 = 3, with chunks of 1163,
        // 1163 and 174 bytes, each tagged with the same fragment count.
        int maxChunk = 1163;
        int count = (accessUnit.Length + maxChunk - 1) / maxChunk;
        if (count == 0)
        {
            count = 1;
        }

        var fragmentCount = (ushort)count;

        for (ushort i = 0; i < fragmentCount; i++)
        {
            int start = i * maxChunk;
            int length = Math.Min(maxChunk, accessUnit.Length - start);
            var chunk = new byte[length];
            Array.Copy(accessUnit, start, chunk, 0, length);
            yield return (i, fragmentCount, chunk);
        }
    }
}
