using System;
using System.Linq;

namespace ZenroTec.Agent.Notifier;

/// <summary>What the tray shows for one status answer of the service (or for no answer).</summary>
internal sealed class AgentTrayView
{
    public AgentTrayState State { get; set; }
    public string StateText { get; set; } = "";
    public string DetailText { get; set; } = "";
    public string NotifyText { get; set; } = "";
    public PendingScreenViewApprovalDto? Approval { get; set; }
}

internal enum ApprovalPopupAction
{
    None,
    Show,
    Hide
}

/// <summary>
/// Turns the service's status into tray state, tooltip text and the approval the popup should
/// show. No WinForms types, so the rules run in tests without a desktop.
/// </summary>
internal static class AgentTrayStatusPresenter
{
    internal const string ServiceUnavailableText = "служба недоступна";

    public static AgentTrayView Build(AgentServiceStatusDto? status, DateTimeOffset nowUtc)
    {
        if (status is null)
        {
            return new AgentTrayView
            {
                State = AgentTrayState.Disconnected,
                StateText = ServiceUnavailableText,
                DetailText = "Нет ответа от службы ZenroTec Agent.",
                NotifyText = NotifierNotifyTextFormatter.BuildNotifyText(ServiceUnavailableText, "")
            };
        }

        var state = status.IsConnected
            ? AgentTrayState.Connected
            : status.IsRunning ? AgentTrayState.Connecting : AgentTrayState.Disconnected;
        var stateText = string.IsNullOrWhiteSpace(status.StatusTitle)
            ? state switch
            {
                AgentTrayState.Connected => "подключено",
                AgentTrayState.Connecting => "подключение…",
                _ => "служба остановлена"
            }
            : status.StatusTitle!.Trim();
        var code = status.IsScreenAccessCodeAvailable ? status.ScreenAccessCode ?? "" : "";
        var pin = status.IsScreenViewPinAvailable
                  && (status.CurrentScreenViewPinExpiresUtc is null || status.CurrentScreenViewPinExpiresUtc > nowUtc)
            ? status.CurrentScreenViewPin
            : null;

        return new AgentTrayView
        {
            State = state,
            StateText = stateText,
            DetailText = status.StatusText?.Trim() ?? "",
            NotifyText = NotifierNotifyTextFormatter.BuildNotifyText(stateText, code, pin),
            Approval = SelectApproval(status, nowUtc)
        };
    }

    /// <summary>
    /// The oldest request that has an attempt id and has not expired yet; the others wait until
    /// it is answered.
    /// </summary>
    public static PendingScreenViewApprovalDto? SelectApproval(AgentServiceStatusDto status, DateTimeOffset nowUtc)
    {
        return (status.PendingScreenViewApprovals ?? [])
            .Where(x => x is not null && !string.IsNullOrWhiteSpace(x.AttemptId) && x.ExpiresUtc > nowUtc)
            .OrderBy(x => x.CreatedUtc)
            .FirstOrDefault();
    }

    /// <summary>
    /// A request is put in the popup once: polling the same attempt again does not re-show it
    /// (that would snap a dragged popup back, or bring back one the user closed). The popup is
    /// hidden when nothing is pending any more.
    /// </summary>
    public static ApprovalPopupAction DecideApprovalPopup(
        PendingScreenViewApprovalDto? selected,
        string shownAttemptId,
        bool popupVisible)
    {
        if (selected is null)
        {
            return popupVisible ? ApprovalPopupAction.Hide : ApprovalPopupAction.None;
        }

        return string.Equals(selected.AttemptId.Trim(), shownAttemptId, StringComparison.Ordinal)
            ? ApprovalPopupAction.None
            : ApprovalPopupAction.Show;
    }
}
