/*
 * Declares two sort modes: by file timestamp or by version.
 */
using System.Text.Json.Serialization;

namespace ZenroTec.Update;

public enum DirectoryRetentionSortMode
{
    FileTime,
    Version
}
