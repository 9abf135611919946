/*
 * Holds one saved connection as the preferences store serializes it. A CreatedUtc left at default
 * is written as the save time, and StatusPollToken is empty for entries loaded from files older
 * than version 6.
 */
namespace ZenroTec.Viewer;

public sealed class ViewerSavedConnectionShortcut
{
	public string Id { get; set; } = "";
	public string Name { get; set; } = "";
	public string AccessCode { get; set; } = "";

	public string StatusPollToken { get; set; } = "";

	public string LaunchMode { get; set; } = "rdp";
	public string? FolderId { get; set; }
	public bool IsFavorite { get; set; }
	public DateTimeOffset? LastOnlineUtc { get; set; }
	public string IconId { get; set; } = "";
	public string IconColorId { get; set; } = "";
	public DateTimeOffset CreatedUtc { get; set; }
	public DateTimeOffset? LastUsedUtc { get; set; }
}
