using System.Net.Http.Json;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using ZenroTec.Agent.Linux.Tests;
using ZenroTec.ConnectionFile;
using ZenroTec.Protocol;

namespace ZenroTec.Viewer.Tests;

[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class ViewerMachineCollection : ICollectionFixture<ViewerMachine>
{
    public const string Name = "viewer machine";
}

/// <summary>
/// This machine set up as the README says for a viewer run (as root, like the Linux agent tests):
/// the Linux agent tests' machine (AgentMachine*.cs, compiled here by link: stand-in server, the
/// daemon from its own build, the desktop user's session with its display, PipeWire and portal
/// stand-in, FileHelper and session host installed), with the throwaway CA trusted for this user
/// as the viewer trusts the relay. The daemon starts with screen view's rollout flag off; a test
/// switches it on in /etc/zenrotec-agent/appsettings.json, which the daemon reads at each check.
/// </summary>
public sealed class ViewerMachine : AgentMachine
{
    public const string PortalBaseUrl = "http://127.0.0.1:5080";

    protected override bool ScreenViewEnabledAtStart => false;

    public override async Task InitializeAsync()
    {
        await base.InitializeAsync();
        using var root = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
        root.Open(OpenFlags.ReadWrite);
        root.Add(Ca);
    }

    public override async Task DisposeAsync()
    {
        using (var root = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
        {
            root.Open(OpenFlags.ReadWrite);
            root.Remove(Ca);
        }

        await base.DisposeAsync();
    }

    /// <summary>
    /// A connection the agent accepts (ctl register_connection), synced to the portal the way the
    /// agent's connection sync sends it; returns the access code the portal issued for it.
    /// </summary>
    public async Task<string> IssueAccessCodeAsync(string displayName, string? viewerTunnelMode = null)
    {
        var connectionId = Guid.NewGuid().ToString("N");
        var created = DateTimeOffset.UtcNow.ToString("O");
        var reply = await CtlAsync(JsonSerializer.Serialize(new
        {
            command = "register_connection",
            registryItem = new { connectionId, displayName, createdUtc = created }
        }));
        Assert.True(reply.GetProperty("ok").GetBoolean(), reply.ToString());

        using var http = new HttpClient();
        using var request = new HttpRequestMessage(HttpMethod.Post, PortalBaseUrl + "/api/agent-connections/sync")
        {
            Content = JsonContent.Create(new AgentConnectionSyncRequest
            {
                AgentId = AgentId,
                Connections = [new AgentConnectionSyncItem
                {
                    ConnectionId = connectionId, DisplayName = displayName, CreatedUtc = created,
                    ProfileJson = viewerTunnelMode is null ? null : JsonSerializer.Serialize(new ConnectionProfile { ViewerTunnelMode = viewerTunnelMode }),
                }],
            }, options: ProtocolJson.Options),
        };
        request.Headers.Add("X-ZenroTec-Internal-Key", InternalKey);
        using var response = await http.SendAsync(request);
        var body = await response.Content.ReadFromJsonAsync<JsonElement>();
        Assert.True(response.IsSuccessStatusCode, body.ToString());
        return body.GetProperty("connectionCodes")[0].GetProperty("accessCode").GetString()!;
    }
}
