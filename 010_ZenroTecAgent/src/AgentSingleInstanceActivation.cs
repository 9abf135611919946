/*
 * Keeps the agent to one visible instance across launches. The running instance hooks its main
 * window for a message registered by name and writes the window handle, as decimal text, to a file
 * in local application data. A later launch calls TrySignalExistingInstance, which reads that file
 * and posts the message. The hook then restores and activates the window on its dispatcher and
 * runs the optional callback. ClearPublishedHandle deletes the file, and every file or Win32
 * failure is ignored.
 */
using System;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Interop;

namespace ZenroTec.Agent;

/// <summary>
/// Single-instance: second process signals the first via a registered window message
/// (handle published to a file under local application data).
/// </summary>
internal static class AgentSingleInstanceActivation
{
    /// <summary>
    /// Optional extra step run after activation; it is read on the dispatcher thread when the
    /// message arrives.
    /// </summary>
    private static Action? _activateCallback;

    /// <summary>
    /// RegisterWindowMessage returns the same id for the same string in every process of a session,
    /// which lets two processes agree on the message.
    /// </summary>
    private static readonly uint ActivateWindowMessage =
        RegisterWindowMessage("ZenroTec.Agent.ActivateMainWindow.v1");

    private const string WindowMessageName = "ZenroTec.Agent.ActivateMainWindow.v1";
    private const string HwndFileName = "agent-mainwindow.hwnd";

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern uint RegisterWindowMessage(string lpString);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool PostMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll", SetLastError = false)]
    private static extern bool IsWindow(IntPtr hWnd);

    internal static void SetActivateCallback(Action callback) => _activateCallback = callback;

    internal static void TrySignalExistingInstance()
    {
        _ = ActivateWindowMessage;
        var path = GetHwndFilePath();
        // Waits up to 20 × 50 ms (about one second) for the file to appear; once it exists, the
        // final break ends the loop after a single attempt.
        for (var i = 0; i < 20; i++)
        {
            try
            {
                if (!File.Exists(path))
                {
                    Thread.Sleep(50);
                    continue;
                }

                var text = File.ReadAllText(path).Trim();
                // Unreadable text or a handle that no longer names a window ends the attempt
                // without posting anything.
                if (!long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var raw))
                    break;
                var hwnd = new IntPtr(raw);
                if (!IsWindow(hwnd))
                    break;
                // PostMessage does not wait for the target, and its result is not checked.
                PostMessage(hwnd, ActivateWindowMessage, IntPtr.Zero, IntPtr.Zero);
            }
            catch
            {
                // best-effort
            }

            break;
        }
    }

    internal static void AttachActivationHookAndPublish(Window window)
    {
        var helper = new WindowInteropHelper(window);
        var source = HwndSource.FromHwnd(helper.Handle);
        // Before the window has a native handle, no source is found, so neither the hook nor the
        // file is set up; call this after the window's handle exists.
        if (source is null)
            return;

        _ = ActivateWindowMessage;
        source.AddHook((IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled) =>
        {
            if (msg != ActivateWindowMessage)
                return IntPtr.Zero;
            handled = true;
            // The activation work is queued on the dispatcher instead of running inside the window
            // procedure.
            _ = window.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (window.WindowState == WindowState.Minimized)
                    window.WindowState = WindowState.Normal;
                window.Activate();
                _activateCallback?.Invoke();
            }));
            return IntPtr.Zero;
        });

        try
        {
            // The hook is attached before the handle is written, so any process that reads the
            // file finds a window that already handles the message.
            var dir = Path.GetDirectoryName(GetHwndFilePath());
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);
            File.WriteAllText(GetHwndFilePath(), ((long)helper.Handle).ToString(CultureInfo.InvariantCulture));
        }
        catch
        {
            // best-effort
        }
    }

    internal static void ClearPublishedHandle()
    {
        try
        {
            var path = GetHwndFilePath();
            if (File.Exists(path))
                File.Delete(path);
        }
        catch
        {
            // best-effort
        }
    }

    private static string GetHwndFilePath() =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ZenroTec",
            HwndFileName);
}
