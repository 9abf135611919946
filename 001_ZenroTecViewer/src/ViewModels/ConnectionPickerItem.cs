/*
 * A view model for one saved connection in the picker. The constructor and setters normalize raw
 * input: the name falls back to one generated from the code, the launch mode is forced to one of
 * three values, and a blank folder id becomes null. Badges, subtitle, status text and colours,
 * icon and type label are not stored but computed on each read. Most setters that change a value
 * call NotifyComputedStateChanged so bound views re-read those derived properties. ToPreference
 * and FromPreference convert to and from ViewerSavedConnectionShortcut, with the default flag
 * supplied by the caller on load.
 */
using ZenroTec.Protocol;
using FontAwesome.WPF;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ZenroTec.Viewer.ViewModels;

public sealed class ConnectionPickerItem : INotifyPropertyChanged
{
    private string _name;
    private string _accessCode;
    private string _statusPollToken;
    private string _launchMode;
    private string? _folderId;
    private DateTimeOffset? _lastUsedUtc;
    private bool _isDefault;
    private bool _isFavorite;
    /// <summary>
    /// Null means the status is unknown. StatusLabel shows "Недоступно" for it unless a refresh is
    /// running.
    /// </summary>
    private bool? _isOnline;
    private DateTimeOffset? _lastOnlineUtc;
    private bool _isStatusRefreshing;
    /// <summary>
    /// This placeholder is shown until a folder name is set. The FolderName setter also maps blank
    /// input back to it.
    /// </summary>
    private string _folderName = "Без папки";
    /// <summary>
    /// The constructor never sets the icon, so "auto" stays until IconId is assigned, as
    /// FromPreference does.
    /// </summary>
    private string _iconId = "auto";
    private string _iconColorId = "";

    public ConnectionPickerItem(
        string id,
        string name,
        string accessCode,
        string statusPollToken,
        string launchMode,
        string? folderId,
        bool isFavorite,
        DateTimeOffset? lastOnlineUtc,
        DateTimeOffset createdUtc,
        DateTimeOffset? lastUsedUtc,
        bool isDefault)
    {
        // A blank id gets a new GUID in "N" form (32 hex digits), so Id is never empty.
        Id = string.IsNullOrWhiteSpace(id) ? Guid.NewGuid().ToString("N") : id.Trim();
        // The raw accessCode is passed because _accessCode is not assigned yet. NormalizeName
        // normalizes the code itself.
        _name = NormalizeName(name, accessCode);
        _accessCode = ViewerConnectionCodeClient.NormalizeAccessCode(accessCode);
        _statusPollToken = statusPollToken?.Trim() ?? "";
        _launchMode = NormalizeLaunchMode(launchMode);
        _folderId = NormalizeFolderId(folderId);
        _isFavorite = isFavorite;
        _lastOnlineUtc = lastOnlineUtc;
        // default(DateTimeOffset) is treated as missing and replaced with the current time.
        CreatedUtc = createdUtc == default ? DateTimeOffset.UtcNow : createdUtc;
        _lastUsedUtc = lastUsedUtc;
        _isDefault = isDefault;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public string Id { get; }

    public string Name
    {
        get => _name;
        set
        {
            // Blank input falls back to a name built from the current code. NormalizeName never
            // returns a blank string.
            var normalized = NormalizeName(value, _accessCode);
            if (!this.SetField(ref _name, normalized))
            {
                return;
            }

            NotifyComputedStateChanged();
        }
    }

    public string AccessCode
    {
        get => _accessCode;
        set
        {
            // Null is treated as an empty string before normalization.
            var normalized = ViewerConnectionCodeClient.NormalizeAccessCode(value ?? "");
            if (!this.SetField(ref _accessCode, normalized))
            {
                return;
            }

            // Only a blank or generated name follows the code. For example, "Код 123 456" becomes
            // "Код 987 654" when the normalized code becomes 987654. A name the user typed is
            // kept. Name is raised by hand because _name is written directly, bypassing SetField.
            if (string.IsNullOrWhiteSpace(_name) || LooksGeneratedName(_name))
            {
                _name = NormalizeName(null, normalized);
                OnPropertyChanged(nameof(Name));
            }

            NotifyComputedStateChanged();
        }
    }

    public string StatusPollToken
    {
        get => _statusPollToken;
        // The value is trimmed and null becomes "". No derived property reads the token, so
        // nothing else is notified.
        set => this.SetField(ref _statusPollToken, value?.Trim() ?? "");
    }

    public string? FolderId
    {
        get => _folderId;
        // Blank becomes null. FolderLabel reads FolderName, not this id, so the caller sets
        // FolderName separately.
        set => this.SetField(ref _folderId, NormalizeFolderId(value));
    }

    public string LaunchMode
    {
        get => _launchMode;
        set
        {
            // Any value other than "capture" or "terminal_standalone", null included, becomes
            // "rdp".
            var normalized = NormalizeLaunchMode(value);
            if (!this.SetField(ref _launchMode, normalized))
            {
                return;
            }

            NotifyComputedStateChanged();
        }
    }

    public string FolderName
    {
        get => _folderName;
        set
        {
            // Blank input becomes "Без папки"; anything else is trimmed.
            if (!this.SetField(ref _folderName, string.IsNullOrWhiteSpace(value) ? "Без папки" : value.Trim()))
            {
                return;
            }

            NotifyComputedStateChanged();
        }
    }

    public DateTimeOffset CreatedUtc { get; }

    public DateTimeOffset? LastUsedUtc
    {
        get => _lastUsedUtc;
        set
        {
            if (!this.SetField(ref _lastUsedUtc, value))
            {
                return;
            }

            NotifyComputedStateChanged();
        }
    }

    public bool IsDefault
    {
        get => _isDefault;
        set
        {
            if (!this.SetField(ref _isDefault, value))
            {
                return;
            }

            NotifyComputedStateChanged();
        }
    }

    public bool IsFavorite
    {
        get => _isFavorite;
        set
        {
            if (!this.SetField(ref _isFavorite, value))
            {
                return;
            }

            NotifyComputedStateChanged();
        }
    }

    public bool? IsOnline
    {
        get => _isOnline;
        set
        {
            if (!this.SetField(ref _isOnline, value))
            {
                return;
            }

            NotifyComputedStateChanged();
        }
    }

    public DateTimeOffset? LastOnlineUtc
    {
        get => _lastOnlineUtc;
        set
        {
            if (!this.SetField(ref _lastOnlineUtc, value))
            {
                return;
            }

            NotifyComputedStateChanged();
        }
    }

    public bool IsStatusRefreshing
    {
        get => _isStatusRefreshing;
        set
        {
            if (!this.SetField(ref _isStatusRefreshing, value))
            {
                return;
            }

            NotifyComputedStateChanged();
        }
    }

    public string IconId
    {
        get => _iconId;
        set
        {
            // The icon is resolved against the current LaunchMode, so LaunchMode must already be
            // set. Changing LaunchMode afterwards does not re-resolve IconId.
            if (!this.SetField(ref _iconId, ConnectionIconId.Resolve(value, LaunchMode)))
            {
                return;
            }

            NotifyComputedStateChanged();
        }
    }

    public string IconColorId
    {
        get => _iconColorId;
        set
        {
            if (!this.SetField(ref _iconColorId, value ?? ""))
            {
                return;
            }

            NotifyComputedStateChanged();
        }
    }

    public FontAwesomeIcon ConnectionIcon => ConnectionIconMapper.ToFontAwesomeIcon(IconId);

    /// <summary>
    /// Builds the whole badge list on each read just to test whether it is empty.
    /// </summary>
    public bool HasBadges => BadgeLabels.Count > 0;

    /// <summary>
    /// Badges always appear in this order: favourite, default, recent, code. A favourite with code
    /// 123456 and no LastUsedUtc yields ["Избранное", "Код 123 456"].
    /// </summary>
    public IReadOnlyList<string> BadgeLabels
    {
        get
        {
            var labels = new List<string>();
            if (IsFavorite)
            {
                labels.Add("Избранное");
            }

            if (IsDefault)
            {
                labels.Add("По умолчанию");
            }

            if (LastUsedUtc is not null)
            {
                labels.Add("Недавнее");
            }

            if (!string.IsNullOrWhiteSpace(AccessCode))
            {
                labels.Add($"Код {FormatAccessCode(AccessCode)}");
            }

            return labels;
        }
    }

    public string Subtitle
    {
        get
        {
            // The last-seen time takes priority when the connection isn't confirmed online (false
            // or null) and such a time exists. Otherwise the subtitle shows the last launch, then
            // the creation time, both in local time with the "g" format.
            if (IsOnline != true && LastOnlineUtc is { } lastSeen)
            {
                return $"Был в сети {LastOnlineStatusFormatter.FormatRelative(lastSeen)}";
            }
            if (LastUsedUtc is { } lastUsed)
            {
                return $"Последний запуск: {lastUsed.LocalDateTime:g}";
            }

            return $"Создано: {CreatedUtc.LocalDateTime:g}";
        }
    }

    public bool IsCaptureConnection =>
        string.Equals(LaunchMode, "capture", StringComparison.OrdinalIgnoreCase);

    public bool IsTerminalConnection =>
        string.Equals(LaunchMode, "terminal_standalone", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Terminal is tested first. Every other mode that is not capture, "rdp" included, shows "RDP".
    /// </summary>
    public string TypeLabel =>
        IsTerminalConnection ? "Терминал" : IsCaptureConnection ? "Просмотр экрана" : "RDP";
    public string IconAccentBackground => ConnectionIconMapper.IconAccentBackground(IconId, _iconColorId);
    public string IconAccentBorderBrush => ConnectionIconMapper.IconAccentBorderBrush(IconId, _iconColorId);
    public string IconAccentForeground => ConnectionIconMapper.IconAccentForeground(IconId, _iconColorId);

    public string ConnectionCodeLabel => FormatAccessCode(AccessCode);

    public string FolderLabel => string.IsNullOrWhiteSpace(FolderName) ? "Без папки" : FolderName;
    /// <summary>
    /// The refreshing guard is the first arm, so it wins whatever IsOnline holds. Null reaches only
    /// the last arm.
    /// </summary>
    public string StatusLabel => IsOnline switch
    {
        _ when IsStatusRefreshing => "Проверяем...",
        true => "Онлайн",
        false => LastOnlineStatusFormatter.FormatOfflineStatus(LastOnlineUtc),
        _ => "Недоступно"
    };
    /// <summary>
    /// The arms run in the same order as StatusLabel, so a refresh overrides the online colours.
    /// </summary>
    public string StatusForeground => IsOnline switch
    {
        _ when IsStatusRefreshing => "#245BE8",
        true => "#18794E",
        false => "#9CA3AF",
        _ => "#626E7D"
    };
    public string StatusIndicatorFill => IsOnline switch
    {
        _ when IsStatusRefreshing => "#79A6FF",
        true => "#22C55E",
        false => "#9CA3AF",
        _ => "#CBD5E1"
    };

    /// <summary>
    /// Only persisted data is copied. IsDefault, IsOnline, IsStatusRefreshing and FolderName are
    /// not written.
    /// </summary>
    public ViewerSavedConnectionShortcut ToPreference()
        => new()
        {
            Id = Id,
            Name = Name,
            AccessCode = AccessCode,
            StatusPollToken = StatusPollToken,
            LaunchMode = LaunchMode,
            FolderId = FolderId,
            IsFavorite = IsFavorite,
            LastOnlineUtc = LastOnlineUtc,
            CreatedUtc = CreatedUtc,
            LastUsedUtc = LastUsedUtc,
            IconId = IconId,
            IconColorId = IconColorId
        };

    /// <summary>
    /// The default flag comes from the caller rather than the shortcut. The initializer runs after
    /// the constructor, so IconId resolves against the already normalized LaunchMode.
    /// </summary>
    public static ConnectionPickerItem FromPreference(ViewerSavedConnectionShortcut shortcut, bool isDefault)
    {
        ArgumentNullException.ThrowIfNull(shortcut);
        return new ConnectionPickerItem(
            shortcut.Id,
            shortcut.Name,
            shortcut.AccessCode,
            shortcut.StatusPollToken,
            shortcut.LaunchMode,
            shortcut.FolderId,
            shortcut.IsFavorite,
            shortcut.LastOnlineUtc,
            shortcut.CreatedUtc,
            shortcut.LastUsedUtc,
            isDefault)
        {
            IconId = shortcut.IconId,
            IconColorId = shortcut.IconColorId
        };
    }

    /// <summary>
    /// Returns the trimmed value if it is non-blank. Otherwise it returns "Код " plus the grouped
    /// normalized code, or "Новое подключение" when the code is blank too.
    /// </summary>
    public static string NormalizeName(string? value, string? accessCode)
    {
        var normalized = value?.Trim() ?? "";
        if (!string.IsNullOrWhiteSpace(normalized))
        {
            return normalized;
        }

        var normalizedCode = ViewerConnectionCodeClient.NormalizeAccessCode(accessCode ?? "");
        return string.IsNullOrWhiteSpace(normalizedCode)
            ? "Новое подключение"
            : $"Код {FormatAccessCode(normalizedCode)}";
    }

    /// <summary>
    /// Matches both fallback forms without regard to case. A name the user typed that starts with
    /// "Код " also counts as generated and is replaced when the code changes.
    /// </summary>
    public static bool LooksGeneratedName(string? value)
    {
        var normalized = value?.Trim() ?? "";
        return normalized.StartsWith("Код ", StringComparison.OrdinalIgnoreCase)
               || string.Equals(normalized, "Новое подключение", StringComparison.OrdinalIgnoreCase);
    }

    private static string? NormalizeFolderId(string? value)
    {
        var normalized = value?.Trim();
        return string.IsNullOrWhiteSpace(normalized) ? null : normalized;
    }

    /// <summary>
    /// Splits the code from the left into groups of three, and the last group may be shorter:
    /// "1234567" becomes "123 456 7". A blank code gives "".
    /// </summary>
    private static string FormatAccessCode(string accessCode)
    {
        if (string.IsNullOrWhiteSpace(accessCode))
        {
            return "";
        }

        var groups = new List<string>();
        for (var index = 0; index < accessCode.Length; index += 3)
        {
            groups.Add(accessCode.Substring(index, Math.Min(3, accessCode.Length - index)));
        }

        return string.Join(" ", groups);
    }

    /// <summary>
    /// Raises change notices for a fixed list of derived properties so bindings re-read them. A
    /// derived property missing from this list is not refreshed by these setters.
    /// </summary>
    private void NotifyComputedStateChanged()
    {
        OnPropertyChanged(nameof(HasBadges));
        OnPropertyChanged(nameof(BadgeLabels));
        OnPropertyChanged(nameof(Subtitle));
        OnPropertyChanged(nameof(TypeLabel));
        OnPropertyChanged(nameof(IsCaptureConnection));
        OnPropertyChanged(nameof(IconAccentBackground));
        OnPropertyChanged(nameof(IconAccentBorderBrush));
        OnPropertyChanged(nameof(IconAccentForeground));
        OnPropertyChanged(nameof(ConnectionCodeLabel));
        OnPropertyChanged(nameof(FolderLabel));
        OnPropertyChanged(nameof(StatusLabel));
        OnPropertyChanged(nameof(StatusForeground));
        OnPropertyChanged(nameof(StatusIndicatorFill));
        OnPropertyChanged(nameof(ConnectionIcon));
    }

    private static string NormalizeLaunchMode(string? value)
    {
        if (string.Equals(value, "capture", StringComparison.OrdinalIgnoreCase))
        {
            return "capture";
        }

        if (string.Equals(value, "terminal_standalone", StringComparison.OrdinalIgnoreCase))
        {
            return "terminal_standalone";
        }

        return "rdp";
    }

    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    /// <summary>
    /// Returns true only when the value actually changed. The setters use this to skip
    /// NotifyComputedStateChanged when nothing changed.
    /// </summary>
    private bool SetField<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        OnPropertyChanged(name);
        return true;
    }
}
