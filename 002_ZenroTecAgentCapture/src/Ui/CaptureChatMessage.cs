namespace ZenroTec.Agent.Capture.Ui;

/// <summary>One chat line as the overlay shows it: system notices, the local user's own lines, operators' lines.</summary>
internal sealed record CaptureChatMessage(
    long Sequence,
    bool IsSystem,
    bool IsLocalUser,
    string SenderName,
    string Text,
    DateTimeOffset CreatedUtc);
