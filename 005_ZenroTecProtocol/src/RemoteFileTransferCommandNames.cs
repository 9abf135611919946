/*
 * Holds the wire command names for remote file-manager requests and the two transfer direction
 * strings, all in lowercase snake_case.
 */
namespace ZenroTec.Protocol;

public static class RemoteFileCommandNames
{
    public const string ListRoots = "list_roots";

    public const string ListQuickAccess = "list_quick_access";

    public const string ListDirectory = "list_directory";

    public const string ReadTextFile = "read_text_file";

    public const string WriteTextFile = "write_text_file";

    public const string CreateDirectory = "create_directory";

    public const string RenamePath = "rename_path";

    public const string DeletePath = "delete_path";

    public const string StartDownload = "start_download";

    public const string StartUpload = "start_upload";

    public const string CancelTransfer = "cancel_transfer";

    /// <summary>
    /// Release has the same string as RemoteTaskCommandNames.Release, so the string alone does not
    /// tell the two apart.
    /// </summary>
    public const string Release = "release";
}

public static class RemoteFileTransferDirections
{
    public const string Upload = "upload";

    public const string Download = "download";
}
