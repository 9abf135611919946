using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using ZenroTec.Protocol;
using ZenroTec.Protocol.Security;
using ZenroTec.Update;

namespace ZenroTec.ConnectionFile;

/// <summary>
/// Writes a wrapped connection file: the profile is sealed under a fresh DEK, and the DEK is wrapped
/// by the relay KMS (<c>api/internal/connection-files/wrap-dek</c>), bound to the password component
/// when a password is given. The viewer opens it through the KMS unwrap route with the same password.
/// </summary>
public static class ConnectionFileKmsWriter
{
    private const int Iterations = 100_000;

    public static async Task WriteFileAsync(
        string path,
        ConnectionProfile profile,
        string agentId,
        string password,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(profile);
        var dek = ConnectionProfileSerializer.CreateDek();
        var salt = ConnectionProfileSerializer.CreateWrapSalt();
        var passwordComponent = ConnectionProfileSerializer.DerivePasswordComponent(password, salt, Iterations);
        var envelope = new ConnectionFileEnvelopeParts
        {
            Metadata = new ConnectionFileMetadata
            {
                TargetAgentId = profile.TargetAgentId,
                ViewerToken = profile.Token,
                DisplayName = profile.DisplayName,
                HasUserPassword = passwordComponent.Length > 0
            }
        };
        ConnectionProfileSerializer.SealProfile(envelope, profile, dek);

        var request = new ConnectionFileWrapDekRequest
        {
            DekBase64 = Convert.ToBase64String(dek),
            WrapSaltBase64 = Convert.ToBase64String(salt),
            Iterations = Iterations,
            HasUserPassword = envelope.Metadata.HasUserPassword,
            PasswordComponentBase64 = Convert.ToBase64String(passwordComponent),
            AgentId = agentId,
            // Same enrollment key placeholder the agent's direct-port validation proves with.
            Proof = AgentEnrollmentProof.ComputeProof("<AGENT_ENROLLMENT_KEY>", agentId),
            TargetAgentId = profile.TargetAgentId,
            ViewerToken = profile.Token,
            FileRef = profile.ConnectionId
        };

        var url = RelayWebAddress.BuildUrl("control.example", 443, "api/internal/connection-files/wrap-dek");
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        using var message = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Headers = { Accept = { new MediaTypeWithQualityHeaderValue("application/json") } },
            Content = new StringContent(JsonSerializer.Serialize(request, ProtocolJson.Options), Encoding.UTF8, "application/json")
        };
        message.Headers.TryAddWithoutValidation(KmsReplayHeaders.NonceHeaderName, Guid.NewGuid().ToString("D"));
        message.Headers.TryAddWithoutValidation(KmsReplayHeaders.TimestampHeaderName, DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString());
        using var response = await http.SendAsync(message, cancellationToken).ConfigureAwait(false);
        var json = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        var result = JsonSerializer.Deserialize<ConnectionFileWrapDekResponse>(json, ProtocolJson.Options)
                     ?? throw new InvalidOperationException("Пустой ответ relay KMS.");
        if (!response.IsSuccessStatusCode || !result.Ok || string.IsNullOrWhiteSpace(result.WrappedDekBase64))
        {
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(result.Message) ? "Relay не смог обернуть DEK." : result.Message);
        }

        envelope.KekVersion = result.KekVersion;
        envelope.Iterations = result.Iterations > 0 ? result.Iterations : Iterations;
        envelope.WrapSalt = string.IsNullOrWhiteSpace(result.WrapSaltBase64) ? salt : Convert.FromBase64String(result.WrapSaltBase64);
        envelope.WrapNonce = Convert.FromBase64String(result.WrapNonceBase64);
        envelope.WrappedDek = Convert.FromBase64String(result.WrappedDekBase64);
        envelope.WrapTag = Convert.FromBase64String(result.WrapTagBase64);
        ConnectionProfileSerializer.ToWrappedDekParts(envelope);
        await File.WriteAllTextAsync(path, ConnectionProfileSerializer.WriteEnvelope(envelope), cancellationToken).ConfigureAwait(false);
    }
}
