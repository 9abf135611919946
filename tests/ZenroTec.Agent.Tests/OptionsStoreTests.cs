using ZenroTec.Protocol;

namespace ZenroTec.Agent.Tests;

public sealed class OptionsStoreTests
{
    [Fact]
    public void Saved_admin_options_win_over_the_base_and_keep_the_account_binding()
    {
        using var folder = new TestFolder();
        var bound = new AgentAccountBindingState
        {
            IsAccountBound = true,
            AccountPlan = "pro",
            AccountStatusText = "Аккаунт привязан. Тариф: pro.",
            AccountBoundUtc = DateTimeOffset.UtcNow,
        };

        // A binding saved before any admin options leaves the base options as they are.
        AgentOptionsStore.SaveAccountBinding(bound, folder);
        var untouched = AgentOptionsStore.LoadEffectiveOptions(folder, new AgentOptions { RdpPort = 4000, RelayTlsEnabled = false });
        Assert.Equal(4000, untouched.RdpPort);
        Assert.False(untouched.RelayTlsEnabled);

        var admin = new AgentOptions { RdpPort = 3390, ReconnectMinMs = 2000 };
        admin.ScreenViewSecurityPolicy.Factors = ScreenViewSecurityFactors.Password | ScreenViewSecurityFactors.PinCode;
        admin.ScreenViewSecurityPolicy.PinSecret = "SECRET";
        AgentOptionsStore.SaveAdminOptions(admin, folder);

        var effective = AgentOptionsStore.LoadEffectiveOptions(folder, new AgentOptions { RdpPort = 4000, BillingEntitlementApiBaseUrl = "http://127.0.0.1:9" });
        Assert.Equal(3390, effective.RdpPort);
        Assert.Equal(2000, effective.ReconnectMinMs);
        Assert.Equal("http://127.0.0.1:9", effective.BillingEntitlementApiBaseUrl);
        Assert.Equal(ScreenViewSecurityFactors.Password | ScreenViewSecurityFactors.PinCode, effective.ScreenViewSecurityPolicy.Factors);
        Assert.Equal("SECRET", effective.ScreenViewSecurityPolicy.PinSecret);

        var binding = AgentOptionsStore.TryLoadAccountBinding(folder);
        Assert.True(binding!.IsAccountBound);
        Assert.Equal("pro", binding.AccountPlan);

        AgentOptionsStore.ClearAccountBinding(folder);
        Assert.False(AgentOptionsStore.TryLoadAccountBinding(folder)!.IsAccountBound);
        Assert.Equal(3390, AgentOptionsStore.LoadEffectiveOptions(folder, new AgentOptions()).RdpPort);
    }

    [Fact]
    public void Missing_or_unreadable_file_means_no_binding_and_plain_base_options()
    {
        using var folder = new TestFolder();
        Assert.Null(AgentOptionsStore.TryLoadAccountBinding(folder));

        File.WriteAllText(folder.GetOptionsPath(), "{ not json");
        Assert.Null(AgentOptionsStore.TryLoadAccountBinding(folder));
        Assert.Equal(4000, AgentOptionsStore.LoadEffectiveOptions(folder, new AgentOptions { RdpPort = 4000 }).RdpPort);

        // Saving over an unreadable file replaces it.
        AgentOptionsStore.SaveAdminOptions(new AgentOptions { RdpPort = 3391 }, folder);
        Assert.Equal(3391, AgentOptionsStore.LoadEffectiveOptions(folder, new AgentOptions()).RdpPort);
    }
}
