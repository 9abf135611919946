/*
 * Modes the viewer can start in: picker, or a code, id or file.
 */
namespace ZenroTec.Viewer;

public enum ViewerLaunchMode
{
    Picker,
    AccessCode,
    ShortcutId,
    OnlineItemId,
    ConnectionFile,
}
