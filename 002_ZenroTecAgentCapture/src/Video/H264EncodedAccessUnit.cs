/*
 * Encoded access unit plus keyframe flag, timestamp and avcC record.
 */
namespace ZenroTec.Agent.Capture.Video;

internal readonly record struct H264EncodedAccessUnit(byte[] AccessUnit, bool IsKeyframe, ulong TimestampUs, byte[] AvcC);
