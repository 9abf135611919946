/*
 * Represents one approval request waiting on the local user, with text fields fixed at creation
 * and two mutable fields that raise PropertyChanged so bound UI updates while the request is being
 * resolved.
 */
using System.ComponentModel;

namespace ZenroTec.Agent.Desktop;

internal sealed class DesktopPendingApprovalItem : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    public string AttemptId { get; init; } = "";
    public string Requester { get; init; } = "";
    public string ExpiresText { get; init; } = "";

    private bool _isResolving;
    public bool IsResolving
    {
        get => this._isResolving;
        set
        {
            // Setting the same value again raises no event, so repeated assignments do not cause
            // redundant UI refreshes.
            if (this._isResolving == value) return;

            this._isResolving = value;
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(this.IsResolving)));
        }
    }

    private string _statusText = "";
    public string StatusText
    {
        get => this._statusText;
        set
        {
            // The comparison is ordinal, so a change in letter case alone still counts as a change
            // and raises the event.
            if (string.Equals(this._statusText, value, StringComparison.Ordinal)) return;

            this._statusText = value;
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(this.StatusText)));
        }
    }
}
