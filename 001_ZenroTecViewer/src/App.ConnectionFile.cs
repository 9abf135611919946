using System.Text.Json;
using System.Windows;
using ZenroTec.ConnectionFile;

namespace ZenroTec.Viewer;

/// <summary>
/// Opening a connection file exported by the agent (the file given on the command line): the
/// envelope is read with 004's serializer, its data key is unwrapped by the relay KMS
/// (<see cref="RelayKmsClient"/>, bound to the file password when the file has one), and the sealed
/// profile becomes a selection the same way a portal answer does.
/// </summary>
public partial class App
{
    private async Task<ViewerConnectionSelection?> TryOpenConnectionFileAsync(string path, Window? owner)
    {
        ConnectionFileEnvelopeParts envelope;
        try
        {
            envelope = ConnectionProfileSerializer.ReadEnvelope(await File.ReadAllTextAsync(path).ConfigureAwait(true));
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            _dialogs.ShowError(owner!, "Не удалось прочитать файл подключения: " + ex.Message, "ZenroTec Viewer");
            return null;
        }

        string? password = null;
        if (envelope.Metadata.HasUserPassword)
        {
            password = ShowTextEntryDialog(
                owner,
                "Файл подключения",
                "Защищённый файл подключения",
                "Введите пароль, заданный при экспорте файла подключения.",
                null,
                "Введите пароль.",
                isSecret: true,
                acceptButtonText: "Открыть");
            if (string.IsNullOrWhiteSpace(password))
            {
                return null;
            }
        }

        ConnectionProfile profile;
        try
        {
            var passwordComponent = ConnectionProfileSerializer.DerivePasswordComponent(password, envelope.WrapSalt, envelope.Iterations);
            var dek = await new RelayKmsClient()
                .UnwrapDekAsync(envelope.Metadata.TargetAgentId, envelope.Metadata.ViewerToken, envelope, passwordComponent)
                .ConfigureAwait(true);
            profile = ConnectionProfileSerializer.OpenProfile(envelope, dek);
        }
        catch (Exception ex)
        {
            _dialogs.ShowError(owner!, "Не удалось открыть файл подключения: " + ex.Message, "ZenroTec Viewer");
            return null;
        }

        return CreateSelectionFromLaunchResponse(
            string.IsNullOrWhiteSpace(profile.ConnectionId) ? path : profile.ConnectionId.Trim(),
            profile.ViewerTunnelMode ?? "",
            JsonSerializer.Serialize(profile),
            null,
            owner,
            "Файл подключения не содержит параметров подключения.");
    }
}
