/*
 * Forwards ICE server selection and candidate filtering for the capture viewer to
 * DirectWebrtcIcePolicy.
 */
using ZenroTec.Protocol.Capture;

namespace ZenroTec.Viewer.Services;

internal static class CaptureWebrtcIcePolicy
{
    public static WebrtcIceServerDto[] SelectServers(WebrtcIceServerDto[] servers, bool directOnly) =>
        DirectWebrtcIcePolicy.SelectServers(servers);

    public static bool AllowsCandidate(string candidate, bool directOnly) =>
        DirectWebrtcIcePolicy.AllowsCandidate(candidate);
}
