/*
 * These are JSON data contracts for the relay protocol. System.Text.Json maps each property to the
 * camelCase name in its JsonPropertyName attribute, and the classes hold no logic beyond one
 * computed label. Registration uses AgentRegisterPayload (id, proof, optional PC profile) and
 * AgentRegisteredPayload (token). Session setup uses the viewer request, open-session and
 * session-opened payloads, with display, Windows-session and PIN payloads beside them.
 * Non-nullable strings and arrays start as "" or empty arrays, so a field missing from the
 * incoming JSON reads as empty rather than null, while nullable members stay null when missing.
 */
using System.Text.Json.Serialization;
using ZenroTec.Protocol.Capture;

namespace ZenroTec.Protocol;

/// <summary>
/// Describes one drive, folder or file in a remote listing; the flags drive the EntryType label
/// below, and IsDrive is tested first, so an entry with both IsDrive and IsDirectory set shows as a
/// drive.
/// </summary>
public sealed class RemoteFileEntryPayload
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("fullPath")]
    public string FullPath { get; set; } = "";

    [JsonPropertyName("parentPath")]
    public string ParentPath { get; set; } = "";

    [JsonPropertyName("isDirectory")]
    public bool IsDirectory { get; set; }

    [JsonPropertyName("isDrive")]
    public bool IsDrive { get; set; }

    [JsonPropertyName("isReady")]
    public bool IsReady { get; set; }

    /// <summary>
    /// Size defaults to 0 and nothing here ties it to IsDirectory, so folders and drives may carry
    /// any value the sender puts in.
    /// </summary>
    [JsonPropertyName("size")]
    public long Size { get; set; }

    /// <summary>
    /// Nullable, so an entry with no known write time carries null instead of a default date.
    /// </summary>
    [JsonPropertyName("lastWriteUtc")]
    public DateTimeOffset? LastWriteUtc { get; set; }

    /// <summary>Тип для UI без отдельного IValueConverter.</summary>
    [JsonIgnore]
    public string EntryType => IsDrive ? "Диск" : (IsDirectory ? "Папка" : "Файл");

    /// <summary>
    /// Comes over the wire as plain data, unlike EntryType, which is marked JsonIgnore and is
    /// recomputed locally from the flags.
    /// </summary>
    [JsonPropertyName("displayText")]
    public string DisplayText { get; set; } = "";
}

/// <summary>Серверная сводка ViewSecurity без пароля в plaintext — только факт требований и белый список.</summary>
public sealed class ScreenViewAuthPolicySummary
{
    /// <summary>
    /// An int flag set sent next to the four requires* booleans; nothing in this class derives one
    /// from the other or keeps them in step.
    /// </summary>
    [JsonPropertyName("requiredFlags")]
    public int RequiredFlags { get; set; }

    [JsonPropertyName("requiresPassword")]
    public bool RequiresPassword { get; set; }

    [JsonPropertyName("requiresApproval")]
    public bool RequiresApproval { get; set; }

    [JsonPropertyName("requiresPortalUser")]
    public bool RequiresPortalUser { get; set; }

    [JsonPropertyName("requiresPinCode")]
    public bool RequiresPinCode { get; set; }

    /// <summary>
    /// Only a count travels here, which fits the summary's promise not to expose secrets in the
    /// payload.
    /// </summary>
    [JsonPropertyName("allowedPortalUsersCount")]
    public int AllowedPortalUsersCount { get; set; }

    /// <summary>
    /// Seconds; reads as 0 when the field is absent.
    /// </summary>
    [JsonPropertyName("approvalTimeoutSeconds")]
    public int ApprovalTimeoutSeconds { get; set; }

    /// <summary>
    /// A separate flag, not computed from the requires* values, so a sender must set it itself for
    /// it to be true.
    /// </summary>
    [JsonPropertyName("isProtected")]
    public bool IsProtected { get; set; }
}

/// <summary>
/// Carries the agent's id and proof string; Client stays null when the agent sends no profile.
/// </summary>
public sealed class AgentRegisterPayload
{
    [JsonPropertyName("agentId")]
    public string AgentId { get; set; } = "";

    [JsonPropertyName("proof")]
    public string Proof { get; set; } = "";

    /// <summary>Профиль ПК агента (необязательный).</summary>
    [JsonPropertyName("client")]
    public AgentRegisterClientProfile? Client { get; set; }
}

/// <summary>Настройки агента в профиле регистрации; все поля опциональны для совместимости.</summary>
public sealed class AgentRegisterClientSettings
{
    /// <summary>
    /// Every setting is nullable so that null means "not reported" as distinct from a real value,
    /// for example RelayPort null versus RelayPort 0.
    /// </summary>
    [JsonPropertyName("relayHost")]
    public string? RelayHost { get; set; }

    [JsonPropertyName("relayPort")]
    public int? RelayPort { get; set; }

    /// <summary>Адрес RDP-источника у агента; <c>null</c>, если неизвестен.</summary>
    [JsonPropertyName("rdpHost")]
    public string? RdpHost { get; set; }

    [JsonPropertyName("rdpPort")]
    public int? RdpPort { get; set; }

    /// <summary>Признак «RDP включён» на хосте агента.</summary>
    [JsonPropertyName("rdpRemoteDesktopEnabled")]
    public bool? RdpRemoteDesktopEnabled { get; set; }

    /// <summary>
    /// Milliseconds, read together with ReconnectMaxMs as a range; this class does not check that
    /// min is at most max.
    /// </summary>
    [JsonPropertyName("reconnectMinMs")]
    public int? ReconnectMinMs { get; set; }

    [JsonPropertyName("reconnectMaxMs")]
    public int? ReconnectMaxMs { get; set; }

    /// <summary>Интервал heartbeat агента.</summary>
    [JsonPropertyName("heartbeatIntervalSeconds")]
    public int? HeartbeatIntervalSeconds { get; set; }

    /// <summary>Ожидаемый тайм-аут отсутствия связи с relay.</summary>
    [JsonPropertyName("expectedRelayOfflineTimeoutSeconds")]
    public int? ExpectedRelayOfflineTimeoutSeconds { get; set; }

    /// <summary>Общее число connection-файлов агента.</summary>
    [JsonPropertyName("connectionFilesTotal")]
    public int? ConnectionFilesTotal { get; set; }

    /// <summary>
    /// Counterpart of ConnectionFilesTotal; no check here that active does not exceed total.
    /// </summary>
    [JsonPropertyName("connectionFilesActive")]
    public int? ConnectionFilesActive { get; set; }

    /// <summary>
    /// Null when the agent does not report a direct-connect port.
    /// </summary>
    [JsonPropertyName("directConnectPort")]
    public int? DirectConnectPort { get; set; }

    /// <summary>Локальные адреса агента.</summary>
    [JsonPropertyName("localAddresses")]
    public string[]? LocalAddresses { get; set; }
}

/// <summary>
/// PC profile sent inside AgentRegisterPayload.Client; each field is nullable so unknown values
/// stay null, while FeatureCapabilities defaults to an empty array.
/// </summary>
public sealed class AgentRegisterClientProfile
{
    [JsonPropertyName("machineName")]
    public string? MachineName { get; set; }

    [JsonPropertyName("userFriendlyName")]
    public string? UserFriendlyName { get; set; }

    [JsonPropertyName("agentVersion")]
    public string? AgentVersion { get; set; }

    [JsonPropertyName("osDescription")]
    public string? OsDescription { get; set; }

    [JsonPropertyName("osVersion")]
    public string? OsVersion { get; set; }

    [JsonPropertyName("is64Bit")]
    public bool? Is64Bit { get; set; }

    [JsonPropertyName("processorCount")]
    public int? ProcessorCount { get; set; }

    /// <summary>
    /// Long because byte counts pass the int limit of 2,147,483,647 (about 2 GiB); 16 GiB is
    /// 17,179,869,184 bytes.
    /// </summary>
    [JsonPropertyName("totalPhysicalMemoryBytes")]
    public long? TotalPhysicalMemoryBytes { get; set; }

    [JsonPropertyName("settings")]
    public AgentRegisterClientSettings? Settings { get; set; }

    /// <summary>Идентификаторы возможностей агента.</summary>
    [JsonPropertyName("featureCapabilities")]
    public string[] FeatureCapabilities { get; set; } = Array.Empty<string>();
}

/// <summary>
/// Reply to registration holding only a token; a field with the same JSON name "token" also appears
/// on ViewerRequestPayload and OpenSessionPayload.
/// </summary>
public sealed class AgentRegisteredPayload
{
    [JsonPropertyName("token")]
    public string Token { get; set; } = "";
}

/// <summary>
/// Viewer request naming a target agent; ResolveOnly and DeferSessionOpen change how far the
/// request goes, and the string fields default to "" when missing.
/// </summary>
public sealed class ViewerRequestPayload
{
    [JsonPropertyName("targetAgentId")]
    public string TargetAgentId { get; set; } = "";

    /// <summary>Только разрешить цель без открытия сессии.</summary>
    [JsonPropertyName("resolveOnly")]
    public bool ResolveOnly { get; set; }

    /// <summary>True: открытие сессии откладывается до авторизации клиента.</summary>
    [JsonPropertyName("deferSessionOpen")]
    public bool DeferSessionOpen { get; set; }

    /// <summary><c>rdp</c> или <c>screen-view</c>.</summary>
    [JsonPropertyName("launchMode")]
    public string? LaunchMode { get; set; }

    /// <summary>Родительская RDP-сессия для <c>screen-view</c>.</summary>
    [JsonPropertyName("parentSessionId")]
    public string? ParentSessionId { get; set; }

    /// <summary>
    /// Defaults to "" like the viewer identity strings that follow.
    /// </summary>
    [JsonPropertyName("connectionId")]
    public string ConnectionId { get; set; } = "";

    [JsonPropertyName("token")]
    public string Token { get; set; } = "";

    [JsonPropertyName("viewerMachineName")]
    public string ViewerMachineName { get; set; } = "";

    [JsonPropertyName("viewerUserName")]
    public string ViewerUserName { get; set; } = "";

    /// <summary>
    /// Client identity strings, each "" when the viewer omits them.
    /// </summary>
    [JsonPropertyName("clientVersion")] public string ClientVersion { get; set; } = "";
    [JsonPropertyName("clientKind")] public string ClientKind { get; set; } = "";
    [JsonPropertyName("clientOs")] public string ClientOs { get; set; } = "";

    /// <summary>PIN с клиента.</summary>
    [JsonPropertyName("pinCode")]
    public string? PinCode { get; set; }

    /// <summary>
    /// Optional explicit target; TargetHost and TargetPort are both nullable, so a missing pair
    /// stays null rather than "" and 0.
    /// </summary>
    [JsonPropertyName("targetHost")]
    public string? TargetHost { get; set; }

    [JsonPropertyName("targetPort")]
    public int? TargetPort { get; set; }

    /// <summary>Макс. длинная сторона кадра захвата; <c>0</c> — профиль агента.</summary>
    [JsonPropertyName("captureMaxLongEdge")]
    public int CaptureMaxLongEdge { get; set; }

    /// <summary>Возможности захвата, поддерживаемые клиентом.</summary>
    [JsonPropertyName("captureCapabilities")]
    public string[] CaptureCapabilities { get; set; } = Array.Empty<string>();

    /// <summary>Возможности WebRTC для RDP-сессии.</summary>
    [JsonPropertyName("rdpWebrtcCapabilities")]
    public string[] RdpWebrtcCapabilities { get; set; } = Array.Empty<string>();

    /// <summary>Тикет сигналинга WebRTC для RDP-сессии; пустой, если не запрошен.</summary>
    [JsonPropertyName("rdpWebrtcSignalingTicket")]
    public string RdpWebrtcSignalingTicket { get; set; } = "";
}

/// <summary>
/// Answer to an opened session; CaptureNegotiated stays null when the JSON omits it, and
/// DirectEndpoints becomes an empty array rather than null.
/// </summary>
public sealed class SessionOpenedPayload
{
    [JsonPropertyName("sessionId")]
    public string SessionId { get; set; } = "";

    /// <summary>Согласованные параметры захвата.</summary>
    [JsonPropertyName("captureNegotiated")]
    public CaptureNegotiatedPayload? CaptureNegotiated { get; set; }

    /// <summary>
    /// False both when negotiation failed and when the field is absent, since bool has no "unknown"
    /// state here.
    /// </summary>
    [JsonPropertyName("rdpWebrtcNegotiated")]
    public bool RdpWebrtcNegotiated { get; set; }

    [JsonPropertyName("directEndpoints")]
    public DirectEndpointCandidate[] DirectEndpoints { get; set; } = Array.Empty<DirectEndpointCandidate>();
}

/// <summary>
/// Full parameter set for starting a session, combining identity, Windows-session choice, display
/// selection, grant token and WebRTC tickets; defaults are Mode "rdp", CaptureDesktop "default" and
/// CaptureDisplayMode "all".
/// </summary>
public sealed class OpenSessionPayload
{
    [JsonPropertyName("token")]
    public string Token { get; set; } = "";

    [JsonPropertyName("sessionId")]
    public string SessionId { get; set; } = "";

    /// <summary>Id родительской сессии; иначе пусто.</summary>
    [JsonPropertyName("parentSessionId")]
    public string? ParentSessionId { get; set; }

    /// <summary>Id Windows-сессии для захвата.</summary>
    [JsonPropertyName("captureTargetSessionId")]
    public int CaptureTargetSessionId { get; set; }

    /// <summary>WinStation-имя сессии из селектора (например <c>Console</c>, <c>RDP-Tcp#0</c>).</summary>
    [JsonPropertyName("desktopSessionId")]
    public string? DesktopSessionId { get; set; }

    /// <summary>Тип рабочего стола для захвата.</summary>
    [JsonPropertyName("captureDesktop")]
    public string CaptureDesktop { get; set; } = "default";

    /// <summary>
    /// Same JSON name as on ViewerRequestPayload, and "" when missing.
    /// </summary>
    [JsonPropertyName("connectionId")]
    public string ConnectionId { get; set; } = "";

    [JsonPropertyName("viewerMachineName")]
    public string ViewerMachineName { get; set; } = "";

    [JsonPropertyName("viewerUserName")]
    public string ViewerUserName { get; set; } = "";

    /// <summary>Режим сессии, по умолчанию <c>rdp</c>.</summary>
    [JsonPropertyName("mode")]
    public string Mode { get; set; } = "rdp";

    /// <summary>Идентификатор монитора для захвата.</summary>
    [JsonPropertyName("captureDisplayId")]
    public string CaptureDisplayId { get; set; } = "";

    /// <summary>
    /// <c>all</c> — все мониторы, <c>single</c> — только выбранный монитор через <see cref="CaptureDisplayId"/>.
    /// </summary>
    [JsonPropertyName("captureDisplayMode")]
    public string CaptureDisplayMode { get; set; } = "all";

    /// <summary>Монитор в координатах виртуального рабочего стола.</summary>
    [JsonPropertyName("captureDisplayLeft")]
    public int CaptureDisplayLeft { get; set; }

    /// <summary>
    /// With CaptureDisplayLeft this forms the chosen monitor's rectangle; values are signed because
    /// virtual-desktop coordinates can be negative, e.g. a 1920x1080 monitor left of the primary
    /// has Left -1920, Top 0, Width 1920, Height 1080.
    /// </summary>
    [JsonPropertyName("captureDisplayTop")]
    public int CaptureDisplayTop { get; set; }

    [JsonPropertyName("captureDisplayWidth")]
    public int CaptureDisplayWidth { get; set; }

    [JsonPropertyName("captureDisplayHeight")]
    public int CaptureDisplayHeight { get; set; }

    /// <summary>Макс. длинная сторона кадра захвата; <c>0</c> — профиль агента.</summary>
    [JsonPropertyName("captureMaxLongEdge")]
    public int CaptureMaxLongEdge { get; set; }

    /// <summary>Токен допуска для screen-view.</summary>
    [JsonPropertyName("screenViewGrantToken")]
    public string ScreenViewGrantToken { get; set; } = "";

    /// <summary>Возможности захвата клиента.</summary>
    [JsonPropertyName("captureCapabilities")]
    public string[] CaptureCapabilities { get; set; } = Array.Empty<string>();

    /// <summary>Тикет сигналинга WebRTC.</summary>
    [JsonPropertyName("webrtcSignalingTicket")]
    public string WebrtcSignalingTicket { get; set; } = "";

    /// <summary>Возможности WebRTC для RDP-сессии.</summary>
    [JsonPropertyName("rdpWebrtcCapabilities")]
    public string[] RdpWebrtcCapabilities { get; set; } = Array.Empty<string>();

    /// <summary>
    /// Kept apart from WebrtcSignalingTicket above, so the two tickets travel as independent fields
    /// and either may be "".
    /// </summary>
    [JsonPropertyName("rdpWebrtcSignalingTicket")]
    public string RdpWebrtcSignalingTicket { get; set; } = "";
}

/// <summary>
/// Query string plus the same display-selection fields and defaults ("all" mode, empty id, zero
/// rectangle) that OpenSessionPayload uses.
/// </summary>
public sealed class AgentQueryPayload
{
    [JsonPropertyName("query")]
    public string Query { get; set; } = "";

    [JsonPropertyName("captureDisplayMode")]
    public string CaptureDisplayMode { get; set; } = "all";

    [JsonPropertyName("captureDisplayId")]
    public string CaptureDisplayId { get; set; } = "";

    [JsonPropertyName("captureDisplayLeft")]
    public int CaptureDisplayLeft { get; set; }

    [JsonPropertyName("captureDisplayTop")]
    public int CaptureDisplayTop { get; set; }

    [JsonPropertyName("captureDisplayWidth")]
    public int CaptureDisplayWidth { get; set; }

    [JsonPropertyName("captureDisplayHeight")]
    public int CaptureDisplayHeight { get; set; }
}

/// <summary>Раскладка мониторов агента в виртуальном рабочем столе.</summary>
public sealed class CaptureDisplayLayoutPayload
{
    /// <summary>
    /// VirtualLeft, VirtualTop, VirtualWidth and VirtualHeight give the bounding rectangle of the
    /// whole virtual desktop, which can start at a negative origin.
    /// </summary>
    [JsonPropertyName("virtualLeft")]
    public int VirtualLeft { get; set; }

    [JsonPropertyName("virtualTop")]
    public int VirtualTop { get; set; }

    [JsonPropertyName("virtualWidth")]
    public int VirtualWidth { get; set; }

    [JsonPropertyName("virtualHeight")]
    public int VirtualHeight { get; set; }

    /// <summary>
    /// Empty array, not null, when the JSON has no displays.
    /// </summary>
    [JsonPropertyName("displays")]
    public CaptureDisplayDescriptor[] Displays { get; set; } = Array.Empty<CaptureDisplayDescriptor>();
}

/// <summary>Классификация сессии Windows/WTS; <c>protocolType 2</c> — RDP.</summary>
public sealed class WindowsSessionDescriptor
{
    /// <summary>
    /// Windows session number, matching the int type of OpenSessionPayload.CaptureTargetSessionId.
    /// </summary>
    [JsonPropertyName("sessionId")]
    public int SessionId { get; set; }

    [JsonPropertyName("state")]
    public string State { get; set; } = "";

    [JsonPropertyName("userName")]
    public string UserName { get; set; } = "";

    [JsonPropertyName("domainName")]
    public string DomainName { get; set; } = "";

    [JsonPropertyName("winStationName")]
    public string WinStationName { get; set; } = "";

    /// <summary>
    /// Raw WTS protocol value; IsRdp is a separate flag and is not computed from it in this class.
    /// </summary>
    [JsonPropertyName("protocolType")]
    public int ProtocolType { get; set; }

    [JsonPropertyName("isRdp")]
    public bool IsRdp { get; set; }

    [JsonPropertyName("isConsole")]
    public bool IsConsole { get; set; }

    [JsonPropertyName("isAutomaticOnly")]
    public bool IsAutomaticOnly { get; set; }

    /// <summary>
    /// Defaults to "default", the same default as OpenSessionPayload.CaptureDesktop.
    /// </summary>
    [JsonPropertyName("desktopKind")]
    public string DesktopKind { get; set; } = "default";

    /// <summary>
    /// Empty when the sender supplies no display name.
    /// </summary>
    [JsonPropertyName("displayName")]
    public string DisplayName { get; set; } = "";
}

/// <summary>Клиентский PIN-пакет.</summary>
public sealed class ClientAuthPayload
{
    /// <summary>
    /// Non-null "" by default, unlike the nullable PinCode on ViewerRequestPayload, so a missing
    /// PIN reads as empty here.
    /// </summary>
    [JsonPropertyName("pinCode")]
    public string PinCode { get; set; } = "";

    [JsonPropertyName("viewerMachineName")]
    public string ViewerMachineName { get; set; } = "";

    [JsonPropertyName("viewerUserName")]
    public string ViewerUserName { get; set; } = "";
}
