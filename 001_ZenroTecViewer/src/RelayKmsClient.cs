/*
 * Asks the relay's key service to unwrap a DEK for a connection file. UnwrapDekAsync sends the
 * envelope's salt, nonce, wrapped key and tag as Base64 in a JSON POST, together with the
 * iteration count, key version and password component. It then decodes the Base64 key from the
 * reply. CreateKmsRequest gives each request a fresh nonce header and a Unix timestamp header.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ZenroTec.ConnectionFile;
using ZenroTec.Protocol;
using ZenroTec.Update;

namespace ZenroTec.Viewer;

internal sealed class RelayKmsClient
{
    public async Task<byte[]> UnwrapDekAsync(
        string targetAgentId,
        string viewerToken,
        ConnectionFileEnvelopeParts envelope,
        byte[] passwordComponent,
        CancellationToken cancellationToken = default)
    {
        ConnectionProfileSerializer.ToWrappedDekParts(envelope);

        var url = RelayWebAddress.BuildUrl("control.example", 443, "api/viewer/kms/unwrap-dek");
        var request = new ConnectionFileUnwrapDekRequest
        {
            TargetAgentId = targetAgentId,
            ViewerToken = viewerToken,
            WrapSaltBase64 = Convert.ToBase64String(envelope.WrapSalt),
            WrapNonceBase64 = Convert.ToBase64String(envelope.WrapNonce),
            WrappedDekBase64 = Convert.ToBase64String(envelope.WrappedDek),
            WrapTagBase64 = Convert.ToBase64String(envelope.WrapTag),
            Iterations = envelope.Iterations,
            HasUserPassword = envelope.Metadata.HasUserPassword,
            PasswordComponentBase64 = Convert.ToBase64String(passwordComponent),
            KekVersion = envelope.KekVersion
        };

        // A new HttpClient is created and disposed for each call.
        using var http = new HttpClient();
        using var httpRequest = CreateKmsRequest(HttpMethod.Post, url, request);
        using var response = await http.SendAsync(httpRequest, cancellationToken).ConfigureAwait(false);
        // The body is parsed before the status check so the Message in a failure reply can become
        // the exception text. A JSON null result throws instead.
        var json = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        var result = JsonSerializer.Deserialize<ConnectionFileUnwrapDekResponse>(json, ProtocolJson.Options) ??
                     throw new InvalidOperationException("Пустой ответ relay KMS.");

        // A non-success status, Ok set to false or a blank key fails the call, using the relay's
        // message when one is present. A key that is not valid Base64 throws from
        // FromBase64String.
        if (!response.IsSuccessStatusCode || !result.Ok || string.IsNullOrWhiteSpace(result.DekBase64))
        {
            throw new InvalidOperationException(result.Message ?? "Relay не смог развернуть DEK.");
        }

        return Convert.FromBase64String(result.DekBase64);
    }

    private static HttpRequestMessage CreateKmsRequest(HttpMethod method, string url, object body)
    {
        var message = new HttpRequestMessage(method, url)
        {
            Headers = { Accept = { new MediaTypeWithQualityHeaderValue("application/json") } }
        };
        // The nonce is a new hyphenated GUID and the timestamp is whole seconds since the Unix
        // epoch; both are fresh for each request.
        message.Headers.TryAddWithoutValidation("X-ZenroTec-Kms-Nonce", Guid.NewGuid().ToString("D"));
        message.Headers.TryAddWithoutValidation("X-ZenroTec-Kms-Timestamp", DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString());
        message.Content = new StringContent(JsonSerializer.Serialize(body, ProtocolJson.Options), Encoding.UTF8, "application/json");
        return message;
    }
}
