/*
 * Chooses how severe a missing local Remote Desktop group membership is. Accounts from a foreign
 * domain get a warning, because domain group policy may still grant access; local or
 * machine-qualified accounts get a critical issue asking for the group to be added.
 */
namespace ZenroTec.Agent;

internal static class AgentRdpMembershipEvaluator
{
    internal static AgentRdpReadinessIssue BuildMissingLocalGroupIssue(
        AgentRdpUserNameParser.ParsedRdpUser parsed,
        string machineName)
    {
        // A name like MYPC\bob whose domain equals machineName counts as local, so it falls
        // through to the critical case.
        if (parsed.HasDomain && !parsed.IsLocalAccountForMachine(machineName))
        {
            return new AgentRdpReadinessIssue(
                AgentRdpReadinessLevel.Warning,
                "Доменный пользователь «" + parsed.DisplayName
                + "» найден, но не входит в локальные группы «Пользователи удалённого рабочего стола» или «Администраторы» на этом компьютере. Доступ может быть предоставлен через групповую политику домена.");
        }

        return new AgentRdpReadinessIssue(
            AgentRdpReadinessLevel.Critical,
            "Пользователь «" + parsed.DisplayName
            + "» не входит в группу «Пользователи удалённого рабочего стола» и не является администратором. Добавьте его в эту группу.");
    }
}
