/*
 * Places where the viewer can create a shortcut.
 */
namespace ZenroTec.Viewer;

public enum ViewerDesktopShortcutLocation
{
    Desktop,
    StartMenu,
}
