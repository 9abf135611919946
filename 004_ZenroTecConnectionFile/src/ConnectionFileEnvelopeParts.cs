namespace ZenroTec.ConnectionFile;

/// <summary>
/// A wrapped connection file as read from disk: the data key (DEK) wrapped by the relay KMS, the
/// clear metadata the viewer needs to ask for its unwrap, and the profile sealed under the DEK.
/// </summary>
public sealed class ConnectionFileEnvelopeParts
{
    public int FormatVersion { get; set; } = ConnectionProfileSerializer.CurrentFormatVersion;
    public ConnectionFileMetadata Metadata { get; set; } = new();
    public int KekVersion { get; set; } = 1;
    public int Iterations { get; set; } = 100_000;
    public byte[] WrapSalt { get; set; } = [];
    public byte[] WrapNonce { get; set; } = [];
    public byte[] WrappedDek { get; set; } = [];
    public byte[] WrapTag { get; set; } = [];
    public byte[] PayloadNonce { get; set; } = [];
    public byte[] Payload { get; set; } = [];
    public byte[] PayloadTag { get; set; } = [];
}

/// <summary>Clear part of a connection file: what the KMS unwrap request names.</summary>
public sealed class ConnectionFileMetadata
{
    public string TargetAgentId { get; set; } = "";
    public string ViewerToken { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public bool HasUserPassword { get; set; }
}
