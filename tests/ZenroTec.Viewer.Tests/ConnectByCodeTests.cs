using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using ZenroTec.ConnectionFile;
using ZenroTec.Protocol;
using ZenroTec.Viewer.Services;

namespace ZenroTec.Viewer.Tests;

/// <summary>
/// Connect by code and the RDP tunnel as App joins them (redeem → profile → connection parameters →
/// TunnelService → ConnectionRouter), against the stand-in server and the Linux agent daemon.
/// </summary>
[Collection(ViewerMachineCollection.Name)]
public sealed class ConnectByCodeTests(ViewerMachine machine)
{
    // The stand-in relay's certificate is issued to relay.example; the viewer's default TLS name is the maker's relay.
    private static readonly ViewerNetworkOptions Network = new() { RelayTlsServerName = "relay.example" };

    [Fact]
    public async Task Redeemed_code_opens_an_rdp_tunnel_whose_bytes_reach_the_rdp_service_and_come_back()
    {
        var code = await machine.IssueAccessCodeAsync("Office PC");
        var client = new ViewerConnectionCodeClient(ViewerMachine.PortalBaseUrl);

        var redeemed = await client.RedeemAsync(ViewerConnectionCodeClient.NormalizeAccessCode(code[..3] + " " + code[3..]));
        Assert.True(redeemed.Ok, redeemed.ErrorCode + " " + redeemed.Message);
        var profile = JsonSerializer.Deserialize<ConnectionProfile>(redeemed.ProfileJson)!;
        var connection = ViewerConnectionProfileMapping.BuildConnectionParams(profile);
        Assert.Equal("rdp", ViewerConnectionProfileMapping.NormalizeLaunchMode(redeemed.LaunchMode, profile.ViewerTunnelMode));
        Assert.Equal(machine.AgentId, connection.TargetAgentId);

        await using var tunnel = CreateTunnel();
        var port = await tunnel.StartAsync(connection, CancellationToken.None);

        // What mstsc would do: connect to the local port and talk RDP.
        using var mstsc = new TcpClient();
        await mstsc.ConnectAsync("127.0.0.1", port);
        var stream = mstsc.GetStream();
        var bytes = RandomNumberGenerator.GetBytes(200_000);
        var send = stream.WriteAsync(bytes).AsTask();
        var echoed = new byte[bytes.Length];
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        await stream.ReadExactlyAsync(echoed, timeout.Token);
        await send;

        Assert.Equal(bytes, echoed);
        Assert.Equal(1, tunnel.ActiveSessions);
        // The agent's LAN endpoint from the relay's resolve is tried before the relay.
        Assert.True(tunnel.GetHudSnapshot(TimeSpan.FromSeconds(1), 0, 0, out _, out _).IsDirect);
    }

    [Fact]
    public async Task Unknown_code_is_refused_by_the_portal()
    {
        var client = new ViewerConnectionCodeClient(ViewerMachine.PortalBaseUrl);

        var redeemed = await client.RedeemAsync("100 200 300");

        Assert.False(redeemed.Ok);
        Assert.Equal("invalid_code", redeemed.ErrorCode);
    }

    [Fact]
    public async Task Tunnel_with_a_wrong_viewer_token_fails_before_listening_with_the_relay_error()
    {
        var code = await machine.IssueAccessCodeAsync("Wrong token PC");
        var redeemed = await new ViewerConnectionCodeClient(ViewerMachine.PortalBaseUrl).RedeemAsync(code);
        var profile = JsonSerializer.Deserialize<ConnectionProfile>(redeemed.ProfileJson)!;
        profile.Token = "not-the-viewer-token";
        await using var tunnel = CreateTunnel();

        var error = await Assert.ThrowsAsync<TunnelConnectionException>(() =>
            tunnel.StartAsync(ViewerConnectionProfileMapping.BuildConnectionParams(profile), CancellationToken.None));

        Assert.Equal(ViewerErrorCodes.Unauthorized, error.ErrorCode);
        Assert.Equal(error.Message, TunnelService.GetUserFacingMessage(error));
        Assert.False(tunnel.IsRunning);
    }

    private static TunnelService CreateTunnel() =>
        new(
            new ConnectionRouter(NullLogger<ConnectionRouter>.Instance, Network),
            new ViewerWebrtcIceClient(ViewerMachine.PortalBaseUrl, NullLogger<ViewerWebrtcIceClient>.Instance),
            NullLogger<TunnelService>.Instance);
}
