/*
 * Node kinds in the connection picker's folders: all, category, stored folder.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ZenroTec.Viewer.ViewModels;

public enum ConnectionPickerFolderNodeKind
{
    All,
    Category,

    StoredFolder,
}
