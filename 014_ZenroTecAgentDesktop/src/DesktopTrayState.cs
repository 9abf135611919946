/*
 * Connection states the desktop tray icon can show: disconnected, connected or failed.
 */
namespace ZenroTec.Agent.Desktop;

internal enum DesktopTrayState
{
    Disconnected,
    Connected,
    Error
}
