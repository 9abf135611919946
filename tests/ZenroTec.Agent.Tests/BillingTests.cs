using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using ZenroTec.Protocol;

namespace ZenroTec.Agent.Tests;

public sealed class BillingTests
{
    [Fact]
    public async Task Unreachable_portal_gives_the_free_plan_from_the_options()
    {
        var options = new AgentOptions
        {
            BillingEntitlementApiBaseUrl = "http://127.0.0.1:" + FreePort(),
            BillingFreeMaxConcurrentSessions = 0,
            BillingFreeMaxSessionDurationMinutes = 30,
        };
        var client = new AgentEntitlementClient(options, NullLogger<AgentEntitlementClient>.Instance);

        var entitlement = await client.GetForAgentAsync("agent-1", CancellationToken.None);

        Assert.Equal("free", entitlement.Plan);
        Assert.Equal(1, entitlement.MaxConcurrentSessions);
        Assert.Equal(30, entitlement.MaxSessionDurationMinutes);
        Assert.Equal("agent-1", entitlement.AgentId);
    }

    [Fact]
    public async Task Portal_answer_is_used_and_cached_per_agent()
    {
        using var listener = new HttpListener();
        var port = FreePort();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        var requests = 0;
        var serve = Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            Interlocked.Increment(ref requests);
            Assert.Equal("/api/internal/entitlements/agent-2", context.Request.Url!.AbsolutePath);
            Assert.False(string.IsNullOrEmpty(context.Request.Headers["X-ZenroTec-Internal-Key"]));
            var body = Encoding.UTF8.GetBytes("{\"plan\":\"pro\",\"maxConcurrentSessions\":3,\"maxSessionDurationMinutes\":0,\"ttlSeconds\":600}");
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        });
        var client = new AgentEntitlementClient(
            new AgentOptions { BillingEntitlementApiBaseUrl = $"http://127.0.0.1:{port}" },
            NullLogger<AgentEntitlementClient>.Instance);

        var first = await client.GetForAgentAsync("agent-2", CancellationToken.None);
        await serve;
        var second = await client.GetForAgentAsync(" AGENT-2 ", CancellationToken.None);

        Assert.Equal("pro", first.Plan);
        Assert.Equal(3, first.MaxConcurrentSessions);
        Assert.True(first.IsUnlimitedDuration);
        Assert.Same(first, second);
        Assert.Equal(1, requests);
    }

    [Fact]
    public void Time_limit_starts_a_cooldown_for_limited_plans_only()
    {
        var tracker = new FreeSessionCooldownTracker(5);
        var free = new AgentEntitlement { Plan = "free", MaxSessionDurationMinutes = 60 };
        var unlimited = new AgentEntitlement { Plan = "pro", MaxSessionDurationMinutes = 0 };
        var hit = DateTimeOffset.UtcNow;
        Assert.Null(tracker.TryBuildAdmissionError("agent-3", free, hit));

        tracker.RecordTimeLimitReached("agent-3", hit);

        var refused = tracker.TryBuildAdmissionError("AGENT-3", free, hit.AddMinutes(4).AddSeconds(10));
        Assert.Equal("free_session_cooldown", refused!.Code);
        Assert.Null(tracker.TryBuildAdmissionError("agent-3", free, hit.AddMinutes(5)));
        Assert.Null(tracker.TryBuildAdmissionError("agent-3", unlimited, hit.AddMinutes(1)));
    }

    private static int FreePort()
    {
        using var socket = new TcpListener(IPAddress.Loopback, 0);
        socket.Start();
        return ((IPEndPoint)socket.LocalEndpoint).Port;
    }
}
