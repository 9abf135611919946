/*
 * The two connection picker tabs: online and local connections.
 */
using System.Runtime.CompilerServices;

namespace ZenroTec.Viewer.ViewModels;

public enum ConnectionPickerTab
{
    Online,
    Local,
}
