using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.RegularExpressions;
using ZenroTec.ConnectionFile;
using ZenroTec.Protocol;
using ZenroTec.Protocol.Security;

namespace ZenroTec.Agent.Linux.Tests;

/// <summary>The daemon as started by the README, driven from outside: ctl, the export verb, viewer legs.</summary>
[Collection(AgentMachineCollection.Name)]
public sealed class LinuxAgentDaemonTests(AgentMachine machine)
{
    [Fact]
    public async Task Daemon_registered_at_the_relay_and_ctl_answers_get_status()
    {
        var reply = await machine.CtlAsync("""{"command":"get_status"}""");

        Assert.True(reply.GetProperty("ok").GetBoolean());
        var status = reply.GetProperty("status");
        Assert.True(status.GetProperty("isConnected").GetBoolean(), machine.DaemonLog);
        Assert.Equal(machine.ViewerToken, status.GetProperty("viewerToken").GetString());
    }

    [Fact]
    public async Task Exported_file_opens_with_its_password_and_its_profile_carries_rdp_through_relay_and_direct_port()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".zenrotec");
        try
        {
            var export = await machine.RunAgentAsync(["export-connection-file", "--output", path, "--password", "s3cret", "--display-name", "Test PC"]);
            Assert.True(export.Code == 0, export.Error);
            Assert.Equal(path, export.Out.Trim());

            var envelope = ConnectionProfileSerializer.ReadEnvelope(File.ReadAllText(path));
            using (var wrong = await machine.UnwrapDekAsync(UnwrapRequest(envelope, "wrong")))
                Assert.False(wrong.IsSuccessStatusCode);
            using var right = await machine.UnwrapDekAsync(UnwrapRequest(envelope, "s3cret"));
            var unwrapped = JsonSerializer.Deserialize<ConnectionFileUnwrapDekResponse>(await right.Content.ReadAsStringAsync(), ProtocolJson.Options)!;
            Assert.True(unwrapped.Ok, unwrapped.Message);
            var profile = ConnectionProfileSerializer.OpenProfile(envelope, Convert.FromBase64String(unwrapped.DekBase64));
            Assert.Equal(machine.AgentId, profile.TargetAgentId);
            Assert.Equal(machine.ViewerToken, profile.Token);

            var request = Request(profile.ConnectionId, profile.Token);
            var bytes = RandomNumberGenerator.GetBytes(300_000);
            await using (var relay = await machine.ConnectRelayAsync(request))
            {
                var opened = await relay.ReceiveAsync();
                Assert.True(opened.Type == MessageType.SessionOpened, System.Text.Encoding.UTF8.GetString(opened.Payload));
                Assert.Equal(bytes, await relay.EchoAsync(opened.SessionId, bytes));
            }

            // The free plan allows one session at a time: the relay one must be gone first.
            await WaitForActiveSessionsAsync(0);
            await using (var direct = await machine.ConnectDirectAsync(request))
            {
                var opened = await direct.ReceiveAsync();
                Assert.True(opened.Type == MessageType.SessionOpened, System.Text.Encoding.UTF8.GetString(opened.Payload));
                Assert.Equal(bytes, await direct.EchoAsync(opened.SessionId, bytes));
            }

            await WaitForActiveSessionsAsync(0);
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public async Task Direct_port_refuses_a_wrong_viewer_token()
    {
        var connectionId = await RegisterConnectionAsync();

        await using var direct = await machine.ConnectDirectAsync(Request(connectionId, "not-the-viewer-token"));
        var answer = await direct.ReceiveAsync();

        Assert.Equal(MessageType.Error, answer.Type);
        Assert.Equal("unauthorized", HandshakeSerialization.FromUtf8Json<ErrorPayload>(answer.Payload)!.Code);
    }

    [Fact]
    public async Task Free_plan_refuses_a_second_session_while_one_is_open()
    {
        var connectionId = await RegisterConnectionAsync();
        var request = Request(connectionId, machine.ViewerToken);

        await using (var first = await machine.ConnectRelayAsync(request))
        {
            var opened = await first.ReceiveAsync();
            Assert.Equal(MessageType.SessionOpened, opened.Type);
            await WaitForActiveSessionsAsync(1);

            await using var second = await machine.ConnectDirectAsync(request);
            var refused = await second.ReceiveAsync();
            Assert.Equal(MessageType.Error, refused.Type);
            Assert.Equal(ViewerErrorCodes.PlanLimitReached, HandshakeSerialization.FromUtf8Json<ErrorPayload>(refused.Payload)!.Code);
        }

        await WaitForActiveSessionsAsync(0);
    }

    [Fact]
    public async Task A_session_that_rejects_its_relay_data_closes_alone_and_the_relay_connection_stays()
    {
        var connectionId = await RegisterConnectionAsync();
        var request = Request(connectionId, machine.ViewerToken);
        request.RdpWebrtcCapabilities = ["rdp-switchable-stream-v2"];
        request.RdpWebrtcSignalingTicket = "rdp-v2-" + Guid.NewGuid().ToString("N");

        await using (var switched = await machine.ConnectRelayAsync(request))
        {
            var opened = await switched.ReceiveAsync();
            Assert.Equal(MessageType.SessionOpened, opened.Type);
            // Plain bytes where the switchable stream expects sequenced chunks.
            await switched.SendAsync(MessageType.Data, opened.SessionId, new byte[] { 7, 7, 7 });
            Assert.Equal(MessageType.CloseSession, (await switched.ReceiveAsync()).Type);
        }

        await WaitForActiveSessionsAsync(0);
        var status = (await machine.CtlAsync("""{"command":"get_status"}""")).GetProperty("status");
        Assert.True(status.GetProperty("isConnected").GetBoolean());
        await using var plain = await machine.ConnectRelayAsync(Request(connectionId, machine.ViewerToken));
        var again = await plain.ReceiveAsync();
        Assert.Equal(MessageType.SessionOpened, again.Type);
        Assert.Equal(new byte[] { 1, 2, 3 }, await plain.EchoAsync(again.SessionId, [1, 2, 3]));
    }

    [Fact]
    public async Task Rdp_service_that_speaks_first_reaches_the_viewer_after_its_SessionOpened_and_a_session_right_after_its_close_opens()
    {
        var connectionId = await RegisterConnectionAsync();
        // As an RDP service that answers mstsc's first connection and drops it; mstsc reconnects at once.
        machine.RdpGreeting = [3, 0, 0, 19];
        try
        {
            for (var run = 0; run < 5; run++)
            {
                await using var relay = await machine.ConnectRelayAsync(Request(connectionId, machine.ViewerToken));
                var opened = await relay.ReceiveAsync();
                Assert.True(opened.Type == MessageType.SessionOpened, $"run {run}: {opened.Type} {System.Text.Encoding.UTF8.GetString(opened.Payload)}");
                var greeting = await relay.ReceiveAsync();
                Assert.Equal(MessageType.Data, greeting.Type);
                Assert.Equal(machine.RdpGreeting, greeting.Payload);
                Assert.Equal(MessageType.CloseSession, (await relay.ReceiveAsync()).Type);
            }
        }
        finally
        {
            machine.RdpGreeting = null;
        }

        await WaitForActiveSessionsAsync(0);
    }

    [Fact]
    public async Task Enrollment_with_the_approval_code_writes_the_device_certificate_the_portal_then_accepts()
    {
        try
        {
            var start = await machine.CtlAsync("""{"command":"enroll_device"}""");
            Assert.True(start.GetProperty("ok").GetBoolean(), start.ToString());
            var requestId = start.GetProperty("message").GetString()!;
            // The stand-in prints the approval code in its log, where the account page would show it.
            var code = "";
            for (var attempt = 0; attempt < 50 && code.Length == 0; attempt++, await Task.Delay(100))
            {
                using var log = new StreamReader(new FileStream(machine.StandInLogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
                code = Regex.Match(await log.ReadToEndAsync(), "request " + requestId + @", approval code (\d+)").Groups[1].Value;
            }

            var done = await machine.CtlAsync(JsonSerializer.Serialize(new { command = "enroll_device", enrollmentRequestId = requestId, enrollmentApprovalCode = code }));
            Assert.True(done.GetProperty("ok").GetBoolean(), done.ToString());
            using var certificate = X509Certificate2.CreateFromPemFile(AgentDeviceCertificateStore.CertificatePath, AgentDeviceCertificateStore.PrivateKeyPath);
            Assert.Equal(DeviceCertificatePolicy.GetTlsName(machine.AgentId), certificate.GetNameInfo(X509NameType.DnsName, false));
            // From now on the daemon's portal calls carry the certificate, not the internal key.
            foreach (var command in new[] { """{"command":"bind_account","bindCode":"1"}""", """{"command":"unbind_account"}""" })
            {
                var reply = await machine.CtlAsync(command);
                Assert.True(reply.GetProperty("ok").GetBoolean(), reply.ToString());
            }
        }
        finally
        {
            // The other tests run an agent that is not enrolled.
            File.Delete(AgentDeviceCertificateStore.CertificatePath);
            File.Delete(AgentDeviceCertificateStore.PrivateKeyPath);
        }
    }

    [Fact]
    public async Task Gnome_rdp_refresh_prints_one_code_and_fails_without_an_active_gnome_service()
    {
        var (code, output, _) = await machine.RunAgentAsync(["gnome-rdp-refresh-credentials"]);

        Assert.Equal(1, code);
        Assert.Contains(output.Trim(), new[] { "refresh_failed", "refresh_service_inactive", "refresh_service_state_unknown" });
    }

    private async Task<string> RegisterConnectionAsync()
    {
        var connectionId = Guid.NewGuid().ToString("N");
        var reply = await machine.CtlAsync(JsonSerializer.Serialize(new
        {
            command = "register_connection",
            registryItem = new { connectionId, displayName = "tests", createdUtc = DateTimeOffset.UtcNow.ToString("O") }
        }));
        Assert.True(reply.GetProperty("ok").GetBoolean(), reply.ToString());
        return connectionId;
    }

    private async Task WaitForActiveSessionsAsync(int count)
    {
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (true)
        {
            var reply = await machine.CtlAsync("""{"command":"get_status"}""");
            var active = reply.GetProperty("status").GetProperty("activeSessions").GetArrayLength();
            if (active == count)
                return;
            Assert.True(DateTime.UtcNow < deadline, $"{active} active sessions, expected {count}");
            await Task.Delay(200);
        }
    }

    private ViewerRequestPayload Request(string connectionId, string token) => new()
    {
        TargetAgentId = machine.AgentId,
        Token = token,
        ConnectionId = connectionId,
        ViewerMachineName = "viewer-pc",
        ViewerUserName = "operator",
        LaunchMode = ViewerLaunchModes.Rdp
    };

    private static ConnectionFileUnwrapDekRequest UnwrapRequest(ConnectionFileEnvelopeParts envelope, string password) => new()
    {
        TargetAgentId = envelope.Metadata.TargetAgentId,
        ViewerToken = envelope.Metadata.ViewerToken,
        WrapSaltBase64 = Convert.ToBase64String(envelope.WrapSalt),
        WrapNonceBase64 = Convert.ToBase64String(envelope.WrapNonce),
        WrappedDekBase64 = Convert.ToBase64String(envelope.WrappedDek),
        WrapTagBase64 = Convert.ToBase64String(envelope.WrapTag),
        Iterations = envelope.Iterations,
        HasUserPassword = envelope.Metadata.HasUserPassword,
        PasswordComponentBase64 = Convert.ToBase64String(ConnectionProfileSerializer.DerivePasswordComponent(password, envelope.WrapSalt, envelope.Iterations)),
        KekVersion = envelope.KekVersion
    };
}

/// <summary>
/// The plan's time rules on a relayed RDP session, on a daemon of its own: the plan is set before
/// the daemon first asks for it (it keeps an answer for its TTL), and the cooldown the session
/// leaves behind stays away from the other tests.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class FreePlanTimeLimitCollection : ICollectionFixture<AgentMachine>
{
    public const string Name = "agent machine, free plan time limit";
}

[Collection(FreePlanTimeLimitCollection.Name)]
public sealed class FreePlanTimeLimitTests(AgentMachine machine)
{
    [Fact]
    public async Task Relayed_rdp_session_on_the_free_plan_gets_its_warning_ends_at_the_limit_and_the_next_one_meets_the_cooldown()
    {
        // The shortest limit with a warning before it: the last one, a minute before the end.
        await machine.SetEntitlementAsync(new AgentEntitlement { Plan = PlanCodes.Free, MaxSessionDurationMinutes = 2 });
        var request = new ViewerRequestPayload
        {
            TargetAgentId = machine.AgentId,
            Token = machine.ViewerToken,
            ConnectionId = await machine.RegisterConnectionAsync(),
            ViewerMachineName = "viewer-pc",
            ViewerUserName = "operator",
            LaunchMode = ViewerLaunchModes.Rdp
        };

        await using (var relay = await machine.ConnectRelayAsync(request))
        {
            var opened = await relay.ReceiveAsync();
            Assert.Equal(MessageType.SessionOpened, opened.Type);
            var clock = System.Diagnostics.Stopwatch.StartNew();
            Assert.Equal(new byte[] { 1, 2, 3 }, await relay.EchoAsync(opened.SessionId, [1, 2, 3]));

            var notice = await relay.ReceiveAsync(90);
            Assert.Equal(MessageType.SessionNotice, notice.Type);
            Assert.Equal(SessionNoticeMessages.BuildTimeWarningMessage(1), HandshakeSerialization.FromUtf8Json<SessionNoticePayload>(notice.Payload)!.Message);
            var end = await relay.ReceiveAsync(90);
            Assert.Equal(MessageType.Error, end.Type);
            Assert.Equal(ViewerErrorCodes.FreeSessionTimeLimit, HandshakeSerialization.FromUtf8Json<ErrorPayload>(end.Payload)!.Code);
            Assert.InRange(clock.Elapsed.TotalSeconds, 115, 140);
            Assert.Equal(MessageType.CloseSession, (await relay.ReceiveAsync()).Type);
        }

        await using var next = await machine.ConnectRelayAsync(request);
        var refused = await next.ReceiveAsync();
        Assert.Equal(MessageType.Error, refused.Type);
        Assert.Equal(ViewerErrorCodes.FreeSessionCooldown, HandshakeSerialization.FromUtf8Json<ErrorPayload>(refused.Payload)!.Code);
    }
}
