/*
 * Gates file transfer on the session's file_transfer permission. When access is refused, it builds
 * replies that echo the request's identifying fields with Ok false and the denied message. Chunk
 * and ack replies are JSON. The v2 chunk reply reuses the binary codec and falls back to the JSON
 * chunk reply when decoding fails.
 */
using ZenroTec.Protocol;
using ZenroTec.Protocol.Session;

namespace ZenroTec.Agent.Session;

/// <summary>Feature gate for file transfer (chunks/ack).</summary>
internal static class SessionFileTransferPermission
{
    internal const string DeniedMessage = "permission_denied:file_transfer";

    internal static bool IsEnabled(Guid sessionId)
        => SessionPermissionGate.IsEnabled(sessionId, "file_transfer");

    internal static byte[] BuildChunkDeniedResponse(ReadOnlyMemory<byte> payload)
    {
        RemoteFileTransferChunkPayload? req = null;
        // A payload that fails to parse leaves req null, so a denial still goes out with empty ids
        // and zero offsets.
        try { req = HandshakeSerialization.FromUtf8Json<RemoteFileTransferChunkPayload>(payload); }
        catch { /* ignored */ }

        return HandshakeSerialization.ToUtf8Json(new RemoteFileTransferChunkPayload
        {
            TransferId = req?.TransferId ?? string.Empty,
            RequestId = req?.RequestId ?? string.Empty,
            Direction = req?.Direction ?? string.Empty,
            FileName = req?.FileName ?? string.Empty,
            Offset = req?.Offset ?? 0,
            TotalBytes = req?.TotalBytes ?? 0,
            IsFinal = true,
            Ok = false,
            Message = DeniedMessage,
        });
    }

    internal static byte[] BuildAckDeniedResponse(ReadOnlyMemory<byte> payload)
    {
        RemoteFileTransferAckPayload? req = null;
        // As with chunks, unparsable input still yields a denial, with empty strings and a zero
        // offset.
        try { req = HandshakeSerialization.FromUtf8Json<RemoteFileTransferAckPayload>(payload); }
        catch { /* ignored */ }

        return HandshakeSerialization.ToUtf8Json(new RemoteFileTransferAckPayload
        {
            TransferId = req?.TransferId ?? string.Empty,
            RequestId = req?.RequestId ?? string.Empty,
            Direction = req?.Direction ?? string.Empty,
            Offset = req?.Offset ?? 0,
            Ok = false,
            Message = DeniedMessage,
        });
    }

    internal static byte[] BuildChunkV2DeniedResponse(ReadOnlyMemory<byte> payload)
    {
        // If the payload is not a valid v2 frame, the JSON builder answers instead, and it
        // tolerates unparsable input too.
        if (!FileTransferChunkCodec.TryDecode(payload, out var req) || req is null)
        {
            return BuildChunkDeniedResponse(payload);
        }

        req.Ok = false;
        req.Message = DeniedMessage;
        req.IsFinal = true;
        // Emptying Data keeps file contents out of the denial while the decoded request's other
        // fields are echoed back.
        req.Data = [];
        return FileTransferChunkCodec.Encode(req);
    }
}
