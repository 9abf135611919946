using System.Windows.Forms;

namespace ZenroTec.Agent.Capture.Ui;

/// <summary>A double-buffered panel that drops mouse and key messages while remote input is being injected.</summary>
internal sealed class InjectedInputAwarePanel : Panel
{
    private const int WmKeyFirst = 0x0100;
    private const int WmKeyLast = 0x0109;
    private const int WmMouseFirst = 0x0201;
    private const int WmMouseLast = 0x020E;

    public InjectedInputAwarePanel()
    {
        DoubleBuffered = true;
        ResizeRedraw = true;
    }

    protected override void WndProc(ref Message m)
    {
        if (((m.Msg >= WmMouseFirst && m.Msg <= WmMouseLast) || (m.Msg >= WmKeyFirst && m.Msg <= WmKeyLast))
            && RemoteInputGuard.ShouldRejectSensitiveInteraction())
        {
            return;
        }

        base.WndProc(ref m);
    }
}
