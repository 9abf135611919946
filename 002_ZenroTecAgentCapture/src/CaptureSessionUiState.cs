/*
 * Keeps a small per-relay-session JSON file of overlay and operator-cursor UI state in the user's
 * local application data. Each save reads the current file, changes only its own fields, copies
 * the rest and rewrites the whole file under one process-wide lock, so saves from different
 * threads keep each other's values. Loads read without the lock. Every public method catches all
 * exceptions and reports failure through false or by doing nothing.
 */
using System.Drawing;
using System.IO;
using System.Text;
using System.Text.Json;

namespace ZenroTec.Agent.Capture;

/// <summary>
/// Small per-session UI flags.
/// </summary>
internal static class CaptureSessionUiState
{
    /// <summary>
    /// Guards the read-modify-write in the save methods. It serialises threads of this process
    /// only, not other processes writing the same file.
    /// </summary>
    private static readonly object Sync = new();

    internal static void TrySaveOperatorCursor(string relaySessionId, bool enabled, string operatorName, Point? cursorPosition = null)
    {
        try
        {
            // The directory is created before the lock. A read or parse error inside the lock
            // skips the save and leaves the existing file untouched.
            CaptureHostStatePaths.EnsureUiStateDirectory(relaySessionId);
            var path = BuildStateFilePath(relaySessionId);
            lock (Sync)
            {
                var previous = TryReadState(path);
                // The operator name is kept only while enabled, and a missing cursorPosition keeps
                // the stored one. For example, saving enabled at (10,20) and then disabled with no
                // position stores Enabled false, no name, cursor (10,20), and HasCursorPosition
                // still true.
                WriteState(path, new OperatorCursorState
                {
                    Enabled = enabled,
                    OperatorName = enabled ? operatorName : null,
                    CursorX = cursorPosition?.X ?? previous?.CursorX,
                    CursorY = cursorPosition?.Y ?? previous?.CursorY,
                    HasCursorPosition = cursorPosition.HasValue || (previous?.HasCursorPosition ?? false),
                    IsOverlayMinimized = previous?.IsOverlayMinimized,
                    OverlayX = previous?.OverlayX,
                    OverlayY = previous?.OverlayY,
                });
            }
        }
        catch
        {
        }
    }

    internal static void TrySaveOverlayWindowMode(string relaySessionId, bool isMinimized)
    {
        try
        {
            CaptureHostStatePaths.EnsureUiStateDirectory(relaySessionId);
            var path = BuildStateFilePath(relaySessionId);
            lock (Sync)
            {
                var previous = TryReadState(path);
                WriteState(path, new OperatorCursorState
                {
                    Enabled = previous?.Enabled ?? false,
                    OperatorName = previous?.OperatorName,
                    CursorX = previous?.CursorX,
                    CursorY = previous?.CursorY,
                    HasCursorPosition = previous?.HasCursorPosition ?? false,
                    IsOverlayMinimized = isMinimized,
                    OverlayX = previous?.OverlayX,
                    OverlayY = previous?.OverlayY,
                });
            }
        }
        catch
        {
        }
    }

    internal static bool TryLoadOverlayWindowMode(string relaySessionId, out bool isMinimized)
    {
        isMinimized = false;
        try
        {
            var state = TryReadState(BuildStateFilePath(relaySessionId));
            // Returns true only when a mode was stored. A missing file or null flag yields false
            // with isMinimized false, so callers can tell "no saved mode" from "saved normal
            // mode".
            if (state?.IsOverlayMinimized == true)
            {
                isMinimized = true;
                return true;
            }

            return state?.IsOverlayMinimized == false;
        }
        catch
        {
            return false;
        }
    }

    internal static void TrySaveOverlayPosition(string relaySessionId, Point position)
    {
        try
        {
            CaptureHostStatePaths.EnsureUiStateDirectory(relaySessionId);
            var path = BuildStateFilePath(relaySessionId);
            lock (Sync)
            {
                var previous = TryReadState(path);
                WriteState(path, new OperatorCursorState
                {
                    Enabled = previous?.Enabled ?? false,
                    OperatorName = previous?.OperatorName,
                    CursorX = previous?.CursorX,
                    CursorY = previous?.CursorY,
                    HasCursorPosition = previous?.HasCursorPosition ?? false,
                    IsOverlayMinimized = previous?.IsOverlayMinimized,
                    OverlayX = position.X,
                    OverlayY = position.Y,
                });
            }
        }
        catch
        {
        }
    }

    internal static bool TryLoadOverlayPosition(string relaySessionId, out Point position)
    {
        position = Point.Empty;
        try
        {
            var state = TryReadState(BuildStateFilePath(relaySessionId));
            // Both coordinates must be present. A null state also lands here because the first
            // test is then true.
            if (state?.OverlayX is null || state.OverlayY is null)
            {
                return false;
            }

            position = new Point(state.OverlayX.Value, state.OverlayY.Value);
            return true;
        }
        catch
        {
            return false;
        }
    }

    internal static bool TryLoadOperatorCursor(string relaySessionId, out bool enabled, out string? operatorName)
    {
        enabled = false;
        operatorName = null;
        try
        {
            var state = TryReadState(BuildStateFilePath(relaySessionId));
            // Any parsed file counts as found, even if only position or mode saves wrote it; in
            // that case Enabled is false and OperatorName is null.
            if (state is null)
            {
                return false;
            }

            enabled = state.Enabled;
            operatorName = state.OperatorName;
            return true;
        }
        catch
        {
            return false;
        }
    }

    internal static bool TryLoadOperatorCursorPosition(string relaySessionId, out Point cursorPosition)
    {
        cursorPosition = Point.Empty;
        try
        {
            var state = TryReadState(BuildStateFilePath(relaySessionId));
            // HasCursorPosition is checked along with both coordinates, so a file without a saved
            // cursor gives false.
            if (state is null || !state.HasCursorPosition || state.CursorX is null || state.CursorY is null)
            {
                return false;
            }

            cursorPosition = new Point(state.CursorX.Value, state.CursorY.Value);
            return true;
        }
        catch
        {
            return false;
        }
    }

    internal static void TryDelete(string relaySessionId)
    {
        try
        {
            var path = BuildStateFilePath(relaySessionId);
            // Only the file is removed; the session folder stays.
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
        }
    }

    private static OperatorCursorState? TryReadState(string path)
    {
        // A missing file returns null, and read or JSON errors are left to the caller's catch.
        if (!File.Exists(path))
        {
            return null;
        }

        var json = File.ReadAllText(path, Encoding.UTF8);
        // Deserialize returns null when the file holds the JSON literal null, which callers treat
        // like a missing file.
        return JsonSerializer.Deserialize<OperatorCursorState>(json);
    }

    private static void WriteState(string path, OperatorCursorState state)
    {
        // Property names are written as declared, so renaming an OperatorCursorState property
        // changes the file format, and older files lose that value on load.
        var json = JsonSerializer.Serialize(state);
        File.WriteAllText(path, json, Encoding.UTF8);
    }

    private static string BuildStateFilePath(string relaySessionId)
    {
        return CaptureHostStatePaths.BuildUiStateFilePath(relaySessionId);
    }

    /// <summary>
    /// Nullable fields tell "never saved" apart from a saved value. OverlayX and OverlayY are only
    /// ever set together, by TrySaveOverlayPosition.
    /// </summary>
    private sealed class OperatorCursorState
    {
        public bool Enabled { get; set; }
        public string? OperatorName { get; set; }
        public int? CursorX { get; set; }
        public int? CursorY { get; set; }
        public bool HasCursorPosition { get; set; }
        public bool? IsOverlayMinimized { get; set; }
        public int? OverlayX { get; set; }
        public int? OverlayY { get; set; }
    }
}
