using System.ComponentModel;
using System.Text.Json.Serialization;

namespace ZenroTec.Agent;

/// <summary>
/// One accepted connection as the registry file, the control API and the connection list hold it.
/// Times are round-trip ISO 8601 text ("O"); a non-empty <see cref="RevokedUtc"/> means revoked.
/// </summary>
public sealed class AgentConnectionRegistryItem : INotifyPropertyChanged
{
    private string _accessCode = "";
    private bool _isHighlighted;

    public event PropertyChangedEventHandler? PropertyChanged;

    public string ConnectionId { get; set; } = "";

    public string DisplayName { get; set; } = "";

    /// <summary>The portal's code for this connection; empty until a sync returned one.</summary>
    public string AccessCode
    {
        get => _accessCode;
        set
        {
            if (string.Equals(_accessCode, value, StringComparison.Ordinal))
                return;
            _accessCode = value;
            OnPropertyChanged(nameof(AccessCode));
            OnPropertyChanged(nameof(FormattedAccessCode));
        }
    }

    public string CreatedUtc { get; set; } = "";

    public string? RevokedUtc { get; set; }

    public string? ProfileJson { get; set; }

    public string RdpUserName { get; set; } = "";

    public bool RdpFullScreen { get; set; }

    public int RdpDesktopWidth { get; set; }

    public int RdpDesktopHeight { get; set; }

    public bool RdpAdmin { get; set; }

    public bool RdpPromptForCredentials { get; set; }

    public bool RdpRedirectPrinters { get; set; }

    [JsonIgnore]
    public bool IsRevoked => !string.IsNullOrEmpty(RevokedUtc);

    /// <summary>The code in groups of three for reading, e.g. "123 456 789".</summary>
    [JsonIgnore]
    public string FormattedAccessCode
    {
        get
        {
            var code = (AccessCode ?? "").Trim();
            var groups = new List<string>();
            for (var index = 0; index < code.Length; index += 3)
                groups.Add(code.Substring(index, Math.Min(3, code.Length - index)));
            return string.Join(" ", groups);
        }
    }

    /// <summary>Set for a few seconds after the connection was created, so the list can mark it.</summary>
    [JsonIgnore]
    public bool IsHighlighted
    {
        get => _isHighlighted;
        set
        {
            if (_isHighlighted == value)
                return;
            _isHighlighted = value;
            OnPropertyChanged(nameof(IsHighlighted));
        }
    }

    private void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

/// <summary>The registry file's content.</summary>
public sealed class AgentConnectionRegistryState
{
    public List<AgentConnectionRegistryItem> Items { get; set; } = new();
}
