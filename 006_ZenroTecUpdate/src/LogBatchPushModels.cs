/*
 * Plain property bags, with no logic, for one pushed log record and for the reply to a batch push;
 * their string properties start as empty strings rather than null, and the timestamp and offset
 * start at their default values.
 */
using System;

namespace ZenroTec.Update;

public sealed class LogBatchPushItem
{
    public string LocalRecordId { get; set; } = "";
    public string LocalFileKey { get; set; } = "";
    public long LocalOffset { get; set; }
    public DateTimeOffset TimestampUtc { get; set; }
    public string Level { get; set; } = "";
    public string Message { get; set; } = "";
    public string Prefix { get; set; } = "";
    public string TraceId { get; set; } = "";
    public string Properties { get; set; } = "";
    public string Hash { get; set; } = "";
    public string PrevHash { get; set; } = "";
}

public sealed class LogBatchPushResponse
{
    public bool Success { get; set; }
    public int AcceptedCount { get; set; }
    public string LastAckRecordId { get; set; } = "";
    public string Message { get; set; } = "";
}
