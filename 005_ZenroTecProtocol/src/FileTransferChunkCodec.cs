/*
 * Packs a file-transfer chunk into one binary frame and parses it back. The frame is a four-byte
 * magic, a version byte, a little-endian Int32 metadata length, the UTF-8 JSON metadata and then
 * the raw chunk bytes to the end. Encode and TryDecode copy the same ten fields through the
 * private metadata class, so a new field must be added in all three places. TryDecode returns
 * false on a wrong magic, a wrong version or a bad length.
 */
using System.Buffers.Binary;
using System.Text.Json.Serialization;

namespace ZenroTec.Protocol;

public static class FileTransferChunkCodec
{
    public const byte Version = 1;

    /// <summary>
    /// This 1 MiB cap is applied separately to the chunk data, the metadata JSON and the whole
    /// frame when encoding, and to the trailing data when decoding.
    /// </summary>
    private const int MaxFrameBytes = 1048576;

    private static ReadOnlySpan<byte> Magic => "DLFC"u8;

    /// <summary>
    /// Only the magic is checked here; the version and lengths are validated in TryDecode.
    /// </summary>
    public static bool IsEncoded(ReadOnlySpan<byte> payload) =>
        payload.Length >= Magic.Length && payload.StartsWith(Magic);

    public static byte[] Encode(RemoteFileTransferChunkPayload chunk)
    {
        ArgumentNullException.ThrowIfNull(chunk);
        var chunkData = chunk.Data ?? Array.Empty<byte>();
        if (chunkData.Length > MaxFrameBytes)
        {
            throw new InvalidOperationException("transfer_chunk_too_large");
        }

        var metadataPayload = new FileTransferChunkMetadata
        {
            TransferId = chunk.TransferId,
            RequestId = chunk.RequestId,
            Direction = chunk.Direction,
            FileName = chunk.FileName,
            Offset = chunk.Offset,
            TotalBytes = chunk.TotalBytes,
            IsFinal = chunk.IsFinal,
            Ok = chunk.Ok,
            Message = chunk.Message,
            Purpose = chunk.Purpose
        };
        var json = HandshakeSerialization.ToUtf8Json(metadataPayload);
        if (json.Length > MaxFrameBytes)
        {
            throw new InvalidOperationException("transfer_metadata_too_large");
        }

        // The header is 4 magic bytes, 1 version byte and 4 length bytes; for example 200 bytes of
        // JSON and 1000 bytes of data give a total of 1209 bytes.
        var total = Magic.Length + 1 + 4 + json.Length + chunkData.Length;
        if (total > MaxFrameBytes)
        {
            throw new InvalidOperationException("transfer_frame_too_large");
        }

        var result = new byte[total];
        Magic.CopyTo(result);
        result[Magic.Length] = Version;
        BinaryPrimitives.WriteInt32LittleEndian(result.AsSpan(Magic.Length + 1, 4), json.Length);
        json.CopyTo(result.AsSpan(Magic.Length + 1 + 4));
        if (chunkData.Length > 0)
        {
            chunkData.CopyTo(result.AsSpan(Magic.Length + 1 + 4 + json.Length));
        }

        return result;
    }

    public static bool TryDecode(ReadOnlyMemory<byte> payload, out RemoteFileTransferChunkPayload? chunk)
    {
        chunk = null;
        if (!IsEncoded(payload.Span))
        {
            return false;
        }

        var offset = Magic.Length;
        if (payload.Length < offset + 1 + 4)
        {
            return false;
        }

        if (payload.Span[offset] != Version)
        {
            return false;
        }
        offset++;

        // The length is read as a signed value, so a corrupt header can yield a negative number;
        // it is rejected here, as is a length longer than the bytes that remain.
        var metaLen = BinaryPrimitives.ReadInt32LittleEndian(payload.Span[offset..]);
        offset += 4;
        if (metaLen < 0 || payload.Length - offset < metaLen)
        {
            return false;
        }

        var meta = HandshakeSerialization.FromUtf8Json<FileTransferChunkMetadata>(payload.Slice(offset, metaLen));
        offset += metaLen;
        if (meta == null)
        {
            return false;
        }

        // Everything after the metadata is chunk data; there is no separate data-length field.
        var remaining = payload.Length - offset;
        if (remaining > MaxFrameBytes)
        {
            return false;
        }

        // The data is copied into a new array, so the returned chunk does not depend on the
        // payload buffer staying valid.
        var data = remaining == 0 ? Array.Empty<byte>() : payload.Slice(offset, remaining).ToArray();
        chunk = new RemoteFileTransferChunkPayload
        {
            TransferId = meta.TransferId,
            RequestId = meta.RequestId,
            Direction = meta.Direction,
            FileName = meta.FileName,
            Offset = meta.Offset,
            TotalBytes = meta.TotalBytes,
            IsFinal = meta.IsFinal,
            Ok = meta.Ok,
            Message = meta.Message,
            Purpose = meta.Purpose,
            Data = data
        };
        return true;
    }

    private sealed class FileTransferChunkMetadata
    {
        [JsonPropertyName("transferId")]
        public string TransferId { get; set; } = "";

        [JsonPropertyName("requestId")]
        public string RequestId { get; set; } = "";

        [JsonPropertyName("direction")]
        public string Direction { get; set; } = "";

        [JsonPropertyName("fileName")]
        public string FileName { get; set; } = "";

        [JsonPropertyName("offset")]
        public long Offset { get; set; }

        [JsonPropertyName("totalBytes")]
        public long TotalBytes { get; set; }

        [JsonPropertyName("isFinal")]
        public bool IsFinal { get; set; }

        /// <summary>
        /// When the JSON lacks a field, the initializer value is kept, so Ok reads as true and the
        /// strings read as empty.
        /// </summary>
        [JsonPropertyName("ok")]
        public bool Ok { get; set; } = true;

        [JsonPropertyName("message")]
        public string Message { get; set; } = "";

        [JsonPropertyName("purpose")]
        public string Purpose { get; set; } = "";
    }
}
