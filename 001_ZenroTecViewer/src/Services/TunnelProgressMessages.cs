using ZenroTec.Protocol;

namespace ZenroTec.Viewer.Services;

/// <summary>Маркеры для <see cref="TunnelService"/> → подписчики <c>StatusChanged</c>.</summary>
internal static class TunnelProgressMessages
{
    /// <summary>Маркер потери сессии.</summary>
    public const string SessionLost = "@session_lost";

    /// <param name="err">Ошибка из фрейма Error; при пустом или null — только человекочитаемый текст.</param>
    public static string FormatRelayError(ErrorPayload? err)
    {
        // A blank code becomes empty, giving "@error::text".
        var code = string.IsNullOrWhiteSpace(err?.Code) ? string.Empty : err!.Code!.Trim();
        return "@error:" + code + ":" + ViewerErrorMessages.Map(err);
    }

    /// <summary>Разбор префикса <c>@error:code:body</c> (тело может содержать двоеточия).</summary>
    public static bool TryParseRelayError(string message, out string? errorCode, out string userMessage)
    {
        errorCode = null;
        // When parsing fails, userMessage is the whole input.
        userMessage = message;
        const string prefix = "@error:";
        if (!message.StartsWith(prefix, StringComparison.Ordinal))
            return false;
        // The code ends at the first colon after the prefix. For example, "@error:E1:a:b" gives
        // code "E1" and body "a:b".
        var second = message.IndexOf(':', prefix.Length);
        if (second < 0)
            return false;
        errorCode = message[prefix.Length..second];
        // An empty or whitespace code is returned as null, while the body is still returned.
        if (string.IsNullOrWhiteSpace(errorCode))
            errorCode = null;
        userMessage = message[(second + 1)..];
        return true;
    }

    public static bool IsSessionLost(string message) =>
        string.Equals(message, SessionLost, StringComparison.Ordinal);
}
