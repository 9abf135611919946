/*
 * Converts PIN settings between the viewer's own store type and the agent settings file store, and
 * reads PIN and screen-view policy snapshots from that file. Every conversion runs both stores'
 * normalizers, so values compared or handed back have the shape both sides expect.
 */
using ZenroTec.Protocol.Security;

namespace ZenroTec.Viewer.Services;

/// <summary>
/// Snapshot of the local Agent PIN from agent-settings.dat.
/// </summary>
internal static class ViewerHostAgentPinImporter
{
    internal static bool PinSettingsMatch(ViewerHostPinStore.Settings left, ViewerHostPinStore.Settings right)
    {
        // Both sides go through the same conversion and agent-side normalization, so the match is
        // judged on normalized values rather than raw fields.
        return AgentSettingsDatStore.PinSettingsMatch(ToPinSettings(left), ToPinSettings(right));
    }

    /// <summary>
    /// Returns normalized PIN settings from agent-settings.dat, or null when they cannot be loaded.
    /// </summary>
    internal static ViewerHostPinStore.Settings? TryLoadAgentPinSettings()
    {
        // A null path leaves the file choice to the agent store; a false result becomes null
        // instead of partial settings.
        if (!AgentSettingsDatStore.TryLoadPinSettings(datPath: null, out var pin))
        {
            return null;
        }

        return FromPinSettings(pin);
    }

    /// <summary>
    /// Local Agent screen-view policy snapshot from agent-settings.dat.
    /// </summary>
    internal static AgentSettingsDatStore.ScreenViewPolicySnapshot? TryLoadAgentScreenViewPolicy()
    {
        // Same pattern as the PIN load: a false result maps to null, so callers only test for
        // null.
        return AgentSettingsDatStore.TryLoadScreenViewPolicyDocument(datPath: null, out var policy)
            ? policy
            : null;
    }

    internal static AgentSettingsDatStore.PinSettings ToPinSettings(ViewerHostPinStore.Settings? settings)
    {
        // The viewer normalizer runs first and accepts null input; only the three PIN fields are
        // copied across before the agent-side normalization.
        var normalized = ViewerHostPinStore.Normalize(settings);
        return AgentSettingsDatStore.NormalizePinSettings(new AgentSettingsDatStore.PinSettings
        {
            PinSecret = normalized.PinSecret,
            PinDigits = normalized.PinDigits,
            PinPeriodSeconds = normalized.PinPeriodSeconds
        });
    }

    private static ViewerHostPinStore.Settings FromPinSettings(AgentSettingsDatStore.PinSettings pin)
    {
        // Mirror of ToPinSettings with the order reversed: agent normalization first, viewer
        // normalization last, so the result is in viewer form.
        var normalized = AgentSettingsDatStore.NormalizePinSettings(pin);
        return ViewerHostPinStore.Normalize(new ViewerHostPinStore.Settings
        {
            PinSecret = normalized.PinSecret,
            PinDigits = normalized.PinDigits,
            PinPeriodSeconds = normalized.PinPeriodSeconds
        });
    }
}
