/*
 * Wraps the portal's JSON-over-HTTP API for the viewer: redeeming and looking up numeric
 * connection codes, email-code sign-in and logout, and listing and editing the cloud connection
 * library. Most public calls first normalize their input and answer obvious problems locally with
 * a failed response object, such as an empty code, a missing token or no portal address. Otherwise
 * they go through PostJsonAsync, which serializes the request with ProtocolJson.Options, posts it
 * to the base address plus a fixed path, and parses the reply into the response type. Apart from
 * logout, which swallows every failure, exceptions become a portal_unreachable response while
 * OperationCanceledException is rethrown. The static helpers at the end normalize, recognize,
 * format and search access codes for the search box and labels.
 */
using System.Linq;
using ZenroTec.ConnectionFile;
using ZenroTec.Protocol;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace ZenroTec.Viewer;

internal sealed class ViewerConnectionCodeClient
{
    /// <summary>
    /// Minimum number of digits, after separators are stripped, before LooksLikeAccessCodeQuery
    /// treats search text as an access code. For example, "12-34" qualifies with 4 digits, while
    /// "12 3" has only 3 and does not.
    /// </summary>
    internal const int MinAccessCodeQueryLength = 4;

    /// <summary>
    /// A single static client is shared by every instance, so all portal calls reuse one connection
    /// pool. The 15-second Timeout applies to each SendAsync; when it elapses, HttpClient raises
    /// TaskCanceledException, which is an OperationCanceledException, so the public methods rethrow
    /// it rather than returning portal_unreachable.
    /// </summary>
    private static readonly HttpClient HttpClient = new(CreateHandler())
    {
        Timeout = TimeSpan.FromSeconds(15)
    };

    /// <summary>
    /// Trimmed portal root, never null. An empty value makes the methods that check it return
    /// portal_not_configured before any request is built.
    /// </summary>
    private readonly string _portalBaseUrl;

    /// <summary>
    /// Recycling pooled connections every five minutes lets a long-lived static HttpClient pick up
    /// DNS changes for the portal host instead of keeping one socket forever.
    /// </summary>
    private static SocketsHttpHandler CreateHandler() => new()
    {
        PooledConnectionLifetime = TimeSpan.FromMinutes(5),
    };

    public ViewerConnectionCodeClient(string portalBaseUrl)
    {
        // A null argument becomes an empty string, so later IsNullOrWhiteSpace checks and TrimEnd
        // in PostJsonAsync never meet null.
        _portalBaseUrl = (portalBaseUrl ?? "").Trim();
    }

    public async Task<ViewerConnectionRedeemResponse> RedeemAsync(string accessCode, CancellationToken cancellationToken = default)
    {
        // Convenience overload: it fills in this machine's name and the current user name and
        // always advertises SupportsScreenViewAuthFlow = true. It then delegates to the
        // request-based overload, which does all validation and error mapping.
        return await RedeemAsync(new ViewerConnectionRedeemRequest
        {
            AccessCode = accessCode,
            SupportsScreenViewAuthFlow = true,
            ViewerMachineName = Environment.MachineName ?? "",
            ViewerUserName = Environment.UserName ?? "",
        }, cancellationToken).ConfigureAwait(false);
    }

    public async Task<ViewerConnectionRedeemResponse> RedeemAsync(ViewerConnectionRedeemRequest request, CancellationToken cancellationToken = default)
    {
        // A null request is treated as an empty one, so it fails the code/attempt check below
        // instead of throwing.
        request ??= new ViewerConnectionRedeemRequest();
        // Only digits survive normalization, so "123 456-789" becomes "123456789". Text with no
        // digits becomes "", which counts as missing.
        var accessCode = NormalizeAccessCode(request.AccessCode);
        var attemptId = request.AttemptId?.Trim() ?? "";
        // Either a code or an AttemptId is enough to proceed. This lets a follow-up call, for
        // example after a password or PIN step, identify itself by attempt alone.
        if (string.IsNullOrWhiteSpace(accessCode) && string.IsNullOrWhiteSpace(attemptId))
        {
            return new ViewerConnectionRedeemResponse
            {
                Ok = false,
                ErrorCode = "invalid_code",
                Message = "Введите код подключения из цифр.",
            };
        }

        if (string.IsNullOrWhiteSpace(_portalBaseUrl))
        {
            return new ViewerConnectionRedeemResponse
            {
                Ok = false,
                ErrorCode = "portal_not_configured",
                Message = "Не настроен адрес портала для получения кода подключения.",
            };
        }

        try
        {
            // A fresh request is sent rather than the caller's object. Names, version, kind and OS
            // are trimmed or defaulted to this machine, this assembly's version, "viewer" and
            // RuntimeInformation.OSDescription. Password and PinCode are passed through untrimmed,
            // with null turned into "".
            return await PostJsonAsync<ViewerConnectionRedeemRequest, ViewerConnectionRedeemResponse>(
                "/api/viewer-connections/redeem",
                new ViewerConnectionRedeemRequest
                {
                    AccessCode = accessCode,
                    AttemptId = attemptId,
                    Password = request.Password ?? "",
                    ViewerAuthToken = request.ViewerAuthToken ?? "",
                    PinCode = request.PinCode ?? "",
                    SupportsScreenViewAuthFlow = request.SupportsScreenViewAuthFlow,
                    ViewerMachineName = string.IsNullOrWhiteSpace(request.ViewerMachineName)
                        ? Environment.MachineName ?? ""
                        : request.ViewerMachineName.Trim(),
                    ViewerUserName = string.IsNullOrWhiteSpace(request.ViewerUserName)
                        ? Environment.UserName ?? ""
                        : request.ViewerUserName.Trim(),
                    ClientVersion = string.IsNullOrWhiteSpace(request.ClientVersion)
                        ? typeof(ViewerConnectionCodeClient).Assembly.GetName().Version?.ToString() ?? ""
                        : request.ClientVersion.Trim(),
                    ClientKind = string.IsNullOrWhiteSpace(request.ClientKind) ? "viewer" : request.ClientKind.Trim(),
                    ClientOs = string.IsNullOrWhiteSpace(request.ClientOs)
                        ? RuntimeInformation.OSDescription ?? ""
                        : request.ClientOs.Trim(),
                },
                () => new ViewerConnectionRedeemResponse { Ok = false, ErrorCode = "invalid_response", Message = "Портал вернул некорректный ответ." },
                cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation, including the HttpClient timeout, reaches the caller as an exception
            // instead of being mapped to an error response.
            throw;
        }
        catch
        {
            // Covers network failures and JsonException from a body that is empty or not valid
            // JSON, since PostJsonAsync does not catch these itself.
            return new ViewerConnectionRedeemResponse
            {
                Ok = false,
                ErrorCode = "portal_unreachable",
                Message = "Не удалось связаться с порталом.",
            };
        }
    }

    /// <summary>
    /// Asks the portal to send a sign-in code to the given email. The result is a
    /// ViewerAuthTokenResponse, which is not one of the types whose error fields PostJsonAsync
    /// fills in on an HTTP error status, so it comes back exactly as parsed.
    /// </summary>
    public async Task<ViewerAuthTokenResponse> SendViewerAuthCodeAsync(string email, CancellationToken cancellationToken = default)
    {
        var normalized = (email ?? "").Trim();
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return new ViewerAuthTokenResponse
            {
                Ok = false,
                ErrorCode = "invalid_email",
                Message = "Укажите email.",
            };
        }

        try
        {
            return await PostJsonAsync<ViewerAuthSendCodeRequest, ViewerAuthTokenResponse>(
                "/api/viewer-auth/send-code",
                new ViewerAuthSendCodeRequest { Email = normalized },
                () => new ViewerAuthTokenResponse { Ok = false, ErrorCode = "invalid_response", Message = "Портал вернул некорректный ответ." },
                cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            return new ViewerAuthTokenResponse
            {
                Ok = false,
                ErrorCode = "portal_unreachable",
                Message = "Не удалось связаться с порталом.",
            };
        }
    }

    /// <summary>
    /// Completes the email sign-in by exchanging the emailed code for a token. Both values are
    /// trimmed and both must be non-blank before anything is sent.
    /// </summary>
    public async Task<ViewerAuthTokenResponse> VerifyViewerAuthCodeAsync(string email, string code, CancellationToken cancellationToken = default)
    {
        var normalizedEmail = (email ?? "").Trim();
        var normalizedCode = (code ?? "").Trim();
        if (string.IsNullOrWhiteSpace(normalizedEmail) || string.IsNullOrWhiteSpace(normalizedCode))
        {
            return new ViewerAuthTokenResponse
            {
                Ok = false,
                ErrorCode = "invalid_request",
                Message = "Укажите email и код.",
            };
        }

        try
        {
            return await PostJsonAsync<ViewerAuthVerifyCodeRequest, ViewerAuthTokenResponse>(
                "/api/viewer-auth/verify-code",
                new ViewerAuthVerifyCodeRequest { Email = normalizedEmail, Code = normalizedCode },
                () => new ViewerAuthTokenResponse { Ok = false, ErrorCode = "invalid_response", Message = "Портал вернул некорректный ответ." },
                cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            return new ViewerAuthTokenResponse
            {
                Ok = false,
                ErrorCode = "portal_unreachable",
                Message = "Не удалось связаться с порталом.",
            };
        }
    }

    /// <summary>
    /// Best-effort server-side logout with no result. It returns immediately when there is no token
    /// or no portal address.
    /// </summary>
    public async Task LogoutViewerAuthTokenAsync(string viewerAuthToken, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(viewerAuthToken) || string.IsNullOrWhiteSpace(_portalBaseUrl))
        {
            return;
        }

        try
        {
            // The parsed response is discarded, so the factory only has to supply some non-null
            // object.
            await PostJsonAsync<ViewerAuthLogoutRequest, ViewerAuthTokenResponse>(
                "/api/viewer-auth/logout",
                new ViewerAuthLogoutRequest { ViewerAuthToken = viewerAuthToken.Trim() },
                () => new ViewerAuthTokenResponse(),
                cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // Локальная очистка авторизации выполняется вызывающим кодом.
        }
    }

    /// <summary>
    /// Returns the signed-in user's library. A blank token is rejected locally as
    /// viewer_auth_invalid before the portal address is checked, so a missing token wins when both
    /// are absent.
    /// </summary>
    public async Task<ViewerLibraryListResponse> ListViewerLibraryAsync(string viewerAuthToken, CancellationToken cancellationToken = default)
    {
        var normalized = (viewerAuthToken ?? "").Trim();
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return new ViewerLibraryListResponse
            {
                Ok = false,
                ErrorCode = "viewer_auth_invalid",
                Message = "Требуется вход в Viewer.",
            };
        }

        if (string.IsNullOrWhiteSpace(_portalBaseUrl))
        {
            return new ViewerLibraryListResponse
            {
                Ok = false,
                ErrorCode = "portal_not_configured",
                Message = "Не настроен адрес портала.",
            };
        }

        try
        {
            return await PostJsonAsync<ViewerLibraryListRequest, ViewerLibraryListResponse>(
                "/api/viewer-library/list",
                new ViewerLibraryListRequest { ViewerAuthToken = normalized },
                () => new ViewerLibraryListResponse { Ok = false, ErrorCode = "invalid_response", Message = "Портал вернул некорректный ответ." },
                cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            return new ViewerLibraryListResponse
            {
                Ok = false,
                ErrorCode = "portal_unreachable",
                Message = "Не удалось связаться с порталом.",
            };
        }
    }

    /// <summary>
    /// Like the other library mutations below, it only replaces a null request with a default
    /// instance and sends it unchanged. Token and field validation is left to the portal.
    /// </summary>
    public Task<ViewerLibraryMutationResponse> SelectViewerWorkspaceAsync(ViewerWorkspaceSelectRequest request, CancellationToken cancellationToken = default) =>
        PostViewerLibraryMutationAsync("/api/viewer-library/workspace/select", request ?? new(), cancellationToken);

    /// <summary>
    /// Starts a connection to a library item. Checks run in order: token, then item id, then portal
    /// address, so the first missing piece decides the error code.
    /// </summary>
    public async Task<ViewerLibraryLaunchResponse> LaunchViewerLibraryItemAsync(
        ViewerLibraryLaunchRequest request,
        CancellationToken cancellationToken = default)
    {
        request ??= new ViewerLibraryLaunchRequest();
        var viewerAuthToken = (request.ViewerAuthToken ?? "").Trim();
        var onlineItemId = request.OnlineItemId?.Trim() ?? "";
        // This failure echoes the trimmed OnlineItemId back so the caller can tell which item
        // needs sign-in.
        if (string.IsNullOrWhiteSpace(viewerAuthToken))
        {
            return new ViewerLibraryLaunchResponse
            {
                Ok = false,
                ErrorCode = "viewer_auth_invalid",
                Message = "Требуется вход в Viewer.",
                OnlineItemId = onlineItemId,
            };
        }

        if (string.IsNullOrWhiteSpace(onlineItemId))
        {
            return new ViewerLibraryLaunchResponse
            {
                Ok = false,
                ErrorCode = "item_not_found",
                Message = "Облачное подключение не найдено.",
            };
        }

        if (string.IsNullOrWhiteSpace(_portalBaseUrl))
        {
            return new ViewerLibraryLaunchResponse
            {
                Ok = false,
                ErrorCode = "portal_not_configured",
                Message = "Не настроен адрес портала.",
            };
        }

        try
        {
            // The request is rebuilt with trimmed token, item id and attempt id, and with machine
            // and user names defaulted to this machine. Password and PinCode are copied untrimmed,
            // with null turned into "".
            return await PostJsonAsync<ViewerLibraryLaunchRequest, ViewerLibraryLaunchResponse>(
                "/api/viewer-library/launch",
                new ViewerLibraryLaunchRequest
                {
                    ViewerAuthToken = viewerAuthToken,
                    OnlineItemId = onlineItemId,
                    AttemptId = request.AttemptId?.Trim() ?? "",
                    Password = request.Password ?? "",
                    PinCode = request.PinCode ?? "",
                    ViewerMachineName = string.IsNullOrWhiteSpace(request.ViewerMachineName)
                        ? Environment.MachineName ?? ""
                        : request.ViewerMachineName.Trim(),
                    ViewerUserName = string.IsNullOrWhiteSpace(request.ViewerUserName)
                        ? Environment.UserName ?? ""
                        : request.ViewerUserName.Trim(),
                },
                () => new ViewerLibraryLaunchResponse { Ok = false, ErrorCode = "invalid_response", Message = "Портал вернул некорректный ответ." },
                cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            return new ViewerLibraryLaunchResponse
            {
                Ok = false,
                ErrorCode = "portal_unreachable",
                Message = "Не удалось связаться с порталом.",
            };
        }
    }

    public Task<ViewerLibraryMutationResponse> CreateViewerLibraryFolderAsync(ViewerLibraryCreateFolderRequest request, CancellationToken cancellationToken = default) =>
        PostViewerLibraryMutationAsync("/api/viewer-library/folders/create", request ?? new(), cancellationToken);

    public Task<ViewerLibraryMutationResponse> RenameViewerLibraryFolderAsync(ViewerLibraryRenameFolderRequest request, CancellationToken cancellationToken = default) =>
        PostViewerLibraryMutationAsync("/api/viewer-library/folders/rename", request ?? new(), cancellationToken);

    public Task<ViewerLibraryMutationResponse> DeleteViewerLibraryFolderAsync(ViewerLibraryDeleteFolderRequest request, CancellationToken cancellationToken = default) =>
        PostViewerLibraryMutationAsync("/api/viewer-library/folders/delete", request ?? new(), cancellationToken);

    public Task<ViewerLibraryMutationResponse> AssignViewerLibraryFolderAsync(ViewerLibraryAssignFolderRequest request, CancellationToken cancellationToken = default) =>
        PostViewerLibraryMutationAsync("/api/viewer-library/items/assign-folder", request ?? new(), cancellationToken);

    public Task<ViewerLibraryMutationResponse> SetViewerLibraryFavoriteAsync(ViewerLibrarySetFavoriteRequest request, CancellationToken cancellationToken = default) =>
        PostViewerLibraryMutationAsync("/api/viewer-library/items/set-favorite", request ?? new(), cancellationToken);

    public Task<ViewerLibraryMutationResponse> RenameViewerLibraryItemAsync(ViewerLibraryRenameItemRequest request, CancellationToken cancellationToken = default) =>
        PostViewerLibraryMutationAsync("/api/viewer-library/items/rename", request ?? new(), cancellationToken);

    public Task<ViewerLibraryMutationResponse> SetViewerLibraryIconAsync(ViewerLibrarySetIconRequest request, CancellationToken cancellationToken = default) =>
        PostViewerLibraryMutationAsync("/api/viewer-library/items/set-icon", request ?? new(), cancellationToken);

    public Task<ViewerLibraryMutationResponse> DeleteViewerLibraryItemAsync(ViewerLibraryDeleteSavedConnectionRequest request, CancellationToken cancellationToken = default) =>
        PostViewerLibraryMutationAsync("/api/viewer-library/items/delete-saved", request ?? new(), cancellationToken);

    public Task<ViewerLibraryMutationResponse> CreateViewerLibrarySavedConnectionAsync(ViewerLibraryCreateSavedConnectionRequest request, CancellationToken cancellationToken = default) =>
        PostViewerLibraryMutationAsync("/api/viewer-library/items/create-saved", request ?? new(), cancellationToken);

    /// <summary>
    /// Shared body for every library mutation endpoint. It checks the portal address, posts through
    /// PostJsonAsync, and converts exceptions other than cancellation into portal_unreachable, all
    /// with the single ViewerLibraryMutationResponse type.
    /// </summary>
    private async Task<ViewerLibraryMutationResponse> PostViewerLibraryMutationAsync<TRequest>(
        string relativeUrl,
        TRequest payload,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(_portalBaseUrl))
        {
            return new ViewerLibraryMutationResponse
            {
                Ok = false,
                ErrorCode = "portal_not_configured",
                Message = "Не настроен адрес портала.",
            };
        }

        try
        {
            return await PostJsonAsync<TRequest, ViewerLibraryMutationResponse>(
                relativeUrl,
                payload,
                () => new ViewerLibraryMutationResponse { Ok = false, ErrorCode = "invalid_response", Message = "Портал вернул некорректный ответ." },
                cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            return new ViewerLibraryMutationResponse
            {
                Ok = false,
                ErrorCode = "portal_unreachable",
                Message = "Не удалось связаться с порталом.",
            };
        }
    }

    /// <summary>
    /// Core transport used by every network call; it throws on network errors and malformed JSON
    /// and leaves those to its callers. createInvalidResponse is used only when deserialization
    /// yields null, which happens for a literal JSON null body.
    /// </summary>
    private async Task<TResponse> PostJsonAsync<TRequest, TResponse>(
        string relativeUrl,
        TRequest payload,
        Func<TResponse> createInvalidResponse,
        CancellationToken cancellationToken)
        where TResponse : class
    {
        // TrimEnd keeps a base address that ends in a slash from producing a double slash before
        // the path, because every relative path here starts with "/".
        var url = _portalBaseUrl.TrimEnd('/') + relativeUrl;
        using var request = new HttpRequestMessage(HttpMethod.Post, url);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        request.Content = new StringContent(JsonSerializer.Serialize(payload, ProtocolJson.Options), Encoding.UTF8, "application/json");

        using var response = await HttpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // The body is read and parsed before the status is checked, so an error reply that carries
        // its own ErrorCode and Message in JSON is kept and shown to the user.
        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        var result = JsonSerializer.Deserialize<TResponse>(body, ProtocolJson.Options) ?? createInvalidResponse();

        // On a non-success status, only the five response types listed below get their fields
        // filled in, and only when the body carried no ErrorCode. A 502 with no error code becomes
        // Ok = false, portal_http_error and a message ending in 502. If the body already had an
        // ErrorCode, the object is returned as parsed, Ok included.
        if (!response.IsSuccessStatusCode)
        {
            var httpErrorMessage = $"Ошибка портала: {(int)response.StatusCode}.";
            switch (result)
            {
                case ViewerConnectionRedeemResponse redeem:
                    if (string.IsNullOrWhiteSpace(redeem.ErrorCode))
                    {
                        redeem.Ok = false;
                        redeem.ErrorCode = "portal_http_error";
                        redeem.Message = httpErrorMessage;
                    }
                    break;
                case ViewerConnectionLookupResponse lookup:
                    if (string.IsNullOrWhiteSpace(lookup.ErrorCode))
                    {
                        lookup.Ok = false;
                        lookup.ErrorCode = "portal_http_error";
                        lookup.Message = httpErrorMessage;
                    }
                    break;
                case ViewerLibraryListResponse list:
                    if (string.IsNullOrWhiteSpace(list.ErrorCode))
                    {
                        list.Ok = false;
                        list.ErrorCode = "portal_http_error";
                        list.Message = httpErrorMessage;
                    }
                    break;
                case ViewerLibraryLaunchResponse launch:
                    if (string.IsNullOrWhiteSpace(launch.ErrorCode))
                    {
                        launch.Ok = false;
                        launch.ErrorCode = "portal_http_error";
                        launch.Message = httpErrorMessage;
                    }
                    break;
                case ViewerLibraryMutationResponse mutation:
                    if (string.IsNullOrWhiteSpace(mutation.ErrorCode))
                    {
                        mutation.Ok = false;
                        mutation.ErrorCode = "portal_http_error";
                        mutation.Message = httpErrorMessage;
                    }
                    break;
            }
        }

        return result;
    }

    /// <summary>
    /// Queries the state of a code without redeeming it. The optional statusPollToken is trimmed
    /// and sent, which lets a caller poll the same code repeatedly.
    /// </summary>
    public async Task<ViewerConnectionLookupResponse> LookupAsync(
        string accessCode,
        string statusPollToken = "",
        CancellationToken cancellationToken = default)
    {
        // Unlike RedeemAsync, no AttemptId alternative exists here, so a code with no digits is
        // always rejected locally.
        var normalized = NormalizeAccessCode(accessCode);
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return new ViewerConnectionLookupResponse
            {
                Ok = false,
                ErrorCode = "invalid_code",
                Message = "Введите код подключения из цифр.",
            };
        }

        if (string.IsNullOrWhiteSpace(_portalBaseUrl))
        {
            return new ViewerConnectionLookupResponse
            {
                Ok = false,
                ErrorCode = "portal_not_configured",
                Message = "Не настроен адрес портала для получения кода подключения.",
            };
        }

        try
        {
            return await PostJsonAsync<ViewerConnectionLookupRequest, ViewerConnectionLookupResponse>(
                "/api/viewer-connections/lookup",
                new ViewerConnectionLookupRequest
                {
                    AccessCode = normalized,
                    StatusPollToken = statusPollToken?.Trim() ?? "",
                },
                () => new ViewerConnectionLookupResponse { Ok = false, ErrorCode = "invalid_response", Message = "Портал вернул некорректный ответ." },
                cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            return new ViewerConnectionLookupResponse
            {
                Ok = false,
                ErrorCode = "portal_unreachable",
                Message = "Не удалось связаться с порталом.",
            };
        }
    }

    /// <summary>
    /// Needed because LookupAsync(code, token) cannot bind to the three-parameter overload, whose
    /// second parameter is a string. This overload supplies an empty poll token.
    /// </summary>
    public Task<ViewerConnectionLookupResponse> LookupAsync(string accessCode, CancellationToken cancellationToken)
        => LookupAsync(accessCode, "", cancellationToken);

    /// <summary>
    /// Keeps every character that char.IsDigit accepts, which includes Unicode decimal digits
    /// beyond ASCII, and drops everything else. For example, "12a-34 5" becomes "12345", and null
    /// or whitespace becomes "".
    /// </summary>
    internal static string NormalizeAccessCode(string accessCode)
    {
        if (string.IsNullOrWhiteSpace(accessCode))
        {
            return "";
        }

        var digits = accessCode.Where(char.IsDigit).ToArray();
        return digits.Length == 0 ? "" : new string(digits);
    }

    /// <summary>
    /// Строка подходит для онлайн-поиска по коду: только цифры и группировка пробелами/дефисами,
    /// как в обычной строке адреса. Буквы и другие знаки — обычный текстовый поиск.
    /// </summary>
    internal static bool LooksLikeAccessCodeQuery(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        // Every character must be a digit, a space, a hyphen or a no-break space. One letter or
        // other symbol, as in "123.456", sends the text to ordinary text search.
        foreach (var c in text)
        {
            if (char.IsDigit(c))
            {
                continue;
            }

            if (c is ' ' or '-' or '\u00a0')
            {
                continue;
            }

            return false;
        }

        // Separators alone, such as "- -", pass the loop but yield 0 digits and fail this length
        // check.
        return NormalizeAccessCode(text).Length >= MinAccessCodeQueryLength;
    }

    /// <summary>
    /// Код подключения копируют из карточки; в строке поиска удобно вставлять текст без разделителей.
    /// </summary>
    internal static string? TryExtractAccessCodeFromQuery(string? text)
    {
        // Reuses the stricter shape check, so "ab1234" returns null even though it contains four
        // digits. Accepted input such as "123-456" comes back as "123456".
        if (!LooksLikeAccessCodeQuery(text))
        {
            return null;
        }

        var d = NormalizeAccessCode(text);
        return string.IsNullOrWhiteSpace(d) ? null : d;
    }

    /// <summary>
    /// Отображение: группы по три цифры через пробел.
    /// </summary>
    internal static string FormatAccessCodeLabel(string? accessCode)
    {
        // The input is split as given, without normalization, into groups of three from the left,
        // so the last group may be shorter. For example, "1234567" becomes "123 456 7".
        if (string.IsNullOrWhiteSpace(accessCode))
        {
            return "";
        }

        var parts = new List<string>();
        for (var i = 0; i < accessCode.Length; i += 3)
        {
            parts.Add(accessCode.Substring(i, Math.Min(3, accessCode.Length - i)));
        }

        return string.Join(" ", parts);
    }

    /// <summary>
    /// A blank needle matches everything, even a blank haystack. A non-blank needle never matches a
    /// blank haystack.
    /// </summary>
    internal static bool MatchesSearchQuery(string? haystack, string? needle)
    {
        if (string.IsNullOrWhiteSpace(needle))
        {
            return true;
        }

        if (string.IsNullOrWhiteSpace(haystack))
        {
            return false;
        }

        var needleTrim = needle.Trim();
        // First pass: a case-insensitive substring match on the trimmed needle covers names and
        // codes typed exactly as stored.
        if (haystack.Contains(needleTrim, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Second pass, for needles that contain digits. Both sides are reduced to digits, so
        // "123456" finds "Office 123-456". Because all digits in the haystack are joined, "Room
        // 12, floor 34" also matches "1234".
        var needleDigits = NormalizeAccessCode(needleTrim);
        if (needleDigits.Length == 0)
        {
            return false;
        }

        // Сравнение только по цифрам: пробелы и дефисы равнозначны в поиске по подключению.
        return NormalizeAccessCode(haystack).Contains(needleDigits, StringComparison.Ordinal);
    }

    /// <summary>
    /// True as soon as any field matches. An empty field list returns false even for a blank
    /// needle, because the per-field rule that a blank needle always matches is never reached.
    /// </summary>
    internal static bool MatchesSearchQuery(IEnumerable<string?> fields, string? needle)
    {
        foreach (var field in fields)
        {
            if (MatchesSearchQuery(field, needle))
            {
                return true;
            }
        }

        return false;
    }
}

/// <summary>Пользовательская папка в общем каталоге Viewer.</summary>
public sealed class ViewerConnectionFolder
{
    /// <summary>
    /// Id and Name start as empty strings. ParentId has no initializer and stays null until
    /// assigned. CreatedUtc holds the default DateTimeOffset until set.
    /// </summary>
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string? ParentId { get; set; }
    public DateTimeOffset CreatedUtc { get; set; }
}
