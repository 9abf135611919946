/*
 * The outcomes of a request for elevated Linux privileges: started, cancelled or failed.
 */
namespace ZenroTec.Agent.Desktop;

internal enum LinuxPrivilegeRequestResult
{
    Started,
    Cancelled,
    Failed
}
