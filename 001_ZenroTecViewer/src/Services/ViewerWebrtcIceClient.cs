using System.Net.Http.Json;
using Microsoft.Extensions.Logging;
using ZenroTec.Protocol;
using ZenroTec.Protocol.Capture;

namespace ZenroTec.Viewer.Services;

/// <summary>
/// Asks the portal for the ICE (STUN/TURN) servers of one connection. Any failure gives an empty
/// list, which keeps the session on the relay/TCP path (no peer is built without servers).
/// </summary>
public sealed class ViewerWebrtcIceClient
{
    private const string RelativeUrl = "/api/viewer-connections/webrtc-ice";
    private static readonly HttpClient HttpClient = new() { Timeout = TimeSpan.FromSeconds(10) };

    private readonly string _portalBaseUrl;
    private readonly ILogger<ViewerWebrtcIceClient> _logger;

    public ViewerWebrtcIceClient(ILogger<ViewerWebrtcIceClient> logger)
        : this(ViewerPortalSettings.ResolvePortalBaseUrl(), logger)
    {
    }

    internal ViewerWebrtcIceClient(string portalBaseUrl, ILogger<ViewerWebrtcIceClient> logger)
    {
        _portalBaseUrl = (portalBaseUrl ?? "").Trim();
        _logger = logger;
    }

    /// <param name="purpose">"capture" or "rdp".</param>
    public async Task<WebrtcIceServerDto[]> GetIceServersAsync(ViewerConnectionParams connection, string purpose, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(_portalBaseUrl))
        {
            return [];
        }

        try
        {
            using var response = await HttpClient.PostAsJsonAsync(
                _portalBaseUrl.TrimEnd('/') + RelativeUrl,
                new ViewerWebrtcIceRequest
                {
                    ConnectionId = connection.ConnectionId,
                    TargetAgentId = connection.TargetAgentId,
                    ScreenViewGrantToken = connection.ScreenViewGrantToken ?? "",
                    Purpose = purpose,
                    ConnectionToken = connection.Token,
                },
                ProtocolJson.Options,
                ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogInformation("ICE servers unavailable: HTTP {Status}", (int)response.StatusCode);
                return [];
            }

            var body = await response.Content.ReadFromJsonAsync<ViewerWebrtcIceResponse>(ProtocolJson.Options, ct).ConfigureAwait(false);
            return body is { Ok: true } ? body.IceServers ?? [] : [];
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogInformation(ex, "ICE servers unavailable");
            return [];
        }
    }
}
