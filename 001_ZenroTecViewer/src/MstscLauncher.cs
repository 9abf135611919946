using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using ZenroTec.ConnectionFile;

namespace ZenroTec.Viewer;

public static class MstscLauncher
{
    /// <summary>
    /// Returns the started mstsc process, which the caller then owns. Throws IOException if
    /// mstsc.exe is missing from the system directory or the process cannot be started. The .rdp
    /// file is written before the start and is not removed here.
    /// </summary>
    public static Process LaunchToLocalPort(int localPort, ViewerConnectionParams conn)
    {
        var mstscPath = Path.Combine(Environment.SystemDirectory, "mstsc.exe");
        if (!File.Exists(mstscPath))
        {
            throw new IOException("Не найден mstsc.exe в System32.");
        }

        // WriteTempRdpFile applies the same rule again, so the /prompt switch and the file's
        // prompt line always agree.
        var promptForCredentials = ShouldPromptForCredentials(conn);
        var rdpPath = WriteTempRdpFile(localPort, conn);
        var builder = new StringBuilder();
        if (conn.RdpAdmin)
        {
            builder.Append("/admin ");
        }

        if (promptForCredentials)
        {
            builder.Append("/prompt ");
        }

        // Switches come first and the path last. The path is quoted so spaces in it survive; for
        // example, admin mode with a blank user name gives /admin /prompt "<path>.rdp".
        builder.Append('"').Append(rdpPath).Append('"');

        // Cleanup runs after the new file is written; that file is far younger than the 12-hour
        // cutoff, so it is kept.
        CleanupOldTempFilesBestEffort();

        var process = Process.Start(new ProcessStartInfo
        {
            FileName = mstscPath,
            Arguments = builder.ToString(),
            UseShellExecute = false
        });

        // Process.Start can return null, and that case becomes an IOException.
        return process ?? throw new IOException("Не удалось запустить mstsc.exe.");
    }

    private static string WriteTempRdpFile(int localPort, ViewerConnectionParams conn)
    {
        var directory = Path.Combine(Path.GetTempPath(), "ZenroTec");
        Directory.CreateDirectory(directory);

        // A null or blank display name becomes "zenrotec". Every invalid file-name character
        // becomes '_', so "Office: PC" gives "Office_ PC".
        var safeName = string.IsNullOrWhiteSpace(conn.DisplayName) ? "zenrotec" : conn.DisplayName.Trim();
        foreach (var invalid in Path.GetInvalidFileNameChars())
        {
            safeName = safeName.Replace(invalid, '_');
        }

        // The name, a UTC timestamp and a 32-hex-digit GUID keep names unique even for two
        // launches of one connection in the same second, as in Office_
        // PC-yyyyMMdd-HHmmss-<guid>.rdp.
        var rdpPath = Path.Combine(directory, $"{safeName}-{DateTimeOffset.UtcNow:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}.rdp");
        var promptForCredentials = ShouldPromptForCredentials(conn);
        // The fixed lines point the client at the loopback address on the caller's port. Printers
        // map their flag to 1 or 0, and use redirection server name is 1 only when its nullable
        // flag is true, so null counts as 0.
        var lines = new List<string>
        {
            "full address:s:127.0.0.1",
            $"server port:i:{localPort}",
            "session bpp:i:32",
            "winposstr:s:0,3,657,149,2616,1297",
            "keyboardhook:i:2",
            $"prompt for credentials on client:i:{(promptForCredentials ? 1 : 0)}",
            $"redirectprinters:i:{(conn.RdpRedirectPrinters ? 1 : 0)}",
            "redirectlocation:i:0",
            "redirectcomports:i:0",
            "redirectsmartcards:i:1",
            "redirectwebauthn:i:1",
            "redirectposdevices:i:0",
            "enableworkspacereconnect:i:0",
            "disable wallpaper:i:0",
            "allow font smoothing:i:0",
            "allow desktop composition:i:0",
            "disable full window drag:i:1",
            "disable menu anims:i:1",
            "disable themes:i:0",
            "disable cursor setting:i:0",
            "bitmapcachepersistenable:i:1",
            "promptcredentialonce:i:0",
            "gatewaybrokeringtype:i:0",
            $"use redirection server name:i:{(conn.RdpUseRedirectionServerName == true ? 1 : 0)}",
            "rdgiskdcproxy:i:0",
            "kdcproxyname:s:",
            "enablerdsaadauth:i:0",
            "remoteappmousemoveinject:i:1"
        };

        // The user name and domain are written trimmed, and only when not blank. A blank user name
        // also forces a credential prompt.
        if (!string.IsNullOrWhiteSpace(conn.RdpUserName))
        {
            lines.Add("username:s:" + conn.RdpUserName.Trim());
        }

        if (!string.IsNullOrWhiteSpace(conn.RdpDomain))
        {
            lines.Add("domain:s:" + conn.RdpDomain.Trim());
        }

        // Full screen writes screen mode 2 and anything else writes 1. Width and height are
        // written only when positive, so a value of 0 or less adds no line.
        if (conn.RdpFullScreen)
        {
            lines.Add("screen mode id:i:2");
        }
        else
        {
            lines.Add("screen mode id:i:1");
        }

        if (conn.RdpDesktopWidth > 0)
        {
            lines.Add($"desktopwidth:i:{conn.RdpDesktopWidth}");
        }

        if (conn.RdpDesktopHeight > 0)
        {
            lines.Add($"desktopheight:i:{conn.RdpDesktopHeight}");
        }

        AddOptionalBool(lines, "redirectclipboard", conn.RdpRedirectClipboard);
        AddOptionalBool(lines, "redirectdrives", conn.RdpRedirectDrives);
        // When drive redirection is true, a blank drive list becomes "*". When it is false or
        // unset, an empty drivestoredirect line is still written.
        if (conn.RdpRedirectDrives == true)
        {
            lines.Add("drivestoredirect:s:" + (string.IsNullOrWhiteSpace(conn.RdpDrivesToRedirect) ? "*" : conn.RdpDrivesToRedirect.Trim()));
        }
        else
        {
            lines.Add("drivestoredirect:s:");
        }

        // The audio mode enum is written as its integer value; an unset mode writes no line.
        AddOptionalInt(lines, "audiomode", conn.RdpAudioMode.HasValue ? (int)conn.RdpAudioMode.Value : null);
        AddOptionalBool(lines, "audiocapturemode", conn.RdpAudioCapture);
        AddOptionalBool(lines, "redirectcamera", conn.RdpVideoCapture);
        // A camera list of "*" is added only when video capture is explicitly true.
        if (conn.RdpVideoCapture == true)
        {
            lines.Add("camerastoredirect:s:*");
        }
        
        AddOptionalBool(lines, "use multimon", conn.RdpUseMultiMon);
        AddOptionalString(lines, "selectedmonitors", conn.RdpSelectedMonitors);

        AddOptionalBool(lines, "smart sizing", conn.RdpSmartSizing);
        AddOptionalBool(lines, "dynamic resolution", conn.RdpDynamicResolution);
        AddOptionalBool(lines, "displayconnectionbar", conn.RdpDisplayConnectionBar);

        AddOptionalInt(lines, "authentication level", conn.RdpAuthenticationLevel);
        lines.Add("negotiate security layer:i:1");
        AddOptionalBool(lines, "enablecredsspsupport", conn.RdpEnableCredSspSupport);
        lines.Add("autoreconnection enabled:i:0");

        AddOptionalBool(lines, "compression", conn.RdpCompression);
        AddOptionalBool(lines, "networkautodetect", conn.RdpNetworkAutoDetect);
        AddOptionalBool(lines, "bandwidthautodetect", conn.RdpBandwidthAutoDetect);
        AddOptionalBool(lines, "videoplaybackmode", conn.RdpVideoPlaybackMode);
        AddOptionalInt(lines, "connection type", conn.RdpConnectionType);

        // The gateway host line is always written, with an empty value when the host is null.
        lines.Add("gatewayhostname:s:" + (conn.RdpGatewayHostName ?? string.Empty).Trim());
        AddOptionalInt(lines, "gatewayusagemethod", conn.RdpGatewayUsageMethod);
        AddOptionalInt(lines, "gatewaycredentialssource", conn.RdpGatewayCredentialsSource);
        AddOptionalInt(lines, "gatewayprofileusagemethod", conn.RdpGatewayProfileUsageMethod);

        AddOptionalString(lines, "loadbalanceinfo", conn.RdpLoadBalanceInfo);
        AddOptionalString(lines, "workspace id", conn.RdpWorkspaceId);

        // Both shell lines are always written; null gives an empty value.
        lines.Add("shell working directory:s:" + (conn.RdpShellWorkingDirectory ?? string.Empty).Trim());
        lines.Add("alternate shell:s:" + (conn.RdpAlternateShell ?? string.Empty).Trim());

        // The RemoteApp fields are written only in RemoteApp mode. Any other launch mode writes
        // remoteapplicationmode 0 and ignores them.
        if (conn.RdpLaunchMode == RdpLaunchMode.RemoteApp)
        {
            lines.Add("remoteapplicationmode:i:1");
            AddOptionalString(lines, "remoteapplicationprogram", conn.RdpRemoteApplicationProgram);
            AddOptionalString(lines, "remoteapplicationname", conn.RdpRemoteApplicationName);
            AddOptionalString(lines, "remoteapplicationfile", conn.RdpRemoteApplicationFile);
            AddOptionalString(lines, "remoteapplicationcmdline", conn.RdpRemoteApplicationCommandLine);
            AddOptionalString(lines, "remoteapplicationicon", conn.RdpRemoteApplicationIcon);
            AddOptionalBool(lines, "remoteapplicationexpandcmdline", conn.RdpRemoteApplicationExpandCommandLine);
            AddOptionalBool(lines, "remoteapplicationexpandworkingdir", conn.RdpRemoteApplicationExpandWorkingDirectory);
        }
        else
        {
            lines.Add("remoteapplicationmode:i:0");
        }

        // The file is written as UTF-16 via Encoding.Unicode.
        File.WriteAllLines(rdpPath, lines, Encoding.Unicode);
        return rdpPath;
    }

    /// <summary>
    /// Prompts when asked to explicitly, or when there is no usable user name, because the file
    /// then has no username line.
    /// </summary>
    private static bool ShouldPromptForCredentials(ViewerConnectionParams conn)
    {
        return conn.RdpPromptForCredentials ||
               string.IsNullOrWhiteSpace(conn.RdpUserName);
    }

    /// <summary>
    /// Null writes no line, true writes 1 and false writes 0; for example, RdpSmartSizing = false
    /// gives "smart sizing:i:0".
    /// </summary>
    private static void AddOptionalBool(List<string> lines, string key, bool? value)
    {
        if (value.HasValue)
        {
            lines.Add($"{key}:i:{(value.Value ? 1 : 0)}");
        }
    }

    private static void AddOptionalInt(List<string> lines, string key, int? value)
    {
        if (value.HasValue)
        {
            lines.Add($"{key}:i:{value.Value}");
        }
    }

    /// <summary>
    /// Null, empty or whitespace-only values are skipped; other values are trimmed, so "  * "
    /// becomes "*".
    /// </summary>
    private static void AddOptionalString(List<string> lines, string key, string? value)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            lines.Add(key + ":s:" + value.Trim());
        }
    }

    /// <summary>
    /// Deletes .rdp files at the top level of the ZenroTec temp folder whose last write is 12 or
    /// more hours old. A file written 13 hours ago goes and one written 11 hours ago stays. Any
    /// failure, for one file or overall, is ignored so the launch goes on.
    /// </summary>
    private static void CleanupOldTempFilesBestEffort()
    {
        try
        {
            var directory = Path.Combine(Path.GetTempPath(), "ZenroTec");
            if (!Directory.Exists(directory))
            {
                return;
            }

            var cutoff = DateTimeOffset.UtcNow;
            foreach (var file in Directory.EnumerateFiles(directory, "*.rdp", SearchOption.TopDirectoryOnly))
            {
                try
                {
                    var info = new FileInfo(file);
                    if ((cutoff - new DateTimeOffset(info.LastWriteTimeUtc)).TotalHours >= 12)
                    {
                        info.Delete();
                    }
                }
                catch
                {
                }
            }
        }
        catch
        {
        }
    }
}
