using ZenroTec.Agent.Control;
using ZenroTec.Protocol;
using ZenroTec.Protocol.Security;

namespace ZenroTec.Agent.Tests;

public sealed class PolicyTests
{
    [Fact]
    public void Msi_combined_mode_hashes_the_password_and_creates_a_pin_secret()
    {
        var current = new AgentOptions { RdpPort = 3390 };

        var built = MsiScreenViewPolicyApplier.TryBuild(current, new ScreenViewPolicyPendingState
        {
            AuthMode = "Combined",
            AuthFactors = "password|Pin",
            ScreenViewPassword = " s3cret ",
            ApprovalTimeoutRaw = "abc",
        });

        Assert.True(built.Ok, built.Error);
        var policy = built.Options!.ScreenViewSecurityPolicy;
        Assert.Equal(ScreenViewSecurityFactors.Password | ScreenViewSecurityFactors.PinCode, policy.Factors);
        Assert.True(ScreenViewPasswordHasher.Verify("s3cret", policy.PasswordHash, policy.PasswordSalt, policy.PasswordIterations));
        Assert.False(string.IsNullOrEmpty(policy.PinSecret));
        Assert.Equal(60, policy.ApprovalTimeoutSeconds);
        Assert.Equal(3390, built.Options.RdpPort);
        Assert.Equal(ScreenViewSecurityFactors.None, current.ScreenViewSecurityPolicy.Factors);
    }

    [Theory]
    [InlineData("password", "", "", "password_required")]
    [InlineData("portal", "", " ;, ", "portal_users_required")]
    [InlineData("combined", "sound", "", "combined_factors_empty")]
    [InlineData("everyone", "", "", "auth_mode_unknown")]
    public void Msi_pending_that_cannot_be_honoured_is_refused(string mode, string factors, string portalUsers, string error)
    {
        var built = MsiScreenViewPolicyApplier.TryBuild(new AgentOptions(), new ScreenViewPolicyPendingState
        {
            AuthMode = mode,
            AuthFactors = factors,
            AllowedPortalUsers = portalUsers,
        });

        Assert.False(built.Ok);
        Assert.Equal(error, built.Error);
    }

    [Fact]
    public void Rdp_identity_comes_from_the_profile_and_falls_back_to_the_registry_user()
    {
        var fromProfile = AgentRdpIdentityPolicyResolver.Resolve(new AgentConnectionRegistryItem
        {
            RdpUserName = "ignored",
            ProfileJson = "{\"rdpUserName\":\"CORP\\\\bob\"}",
        });
        Assert.True(fromProfile.IsEnforced);
        Assert.True(fromProfile.Matches("BOB", "corp", "PC1"));
        Assert.False(fromProfile.Matches("bob", "PC1", "PC1"));
        Assert.False(fromProfile.Matches("alice", "CORP", "PC1"));

        var fromRegistry = AgentRdpIdentityPolicyResolver.Resolve(new AgentConnectionRegistryItem
        {
            RdpUserName = "anna",
            ProfileJson = "{ broken",
        });
        Assert.True(fromRegistry.Matches("anna", ".", "PC1"));
        Assert.False(fromRegistry.Matches("bob", ".", "PC1"));

        var open = AgentRdpIdentityPolicyResolver.Resolve(new AgentConnectionRegistryItem());
        Assert.False(open.IsEnforced);
        Assert.True(open.Matches("anyone", "ANY", "PC1"));
    }

    [Theory]
    [InlineData("get_status", true)]
    [InlineData(" Register_Connection ", true)]
    [InlineData("post_capture_chat_message", true)]
    [InlineData("bind_account", false)]
    [InlineData("revoke_connection", false)]
    [InlineData(null, false)]
    public void Linux_control_requests_go_to_the_public_socket_only_when_listed(string? command, bool isPublic)
    {
        Assert.Equal(isPublic, AgentControlClient.IsPublicLinuxCommand(command));
    }
}
