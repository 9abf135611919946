using System.Text.Json;

namespace ZenroTec.Agent;

/// <summary>
/// The admin settings file (<see cref="AgentSettingsFile"/> at the layout's options path:
/// <c>%ProgramData%\ZenroTec\agent-options.json</c> or <c>/etc/zenrotec-agent/agent-options.json</c>).
/// It holds the options an administrator saved, which win over appsettings.json and the
/// environment, and the account binding. Without a layout the Windows layout is used.
/// </summary>
public static class AgentOptionsStore
{
    private const string OptionsFileName = "agent-options.json";

    private static readonly JsonSerializerOptions FileJson = new() { WriteIndented = true };

    public static string GetDefaultWindowsOptionsPath()
        => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "ZenroTec",
            OptionsFileName);

    /// <summary>
    /// The options the agent runs with: <paramref name="baseOptions"/> (or appsettings.json and
    /// the environment) with the saved admin settings laid over them. The base object is updated
    /// in place and returned.
    /// </summary>
    public static AgentOptions LoadEffectiveOptions(IAgentPathLayout? layout = null, AgentOptions? baseOptions = null)
    {
        var options = baseOptions ?? AgentOptionsLoader.LoadDefaultsFromApplicationDirectory();
        var file = TryReadFile(ResolveLayout(layout));
        if (file is not null)
            ApplyFile(file, options);
        return options;
    }

    /// <summary>Saves every admin-settable option; the account binding in the file is kept.</summary>
    public static void SaveAdminOptions(AgentOptions options, IAgentPathLayout? layout = null)
    {
        ArgumentNullException.ThrowIfNull(options);
        var resolved = ResolveLayout(layout);
        var file = TryReadFile(resolved) ?? new AgentSettingsFile();
        CopyOptions(options, file);
        WriteFile(resolved, file);
    }

    /// <summary>null when nothing was ever saved or the file cannot be read.</summary>
    public static AgentAccountBindingState? TryLoadAccountBinding(IAgentPathLayout? layout = null)
    {
        var file = TryReadFile(ResolveLayout(layout));
        if (file is null)
            return null;

        return new AgentAccountBindingState
        {
            IsAccountBound = file.IsAccountBound,
            AccountPlan = file.AccountPlan ?? "",
            AccountStatusText = file.AccountStatusText ?? "",
            AccountBoundUtc = file.AccountBoundUtc,
            AccountSyncUtc = file.AccountSyncUtc,
        };
    }

    public static void SaveAccountBinding(AgentAccountBindingState state, IAgentPathLayout? layout = null)
    {
        ArgumentNullException.ThrowIfNull(state);
        var resolved = ResolveLayout(layout);
        // A new file holds only the binding; its unset option fields leave the options alone.
        var file = TryReadFile(resolved) ?? new AgentSettingsFile();
        file.IsAccountBound = state.IsAccountBound;
        file.AccountPlan = state.AccountPlan;
        file.AccountStatusText = state.AccountStatusText;
        file.AccountBoundUtc = state.AccountBoundUtc;
        file.AccountSyncUtc = state.AccountSyncUtc;
        WriteFile(resolved, file);
    }

    public static void ClearAccountBinding(IAgentPathLayout? layout = null)
    {
        var resolved = ResolveLayout(layout);
        var file = TryReadFile(resolved);
        if (file is null)
            return;

        file.IsAccountBound = false;
        file.AccountPlan = null;
        file.AccountStatusText = null;
        file.AccountBoundUtc = null;
        file.AccountSyncUtc = null;
        WriteFile(resolved, file);
    }

    private static IAgentPathLayout ResolveLayout(IAgentPathLayout? layout)
        => layout ?? WindowsPlatformServices.Instance;

    private static AgentSettingsFile? TryReadFile(IAgentPathLayout layout)
    {
        try
        {
            var path = layout.GetOptionsPath();
            return File.Exists(path)
                ? JsonSerializer.Deserialize<AgentSettingsFile>(File.ReadAllText(path), FileJson)
                : null;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>Written beside the target and moved over it; on Linux readable by root only (it holds secrets).</summary>
    private static void WriteFile(IAgentPathLayout layout, AgentSettingsFile file)
    {
        var path = layout.GetOptionsPath();
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var tempPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        var streamOptions = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write };
        if (!OperatingSystem.IsWindows())
            streamOptions.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        try
        {
            using (var stream = new FileStream(tempPath, streamOptions))
                JsonSerializer.Serialize(stream, file, FileJson);
            File.Move(tempPath, path, overwrite: true);
        }
        finally
        {
            if (File.Exists(tempPath))
                File.Delete(tempPath);
        }
    }

    /// <summary>Zero numbers and blank text in the file mean "not set" and leave the option as it is.</summary>
    private static void ApplyFile(AgentSettingsFile file, AgentOptions o)
    {
        if (file.LinuxScreenViewEnabled is { } screenView) o.LinuxScreenViewEnabled = screenView;
        if (file.LinuxFileManagerEnabled is { } fileManager) o.LinuxFileManagerEnabled = fileManager;
        if (file.ReconnectMinMs > 0) o.ReconnectMinMs = file.ReconnectMinMs;
        if (file.ReconnectMaxMs > 0) o.ReconnectMaxMs = file.ReconnectMaxMs;
        if (file.HeartbeatIntervalSeconds > 0) o.HeartbeatIntervalSeconds = file.HeartbeatIntervalSeconds;
        if (file.ExpectedRelayOfflineTimeoutSeconds > 0) o.ExpectedRelayOfflineTimeoutSeconds = file.ExpectedRelayOfflineTimeoutSeconds;
        if (file.RelayTcpKeepAliveTimeSeconds > 0) o.RelayTcpKeepAliveTimeSeconds = file.RelayTcpKeepAliveTimeSeconds;
        if (file.RelayTcpKeepAliveIntervalSeconds > 0) o.RelayTcpKeepAliveIntervalSeconds = file.RelayTcpKeepAliveIntervalSeconds;
        // The file's default is true, so only a saved "off" counts as set.
        if (!file.RelayTlsEnabled) o.RelayTlsEnabled = false;
        if (!string.IsNullOrWhiteSpace(file.RelayTlsServerName)) o.RelayTlsServerName = file.RelayTlsServerName;
        if (!string.IsNullOrWhiteSpace(file.RdpHost)) o.RdpHost = file.RdpHost;
        if (file.RdpPort > 0) o.RdpPort = file.RdpPort;
        if (!string.IsNullOrWhiteSpace(file.BillingInternalApiKey)) o.BillingInternalApiKey = file.BillingInternalApiKey;
        if (!string.IsNullOrWhiteSpace(file.DeviceCertificateThumbprint)) o.DeviceCertificateThumbprint = file.DeviceCertificateThumbprint;
        if (file.BillingEntitlementCacheSeconds > 0) o.BillingEntitlementCacheSeconds = file.BillingEntitlementCacheSeconds;
        if (file.BillingFreeMaxConcurrentSessions > 0) o.BillingFreeMaxConcurrentSessions = file.BillingFreeMaxConcurrentSessions;
        if (file.BillingFreeMaxSessionDurationMinutes > 0) o.BillingFreeMaxSessionDurationMinutes = file.BillingFreeMaxSessionDurationMinutes;
        if (file.WebRtcStunUrls is { Length: > 0 }) o.WebRtcStunUrls = file.WebRtcStunUrls;

        var policy = o.ScreenViewSecurityPolicy ?? new ScreenViewSecurityPolicy();
        if (file.ScreenViewRequiredFlags != 0) policy.RequiredFlags = file.ScreenViewRequiredFlags;
        if (!string.IsNullOrEmpty(file.ScreenViewPasswordHash)) policy.PasswordHash = file.ScreenViewPasswordHash;
        if (!string.IsNullOrEmpty(file.ScreenViewPasswordSalt)) policy.PasswordSalt = file.ScreenViewPasswordSalt;
        if (file.ScreenViewPasswordIterations > 0) policy.PasswordIterations = file.ScreenViewPasswordIterations;
        if (!string.IsNullOrEmpty(file.ScreenViewAllowedPortalUsersRaw)) policy.AllowedPortalUsersRaw = file.ScreenViewAllowedPortalUsersRaw;
        if (!string.IsNullOrEmpty(file.ScreenViewPinSecret)) policy.PinSecret = file.ScreenViewPinSecret;
        if (file.ScreenViewPinDigits > 0) policy.PinDigits = file.ScreenViewPinDigits;
        if (file.ScreenViewPinPeriodSeconds > 0) policy.PinPeriodSeconds = file.ScreenViewPinPeriodSeconds;
        if (file.ScreenViewApprovalTimeoutSeconds > 0) policy.ApprovalTimeoutSeconds = file.ScreenViewApprovalTimeoutSeconds;
        o.ScreenViewSecurityPolicy = policy;
    }

    private static void CopyOptions(AgentOptions o, AgentSettingsFile file)
    {
        var policy = o.ScreenViewSecurityPolicy ?? new ScreenViewSecurityPolicy();
        file.LinuxScreenViewEnabled = o.LinuxScreenViewEnabled;
        file.LinuxFileManagerEnabled = o.LinuxFileManagerEnabled;
        file.ReconnectMinMs = o.ReconnectMinMs;
        file.ReconnectMaxMs = o.ReconnectMaxMs;
        file.HeartbeatIntervalSeconds = o.HeartbeatIntervalSeconds;
        file.ExpectedRelayOfflineTimeoutSeconds = o.ExpectedRelayOfflineTimeoutSeconds;
        file.RelayTcpKeepAliveTimeSeconds = o.RelayTcpKeepAliveTimeSeconds;
        file.RelayTcpKeepAliveIntervalSeconds = o.RelayTcpKeepAliveIntervalSeconds;
        file.RelayTlsEnabled = o.RelayTlsEnabled;
        file.RelayTlsServerName = o.RelayTlsServerName;
        file.RdpHost = o.RdpHost;
        file.RdpPort = o.RdpPort;
        file.BillingInternalApiKey = o.BillingInternalApiKey;
        file.DeviceCertificateThumbprint = o.DeviceCertificateThumbprint;
        file.BillingEntitlementCacheSeconds = o.BillingEntitlementCacheSeconds;
        file.BillingFreeMaxConcurrentSessions = o.BillingFreeMaxConcurrentSessions;
        file.BillingFreeMaxSessionDurationMinutes = o.BillingFreeMaxSessionDurationMinutes;
        file.WebRtcStunUrls = o.WebRtcStunUrls ?? Array.Empty<string>();
        file.ScreenViewRequiredFlags = policy.RequiredFlags;
        file.ScreenViewPasswordHash = policy.PasswordHash;
        file.ScreenViewPasswordSalt = policy.PasswordSalt;
        file.ScreenViewPasswordIterations = policy.PasswordIterations;
        file.ScreenViewAllowedPortalUsersRaw = policy.AllowedPortalUsersRaw;
        file.ScreenViewPinSecret = policy.PinSecret;
        file.ScreenViewPinDigits = policy.PinDigits;
        file.ScreenViewPinPeriodSeconds = policy.PinPeriodSeconds;
        file.ScreenViewApprovalTimeoutSeconds = policy.ApprovalTimeoutSeconds;
    }
}
