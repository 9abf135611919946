/*
 * Turns the viewer's command-line arguments into one launch mode plus the single value that mode
 * needs, and builds the matching argument strings for shortcuts and online items. TryParse first
 * scans every token, collecting flag values and positional candidates. It then picks one result by
 * a fixed priority: shortcut, online item, named connect code, connection file, positional access
 * code, and finally the picker.
 */
namespace ZenroTec.Viewer;

public sealed class ViewerLaunchArguments
{
	public ViewerLaunchMode Mode { get; init; } = ViewerLaunchMode.Picker;
	public string? AccessCode { get; init; }
	public string? ShortcutId { get; init; }
	public string? OnlineItemId { get; init; }
	public string? ConnectionFilePath { get; init; }

	/// <summary>
	/// Later occurrences of the same flag or positional kind overwrite earlier ones. Example:
	/// ["--connect", "123 456", path-to-an-existing-file] gives AccessCode mode, because the named
	/// code outranks the file.
	/// </summary>
	public static ViewerLaunchArguments TryParse(string[] args)
	{
		if(args == null || args.Length == 0)
		{
			return new ViewerLaunchArguments();
		}

		string? shortcutId = null;
		string? onlineItemId = null;
		string? namedConnect = null;
		string? legacyCode = null;
		string? connectionFilePath = null;

		for(var i = 0; i < args.Length; i++)
		{
			var raw = (args[i] ?? "").Trim();
			if(string.IsNullOrWhiteSpace(raw))
			{
				continue;
			}

			// Unrecognised flags are skipped without consuming a value, so the token after them is
			// examined as a positional argument.
			if(raw.StartsWith("--", StringComparison.Ordinal))
			{
				var name = raw[2..];
				if(string.Equals(name, "shortcut", StringComparison.OrdinalIgnoreCase))
				{
					shortcutId = ReadNextValue(args, ref i);
				}
				else if(string.Equals(name, "connect", StringComparison.OrdinalIgnoreCase))
				{
					namedConnect = ReadNextValue(args, ref i);
				}
				else if(string.Equals(name, "online-item", StringComparison.OrdinalIgnoreCase))
				{
					onlineItemId = ReadNextValue(args, ref i);
				}
				continue;
			}

			// A token made only of digits, spaces and hyphens is tried as an access code before
			// any file check, so such a token is never looked up as a file.
			if(TryNormalizeLegacyAccessCode(raw, out var legacy))
			{
				legacyCode = legacy;
			}
			else if(File.Exists(raw))
			{
				// A connection file exported by the agent, opened with the viewer.
				connectionFilePath = Path.GetFullPath(raw);
			}
		}

		if(!string.IsNullOrWhiteSpace(shortcutId))
		{
			return new ViewerLaunchArguments
			{
				Mode = ViewerLaunchMode.ShortcutId,
				ShortcutId = shortcutId.Trim()
			};
		}

		if(!string.IsNullOrWhiteSpace(onlineItemId))
		{
			return new ViewerLaunchArguments
			{
				Mode = ViewerLaunchMode.OnlineItemId,
				OnlineItemId = onlineItemId.Trim()
			};
		}

		// The named code is normalized only here, after the scan; if normalization leaves nothing,
		// parsing falls through to the file and positional candidates.
		var connectCode = NormalizeConnectCode(namedConnect);
		if(!string.IsNullOrWhiteSpace(connectCode))
		{
			return new ViewerLaunchArguments
			{
				Mode = ViewerLaunchMode.AccessCode,
				AccessCode = connectCode
			};
		}

		if(!string.IsNullOrWhiteSpace(connectionFilePath))
		{
			return new ViewerLaunchArguments
			{
				Mode = ViewerLaunchMode.ConnectionFile,
				ConnectionFilePath = connectionFilePath
			};
		}

		if(!string.IsNullOrWhiteSpace(legacyCode))
		{
			return new ViewerLaunchArguments
			{
				Mode = ViewerLaunchMode.AccessCode,
				AccessCode = legacyCode
			};
		}

		return new ViewerLaunchArguments();
	}

	/// <summary>
	/// Emits the flag form that TryParse maps back to ShortcutId mode.
	/// </summary>
	public static string FormatShortcutArguments(string shortcutId)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(shortcutId);
		return $"--shortcut {shortcutId.Trim()}";
	}

	public static string FormatOnlineItemArguments(string onlineItemId)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(onlineItemId);
		return $"--online-item {onlineItemId.Trim()}";
	}

	/// <summary>
	/// Advances index past the value it reads, so the caller's loop skips that value. A blank value
	/// is still consumed but returns null, and a trailing flag with no value returns null without
	/// moving.
	/// </summary>
	private static string? ReadNextValue(string[] args, ref int index)
	{
		if(index + 1 >= args.Length)
		{
			return null;
		}

		index++;
		var value = (args[index] ?? "").Trim();
		return string.IsNullOrWhiteSpace(value) ? null : value;
	}

	private static bool TryNormalizeLegacyAccessCode(string value, out string normalized)
	{
		normalized = "";
		if(!value.All(ch => char.IsDigit(ch) || ch == ' ' || ch == '-'))
		{
			return false;
		}

		normalized = ViewerConnectionCodeClient.NormalizeAccessCode(value);
		return !string.IsNullOrWhiteSpace(normalized);
	}

	private static string? NormalizeConnectCode(string? value)
	{
		if(string.IsNullOrWhiteSpace(value))
		{
			return null;
		}

		var normalized = ViewerConnectionCodeClient.NormalizeAccessCode(value);
		return string.IsNullOrWhiteSpace(normalized) ? null : normalized;
	}
}
