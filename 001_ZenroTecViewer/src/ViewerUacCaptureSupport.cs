/*
 * Decides whether the viewer may ask the host for secure-desktop capture, and can relaunch the
 * viewer elevated. Capture support rests entirely on whether the current process has the
 * Administrator role, checked anew each time UacCaptureEnabled is read. TryRestartAsAdministrator
 * starts an elevated copy with the same arguments and leaves shutting down this instance to the
 * caller.
 */
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using ZenroTec.Viewer.Services;

namespace ZenroTec.Viewer;

internal static class ViewerUacCaptureSupport
{
	internal const string UacCaptureBackend = "gdi";

	/// <summary>Host info overlay text when secure desktop is not visible to the remote user.</summary>
	internal const string HostInfoWarningText =
		"Когда Windows запрашивает пароль или подтверждение, удалённый пользователь этого не увидит.";

	/// <summary>Hint shown when the automatic elevated restart failed.</summary>
	internal const string HostInfoRestartFailedText =
		"Автоматический перезапуск не удался. Закройте Viewer и запустите снова: " +
		"правый клик по ярлыку → «Запуск от имени администратора».";

	/// <summary>
	/// True when the current process is elevated (Administrator).
	/// </summary>
	public static bool IsRunningAsAdministrator()
	{
		// Any failure to read the identity counts as not elevated.
		try
		{
			using var identity = WindowsIdentity.GetCurrent();
			var principal = new WindowsPrincipal(identity);
			return principal.IsInRole(WindowsBuiltInRole.Administrator);
		}
		catch
		{
			return false;
		}
	}

	/// <summary>True only when this Viewer instance may request UAC capture from the host.</summary>
	public static bool UacCaptureEnabled => IsRunningAsAdministrator();

	public static HostCaptureSessionMode ResolveHostCaptureSessionMode()
	{
		return UacCaptureEnabled ? HostCaptureSessionMode.UacEnabled : HostCaptureSessionMode.Normal;
	}

	/// <summary>
	/// Only secure-desktop captures name a backend, the GDI one; otherwise null is returned.
	/// </summary>
	public static string? ResolveCaptureBackendForHost(bool secureDesktop)
	{
		return secureDesktop ? UacCaptureBackend : null;
	}

	/// <summary>
	/// Restarts the current executable with elevation (one-click UAC), passing on the current arguments.
	/// </summary>
	/// <returns>True when an elevated process was started and the caller should shut down this instance.</returns>
	public static bool TryRestartAsAdministrator()
	{
		try
		{
			// Falls back to the expected executable in the app directory when the process path is
			// unavailable, and gives up if that file is missing.
			var executablePath = Environment.ProcessPath
				?? Path.Combine(AppContext.BaseDirectory, "ZenroTec.Viewer.exe");
			if(!File.Exists(executablePath))
			{
				return false;
			}

			// Skips the first command-line element, the executable itself, and requotes the rest
			// so arguments containing spaces survive the rebuild.
			var arguments = string.Join(
				' ',
				Environment.GetCommandLineArgs().Skip(1).Select(QuoteCommandLineArgument));

			// The runas verb with UseShellExecute is what brings up the elevation prompt; the
			// returned process is only checked for null and then disposed.
			using var process = Process.Start(new ProcessStartInfo
			{
				FileName = executablePath,
				Arguments = arguments,
				UseShellExecute = true,
				Verb = "runas",
				WorkingDirectory = Path.GetDirectoryName(executablePath)
			});

			return process != null;
		}
		catch(System.ComponentModel.Win32Exception ex) when(ex.NativeErrorCode == 1223)
		{
			// User cancelled the UAC prompt.
			return false;
		}
		catch
		{
			return false;
		}
	}

	/// <summary>
	/// An empty value becomes a quoted empty pair, and a value without whitespace or quotes is
	/// unchanged. Otherwise the value is wrapped in quotes with inner quotes backslash-escaped, so
	/// a "b" becomes "a \"b\"".
	/// </summary>
	private static string QuoteCommandLineArgument(string arg)
	{
		if(string.IsNullOrEmpty(arg))
		{
			return "\"\"";
		}

		if(!arg.Any(c => char.IsWhiteSpace(c) || c == '"'))
		{
			return arg;
		}

		return "\"" + arg.Replace("\"", "\\\"") + "\"";
	}
}
