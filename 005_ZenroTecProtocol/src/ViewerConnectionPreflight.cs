/*
 * Result of checking whether a viewer may connect, built either ready or blocked with a trimmed
 * code and a user message, often from a direct-connect admission response.
 */
namespace ZenroTec.Protocol;

public sealed class ViewerConnectionPreflight
{
    public bool CanConnect { get; init; }
    public string? ErrorCode { get; init; }
    public string UserMessage { get; init; } = "";

    public static ViewerConnectionPreflight Ready() => new() { CanConnect = true };

    public static ViewerConnectionPreflight Blocked(string? errorCode, string userMessage) => new()
    {
        CanConnect = false,
        ErrorCode = string.IsNullOrWhiteSpace(errorCode) ? null : errorCode.Trim(),
        UserMessage = string.IsNullOrWhiteSpace(userMessage)
            ? "Ошибка авторизации или маршрутизации."
            : userMessage.Trim()
    };

    /// <summary>
    /// Ok wins. A null response gets the generic text, and a blank message is filled by
    /// ViewerErrorMessages.Map from the trimmed code, so "unauthorized" yields its token message.
    /// </summary>
    public static ViewerConnectionPreflight FromAdmissionResponse(DirectConnectAdmissionResponse? response)
    {
        if (response?.Ok == true)
            return Ready();

        if (response is null)
            return Blocked(null, "Ошибка авторизации или маршрутизации.");

        var code = string.IsNullOrWhiteSpace(response.ErrorCode) ? null : response.ErrorCode.Trim();
        var message = string.IsNullOrWhiteSpace(response.Message)
            ? ViewerErrorMessages.Map(new ErrorPayload { Code = code ?? "", Message = "" })
            : response.Message.Trim();

        return Blocked(code, message);
    }
}
