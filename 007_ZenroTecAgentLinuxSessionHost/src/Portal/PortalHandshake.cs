/*
 * Runs the remote desktop portal handshake through an IPortalHandshakePeer in a fixed order:
 * version, create, device selection, source selection, an optional caller hook, then start. It
 * also builds the option dictionaries for the two selection steps. From version 2 on, a stored
 * restore token is taken before device selection and replaced by whatever start returns. If a step
 * fails after the session exists, the session is closed before the error is rethrown.
 */
using System.Threading;
using Tmds.DBus.Protocol;

namespace ZenroTec.Agent.Linux.SessionHost.Portal;

// Keeps restore-token policy independent of D-Bus transport code.
internal static class PortalHandshake
{
    internal static Dictionary<string, VariantValue> DeviceOptions(uint version, string? restoreToken)
    {
        // Keyboard and pointer are always requested together, and versions below 2 get no
        // persistence options.
        var options = new Dictionary<string, VariantValue> { ["types"] = (uint)(PortalDeviceTypes.Keyboard | PortalDeviceTypes.Pointer) };
        if (version >= 2)
        {
            options["persist_mode"] = (uint)2;
            // An invalid token is left out rather than sent.
            if (PortalConsentStore.IsValid(restoreToken)) options["restore_token"] = restoreToken!;
        }
        return options;
    }

    internal static Dictionary<string, VariantValue> SourceOptions(bool multiple) => new()
    {
        ["types"] = (uint)PortalSourceTypes.Monitor,
        ["multiple"] = multiple,
        // PipeWire observes the compositor cursor, so it remains visible in
        // the frames forwarded to RDP clients.
        ["cursor_mode"] = (uint)2
    };

    internal static async Task<(ObjectPath Session, IReadOnlyList<PortalScreenStream> Streams)> StartAsync(
        IPortalHandshakePeer peer, IPortalConsentStore store, bool multiple, CancellationToken cancellationToken,
        Func<ObjectPath, uint, CancellationToken, Task>? beforeStart = null, Action<PortalRequestResponse>? afterStart = null)
    {
        ObjectPath? handle = null;
        try
        {
            var version = await peer.GetVersionAsync(cancellationToken).ConfigureAwait(false);
            var created = await peer.RequestAsync("create", default, new Dictionary<string, VariantValue>(), cancellationToken).ConfigureAwait(false);
            handle = created.RequireSessionHandle("creating the remote desktop session");
            // Take removes the stored token, so a handshake that fails later leaves none on disk.
            var token = version >= 2 ? store.Take() : null;
            (await peer.RequestAsync("devices", handle.Value, DeviceOptions(version, token), cancellationToken).ConfigureAwait(false))
                .ThrowIfDenied("selecting keyboard and pointer control");
            (await peer.RequestAsync("sources", handle.Value, SourceOptions(multiple), cancellationToken).ConfigureAwait(false))
                .ThrowIfDenied("selecting a monitor");
            // The hook gets the session and version after both selections, before start.
            if (beforeStart is not null) await beforeStart(handle.Value, version, cancellationToken).ConfigureAwait(false);
            var started = await peer.RequestAsync("start", handle.Value, new Dictionary<string, VariantValue>(), cancellationToken).ConfigureAwait(false);
            started.ThrowIfDenied("starting remote desktop sharing");
            // afterStart sees the start response before the checks below can reject it.
            afterStart?.Invoke(started);
            var devices = started.RequireUInt32("devices", "starting remote desktop sharing");
            // Both bits must be granted: a value with only the keyboard bit masks to less than the
            // combined value and throws.
            if ((devices & ((uint)PortalDeviceTypes.Keyboard | (uint)PortalDeviceTypes.Pointer)) != ((uint)PortalDeviceTypes.Keyboard | (uint)PortalDeviceTypes.Pointer))
                throw new InvalidOperationException("Portal did not grant both keyboard and pointer control.");
            var streams = started.RequireScreenStreams();
            // A single stream may lack geometry, but two or more need every stream to have a
            // positive width and height.
            if (streams.Count > 1 && streams.Any(s => !s.HasGeometry || s.Size.Width <= 0 || s.Size.Height <= 0))
                throw new InvalidOperationException("The portal returned multiple monitors without their geometry; select one monitor or use RDP.");
            if (version >= 2)
            {
                string? restoreToken = null;
                if (started.Results.TryGetValue("restore_token", out var value))
                {
                    var unwrapped = PortalRequestResponse.Unwrap(value);
                    if (unwrapped.Type == VariantValueType.String) restoreToken = unwrapped.GetString();
                }
                // A missing or non-string restore_token passes null, which deletes the stored
                // token.
                store.Save(restoreToken);
            }
            return (handle.Value, streams);
        }
        catch
        {
            // Close a partly-established session before surfacing the error.
            if (handle.HasValue)
            {
                var session = handle.Value;
                // Close errors are swallowed so that the original exception is the one rethrown.
                try { await peer.CloseAsync(session).ConfigureAwait(false); }
                catch { }
            }
            throw;
        }
    }
}
