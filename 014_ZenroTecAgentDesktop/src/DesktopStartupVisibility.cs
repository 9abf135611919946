/*
 * Holds a one-shot hide request: a hidden start is applied once by HideIfPending, unless
 * RequestShow cancels it first.
 */
namespace ZenroTec.Agent.Desktop;

internal sealed class DesktopStartupVisibility
{
    private bool _hidePending;

    public DesktopStartupVisibility(bool startHidden)
    {
        _hidePending = startHidden;
    }

    internal bool ShouldShow => !_hidePending;

    internal void RequestShow() => _hidePending = false;

    internal void HideIfPending(Action hide)
    {
        if (!_hidePending)
            return;

        _hidePending = false;
        hide();
    }
}
