namespace ZenroTec.Protocol;

/// <summary>
/// Stored as one byte on the wire; values are fixed protocol numbers, so existing entries must not
/// be renumbered.
/// </summary>
public enum MessageType : byte
{
    AgentRegister = 0,
    ViewerRequest = 1,
    SessionOpened = 2,
    OpenSession = 3,
    Data = 4,
    CloseSession = 5,
    Error = 6,
    Heartbeat = 7,
    AgentRegistered = 8,
    SessionNotice = 9,
    /// <summary>agent / relay → viewer: JPEG frame + width/height (+ optional duplicate flag) for capture MVP.</summary>
    CaptureFrame = 10,
    /// <summary>viewer → agent: JSON mouse/key commands (capture MVP control path).</summary>
    CaptureInput = 11,
    /// <summary>viewer ↔ relay: JSON request for agent instance ids by bearer user.</summary>
    AgentQuery = 12,
    /// <summary>relay → viewer: JSON instance id list (newline-separated).</summary>
    AgentQueryResponse = 13,
    /// <summary>viewer → relay: request a relayed session with SessionOpen JSON (viewer sends to agent).</summary>
    ViewerOpenSession = 14,
    /// <summary>viewer → agent: JSON file-manager command. Agent → viewer: JSON file-manager result.</summary>
    FileManagerCommand = 15,
    /// <summary>
    /// Agent to viewer reply to FileManagerCommand.
    /// </summary>
    FileManagerCommandResult = 16,
    /// <summary>bidirectional file transfer data/control frame within an existing relay session.</summary>
    FileTransferChunk = 17,
    /// <summary>
    /// Acknowledges FileTransferChunk frames within the same session.
    /// </summary>
    FileTransferAck = 18,
    FileTransferStats = 19,
    /// <summary>v2 file transfer data/control frame with explicit large-file chunk metadata.</summary>
    FileTransferChunkV2 = 20,
    /// <summary>viewer → agent: terminal shell capability request.</summary>
    TerminalCapabilities = 21,
    /// <summary>viewer → agent: start one terminal shell channel inside the current relay session.</summary>
    TerminalStart = 22,
    /// <summary>viewer → agent: UTF-8 terminal stdin bytes.</summary>
    TerminalInput = 23,
    /// <summary>agent → viewer: UTF-8 terminal stdout/stderr bytes.</summary>
    TerminalOutput = 24,
    /// <summary>viewer → agent: terminal resize request.</summary>
    TerminalResize = 25,
    /// <summary>viewer ↔ agent: graceful terminal channel close.</summary>
    TerminalClose = 26,
    /// <summary>viewer → agent: JSON task-manager command. Agent → viewer: JSON task-manager result.</summary>
    TaskManagerCommand = 27,
    /// <summary>
    /// Agent to viewer reply to TaskManagerCommand.
    /// </summary>
    TaskManagerCommandResult = 28,
    /// <summary>Layer A P2P path: signaling over relay WebSocket (JSON body, control lane).</summary>
    WebrtcSignaling = 29,
    /// <summary>Viewer opens additional data/control TCP lanes after relay PairingResult.</summary>
    SessionLaneAttach = 30,
    /// <summary>Connection quality probe on control lane (PING/PONG).</summary>
    TransportProbe = 31
}
