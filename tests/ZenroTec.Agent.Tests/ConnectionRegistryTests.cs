using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ZenroTec.Agent.Core;

namespace ZenroTec.Agent.Tests;

public sealed class ConnectionRegistryTests
{
    private static AgentConnectionRegistryItem Item(string id) => new()
    {
        ConnectionId = id,
        DisplayName = "Бухгалтерия",
        CreatedUtc = DateTimeOffset.UtcNow.ToString("O"),
        ProfileJson = "{\"RdpUserName\":\"anna\"}",
    };

    [Fact]
    public void Add_revoke_allow_delete_survive_a_reopen_of_the_encrypted_file()
    {
        using var folder = new TestFolder();
        var path = folder.GetConnectionRegistryPath();
        var registry = new AgentConnectionRegistry(path, enableLegacyJsonMigration: false);

        registry.AddOrReplace(Item("conn-a"));
        Assert.Equal(AgentConnectionAccessState.Allowed, registry.GetAccessState(" CONN-A "));
        registry.Revoke("conn-a");
        Assert.Equal(AgentConnectionAccessState.Revoked, registry.GetAccessState("conn-a"));

        // Another process opening the same file sees the revocation; the file holds no plain text.
        var reopened = new AgentConnectionRegistry(path, enableLegacyJsonMigration: false);
        Assert.Equal(AgentConnectionAccessState.Revoked, reopened.GetAccessState("conn-a"));
        var raw = File.ReadAllBytes(path);
        Assert.False(Encoding.UTF8.GetString(raw).Contains("conn-a", StringComparison.Ordinal));
        Assert.Equal(AgentRegistryReadOutcome.Current, AgentRegistryStateSerializer.ReadFile(path, AgentRegistryEncryptionKeyHelper.GetDefaultKey()).Outcome);

        reopened.Allow("conn-a");
        Assert.True(reopened.IsAllowed("conn-a"));
        Assert.Equal((1, 1), reopened.GetConnectionFileCounts());

        reopened.Delete("conn-a");
        Assert.Equal(AgentConnectionAccessState.UnknownConnection, reopened.GetAccessState("conn-a"));
        Assert.Equal(AgentConnectionAccessState.MissingConnectionId, reopened.GetAccessState("  "));
    }

    [Fact]
    public void Changes_through_a_second_instance_keep_what_the_first_one_saved_since()
    {
        using var folder = new TestFolder();
        var path = folder.GetConnectionRegistryPath();
        var agent = new AgentConnectionRegistry(path, enableLegacyJsonMigration: false);
        var service = new AgentConnectionRegistry(path, enableLegacyJsonMigration: false);

        // Each process saves after the other has read the file.
        agent.AddOrReplace(Item("conn-a"));
        service.AddOrReplace(Item("conn-b"));
        service.Revoke("conn-a");
        agent.Delete("conn-x");

        var reopened = new AgentConnectionRegistry(path, enableLegacyJsonMigration: false);
        Assert.Equal(AgentConnectionAccessState.Revoked, reopened.GetAccessState("conn-a"));
        Assert.True(reopened.IsAllowed("conn-b"));
    }

    [Fact]
    public void Legacy_json_beside_the_registry_is_migrated_into_the_encrypted_file()
    {
        using var folder = new TestFolder();
        var state = new AgentConnectionRegistryState { Items = { Item("legacy-1") } };
        File.WriteAllText(Path.Combine(folder.Root, "agent-connections.json"), JsonSerializer.Serialize(state));

        var registry = new AgentConnectionRegistry(folder.GetConnectionRegistryPath());

        Assert.True(registry.IsAllowed("legacy-1"));
        Assert.Equal("Бухгалтерия", registry.Snapshot().Single().DisplayName);
        Assert.True(File.Exists(folder.GetConnectionRegistryPath()));
    }

    [Fact]
    public void Legacy_portable_file_is_read_and_rewritten_machine_bound()
    {
        using var folder = new TestFolder();
        var path = folder.GetConnectionRegistryPath();
        // Version 1 layout: "ZTRG", 1, nonce, tag, AES-GCM ciphertext under the product key.
        var plain = JsonSerializer.SerializeToUtf8Bytes(new AgentConnectionRegistryState { Items = { Item("old-1") } });
        var nonce = RandomNumberGenerator.GetBytes(12);
        var tag = new byte[16];
        var cipher = new byte[plain.Length];
        using (var aes = new AesGcm(AgentRegistryEncryptionKeyHelper.GetDefaultKey(), 16))
            aes.Encrypt(nonce, plain, cipher, tag);
        File.WriteAllBytes(path, [.. "ZTRG"u8, 1, .. nonce, .. tag, .. cipher]);

        var registry = new AgentConnectionRegistry(path);

        Assert.True(registry.IsAllowed("old-1"));
        Assert.Equal(AgentRegistryReadOutcome.Current, AgentRegistryStateSerializer.ReadFile(path, AgentRegistryEncryptionKeyHelper.GetDefaultKey()).Outcome);
    }

    [Fact]
    public void Altered_or_foreign_files_leave_an_empty_registry()
    {
        using var folder = new TestFolder();
        var path = folder.GetConnectionRegistryPath();
        new AgentConnectionRegistry(path, enableLegacyJsonMigration: false).AddOrReplace(Item("conn-b"));

        var bytes = File.ReadAllBytes(path);
        bytes[^1] ^= 0x55;
        File.WriteAllBytes(path, bytes);
        Assert.Throws<AgentRegistryMachineBindingException>(() => AgentRegistryStateSerializer.ReadFile(path, AgentRegistryEncryptionKeyHelper.GetDefaultKey()));
        Assert.Equal(AgentConnectionAccessState.UnknownConnection, new AgentConnectionRegistry(path, enableLegacyJsonMigration: false).GetAccessState("conn-b"));

        File.WriteAllText(path, "{\"Items\":[]}");
        Assert.Throws<InvalidDataException>(() => AgentRegistryStateSerializer.ReadFile(path, AgentRegistryEncryptionKeyHelper.GetDefaultKey()));
        Assert.Empty(new AgentConnectionRegistry(path, enableLegacyJsonMigration: false).Snapshot());
    }
}
