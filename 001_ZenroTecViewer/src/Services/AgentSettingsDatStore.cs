using System.Text.Json;
using ZenroTec.Agent;
using ZenroTec.Protocol.Security;

namespace ZenroTec.Viewer.Services;

/// <summary>
/// Read access to the local agent's saved settings (009 <see cref="AgentSettingsFile"/> in
/// <c>%ProgramData%\ZenroTec\agent-options.json</c>, the file <see cref="AgentOptionsStore"/>
/// writes): the screen-view PIN and policy a viewer host takes over from an agent on the same PC.
/// A missing or unreadable file is "not loaded", never an error.
/// </summary>
internal static class AgentSettingsDatStore
{
    internal sealed class PinSettings
    {
        public string PinSecret { get; init; } = "";
        public int PinDigits { get; init; } = ScreenViewPinCode.DefaultDigits;
        public int PinPeriodSeconds { get; init; } = ScreenViewPinCode.DefaultPeriodSeconds;
    }

    /// <summary>The agent's screen-view security as saved (flags as <c>ScreenViewSecurityFactors</c>).</summary>
    internal sealed class ScreenViewPolicySnapshot
    {
        public int RequiredFlags { get; init; }
        public string PasswordHash { get; init; } = "";
        public string PasswordSalt { get; init; } = "";
        public int PasswordIterations { get; init; }
        public string AllowedPortalUsersRaw { get; init; } = "";
        public PinSettings Pin { get; init; } = new();
        public int ApprovalTimeoutSeconds { get; init; }
    }

    internal static PinSettings NormalizePinSettings(PinSettings? settings)
    {
        settings ??= new PinSettings();
        return new PinSettings
        {
            PinSecret = (settings.PinSecret ?? "").Trim(),
            PinDigits = ScreenViewPinCode.NormalizeDigits(settings.PinDigits),
            PinPeriodSeconds = ScreenViewPinCode.NormalizePeriodSeconds(settings.PinPeriodSeconds),
        };
    }

    internal static bool PinSettingsMatch(PinSettings? left, PinSettings? right)
    {
        var a = NormalizePinSettings(left);
        var b = NormalizePinSettings(right);
        return string.Equals(a.PinSecret, b.PinSecret, StringComparison.Ordinal)
               && a.PinDigits == b.PinDigits
               && a.PinPeriodSeconds == b.PinPeriodSeconds;
    }

    /// <summary>False when the file is absent or unreadable, or holds no PIN secret.</summary>
    internal static bool TryLoadPinSettings(string? datPath, out PinSettings pin)
    {
        pin = new PinSettings();
        var file = TryRead(datPath);
        if (file is null || string.IsNullOrWhiteSpace(file.ScreenViewPinSecret))
        {
            return false;
        }

        pin = NormalizePinSettings(new PinSettings
        {
            PinSecret = file.ScreenViewPinSecret,
            PinDigits = file.ScreenViewPinDigits,
            PinPeriodSeconds = file.ScreenViewPinPeriodSeconds,
        });
        return true;
    }

    internal static bool TryLoadScreenViewPolicyDocument(string? datPath, out ScreenViewPolicySnapshot policy)
    {
        policy = new ScreenViewPolicySnapshot();
        var file = TryRead(datPath);
        if (file is null)
        {
            return false;
        }

        policy = new ScreenViewPolicySnapshot
        {
            RequiredFlags = file.ScreenViewRequiredFlags,
            PasswordHash = file.ScreenViewPasswordHash ?? "",
            PasswordSalt = file.ScreenViewPasswordSalt ?? "",
            PasswordIterations = file.ScreenViewPasswordIterations,
            AllowedPortalUsersRaw = file.ScreenViewAllowedPortalUsersRaw ?? "",
            Pin = NormalizePinSettings(new PinSettings
            {
                PinSecret = file.ScreenViewPinSecret ?? "",
                PinDigits = file.ScreenViewPinDigits,
                PinPeriodSeconds = file.ScreenViewPinPeriodSeconds,
            }),
            ApprovalTimeoutSeconds = file.ScreenViewApprovalTimeoutSeconds,
        };
        return true;
    }

    private static AgentSettingsFile? TryRead(string? datPath)
    {
        try
        {
            var path = string.IsNullOrWhiteSpace(datPath) ? AgentOptionsStore.GetDefaultWindowsOptionsPath() : datPath;
            return File.Exists(path) ? JsonSerializer.Deserialize<AgentSettingsFile>(File.ReadAllText(path)) : null;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
