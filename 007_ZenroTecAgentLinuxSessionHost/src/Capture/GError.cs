using System.Runtime.InteropServices;

namespace ZenroTec.Agent.Linux.SessionHost.Capture;

/// <summary>
/// GLib's GError as laid out in memory: quark, code, then the UTF-8 message pointer.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct GError
{
    public uint Domain;
    public int Code;
    public nint Message;
}
