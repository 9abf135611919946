using ZenroTec.Viewer.Properties;

namespace ZenroTec.Viewer;

public enum ViewerDesktopShortcutLocation
{
    Desktop,
    StartMenu,
}
