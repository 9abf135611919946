/*
 * The outcome of a credential prompt: the user either cancelled or confirmed it.
 */
namespace ZenroTec.Agent.Desktop;

public enum LinuxGnomeRdpCredentialResultStatus
{
    Cancelled,
    Confirmed
}
