using System.Security.Cryptography;
using ZenroTec.ConnectionFile;

namespace ZenroTec.Protocol.Tests;

public class ConnectionFileTests
{
    private static ConnectionFileEnvelopeParts Sealed(ConnectionProfile profile, byte[] dek)
    {
        var envelope = new ConnectionFileEnvelopeParts
        {
            Metadata = new ConnectionFileMetadata { TargetAgentId = profile.TargetAgentId, ViewerToken = profile.Token, HasUserPassword = true },
            WrapSalt = ConnectionProfileSerializer.CreateWrapSalt(),
            WrapNonce = new byte[12],
            WrappedDek = new byte[32],
            WrapTag = new byte[16]
        };
        ConnectionProfileSerializer.SealProfile(envelope, profile, dek);
        return envelope;
    }

    [Fact]
    public void Profile_written_to_a_file_reads_back_with_its_key()
    {
        var profile = new ConnectionProfile { RelayHost = "relay.example", RelayPort = 17890, TargetAgentId = "agent-1", Token = "tok", RdpRedirectClipboard = false };
        var dek = ConnectionProfileSerializer.CreateDek();
        var text = ConnectionProfileSerializer.WriteEnvelope(Sealed(profile, dek));

        var read = ConnectionProfileSerializer.ReadEnvelope(text);
        Assert.Equal("agent-1", read.Metadata.TargetAgentId);
        Assert.Equal(16, ConnectionProfileSerializer.ToWrappedDekParts(read).Tag.Length);
        var opened = ConnectionProfileSerializer.OpenProfile(read, dek);
        Assert.Equal("relay.example", opened.RelayHost);
        Assert.Equal(17890, opened.RelayPort);
        Assert.False(opened.RdpRedirectClipboard);
        Assert.Null(opened.RdpAudioMode);
    }

    [Fact]
    public void Wrong_key_altered_metadata_and_damaged_files_are_refused()
    {
        var profile = new ConnectionProfile { TargetAgentId = "agent-1", Token = "tok" };
        var dek = ConnectionProfileSerializer.CreateDek();
        var envelope = Sealed(profile, dek);

        Assert.ThrowsAny<CryptographicException>(() => ConnectionProfileSerializer.OpenProfile(envelope, ConnectionProfileSerializer.CreateDek()));
        envelope.Metadata.TargetAgentId = "agent-2";
        Assert.ThrowsAny<CryptographicException>(() => ConnectionProfileSerializer.OpenProfile(envelope, dek));

        Assert.Throws<InvalidDataException>(() => ConnectionProfileSerializer.ReadEnvelope("{not json"));
        Assert.Throws<InvalidDataException>(() => ConnectionProfileSerializer.ReadEnvelope("{\"formatVersion\":2}"));
        envelope.WrapTag = [];
        Assert.Throws<InvalidDataException>(() => ConnectionProfileSerializer.ToWrappedDekParts(envelope));
    }

    [Fact]
    public void Password_component_depends_on_password_and_is_empty_without_one()
    {
        var salt = ConnectionProfileSerializer.CreateWrapSalt();
        Assert.Empty(ConnectionProfileSerializer.DerivePasswordComponent("", salt, 1000));
        Assert.Equal(
            ConnectionProfileSerializer.DerivePasswordComponent("pw", salt, 1000),
            ConnectionProfileSerializer.DerivePasswordComponent("pw", salt, 1000));
        Assert.NotEqual(
            ConnectionProfileSerializer.DerivePasswordComponent("pw", salt, 1000),
            ConnectionProfileSerializer.DerivePasswordComponent("pw2", salt, 1000));
    }
}
