// 014's DesktopMainViewModel words its status with AgentMainWindowText (internal).
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("ZenroTec.Agent.Desktop")]
