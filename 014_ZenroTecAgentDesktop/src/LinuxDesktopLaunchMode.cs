/*
 * The two ways the Linux desktop app can start: in the tray or as an admin window.
 */
namespace ZenroTec.Agent.Desktop;

internal enum LinuxDesktopLaunchMode
{
    Tray,
    AdminWindow
}
