/*
 * Request bodies for a viewer's saved-connection library: marking a favorite, deleting an entry,
 * and setting its icon. Each request carries the viewer auth token and the online item id it
 * targets.
 */
using System.Text.Json.Serialization;

namespace ZenroTec.Protocol;

public sealed class ViewerLibrarySetFavoriteRequest
{
    [JsonPropertyName("viewerAuthToken")]
    public string ViewerAuthToken { get; set; } = "";

    [JsonPropertyName("onlineItemId")]
    public string OnlineItemId { get; set; } = "";

    [JsonPropertyName("isFavorite")]
    public bool IsFavorite { get; set; }
}

public sealed class ViewerLibraryDeleteSavedConnectionRequest
{
    [JsonPropertyName("viewerAuthToken")]
    public string ViewerAuthToken { get; set; } = "";

    [JsonPropertyName("onlineItemId")]
    public string OnlineItemId { get; set; } = "";
}

public sealed class ViewerLibrarySetIconRequest
{
    [JsonPropertyName("viewerAuthToken")]
    public string ViewerAuthToken { get; set; } = "";

    [JsonPropertyName("onlineItemId")]
    public string OnlineItemId { get; set; } = "";

    /// <summary>
    /// A request without iconId keeps "auto"; iconColorId defaults to an empty string.
    /// </summary>
    [JsonPropertyName("iconId")]
    public string IconId { get; set; } = "auto";

    [JsonPropertyName("iconColorId")]
    public string IconColorId { get; set; } = "";
}
