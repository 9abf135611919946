/*
 * Wraps the reply from an xdg-desktop-portal Request.Response signal, which is a numeric code plus
 * a string-to-variant results map. Callers check the code with ThrowIfDenied, then read typed
 * values from Results through the Require helpers. Each helper throws InvalidOperationException
 * when a required entry is absent. Unwrap strips variant boxing so a value reads the same whether
 * or not the portal boxed it.
 */
using Tmds.DBus.Protocol;

namespace ZenroTec.Agent.Linux.SessionHost.Portal;

/// <summary>Response of an xdg-desktop-portal request.</summary>
internal sealed record PortalRequestResponse(uint ResponseCode, Dictionary<string, VariantValue> Results)
{
    /// <summary>
    /// Removes only one level of variant boxing. A variant nested inside another variant still
    /// comes back as a variant.
    /// </summary>
    internal static VariantValue Unwrap(VariantValue value) =>
        value.Type == VariantValueType.Variant ? value.GetVariantValue() : value;

    public void ThrowIfDenied(string operation)
    {
        // Code 0 is success and 1 and 2 carry the portal's cancelled and failed meanings. Any
        // other code is reported by number, so code 3 gives "Portal request for X failed with
        // portal response 3."
        if (ResponseCode is 0) return;
        var reason = ResponseCode switch
        {
            1 => "was cancelled by the local user",
            2 => "was denied or failed",
            _ => $"failed with portal response {ResponseCode}",
        };
        throw new InvalidOperationException($"Portal request for {operation} {reason}.");
    }

    public ObjectPath RequireSessionHandle(string operation)
    {
        ThrowIfDenied(operation);
        if (!Results.TryGetValue("session_handle", out var handle))
            throw new InvalidOperationException(
                $"Portal did not return a session handle while {operation}.");
        // The handle may arrive as an object path or as a plain string. A string is converted with
        // new ObjectPath.
        var value = Unwrap(handle);
        return value.Type == VariantValueType.ObjectPath
            ? value.GetObjectPath()
            : new ObjectPath(value.GetString());
    }

    public uint RequireUInt32(string key, string operation)
    {
        if (!Results.TryGetValue(key, out var value))
            throw new InvalidOperationException($"Portal did not return {key} while {operation}.");
        return Unwrap(value).GetUInt32();
    }

    public IReadOnlyList<PortalScreenStream> RequireScreenStreams()
    {
        if (!Results.TryGetValue("streams", out var streamsValue))
            throw new InvalidOperationException("Portal did not return a PipeWire stream.");
        var streams = Unwrap(streamsValue);
        if (streams.Count is 0) throw new InvalidOperationException("Portal returned no selected PipeWire streams.");
        var result = new List<PortalScreenStream>(streams.Count);
        for (var i = 0; i < streams.Count; i++)
        {
            var stream = streams.GetItem(i);
            // Each stream entry is a two-item structure: the PipeWire node id, then a properties
            // dictionary.
            var nodeId = stream.GetItem(0).GetUInt32();
            var properties = stream.GetItem(1).GetDictionary<string, VariantValue>();
            // The non-short-circuit & runs both calls, so position and size are both definitely
            // assigned. bounded is true only when both are present. A missing pair stays (0, 0).
            var bounded = TryReadPair(properties, "position", out var position) &
                TryReadPair(properties, "size", out var size);
            result.Add(new PortalScreenStream(nodeId, position, size, bounded));
        }
        return result;
    }

    private static bool TryReadPair(
        IReadOnlyDictionary<string, VariantValue> properties,
        string name,
        out (int Width, int Height) pair)
    {
        pair = default;
        if (!properties.TryGetValue(name, out var value)) return false;
        var unwrapped = Unwrap(value);
        // A missing key, a struct of another length, or non-Int32 members all return false and
        // leave pair at default.
        if (unwrapped.Type != VariantValueType.Struct || unwrapped.Count != 2) return false;
        var first = unwrapped.GetItem(0);
        var second = unwrapped.GetItem(1);
        if (first.Type != VariantValueType.Int32 || second.Type != VariantValueType.Int32) return false;
        pair = (first.GetInt32(), second.GetInt32());
        return true;
    }
}
