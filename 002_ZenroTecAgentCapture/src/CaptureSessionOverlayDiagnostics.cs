/*
 * Writes a one-line audit-log snapshot of the session control overlay form's visibility, handle
 * and bounds. The snapshot also records the input desktop name, the primary screen's working area,
 * the cursor overlay flag and the optional pipe state.
 */
using System.Windows.Forms;
using ZenroTec.Agent.Capture.Screen;
using ZenroTec.Agent.Capture.Ui;

namespace ZenroTec.Agent.Capture;

internal static class CaptureSessionOverlayDiagnostics
{
    internal static void LogShown(SessionControlOverlayForm form)
    {
        LogState(form, pipeConnected: null, "shown");
    }

    internal static void LogState(SessionControlOverlayForm form, bool? pipeConnected, string context)
    {
        // Any exception, such as reading Handle on a disposed form, is swallowed so logging never
        // throws into the caller. The LogAsync task is not awaited.
        try
        {
            var input = CaptureDesktopDiagnostics.TryGetInputDesktopName() ?? "<none>";
            var primaryWorking = System.Windows.Forms.Screen.PrimaryScreen?.WorkingArea.ToString() ?? "<none>";
            var pipeText = pipeConnected.HasValue ? pipeConnected.Value.ToString() : "n/a";
            var message =
                $"SessionControlOverlay: {context}, Visible={form.Visible}, IsDisposed={form.IsDisposed}, " +
                $"Handle=0x{form.Handle:X}, Desktop={input}, Bounds={form.Bounds}, PrimaryWorkingArea={primaryWorking}, " +
                $"cursorOverlayEnabled={RemoteOperatorCursorOverlay.IsEnabled}, pipeConnected={pipeText}";
            ZenroTec.AuditLog.GlobalLogger.Instance.LogAsync(message);
        }
        catch
        {
        }
    }
}
