using Tmds.DBus.Protocol;

namespace ZenroTec.Agent.Linux.SessionHost.Portal;

internal sealed partial class ClipboardPortalTransport
{
    /// <summary>
    /// Clipboard signals come from the portal service on the desktop object.
    /// </summary>
    private static MatchRule Rule(string member) => new()
    {
        Type = MessageType.Signal,
        Sender = Service,
        Path = PortalSessionBus.DesktopPath.ToString(),
        Interface = Interface,
        Member = member,
    };
}
