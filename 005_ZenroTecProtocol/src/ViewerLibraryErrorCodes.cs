/*
 * Lists the snake_case error code strings for viewer library operations. They cover
 * authentication, folder and item lookup, moving, favoriting, renaming, deleting, icon edits,
 * saving connections, portal reachability and rate limiting.
 */
namespace ZenroTec.Protocol;

public static class ViewerLibraryErrorCodes
{
    public const string ViewerAuthInvalid = "viewer_auth_invalid";

    public const string FolderNotFound = "folder_not_found";

    public const string InvalidAccessCode = "invalid_access_code";

    public const string ItemNotMovable = "item_not_movable";

    public const string ItemNotFavoritable = "item_not_favoritable";

    public const string SetFavoriteFailed = "set_favorite_failed";

    public const string SaveConnectionFailed = "save_connection_failed";

    public const string PortalUnreachable = "portal_unreachable";

    /// <summary>
    /// RateLimited has the same value as ScreenViewAuthStates.RateLimited, so a bare string cannot
    /// tell which set it came from.
    /// </summary>
    public const string RateLimited = "rate_limited";

    public const string ItemNotFound = "item_not_found";

    public const string ItemNotDeletable = "item_not_deletable";

    public const string ItemNotRenamable = "item_not_renamable";

    public const string RenameFailed = "rename_failed";

    public const string ItemIconNotEditable = "item_icon_not_editable";

    public const string InvalidIcon = "invalid_icon";

    public const string InvalidIconColor = "invalid_icon_color";

    public const string SetIconFailed = "set_icon_failed";

    public const string ItemReadOnly = "item_read_only";
}
