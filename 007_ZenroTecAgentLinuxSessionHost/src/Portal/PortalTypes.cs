namespace ZenroTec.Agent.Linux.SessionHost.Portal;

/// <summary>RemoteDesktop device types (bit mask).</summary>
[Flags]
internal enum PortalDeviceTypes : uint
{
    Keyboard = 1,
    Pointer = 2,
}

/// <summary>ScreenCast source types (bit mask).</summary>
[Flags]
internal enum PortalSourceTypes : uint
{
    Monitor = 1,
}
