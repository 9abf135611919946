// Stand-in for the maker's portal, the viewer's sign-in and cloud-library routes (001 ViewerConnectionCodeClient):
// sign-in by e-mail code is a plain stand-in (no mail is sent: the one-time code is written to this server's log),
// and each account's library (folders, saved connections, favourites, names, icons) lives in memory only. Saved
// connections are access codes issued by this server's connection sync; their status comes from the agent's relay
// link, and launching one runs the same redeem as connect-by-code. Every account is on the free plan, in its own
// single workspace.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using ZenroTec.ConnectionFile;
using ZenroTec.Protocol;

namespace ZenroTec.StandIn.Server;

public static class ViewerLibraryRoutes
{
    private const int SignInCodeDigits = 6;
    private const int MaxSignInCodeFailures = 5;
    private const int MaxFolderDepth = 10;
    private static readonly TimeSpan SignInCodeLifetime = TimeSpan.FromMinutes(10);

    public static void Map(WebApplication app, StandInState state)
    {
        var logger = app.Logger;
        var accounts = new ConcurrentDictionary<string, ViewerAccount>(StringComparer.OrdinalIgnoreCase);
        var pendingCodes = new ConcurrentDictionary<string, PendingSignIn>(StringComparer.OrdinalIgnoreCase);
        var sessions = new ConcurrentDictionary<string, ViewerAccount>(StringComparer.Ordinal);

        app.MapPost("/api/viewer-auth/send-code", (ViewerAuthSendCodeRequest request) =>
        {
            var email = NormalizeEmail(request.Email);
            if (email is null)
                return AuthFail("invalid_email", "Укажите email.");
            var code = StandInState.RandomDigits(SignInCodeDigits);
            pendingCodes[email] = new PendingSignIn(code, DateTimeOffset.UtcNow + SignInCodeLifetime);
            logger.LogInformation("Viewer sign-in: code {Code} for {Email}", code, email);
            return Results.Json(new ViewerAuthTokenResponse { Ok = true, Email = email });
        });

        app.MapPost("/api/viewer-auth/verify-code", (ViewerAuthVerifyCodeRequest request) =>
        {
            var email = NormalizeEmail(request.Email);
            if (email is null || !pendingCodes.TryGetValue(email, out var pending))
                return AuthFail("invalid_code", "");
            lock (pending)
            {
                if (pending.ExpiresUtc < DateTimeOffset.UtcNow || pending.Failures >= MaxSignInCodeFailures)
                {
                    pendingCodes.TryRemove(email, out _);
                    return AuthFail("invalid_code", "");
                }

                if (!CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(pending.Code), Encoding.UTF8.GetBytes((request.Code ?? "").Trim())))
                {
                    pending.Failures++;
                    return AuthFail("invalid_code", "");
                }
            }

            pendingCodes.TryRemove(email, out _);
            var account = accounts.GetOrAdd(email, id => new ViewerAccount(id));
            var token = StandInState.Base64Url(RandomNumberGenerator.GetBytes(32));
            sessions[token] = account;
            logger.LogInformation("Viewer sign-in: {Email} signed in", email);
            return Results.Json(new ViewerAuthTokenResponse
            {
                Ok = true,
                Email = email,
                ViewerAuthToken = token,
                PlanName = FreePlanName,
            });
        });

        app.MapPost("/api/viewer-auth/logout", (ViewerAuthLogoutRequest request) =>
        {
            sessions.TryRemove((request.ViewerAuthToken ?? "").Trim(), out _);
            return Results.Json(new ViewerAuthTokenResponse { Ok = true });
        });

        app.MapPost("/api/viewer-library/list", (ViewerLibraryListRequest request) =>
        {
            if (!sessions.TryGetValue((request.ViewerAuthToken ?? "").Trim(), out var account))
                return Results.Json(new ViewerLibraryListResponse { ErrorCode = ViewerLibraryErrorCodes.ViewerAuthInvalid, Message = "Требуется вход в Viewer." });
            lock (account)
            {
                return Results.Json(new ViewerLibraryListResponse
                {
                    Ok = true,
                    Folders = account.Folders.Values.Select(folder => new ViewerLibraryFolderDto
                    {
                        Id = folder.Id,
                        ParentId = folder.ParentId,
                        Name = folder.Name,
                        Depth = account.DepthOf(folder),
                    }).ToList(),
                    Items = account.Items.Values.OrderBy(item => item.CreatedUtc).Select(item => ToDto(state, item)).ToList(),
                    PlanName = FreePlanName,
                    Workspaces = [new ViewerWorkspaceOptionDto { OwnerUserId = account.UserId, DisplayName = account.Email, IsSelected = true }],
                    ActiveWorkspaceOwnerUserId = account.UserId,
                });
            }
        });

        app.MapPost("/api/viewer-library/workspace/select", (ViewerWorkspaceSelectRequest request) =>
            Mutate(sessions, request.ViewerAuthToken, account => request.OwnerUserId == account.UserId
                ? Done()
                : MutationFail("workspace_not_found", "Окружение не найдено.")));

        app.MapPost("/api/viewer-library/folders/create", (ViewerLibraryCreateFolderRequest request) =>
            Mutate(sessions, request.ViewerAuthToken, account =>
            {
                var name = (request.Name ?? "").Trim();
                if (name.Length == 0)
                    return MutationFail("invalid_name", "Введите название папки.");
                var parentId = NullIfBlank(request.ParentFolderId);
                if (parentId is not null && !account.Folders.ContainsKey(parentId))
                    return MutationFail(ViewerLibraryErrorCodes.FolderNotFound, "");
                if (parentId is not null && account.DepthOf(account.Folders[parentId]) + 1 >= MaxFolderDepth)
                    return MutationFail("folder_too_deep", "Можно создавать подпапки не более 10 уровней вглубь.");
                var folder = new LibraryFolder(Guid.NewGuid().ToString("N"), parentId, name);
                account.Folders[folder.Id] = folder;
                return Done(folderId: folder.Id);
            }));

        app.MapPost("/api/viewer-library/folders/rename", (ViewerLibraryRenameFolderRequest request) =>
            Mutate(sessions, request.ViewerAuthToken, account =>
            {
                var name = (request.Name ?? "").Trim();
                if (name.Length == 0)
                    return MutationFail("invalid_name", "Введите название папки.");
                if (!account.Folders.TryGetValue((request.FolderId ?? "").Trim(), out var folder))
                    return MutationFail(ViewerLibraryErrorCodes.FolderNotFound, "");
                folder.Name = name;
                return Done(folderId: folder.Id);
            }));

        // The whole branch goes; its connections stay in the library, outside every folder.
        app.MapPost("/api/viewer-library/folders/delete", (ViewerLibraryDeleteFolderRequest request) =>
            Mutate(sessions, request.ViewerAuthToken, account =>
            {
                var folderId = (request.FolderId ?? "").Trim();
                if (!account.Folders.ContainsKey(folderId))
                    return MutationFail(ViewerLibraryErrorCodes.FolderNotFound, "");
                var branch = account.BranchOf(folderId);
                foreach (var id in branch)
                    account.Folders.Remove(id);
                foreach (var item in account.Items.Values.Where(item => item.FolderId is not null && branch.Contains(item.FolderId)))
                    item.FolderId = null;
                return Done(folderId: folderId);
            }));

        app.MapPost("/api/viewer-library/items/create-saved", (ViewerLibraryCreateSavedConnectionRequest request) =>
            Mutate(sessions, request.ViewerAuthToken, account =>
            {
                var code = new string((request.AccessCode ?? "").Where(char.IsDigit).ToArray());
                if (code.Length == 0)
                    return MutationFail(ViewerLibraryErrorCodes.InvalidAccessCode, "");
                if (state.FindCode(code) is null)
                    return MutationFail("invalid_code", "");
                var folderId = NullIfBlank(request.TargetFolderId);
                if (folderId is not null && !account.Folders.ContainsKey(folderId))
                    return MutationFail(ViewerLibraryErrorCodes.FolderNotFound, "");
                var existing = account.Items.Values.FirstOrDefault(item => item.AccessCode == code);
                if (existing is not null)
                    return Done(folderId: existing.FolderId ?? "", onlineItemId: existing.Id);
                var name = (request.DisplayName ?? "").Trim();
                var saved = new LibraryItem(Guid.NewGuid().ToString("N"), code, name.Length > 0 ? name : "Подключение " + code, folderId);
                account.Items[saved.Id] = saved;
                return Done(folderId: folderId ?? "", onlineItemId: saved.Id);
            }));

        app.MapPost("/api/viewer-library/items/assign-folder", (ViewerLibraryAssignFolderRequest request) =>
            MutateItem(sessions, request.ViewerAuthToken, request.OnlineItemId, (account, item) =>
            {
                var folderId = NullIfBlank(request.TargetFolderId);
                if (folderId is not null && !account.Folders.ContainsKey(folderId))
                    return MutationFail(ViewerLibraryErrorCodes.FolderNotFound, "");
                item.FolderId = folderId;
                return Done(folderId: folderId ?? "", onlineItemId: item.Id);
            }));

        app.MapPost("/api/viewer-library/items/set-favorite", (ViewerLibrarySetFavoriteRequest request) =>
            MutateItem(sessions, request.ViewerAuthToken, request.OnlineItemId, (_, item) =>
            {
                item.IsFavorite = request.IsFavorite;
                return Done(onlineItemId: item.Id);
            }));

        app.MapPost("/api/viewer-library/items/rename", (ViewerLibraryRenameItemRequest request) =>
            MutateItem(sessions, request.ViewerAuthToken, request.OnlineItemId, (_, item) =>
            {
                var name = (request.Name ?? "").Trim();
                if (name.Length == 0)
                    return MutationFail(ViewerLibraryErrorCodes.RenameFailed, "Введите название подключения.");
                item.DisplayName = name;
                return Done(onlineItemId: item.Id);
            }));

        app.MapPost("/api/viewer-library/items/set-icon", (ViewerLibrarySetIconRequest request) =>
            MutateItem(sessions, request.ViewerAuthToken, request.OnlineItemId, (_, item) =>
            {
                var iconId = string.IsNullOrWhiteSpace(request.IconId) ? ConnectionIconId.Auto : request.IconId.Trim();
                var colorId = (request.IconColorId ?? "").Trim();
                if (!ConnectionIconId.IsValid(iconId))
                    return MutationFail(ViewerLibraryErrorCodes.InvalidIcon, "");
                if (colorId.Length > 0 && !ConnectionIconColorId.IsValid(colorId))
                    return MutationFail(ViewerLibraryErrorCodes.InvalidIconColor, "");
                item.IconId = iconId;
                item.IconColorId = colorId;
                return Done(onlineItemId: item.Id);
            }));

        app.MapPost("/api/viewer-library/items/delete-saved", (ViewerLibraryDeleteSavedConnectionRequest request) =>
            MutateItem(sessions, request.ViewerAuthToken, request.OnlineItemId, (account, item) =>
            {
                account.Items.Remove(item.Id);
                return Done(onlineItemId: item.Id);
            }));

        // A library row opens like its access code: the same redeem (screen-view password, PIN and approval
        // included), continued by the attempt id the viewer sends back.
        app.MapPost("/api/viewer-library/launch", (ViewerLibraryLaunchRequest request) =>
        {
            if (!sessions.TryGetValue((request.ViewerAuthToken ?? "").Trim(), out var account))
                return MutationFail(ViewerLibraryErrorCodes.ViewerAuthInvalid, "Требуется вход в Viewer.");
            string accessCode;
            lock (account)
            {
                if (!account.Items.TryGetValue((request.OnlineItemId ?? "").Trim(), out var item))
                    return MutationFail(ViewerLibraryErrorCodes.ItemNotFound, "");
                accessCode = item.AccessCode;
            }

            return ViewerPortalRoutes.Redeem(state, new ViewerConnectionRedeemRequest
            {
                SupportsScreenViewAuthFlow = true,
                AccessCode = accessCode,
                AttemptId = request.AttemptId ?? "",
                Password = request.Password ?? "",
                PinCode = request.PinCode ?? "",
                ViewerAuthToken = request.ViewerAuthToken ?? "",
                ViewerMachineName = request.ViewerMachineName ?? "",
                ViewerUserName = request.ViewerUserName ?? "",
            });
        });
    }

    private const string FreePlanName = "Free";

    /// <summary>A saved connection as the list shows it: its code's target, and whether the agent is on the relay now.</summary>
    private static ViewerLibraryItemDto ToDto(StandInState state, LibraryItem item)
    {
        var dto = new ViewerLibraryItemDto
        {
            OnlineItemId = item.Id,
            DisplayName = item.DisplayName,
            Kind = "connection",
            SavedConnectionPublicId = item.Id,
            AccessCode = item.AccessCode,
            IsFavorite = item.IsFavorite,
            FolderId = item.FolderId ?? "",
            IconId = item.IconId,
            IconColorId = item.IconColorId,
            CanMove = true,
            SourceLabel = "Мои подключения",
        };
        var target = state.FindCode(item.AccessCode);
        var record = target is null ? null : state.FindAgent(target.AgentId);
        if (target is null || record is null)
        {
            dto.IsStatusAvailable = false;
            dto.StatusHint = "Код отозван";
            return dto;
        }

        dto.AgentId = record.AgentId;
        dto.ConnectionId = target.ConnectionId;
        dto.LaunchMode = target.IsScreenCode ? ViewerLaunchModes.Capture : ViewerLaunchModes.Rdp;
        lock (record.Sync)
        {
            if (!target.IsScreenCode && record.Connections.TryGetValue(target.ConnectionId, out var synced) && !string.IsNullOrWhiteSpace(synced.ProfileJson))
            {
                try
                {
                    var mode = JsonSerializer.Deserialize<ConnectionProfile>(synced.ProfileJson)?.ViewerTunnelMode;
                    if (!string.IsNullOrWhiteSpace(mode))
                        dto.LaunchMode = mode.Trim();
                }
                catch (JsonException)
                {
                }
            }
            dto.IsOnline = record.Link is not null;
            dto.LastOnlineUtc = dto.IsOnline ? DateTimeOffset.UtcNow : record.OfflineSinceUtc;
        }

        return dto;
    }

    private static IResult Mutate(ConcurrentDictionary<string, ViewerAccount> sessions, string? token, Func<ViewerAccount, IResult> change)
    {
        if (!sessions.TryGetValue((token ?? "").Trim(), out var account))
            return MutationFail(ViewerLibraryErrorCodes.ViewerAuthInvalid, "Требуется вход в Viewer.");
        lock (account)
            return change(account);
    }

    private static IResult MutateItem(ConcurrentDictionary<string, ViewerAccount> sessions, string? token, string? onlineItemId, Func<ViewerAccount, LibraryItem, IResult> change) =>
        Mutate(sessions, token, account => account.Items.TryGetValue((onlineItemId ?? "").Trim(), out var item)
            ? change(account, item)
            : MutationFail(ViewerLibraryErrorCodes.ItemNotFound, ""));

    private static string? NormalizeEmail(string? email)
    {
        var value = (email ?? "").Trim().ToLowerInvariant();
        var at = value.IndexOf('@');
        return at > 0 && at < value.Length - 1 && !value.Any(char.IsWhiteSpace) ? value : null;
    }

    private static string? NullIfBlank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    private static IResult Done(string folderId = "", string onlineItemId = "") =>
        Results.Json(new ViewerLibraryMutationResponse { Ok = true, FolderId = folderId, OnlineItemId = onlineItemId });

    private static IResult MutationFail(string errorCode, string message) =>
        Results.Json(new ViewerLibraryMutationResponse { Ok = false, ErrorCode = errorCode, Message = message });

    private static IResult AuthFail(string errorCode, string message) =>
        Results.Json(new ViewerAuthTokenResponse { Ok = false, ErrorCode = errorCode, Message = message });

    private sealed class PendingSignIn(string code, DateTimeOffset expiresUtc)
    {
        public string Code { get; } = code;
        public DateTimeOffset ExpiresUtc { get; } = expiresUtc;
        public int Failures { get; set; }
    }

    /// <summary>One signed-in e-mail's library; its user id (the workspace owner) is derived from the address.</summary>
    private sealed class ViewerAccount(string email)
    {
        public string Email { get; } = email;
        public long UserId { get; } = BitConverter.ToInt64(SHA256.HashData(Encoding.UTF8.GetBytes(email)), 0) & long.MaxValue | 1;
        public Dictionary<string, LibraryFolder> Folders { get; } = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, LibraryItem> Items { get; } = new(StringComparer.OrdinalIgnoreCase);

        public int DepthOf(LibraryFolder folder)
        {
            var depth = 0;
            for (var parent = folder.ParentId; parent is not null && Folders.TryGetValue(parent, out var next) && depth < MaxFolderDepth; parent = next.ParentId)
                depth++;
            return depth;
        }

        public HashSet<string> BranchOf(string folderId)
        {
            var branch = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { folderId };
            for (var added = true; added;)
            {
                added = false;
                foreach (var folder in Folders.Values)
                    if (folder.ParentId is not null && branch.Contains(folder.ParentId) && branch.Add(folder.Id))
                        added = true;
            }

            return branch;
        }
    }

    private sealed class LibraryFolder(string id, string? parentId, string name)
    {
        public string Id { get; } = id;
        public string? ParentId { get; } = parentId;
        public string Name { get; set; } = name;
    }

    private sealed class LibraryItem(string id, string accessCode, string displayName, string? folderId)
    {
        public string Id { get; } = id;
        public string AccessCode { get; } = accessCode;
        public string DisplayName { get; set; } = displayName;
        public string? FolderId { get; set; } = folderId;
        public bool IsFavorite { get; set; }
        public string IconId { get; set; } = ConnectionIconId.Auto;
        public string IconColorId { get; set; } = "";
        public DateTimeOffset CreatedUtc { get; } = DateTimeOffset.UtcNow;
    }
}
