/*
 * Persists ViewerPreferences as one binary file in a data folder under the given directory: a
 * magic header, a format version, a length, then a protected payload. Save always serializes every
 * field, encrypts it with AES-GCM under a key derived from a fixed constant, and writes version 6.
 * Load accepts versions 1 to 6, decrypting 5 and 6 the same way and older ones through DPAPI for
 * the current user, then reads only the fields each version carried. Field order in
 * ReadPreferences and WritePreferences must match exactly, and any read failure yields default
 * preferences instead of an exception.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace ZenroTec.Viewer;

public static class ViewerPreferencesStore
{
	public const string PreferencesFolderName = "data";
	public const string PreferencesFileName = "preferences.dat";

	// 6 — saved connections hold a StatusPollToken field.
	private const int PortableFileFormatVersion = 6;

	// 5 — first version on the portable AES-GCM + fixed entropy key format.
	private const int FirstPortableFileFormatVersion = 5;

	// 4 — legacy DPAPI-encrypted format (pre-portable). Read-only migration path.
	private const int LegacyDpapiFileFormatVersion = 4;
	/// <summary>
	/// The protected block is laid out as nonce, then tag, then ciphertext, so these sizes fix the
	/// offsets: the ciphertext starts at byte 28.
	/// </summary>
	private const int NonceSize = 12;
	private const int TagSize = 16;
	private const int MinMaxRecentConnections = 5;
	private const int MaxMaxRecentConnections = 20;
	private const int DefaultMaxRecentConnections = 8;
	/// <summary>
	/// The limit counts UTF-8 bytes after trimming, not characters: 2048 Cyrillic letters take 4096
	/// bytes and fit, while 2049 do not.
	/// </summary>
	private const int MaxStringLength = 4096;
	private static ReadOnlySpan<byte> Magic => "DLPREFS"u8;
	private static ReadOnlySpan<byte> ProtectionEntropy => "ZenroTec.Viewer.Preferences.v1"u8;

	public static string GetPreferencesPath(string appDirectory)
	{
		return Path.Combine(appDirectory, PreferencesFolderName, PreferencesFileName);
	}

	/// <summary>
	/// Every malformed case returns fresh defaults rather than throwing: a missing file, wrong
	/// magic, a version outside 1 to 6, a block length outside 1 byte to 16 MiB, a short read, a
	/// failed decrypt or tag check, or any exception from the field readers.
	/// </summary>
	public static ViewerPreferences Load(string appDirectory)
	{
		var path = GetPreferencesPath(appDirectory);
		if(!File.Exists(path))
		{
			return new ViewerPreferences();
		}

		try
		{
			using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
			using var reader = new BinaryReader(stream, Encoding.UTF8, leaveOpen: false);
			var magic = reader.ReadBytes(Magic.Length);
			if(magic.Length != Magic.Length || !magic.AsSpan().SequenceEqual(Magic))
			{
				return new ViewerPreferences();
			}

			var version = reader.ReadInt32();
			if(version is < 1 or > PortableFileFormatVersion)
			{
				return new ViewerPreferences();
			}

			var encryptedLength = reader.ReadInt32();
			// Checked before ReadBytes so a corrupt length cannot force a huge allocation.
			if(encryptedLength is <= 0 or > 16 * 1024 * 1024)
			{
				return new ViewerPreferences();
			}

			var protectedBlock = reader.ReadBytes(encryptedLength);
			if(protectedBlock.Length != encryptedLength)
			{
				return new ViewerPreferences();
			}

			var unprotected = version >= FirstPortableFileFormatVersion
				? UnprotectPayloadPortable(protectedBlock)
				: UnprotectPayloadLegacyDpapi(protectedBlock);
			using var payload = new MemoryStream(unprotected, writable: false);
			using var payloadReader = new BinaryReader(payload, Encoding.UTF8, leaveOpen: false);
			return ReadPreferences(payloadReader, version);
		}
		catch
		{
			return new ViewerPreferences();
		}
	}

	/// <summary>
	/// The whole payload is serialized and encrypted before the file is opened, so a string over
	/// the length limit throws here without touching the existing file. Once FileMode.Create opens
	/// the file, the old content is truncated.
	/// </summary>
	public static void Save(string appDirectory, ViewerPreferences preferences)
	{
		ArgumentNullException.ThrowIfNull(preferences);

		var path = GetPreferencesPath(appDirectory);
		var dir = Path.GetDirectoryName(path);
		if(!string.IsNullOrWhiteSpace(dir))
		{
			Directory.CreateDirectory(dir);
		}

		byte[] protectedBlock;
		using(var plain = new MemoryStream())
		using(var writer = new BinaryWriter(plain, Encoding.UTF8, leaveOpen: true))
		{
			WritePreferences(writer, preferences);
			writer.Flush();
			var raw = plain.ToArray();
			protectedBlock = ProtectPayloadPortable(raw);
		}

		using var file = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
		using var bw = new BinaryWriter(file, Encoding.UTF8, leaveOpen: false);
		// Header order must match what Load reads: magic, version, block length, block.
		bw.Write(Magic);
		bw.Write(PortableFileFormatVersion);
		bw.Write(protectedBlock.Length);
		bw.Write(protectedBlock);
	}

	private static byte[] DerivePortableProtectionKey()
	{
		return SHA256.HashData(ProtectionEntropy);
	}

	/// <summary>
	/// A fresh random nonce is drawn on every save; the key never changes, and reusing a nonce
	/// under one key would undo AES-GCM's confidentiality and tag guarantees.
	/// </summary>
	private static byte[] ProtectPayloadPortable(ReadOnlySpan<byte> plain)
	{
		var key = DerivePortableProtectionKey();
		Span<byte> nonce = stackalloc byte[NonceSize];
		RandomNumberGenerator.Fill(nonce);

		var cipher = new byte[plain.Length];
		var tag = new byte[TagSize];
		using(var gcm = new AesGcm(key, TagSize))
		{
			gcm.Encrypt(nonce, plain, cipher, tag);
		}

		var result = new byte[NonceSize + TagSize + cipher.Length];
		nonce.CopyTo(result);
		tag.CopyTo(result.AsSpan(NonceSize));
		cipher.CopyTo(result.AsSpan(NonceSize + TagSize));
		return result;
	}

	/// <summary>
	/// Rejects blocks shorter than nonce plus tag, though an empty ciphertext is allowed. Decrypt
	/// throws CryptographicException when the tag does not match, and Load turns that into
	/// defaults.
	/// </summary>
	private static byte[] UnprotectPayloadPortable(ReadOnlySpan<byte> protectedBytes)
	{
		if(protectedBytes.Length < NonceSize + TagSize)
		{
			throw new CryptographicException("Некорректный размер защищённого блока настроек.");
		}

		var key = DerivePortableProtectionKey();
		var nonce = protectedBytes[..NonceSize];
		var tag = protectedBytes.Slice(NonceSize, TagSize);
		var cipher = protectedBytes[(NonceSize + TagSize)..];
		var plain = new byte[cipher.Length];
		using(var gcm = new AesGcm(key, TagSize))
		{
			gcm.Decrypt(nonce, cipher, tag, plain);
		}

		return plain;
	}

	/// <summary>
	/// Legacy DPAPI migration path: preferences encrypted by older Viewer builds stay readable
	/// and are re-saved in the portable format on next <see cref="Save"/>.
	/// </summary>
	private static byte[] UnprotectPayloadLegacyDpapi(ReadOnlySpan<byte> protectedBytes)
	{
		return ProtectedData.Unprotect(protectedBytes.ToArray(), ProtectionEntropy.ToArray(), DataProtectionScope.CurrentUser);
	}

	/// <summary>
	/// Fields added in later versions are read only when the file's version has them, so older
	/// files keep the object defaults. For example, a version 3 file leaves MaxRecentConnections at
	/// 8.
	/// </summary>
	private static ViewerPreferences ReadPreferences(BinaryReader reader, int version)
	{
		var preferences = new ViewerPreferences
		{
			DefaultAccessCode = ReadNullableString(reader),
			DefaultConnectionShortcutId = ReadNullableString(reader),
			RecentAccessCodes = ReadStringList(reader),
			SavedConnections = ReadSavedConnections(reader, version),
			ConnectionFolders = ReadFolders(reader),
			LastSuccessfulAccessCode = ReadNullableString(reader),
			AutoRetryOffline = reader.ReadBoolean()
		};
		if(version >= 2)
		{
			preferences.ViewerAuthToken = ReadNullableString(reader);
			preferences.ViewerAuthEmail = ReadNullableString(reader);
			preferences.ViewerAuthExpiresUtc = ReadNullableDateTimeOffset(reader);
		}

		if(version >= 3)
		{
			preferences.PreferredConnectionPickerTab = ReadNullableString(reader);
		}

		if(version >= 4)
		{
			preferences.MaxRecentConnections = NormalizeMaxRecentConnections(reader.ReadInt32());
		}

		return preferences;
	}

	/// <summary>
	/// Always writes the full latest field set; ReadPreferences must consume the same fields in
	/// this same order.
	/// </summary>
	private static void WritePreferences(BinaryWriter writer, ViewerPreferences preferences)
	{
		WriteNullableString(writer, preferences.DefaultAccessCode);
		WriteNullableString(writer, preferences.DefaultConnectionShortcutId);
		WriteStringList(writer, preferences.RecentAccessCodes);
		WriteSavedConnections(writer, preferences.SavedConnections);
		WriteFolders(writer, preferences.ConnectionFolders);
		WriteNullableString(writer, preferences.LastSuccessfulAccessCode);
		writer.Write(preferences.AutoRetryOffline);
		WriteNullableString(writer, preferences.ViewerAuthToken);
		WriteNullableString(writer, preferences.ViewerAuthEmail);
		WriteNullableDateTimeOffset(writer, preferences.ViewerAuthExpiresUtc);
		WriteNullableString(writer, preferences.PreferredConnectionPickerTab);
		writer.Write(NormalizeMaxRecentConnections(preferences.MaxRecentConnections));
	}

	/// <summary>
	/// Values from 5 to 20 pass through and anything else becomes 8, so 12 stays 12 while 3 or 25
	/// become 8.
	/// </summary>
	private static int NormalizeMaxRecentConnections(int value)
	{
		return value is >= MinMaxRecentConnections and <= MaxMaxRecentConnections ? value : DefaultMaxRecentConnections;
	}

	/// <summary>
	/// A null list is written as a count of zero. Each entry's fields follow the order
	/// ReadSavedConnections expects, and StatusPollToken comes last because version 6 added it.
	/// </summary>
	private static void WriteSavedConnections(BinaryWriter writer, List<ViewerSavedConnectionShortcut>? items)
	{
		items ??= new List<ViewerSavedConnectionShortcut>();
		writer.Write(items.Count);
		foreach(var item in items)
		{
			WriteString(writer, item.Id);
			WriteString(writer, item.Name);
			WriteString(writer, item.AccessCode);
			WriteString(writer, item.LaunchMode);
			WriteNullableString(writer, item.FolderId);
			writer.Write(item.IsFavorite);
			WriteNullableDateTimeOffset(writer, item.LastOnlineUtc);
			WriteDateTimeOffset(writer, item.CreatedUtc);
			WriteNullableDateTimeOffset(writer, item.LastUsedUtc);
			WriteString(writer, item.StatusPollToken);
		}
	}

	/// <summary>
	/// StatusPollToken is read only from version 6 files; older entries get an empty token.
	/// </summary>
	private static List<ViewerSavedConnectionShortcut> ReadSavedConnections(BinaryReader reader, int version)
	{
		var count = ReadCount(reader);
		var list = new List<ViewerSavedConnectionShortcut>(count);
		for(var i = 0; i < count; i++)
		{
			list.Add(new ViewerSavedConnectionShortcut
			{
				Id = ReadString(reader),
				Name = ReadString(reader),
				AccessCode = ReadString(reader),
				LaunchMode = ReadString(reader),
				FolderId = ReadNullableString(reader),
				IsFavorite = reader.ReadBoolean(),
				LastOnlineUtc = ReadNullableDateTimeOffset(reader),
				CreatedUtc = ReadDateTimeOffset(reader),
				LastUsedUtc = ReadNullableDateTimeOffset(reader),
				StatusPollToken = version >= 6 ? ReadString(reader) : ""
			});
		}
		return list;
	}

	private static void WriteFolders(BinaryWriter writer, List<ViewerConnectionFolder>? items)
	{
		items ??= new List<ViewerConnectionFolder>();
		writer.Write(items.Count);
		foreach(var item in items)
		{
			WriteString(writer, item.Id);
			WriteString(writer, item.Name);
			WriteNullableString(writer, item.ParentId);
			WriteDateTimeOffset(writer, item.CreatedUtc);
		}
	}

	private static List<ViewerConnectionFolder> ReadFolders(BinaryReader reader)
	{
		var count = ReadCount(reader);
		var list = new List<ViewerConnectionFolder>(count);
		for(var i = 0; i < count; i++)
		{
			list.Add(new ViewerConnectionFolder
			{
				Id = ReadString(reader),
				Name = ReadString(reader),
				ParentId = ReadNullableString(reader),
				CreatedUtc = ReadDateTimeOffset(reader)
			});
		}
		return list;
	}

	private static void WriteStringList(BinaryWriter writer, List<string>? items)
	{
		items ??= new List<string>();
		writer.Write(items.Count);
		foreach(var item in items)
		{
			WriteString(writer, item);
		}
	}

	private static List<string> ReadStringList(BinaryReader reader)
	{
		var count = ReadCount(reader);
		var list = new List<string>(count);
		for(var i = 0; i < count; i++)
		{
			list.Add(ReadString(reader));
		}
		return list;
	}

	/// <summary>
	/// A leading flag marks presence. Whitespace-only values count as absent, so a string of spaces
	/// reads back as null.
	/// </summary>
	private static void WriteNullableString(BinaryWriter writer, string? value)
	{
		writer.Write(!string.IsNullOrWhiteSpace(value));
		if(!string.IsNullOrWhiteSpace(value))
		{
			WriteString(writer, value);
		}
	}

	private static string? ReadNullableString(BinaryReader reader)
	{
		return reader.ReadBoolean() ? ReadString(reader) : null;
	}

	/// <summary>
	/// Null becomes empty and values are trimmed before encoding; the length goes out as a 16-bit
	/// prefix, which the 4096-byte limit keeps in range.
	/// </summary>
	private static void WriteString(BinaryWriter writer, string? value)
	{
		var normalized = value?.Trim() ?? "";
		var bytes = Encoding.UTF8.GetBytes(normalized);
		if(bytes.Length > MaxStringLength)
		{
			throw new InvalidOperationException("Строка настроек слишком длинная.");
		}

		writer.Write((ushort)bytes.Length);
		writer.Write(bytes);
	}

	/// <summary>
	/// A truncated stream throws here rather than returning a short string, and Load catches it.
	/// </summary>
	private static string ReadString(BinaryReader reader)
	{
		var length = reader.ReadUInt16();
		if(length > MaxStringLength)
		{
			throw new InvalidDataException("Некорректная длина строки настроек.");
		}

		var bytes = reader.ReadBytes(length);
		if(bytes.Length != length)
		{
			throw new EndOfStreamException();
		}

		return Encoding.UTF8.GetString(bytes);
	}

	/// <summary>
	/// Stores UTC ticks only, so the offset is dropped: a value at +03:00 reads back as the same
	/// instant at offset zero. A default value is replaced with the current time.
	/// </summary>
	private static void WriteDateTimeOffset(BinaryWriter writer, DateTimeOffset value)
	{
		writer.Write((value == default ? DateTimeOffset.UtcNow : value).UtcDateTime.Ticks);
	}

	private static DateTimeOffset ReadDateTimeOffset(BinaryReader reader)
	{
		return new DateTimeOffset(reader.ReadInt64(), TimeSpan.Zero);
	}

	private static void WriteNullableDateTimeOffset(BinaryWriter writer, DateTimeOffset? value)
	{
		writer.Write(value != null);
		if(value != null)
		{
			WriteDateTimeOffset(writer, value.Value);
		}
	}

	private static DateTimeOffset? ReadNullableDateTimeOffset(BinaryReader reader)
	{
		return reader.ReadBoolean() ? ReadDateTimeOffset(reader) : null;
	}

	/// <summary>
	/// Bounds every list count read from the file, which also caps the capacity the readers
	/// preallocate.
	/// </summary>
	private static int ReadCount(BinaryReader reader)
	{
		var count = reader.ReadInt32();
		if(count is < 0 or > 100000)
		{
			throw new InvalidDataException("Некорректное количество элементов в настройках.");
		}
		return count;
	}
}
