using System;
using System.Diagnostics;
using System.Linq;

namespace ZenroTec.Agent.Notifier;

/// <summary>
/// The .NET members the notifier's files call that .NET Framework 4.8 (and Mono) lack, written
/// out with the same behaviour.
/// </summary>
internal static class NetFrameworkShims
{
    /// <summary>Value of StringSplitOptions.TrimEntries in newer .NET.</summary>
    private const StringSplitOptions TrimEntriesFlag = (StringSplitOptions)2;

    extension(Environment)
    {
        public static int ProcessId
        {
            get
            {
                using var current = Process.GetCurrentProcess();
                return current.Id;
            }
        }
    }

    extension(StringSplitOptions)
    {
        public static StringSplitOptions TrimEntries => TrimEntriesFlag;
    }

    public static string Replace(this string value, string oldValue, string newValue, StringComparison comparisonType)
    {
        if (string.IsNullOrEmpty(oldValue))
        {
            throw new ArgumentException("Value cannot be empty.", nameof(oldValue));
        }

        var builder = new System.Text.StringBuilder(value.Length);
        var start = 0;
        int index;
        while ((index = value.IndexOf(oldValue, start, comparisonType)) >= 0)
        {
            builder.Append(value, start, index - start).Append(newValue);
            start = index + oldValue.Length;
        }

        return builder.Append(value, start, value.Length - start).ToString();
    }

    public static string[] Split(this string value, char separator, StringSplitOptions options)
    {
        var trim = (options & TrimEntriesFlag) != 0;
        var removeEmpty = (options & StringSplitOptions.RemoveEmptyEntries) != 0;
        var parts = value.Split(new[] { separator }, StringSplitOptions.None).AsEnumerable();
        if (trim)
        {
            parts = parts.Select(part => part.Trim());
        }

        if (removeEmpty)
        {
            parts = parts.Where(part => part.Length > 0);
        }

        return parts.ToArray();
    }

    public static void Kill(this Process process, bool entireProcessTree)
    {
        if (entireProcessTree && Environment.OSVersion.Platform == PlatformID.Win32NT)
        {
            // .NET Framework has no tree kill; taskkill /T ends the children as well.
            using var taskkill = Process.Start(new ProcessStartInfo("taskkill.exe", $"/PID {process.Id} /T /F")
            {
                CreateNoWindow = true,
                UseShellExecute = false
            });
            taskkill?.WaitForExit(5000);
            if (process.HasExited)
            {
                return;
            }
        }

        process.Kill();
    }
}
