/*
 * Runs a one-shot interactive check inside a hidden WinForms message loop. Half a second after the
 * invisible host form is shown, it records the operator cursor overlay's render diagnostics, then
 * times WGC frame captures for three seconds. It writes both results, plus any caught error, as
 * JSON to outputPath. Closing the form ends Application.Run, after which the overlay is shut down
 * and the exit code is returned.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;
using ZenroTec.Agent.Capture.Screen;
using ZenroTec.Agent.Capture.Ui;
using SkiaSharp;

namespace ZenroTec.Agent.Capture;

internal static class CaptureInteractiveDiagnostic
{
    public static int Run(string outputPath)
    {
        using var host = new Form
        {
            ShowInTaskbar = false,
            Size = new System.Drawing.Size(1, 1),
            Opacity = 0,
        };

        // Reading Handle forces the window to be created before the overlay is attached to it.
        _ = host.Handle;
        RemoteOperatorCursorOverlay.Attach(host);

        using var timer = new System.Windows.Forms.Timer { Interval = 500 };
        object? cursor = null;
        object? captureResult = null;
        string? error = null;

        host.Shown += (_, _) =>
        {
            RemoteOperatorCursorOverlay.Configure(
                enabled: true,
                operatorName: "ZenroTec diagnostic",
                cursorPosition: new System.Drawing.Point(200, 200));
            timer.Start();
        };

        timer.Tick += (_, _) =>
        {
            // Stopping first makes this a single-shot tick, since the capture loop below blocks
            // the UI thread for about three seconds.
            timer.Stop();

            // Diagnose cursor while our pump is alive.
            cursor = RemoteOperatorCursorOverlay.GetRenderDiagnostics();
            RemoteOperatorCursorOverlay.Configure(enabled: false);

            try
            {
                if (!WgcScreenCapture.TryCreate("single", "1", null, 1920, "wgc", out var wgc))
                {
                    throw new InvalidOperationException("WGC backend not created");
                }

                using (wgc)
                {
                    var times = new System.Collections.Generic.List<double>();
                    var sw = System.Diagnostics.Stopwatch.StartNew();
                    // Only frames that return a bitmap are timed, and an empty poll sleeps 1 ms so
                    // the loop does not spin. For two frames of 10 ms and 20 ms the result is
                    // Frames 2, AvgMs 15, MaxMs 20, and with no frames both times are 0.
                    while (sw.ElapsedMilliseconds < 3000)
                    {
                        var swFrame = System.Diagnostics.Stopwatch.StartNew();
                        if (wgc.TryCaptureFrameWithDirtyRects()?.Bitmap is { } wgcBmp)
                        {
                            wgcBmp.Dispose();
                            times.Add(swFrame.Elapsed.TotalMilliseconds);
                        }
                        else
                        {
                            System.Threading.Thread.Sleep(1);
                        }
                    }
                    captureResult = new
                    {
                        Backend = "WGC",
                        Frames = times.Count,
                        AvgMs = times.Count > 0 ? times.Average() : 0d,
                        MaxMs = times.Count > 0 ? times.Max() : 0d,
                    };
                }
            }
            catch (Exception ex)
            {
                error = ex.ToString();
            }

            File.WriteAllText(outputPath, JsonSerializer.Serialize(new
            {
                cursorOverlay = cursor,
                capture = captureResult,
                error,
            }));
            host.Close();
        };

        Application.Run(host);
        RemoteOperatorCursorOverlay.Shutdown();
        // The exit code is 1 only when the capture block caught an exception and stored it in
        // error.
        return error == null ? 0 : 1;
    }
}
