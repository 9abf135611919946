using System.ComponentModel;
using System.Linq;
using System.Windows;
using ZenroTec.AuditLog;
using ZenroTec.ConnectionFile;
using System.Windows.Input;
using ZenroTec.Protocol;
using ZenroTec.Viewer.Services;
using ZenroTec.Wpf.Commands;
using FontAwesome.WPF;

namespace ZenroTec.Viewer.ViewModels;

public sealed partial class ConnectionPickerDialogViewModel : INotifyPropertyChanged
{
    public ViewerOnlineConnectionItem? SelectedOnlineItem
    {
        get => _selectedOnlineItem;
        set
        {
            // SetField returns false when the value is unchanged, and the early return skips
            // re-evaluating commands for a no-op assignment.
            if (!SetField(ref _selectedOnlineItem, value))
            {
                return;
            }

            (ConnectOnlineCommand as ZenroTec.Wpf.Commands.RelayCommand)?.RaiseCanExecuteChanged();
            (PrimaryOnlineConnectCommand as ZenroTec.Wpf.Commands.RelayCommand)?.RaiseCanExecuteChanged();
            (DeleteOnlineConnectionCommand as ZenroTec.Wpf.Commands.RelayCommand)?.RaiseCanExecuteChanged();
            (RenameOnlineConnectionCommand as ZenroTec.Wpf.Commands.RelayCommand)?.RaiseCanExecuteChanged();
            (MoveOnlineConnectionCommand as ZenroTec.Wpf.Commands.RelayCommand)?.RaiseCanExecuteChanged();
            // The move-target list depends on the selected item, so it is rebuilt on every
            // selection change.
            RebuildOnlineMoveFolderOptions();
        }
    }

    public ViewerOnlineFolderItem? SelectedOnlineFolder
    {
        get => _selectedOnlineFolder;
        set
        {
            if (!SetField(ref _selectedOnlineFolder, value))
            {
                return;
            }

            // Order matters here. Folder flags are synced before the view is re-filtered, and the
            // selection is re-validated only after Refresh, because the previously selected item
            // may now be filtered out. Counts are raised last so they reflect the new filter.
            SyncOnlineFolderSelectionState();
            FilteredOnlineItems.Refresh();
            EnsureOnlineSelection();
            OnPropertyChanged(nameof(FilteredOnlineItemCount));
            OnPropertyChanged(nameof(CanManageSelectedOnlineFolder));
            (RenameOnlineFolderCommand as ZenroTec.Wpf.Commands.RelayCommand)?.RaiseCanExecuteChanged();
            (DeleteOnlineFolderCommand as ZenroTec.Wpf.Commands.RelayCommand)?.RaiseCanExecuteChanged();
        }
    }

    public string EditorName
    {
        get => _editorName;
        set
        {
            // Null is coerced to an empty string, so EditorName is never null.
            if (!SetField(ref _editorName, value ?? ""))
            {
                return;
            }

            RaiseEditorStateChanged();
        }
    }

    public string EditorAccessCode
    {
        get => _editorAccessCode;
        set
        {
            // Normalizing before the comparison means an edit that changes only formatting, not
            // the code itself, raises no change notification.
            var normalized = ViewerConnectionCodeClient.NormalizeAccessCode(value ?? "");
            if (!SetField(ref _editorAccessCode, normalized))
            {
                return;
            }

            RaiseEditorStateChanged();
        }
    }

    public ConnectionPickerFolderItem? EditorFolder
    {
        get => _editorFolder;
        set
        {
            if (!SetField(ref _editorFolder, value))
            {
                return;
            }

            RaiseEditorStateChanged();
        }
    }

    public bool EditorIsDefault
    {
        get => _editorIsDefault;
        set
        {
            if (!SetField(ref _editorIsDefault, value))
            {
                return;
            }

            RaiseEditorStateChanged();
        }
    }

    public bool HasSelectedShortcut => SelectedItem is not null;

    public bool CanManageSelectedFolder => SelectedFolder is { IsStoredFolder: true };

    public bool CanManageSelectedOnlineFolder =>
        SelectedOnlineFolder is { IsVirtual: false, IsReadOnly: false };

    public bool IsViewerAuthenticated
    {
        get => _isViewerAuthenticated;
        private set
        {
            if (!SetField(ref _isViewerAuthenticated, value))
            {
                return;
            }

            // Every account-derived property below is gated on IsViewerAuthenticated, so all of
            // them are re-raised. Plan fields stay cached while signed out and only their exposure
            // changes.
            OnPropertyChanged(nameof(AccountStatusText));
            OnPropertyChanged(nameof(AccountStatusTooltip));
            OnPropertyChanged(nameof(HasAccountPlan));
            OnPropertyChanged(nameof(AccountPlanName));
            OnPropertyChanged(nameof(AccountPlanExpiryText));
            OnPropertyChanged(nameof(HasAccountPlanExpiry));
            OnPropertyChanged(nameof(IsProPlan));
            NotifyAccountExpiryToneChanged();
            RaiseOnlineEmptyStateChanged();
            (SignOutCommand as ZenroTec.Wpf.Commands.RelayCommand)?.RaiseCanExecuteChanged();
            (RefreshOnlineCommand as ZenroTec.Wpf.Commands.RelayCommand)?.RaiseCanExecuteChanged();
            (SelectOnlineTabCommand as ZenroTec.Wpf.Commands.RelayCommand)?.RaiseCanExecuteChanged();
            (AddOnlineFolderCommand as ZenroTec.Wpf.Commands.RelayCommand)?.RaiseCanExecuteChanged();
        }
    }

    public string ViewerAuthEmail
    {
        get => _viewerAuthEmail;
        private set
        {
            if (!SetField(ref _viewerAuthEmail, value))
            {
                return;
            }

            OnPropertyChanged(nameof(AccountStatusText));
            OnPropertyChanged(nameof(AccountStatusTooltip));
        }
    }

    /// <summary>
    /// A cached plan name is hidden while signed out.
    /// </summary>
    public bool HasAccountPlan => IsViewerAuthenticated && !string.IsNullOrWhiteSpace(_viewerAuthPlanName);

    public string AccountPlanName
    {
        // The null-forgiving operator is valid because HasAccountPlan has already rejected a null
        // or blank name.
        get => HasAccountPlan ? _viewerAuthPlanName! : "";
    }

    public string AccountPlanExpiryText =>
        HasAccountPlan && !string.IsNullOrWhiteSpace(_viewerAuthPlanExpiresSummary)
            ? _viewerAuthPlanExpiresSummary!
            : "";

    public bool HasAccountPlanExpiry => !string.IsNullOrWhiteSpace(AccountPlanExpiryText);

    public string AccountStatusTooltip
    {
        get
        {
            if (!IsViewerAuthenticated)
            {
                return "";
            }

            // Empty parts are skipped, so the separator never dangles. With all three present the
            // tooltip reads "email · plan · expiry"; with no email it reads "plan · expiry".
            var parts = new List<string>();
            if (!string.IsNullOrWhiteSpace(ViewerAuthEmail))
            {
                parts.Add(ViewerAuthEmail);
            }

            if (HasAccountPlan)
            {
                parts.Add(AccountPlanName);
            }

            if (HasAccountPlanExpiry)
            {
                parts.Add(AccountPlanExpiryText);
            }

            return string.Join(" · ", parts);
        }
    }

    /// <summary>
    /// The comparison ignores case, so "pro" and "PRO" both match.
    /// </summary>
    public bool IsProPlan =>
        string.Equals(_viewerAuthPlanName, "Pro", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The tone is None whenever the user is signed out, so all IsAccountExpiry* flags are false.
    /// </summary>
    public SubscriptionExpiryTone AccountExpiryTone =>
        IsViewerAuthenticated
            ? SubscriptionExpiryToneResolver.Resolve(_viewerAuthPlanName, _viewerAuthPlanExpiresUtc)
            : SubscriptionExpiryTone.None;

    public bool IsAccountExpiryLong => AccountExpiryTone == SubscriptionExpiryTone.Long;
    public bool IsAccountExpiryMid => AccountExpiryTone == SubscriptionExpiryTone.Mid;
    public bool IsAccountExpiryNotice => AccountExpiryTone == SubscriptionExpiryTone.Notice;
    public bool IsAccountExpirySoon => AccountExpiryTone == SubscriptionExpiryTone.Soon;
    public bool IsAccountExpiryCritical => AccountExpiryTone == SubscriptionExpiryTone.Critical;
    public bool IsAccountExpiryExpired => AccountExpiryTone == SubscriptionExpiryTone.Expired;

    public ConnectionPickerTab SelectedTab
    {
        get => _selectedTab;
        set => SetSelectedTab(value, persistPreference: true);
    }

    public bool IsOnlineTabSelected => SelectedTab == ConnectionPickerTab.Online;
    public bool IsLocalTabSelected => SelectedTab == ConnectionPickerTab.Local;

    public bool IsOnlineLoading
    {
        get => _isOnlineLoading;
        private set
        {
            if (!SetField(ref _isOnlineLoading, value))
            {
                return;
            }

            OnPropertyChanged(nameof(HasOnlineStatusMessage));
            OnPropertyChanged(nameof(ShowOnlineEmptyState));
            OnPropertyChanged(nameof(FooterStatusText));
        }
    }

    public string FooterStatusText =>
        IsOnlineLoading ? "Обновляем подключения…" : "Готов к подключению";

    public string ApplicationVersion =>
        "Версия " + ZenroTec.Update.ApplicationVersionProvider.GetCurrentVersion<App>();
    public string OnlineStatusMessage
    {
        get => _onlineStatusMessage;
        private set
        {
            if (!SetField(ref _onlineStatusMessage, value ?? ""))
            {
                return;
            }

            OnPropertyChanged(nameof(HasOnlineStatusMessage));
        }
    }

    /// <summary>
    /// This is true while loading even when the message is empty, so the status row stays visible
    /// during a refresh.
    /// </summary>
    public bool HasOnlineStatusMessage => !string.IsNullOrWhiteSpace(OnlineStatusMessage) || IsOnlineLoading;
    /// <summary>
    /// Count enumerates the filtered view on every read, so each access costs a pass over the
    /// visible items.
    /// </summary>
    public int FilteredItemCount => FilteredItems.Cast<ConnectionPickerItem>().Count();
    public int FilteredOnlineItemCount => FilteredOnlineItems.Cast<ViewerOnlineConnectionItem>().Count();
    public bool ShowLocalEmptyState => FilteredItemCount == 0;
    /// <summary>
    /// The empty state is suppressed while loading, so it doesn't show before the list arrives.
    /// </summary>
    public bool ShowOnlineEmptyState => FilteredOnlineItemCount == 0 && !IsOnlineLoading;
    public bool IsLocalSearchActive => !string.IsNullOrWhiteSpace(SearchText);
    public bool IsOnlineSearchActive => !string.IsNullOrWhiteSpace(OnlineSearchText);
    /// <summary>
    /// A query is treated as an access code only when the filtered list is empty. A code that
    /// matches visible items never triggers the hidden or unknown paths.
    /// </summary>
    public bool IsLocalSearchAccessCodeQuery =>
        ShowLocalEmptyState && GetActiveLocalSearchAccessCode() is not null;
    public bool IsOnlineSearchAccessCodeQuery =>
        ShowOnlineEmptyState && GetActiveOnlineSearchAccessCode() is not null;

    /// <summary>
    /// Hidden means the code belongs to a saved connection that the current view doesn't show;
    /// unknown means no saved connection has it. The two are mutually exclusive.
    /// </summary>
    public bool IsLocalSearchHiddenAccessCode =>
        IsLocalSearchAccessCodeQuery
        && FindLocalConnectionByAccessCode(GetActiveLocalSearchAccessCode()) is not null;

    public bool IsLocalSearchUnknownAccessCode =>
        IsLocalSearchAccessCodeQuery && !IsLocalSearchHiddenAccessCode;

    /// <summary>
    /// Both online code states require sign-in. While signed out both are false, so the signed-out
    /// branches always take precedence.
    /// </summary>
    public bool IsOnlineSearchHiddenAccessCode =>
        IsOnlineSearchAccessCodeQuery
        && IsViewerAuthenticated
        && FindOnlineConnectionByAccessCode(GetActiveOnlineSearchAccessCode()) is not null;

    public bool IsOnlineSearchUnknownAccessCode =>
        IsOnlineSearchAccessCodeQuery
        && IsViewerAuthenticated
        && !IsOnlineSearchHiddenAccessCode;

    /// <summary>
    /// Title, description, action text, secondary text, command and icon all test the same
    /// conditions in the same precedence. A reordered branch in one of them would pair a label with
    /// the wrong command.
    /// </summary>
    public string LocalEmptyTitle
    {
        get
        {
            if (IsLocalSearchHiddenAccessCode)
            {
                return "Код в другой папке";
            }

            if (IsLocalSearchUnknownAccessCode)
            {
                return "Код не найден в списке";
            }

            if (IsLocalSearchActive)
            {
                return "Ничего не найдено";
            }

            return "Подключений пока нет";
        }
    }

    public string LocalEmptyDescription
    {
        get
        {
            if (IsLocalSearchHiddenAccessCode)
            {
                var code = ViewerConnectionCodeClient.FormatAccessCodeLabel(GetActiveLocalSearchAccessCode());
                // This falls back to a generic phrase when the found item has no folder label.
                var folder = FindLocalConnectionByAccessCode(GetActiveLocalSearchAccessCode())?.FolderLabel
                    ?? "другой папке";
                return $"Код {code} сохранён в папке «{folder}». Переключитесь, чтобы увидеть его в текущем списке.";
            }

            if (IsLocalSearchUnknownAccessCode)
            {
                var code = ViewerConnectionCodeClient.FormatAccessCodeLabel(GetActiveLocalSearchAccessCode());
                return $"Код {code} отсутствует среди сохранённых подключений. Подключитесь сразу или добавьте в список.";
            }

            if (IsLocalSearchActive)
            {
                return "Измените запрос или очистите поиск, чтобы увидеть все сохранённые подключения.";
            }

            return "Добавьте первое подключение по цифровому коду — оно сохранится в этом списке.";
        }
    }

    public string LocalEmptyActionText
    {
        get
        {
            if (IsLocalSearchHiddenAccessCode)
            {
                return "Показать в папке";
            }

            if (IsLocalSearchUnknownAccessCode)
            {
                return "Подключиться";
            }

            if (IsLocalSearchActive)
            {
                return "Очистить поиск";
            }

            return "Добавить подключение";
        }
    }

    public string LocalEmptySecondaryActionText
    {
        get
        {
            if (IsLocalSearchHiddenAccessCode)
            {
                return "Подключиться";
            }

            if (IsLocalSearchUnknownAccessCode)
            {
                return "Добавить в список";
            }

            return "";
        }
    }

    public ICommand? LocalEmptyActionCommand
    {
        get
        {
            if (IsLocalSearchHiddenAccessCode)
            {
                return NavigateToLocalHiddenSearchCodeCommand;
            }

            if (IsLocalSearchUnknownAccessCode)
            {
                return ConnectByLocalSearchCodeCommand;
            }

            if (IsLocalSearchActive)
            {
                return ClearSearchCommand;
            }

            return AddShortcutCommand;
        }
    }

    public ICommand? LocalEmptySecondaryActionCommand
    {
        get
        {
            if (IsLocalSearchHiddenAccessCode)
            {
                return ConnectByLocalSearchCodeCommand;
            }

            if (IsLocalSearchUnknownAccessCode)
            {
                return AddByLocalSearchCodeCommand;
            }

            return null;
        }
    }

    public bool ShowLocalEmptySecondaryAction => IsLocalSearchHiddenAccessCode || IsLocalSearchUnknownAccessCode;

    public FontAwesomeIcon LocalEmptyIcon
    {
        get
        {
            if (IsLocalSearchHiddenAccessCode || IsLocalSearchUnknownAccessCode)
            {
                return FontAwesomeIcon.PlusCircle;
            }

            if (IsLocalSearchActive)
            {
                return FontAwesomeIcon.Refresh;
            }

            return FontAwesomeIcon.Heart;
        }
    }

    public string OnlineEmptyTitle
    {
        get
        {
            // The sign-in check comes first in every online empty-state member, matching the
            // gating of the online code states.
            if (!IsViewerAuthenticated)
            {
                return "Войдите в аккаунт";
            }

            if (IsOnlineSearchHiddenAccessCode)
            {
                return "Код в другой папке";
            }

            if (IsOnlineSearchUnknownAccessCode)
            {
                return "Код не найден в библиотеке";
            }

            if (IsOnlineSearchActive)
            {
                return "Ничего не найдено";
            }

            return "Облачных подключений нет";
        }
    }

    public string OnlineEmptyDescription
    {
        get
        {
            if (!IsViewerAuthenticated)
            {
                return "После входа здесь появятся подключения из вашей библиотеки на портале.";
            }

            if (IsOnlineSearchHiddenAccessCode)
            {
                var hiddenItem = FindOnlineConnectionByAccessCode(GetActiveOnlineSearchAccessCode());
                var code = ViewerConnectionCodeClient.FormatAccessCodeLabel(GetActiveOnlineSearchAccessCode());
                var folderName = ResolveOnlineFolderSelection(hiddenItem?.FolderId).Name;
                return $"Код {code} уже есть в папке «{folderName}». Переключитесь, чтобы увидеть его в текущем списке.";
            }

            if (IsOnlineSearchUnknownAccessCode)
            {
                var code = ViewerConnectionCodeClient.FormatAccessCodeLabel(GetActiveOnlineSearchAccessCode());
                return $"Код {code} отсутствует в облачной библиотеке. Подключитесь сразу или добавьте его.";
            }

            if (IsOnlineSearchActive)
            {
                return "Попробуйте другой запрос или очистите поиск.";
            }

            return "Добавьте подключение по коду или обновите список с портала.";
        }
    }

    public string OnlineEmptyActionText
    {
        get
        {
            if (!IsViewerAuthenticated)
            {
                return "Войти";
            }

            if (IsOnlineSearchHiddenAccessCode)
            {
                return "Показать в папке";
            }

            if (IsOnlineSearchUnknownAccessCode)
            {
                return "Подключиться";
            }

            if (IsOnlineSearchActive)
            {
                return "Очистить поиск";
            }

            return "Добавить подключение";
        }
    }

    public string OnlineEmptySecondaryActionText
    {
        get
        {
            if (IsOnlineSearchHiddenAccessCode)
            {
                return "Подключиться";
            }

            if (IsOnlineSearchUnknownAccessCode)
            {
                return "Добавить в библиотеку";
            }

            return "";
        }
    }

    public ICommand? OnlineEmptyActionCommand
    {
        get
        {
            if (!IsViewerAuthenticated)
            {
                return SignInCommand;
            }

            if (IsOnlineSearchHiddenAccessCode)
            {
                return NavigateToOnlineHiddenSearchCodeCommand;
            }

            if (IsOnlineSearchUnknownAccessCode)
            {
                return ConnectByOnlineSearchCodeCommand;
            }

            if (IsOnlineSearchActive)
            {
                return ClearOnlineSearchCommand;
            }

            return AddShortcutCommand;
        }
    }

    public ICommand? OnlineEmptySecondaryActionCommand
    {
        get
        {
            if (IsOnlineSearchHiddenAccessCode)
            {
                return ConnectByOnlineSearchCodeCommand;
            }

            if (IsOnlineSearchUnknownAccessCode)
            {
                return AddByOnlineSearchCodeCommand;
            }

            return null;
        }
    }

    public FontAwesomeIcon OnlineEmptyIcon
    {
        get
        {
            if (!IsViewerAuthenticated)
            {
                return FontAwesomeIcon.Cloud;
            }

            if (IsOnlineSearchHiddenAccessCode || IsOnlineSearchUnknownAccessCode)
            {
                return FontAwesomeIcon.PlusCircle;
            }

            if (IsOnlineSearchActive)
            {
                return FontAwesomeIcon.Refresh;
            }

            return FontAwesomeIcon.FileTextO;
        }
    }

    /// <summary>
    /// The primary online empty action is always shown; its command falls back to
    /// AddShortcutCommand when no other state applies.
    /// </summary>
    public bool ShowOnlineEmptyAction => true;
    public bool ShowOnlineEmptySecondaryAction => IsOnlineSearchHiddenAccessCode || IsOnlineSearchUnknownAccessCode;

    public bool HasRecentConnectionItems => RecentConnectionItems.Count > 0;

    public string AccountStatusText
    {
        get => IsViewerAuthenticated ? ViewerAuthEmail : "";
    }

    /// <summary>
    /// Blank inputs never clear a stored value; a field is overwritten only by a non-blank value
    /// that differs ordinally. So a partial update, such as a name without an expiry summary, keeps
    /// the earlier expiry. Use ClearViewerPlanDetails to reset.
    /// </summary>
    private void ApplyViewerPlanDetails(
        string? planName,
        string? planExpiresSummary,
        string? limitsSummary,
        DateTimeOffset? planExpiresUtc = null,
        bool persist = false,
        bool hasPlanExpiresUtc = false)
    {
        var name = planName?.Trim() ?? "";
        var expiresSummary = planExpiresSummary?.Trim() ?? "";
        var limits = limitsSummary?.Trim() ?? "";

        var changed = false;
        if (!string.IsNullOrWhiteSpace(name) && !string.Equals(_viewerAuthPlanName, name, StringComparison.Ordinal))
        {
            _viewerAuthPlanName = name;
            changed = true;
        }

        if (!string.IsNullOrWhiteSpace(expiresSummary)
            && !string.Equals(_viewerAuthPlanExpiresSummary, expiresSummary, StringComparison.Ordinal))
        {
            _viewerAuthPlanExpiresSummary = expiresSummary;
            changed = true;
        }

        // A null expiry is a real value meaning no expiry, so it can't also mean "not supplied".
        // The separate hasPlanExpiresUtc flag decides whether planExpiresUtc is applied at all,
        // which lets a caller clear the date without touching the other fields.
        if (hasPlanExpiresUtc && _viewerAuthPlanExpiresUtc != planExpiresUtc)
        {
            _viewerAuthPlanExpiresUtc = planExpiresUtc;
            changed = true;
        }

        if (!string.IsNullOrWhiteSpace(limits) && !string.Equals(_viewerAuthLimitsSummary, limits, StringComparison.Ordinal))
        {
            _viewerAuthLimitsSummary = limits;
            changed = true;
        }

        // Notifications and persistence happen only on an actual change, so repeated identical
        // updates raise no PropertyChanged events and no writes.
        if (!changed)
        {
            return;
        }

        NotifyAccountPlanChanged();
        // What gets persisted is the merged state in the fields, not the raw arguments. Values
        // kept from earlier calls are saved along with the new ones.
        if (persist)
        {
            _persistViewerPlanDetails(
                _viewerAuthPlanName,
                _viewerAuthPlanExpiresSummary,
                _viewerAuthLimitsSummary,
                _viewerAuthPlanExpiresUtc);
        }
    }

    private void ClearViewerPlanDetails()
    {
        // Returns early when everything is already empty, so signing out twice doesn't re-raise
        // the whole set of account notifications.
        if (string.IsNullOrWhiteSpace(_viewerAuthPlanName)
            && string.IsNullOrWhiteSpace(_viewerAuthPlanExpiresSummary)
            && string.IsNullOrWhiteSpace(_viewerAuthLimitsSummary)
            && _viewerAuthPlanExpiresUtc is null)
        {
            return;
        }

        _viewerAuthPlanName = "";
        _viewerAuthPlanExpiresSummary = "";
        _viewerAuthPlanExpiresUtc = null;
        _viewerAuthLimitsSummary = "";
        NotifyAccountPlanChanged();
    }

    private void NotifyAccountPlanChanged()
    {
        OnPropertyChanged(nameof(HasAccountPlan));
        OnPropertyChanged(nameof(AccountPlanName));
        OnPropertyChanged(nameof(AccountPlanExpiryText));
        OnPropertyChanged(nameof(HasAccountPlanExpiry));
        OnPropertyChanged(nameof(AccountStatusTooltip));
        OnPropertyChanged(nameof(IsProPlan));
        NotifyAccountExpiryToneChanged();
    }

    private void NotifyAccountExpiryToneChanged()
    {
        OnPropertyChanged(nameof(AccountExpiryTone));
        OnPropertyChanged(nameof(IsAccountExpiryLong));
        OnPropertyChanged(nameof(IsAccountExpiryMid));
        OnPropertyChanged(nameof(IsAccountExpiryNotice));
        OnPropertyChanged(nameof(IsAccountExpirySoon));
        OnPropertyChanged(nameof(IsAccountExpiryCritical));
        OnPropertyChanged(nameof(IsAccountExpiryExpired));
    }

    public string SelectedShortcutSubtitle => SelectedItem?.Subtitle ?? "";

    public string SelectedShortcutCreatedLabel =>
        SelectedItem is null
            ? ""
            : $"Создано: {SelectedItem.CreatedUtc.LocalDateTime:g}";

    public ICommand AddShortcutCommand { get; }
    public ICommand SaveShortcutCommand { get; }
    public ICommand RemoveShortcutCommand { get; }
    public ICommand RenameConnectionCommand { get; }
    public ICommand MoveConnectionCommand { get; }
    public ICommand ChangeIconCommand { get; }
    public ICommand CreateDesktopShortcutCommand { get; }
    public ICommand CreateStartMenuShortcutCommand { get; }
    public ICommand CreateOnlineDesktopShortcutCommand { get; }
    public ICommand CreateOnlineStartMenuShortcutCommand { get; }
    public ICommand ConnectCommand { get; }
    public ICommand ConnectOnlineCommand { get; }
    public ICommand PrimaryConnectCommand { get; }
    public ICommand PrimaryOnlineConnectCommand { get; }
    public ICommand DeleteOnlineConnectionCommand { get; }
    public ICommand RenameOnlineConnectionCommand { get; }
    public ICommand ChangeOnlineIconCommand { get; }
    public ICommand MoveOnlineConnectionCommand { get; }
    public ICommand CancelCommand { get; }
    public ICommand AddFolderCommand { get; }
    public ICommand RenameFolderCommand { get; }
    public ICommand DeleteFolderCommand { get; }
    public ICommand AddOnlineFolderCommand { get; }
    public ICommand RenameOnlineFolderCommand { get; }
    public ICommand DeleteOnlineFolderCommand { get; }
    public ICommand ToggleFavoriteCommand { get; }
    public ICommand SignInCommand { get; }
    public ICommand ClearSearchCommand { get; }
    public ICommand ClearOnlineSearchCommand { get; }
    public ICommand ConnectByLocalSearchCodeCommand { get; }
    public ICommand ConnectByOnlineSearchCodeCommand { get; }
    public ICommand AddByLocalSearchCodeCommand { get; }
    public ICommand AddByOnlineSearchCodeCommand { get; }
    public ICommand NavigateToLocalHiddenSearchCodeCommand { get; }
    public ICommand NavigateToOnlineHiddenSearchCodeCommand { get; }
    public ICommand SignOutCommand { get; }
    public ICommand RefreshOnlineCommand { get; }
    public ICommand RefreshLocalCommand { get; }
    public ICommand SelectOnlineTabCommand { get; }
    public ICommand SelectLocalTabCommand { get; }

    public void SetDialogOwner(Window? owner)
    {
        _owner = owner;
    }

    /// <summary>
    /// Single entry point for hydrating the dialog after construction.
    /// Idempotent — repeated calls return the same in-flight task.
    /// </summary>
    public Task InitializeAsync()
    {
        // The first call's task is cached, and every later call returns that same task, including
        // a faulted or cancelled one; initialization is never retried.
        _initialStatusRefreshTask ??= InitializeCoreAsync();
        return _initialStatusRefreshTask;
    }

    /// <summary>
    /// Cancel any in-flight relay-status / refresh work and dispose the lifetime
    /// <see cref="CancellationTokenSource"/>. Idempotent.
    /// </summary>
    public void StopStatusRefresh()
    {
        if (_statusRefreshCts is null)
        {
            return;
        }

        // Cancel can throw if registered callbacks fail. It is ignored here so that the finally
        // block always disposes and nulls the source, which makes a second call a no-op.
        try
        {
            _statusRefreshCts.Cancel();
        }
        catch
        {
            // Cancellation failures are ignored; the source is disposed below.
        }
        finally
        {
            _statusRefreshCts.Dispose();
            _statusRefreshCts = null;
        }
    }

    /// <summary>
    /// After StopStatusRefresh this returns CancellationToken.None, so work started later can no
    /// longer be cancelled through the dialog lifetime.
    /// </summary>
    private CancellationToken GetDialogLifetimeToken() =>
        _statusRefreshCts?.Token ?? CancellationToken.None;

    private async Task AddShortcutAsync()
    {
        if (IsOnlineTabSelected)
        {
            // ConfigureAwait(true) keeps the continuation on the UI thread, because the callees
            // update bound properties and commands.
            await AddOnlineShortcutAsync().ConfigureAwait(true);
            return;
        }

        // _owner is dereferenced with the null-forgiving operator, so SetDialogOwner must have
        // been called before any command reaches this path. A cancelled prompt returns null, which
        // normalizes to empty and ends the flow silently.
        var raw = _promptForAccessCode(_owner!);
        var normalized = ViewerConnectionCodeClient.NormalizeAccessCode(raw ?? "");
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return;
        }

        await AddShortcutByCodeAsync(normalized, true).ConfigureAwait(true);
    }

    private async Task AddOnlineShortcutAsync()
    {
        // Nothing is prompted unless the user is signed in; a failed or cancelled sign-in ends the
        // flow here.
        if (!await _ensureViewerAuthAsync(_owner!).ConfigureAwait(true))
        {
            return;
        }

        // Sign-in may have just completed inside the call above, so the dialog's auth state is
        // refreshed before the prompt and the online add.
        SyncViewerAuthState();
        var raw = _promptForAccessCode(_owner!);
        var normalized = ViewerConnectionCodeClient.NormalizeAccessCode(raw ?? "");
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return;
        }

        await AddOnlineShortcutByCodeAsync(normalized).ConfigureAwait(true);
    }

    private async Task ConnectByLocalSearchCodeAsync()
    {
        var accessCode = GetActiveLocalSearchAccessCode();
        if (string.IsNullOrWhiteSpace(accessCode))
        {
            return;
        }

        // A saved connection with this code is preferred over a bare code connection, so the
        // stored entry is what gets connected even though the current filter hides it.
        var hidden = FindLocalConnectionByAccessCode(accessCode);
        if (hidden is not null)
        {
            await ConnectToLocalItemAsync(hidden).ConfigureAwait(true);
            return;
        }

        await ConnectByAccessCodeAsync(accessCode).ConfigureAwait(true);
    }

    private async Task ConnectByOnlineSearchCodeAsync()
    {
        var accessCode = GetActiveOnlineSearchAccessCode();
        if (string.IsNullOrWhiteSpace(accessCode))
        {
            return;
        }

        // As for the local tab, an existing cloud item wins over connecting by raw code.
        var hidden = FindOnlineConnectionByAccessCode(accessCode);
        if (hidden is not null)
        {
            await ConnectToOnlineItemAsync(hidden).ConfigureAwait(true);
            return;
        }

        await ConnectByAccessCodeAsync(accessCode).ConfigureAwait(true);
    }
}
