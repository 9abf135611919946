/*
 * Loads the agent service's settings with a "get_status" request and fills the authorization-mode
 * selector, factor checkboxes and editors from the returned security policy. Edits go back with
 * "save_public_settings", followed by a best-effort "refresh_screen_view_security" request.
 * Account binding and unbinding use the same request path and then re-read status. The flags
 * _loaded, _busy, _updatingFactors and _isAccountBound are shared by the handlers, and SetBusy and
 * UpdateAccountButtons recompute which controls are enabled from them. On Linux an extra panel
 * tries to launch GNOME settings panels one after another.
 */
using System.Globalization;
using System.Diagnostics;
using ZenroTec.Agent.Control;
using Avalonia.Controls;
using Avalonia.Interactivity;
using ZenroTec.Protocol;

namespace ZenroTec.Agent.Desktop;

public partial class AgentSettingsWindow : Window
{
    private readonly AvaloniaDialogService _dialogs = new();
    private readonly IAgentControlClient _controlClient;
    /// <summary>
    /// Assigned the same instance as _controlClient in the constructor, so account commands and
    /// status reads go through one client.
    /// </summary>
    private readonly IAgentControlClient _accountClient;
    /// <summary>
    /// Becomes true only after a successful status read. Until then Save returns immediately and
    /// SetBusy keeps the editor and Save button disabled.
    /// </summary>
    private bool _loaded;
    private bool _updatingFactors;
    /// <summary>
    /// Raised while SetFactors writes the checkboxes, so Factor_OnChanged skips a refresh for each
    /// box and SetFactors refreshes once at the end.
    /// </summary>
    private bool _busy;
    private bool _isAccountBound;
    /// <summary>
    /// Reconnect bounds are not editable here: they are read from status and sent back unchanged in
    /// the save patch.
    /// </summary>
    private int _reconnectMinMs = 1000;
    private int _reconnectMaxMs = 60000;

    public AgentSettingsWindow()
        : this(new AgentControlClient())
    {
    }

    /// <summary>
    /// The parameterless constructor delegates here with a new AgentControlClient. Loading waits
    /// for the first Opened event.
    /// </summary>
    internal AgentSettingsWindow(IAgentControlClient controlClient)
    {
        _controlClient = controlClient;
        InitializeComponent();
        GnomeRemoteLoginPanel.IsVisible = OperatingSystem.IsLinux();
        _accountClient = _controlClient;
        Opened += OnOpened;
        Closed += (_, _) =>
        {
            // The typed password is cleared when the window closes, whatever the outcome.
            PasswordTextBox.Text = "";
        };
    }

    private async void OnOpened(object? sender, EventArgs e)
    {
        // Unsubscribing first means the load runs only on the first open.
        Opened -= OnOpened;
        try
        {
            var response = await _controlClient.SendAsync(new AgentControlRequest
            {
                Command = "get_status"
            }).ConfigureAwait(true);
            // A null response, Ok not true, or a missing Status all throw into the catch below, so
            // they are handled like transport failures: an error dialog, then the window closes.
            if (response is not { Ok: true, Status: { } s })
            {
                throw new InvalidOperationException("Не удалось прочитать настройки службы ZenroTec Agent.");
            }

            _reconnectMinMs = s.ReconnectMinMs;
            _reconnectMaxMs = s.ReconnectMaxMs;
            var policy = s.ScreenViewSecurityPolicy;
            ApprovalTimeoutTextBox.Text = policy.ApprovalTimeoutSeconds.ToString(CultureInfo.InvariantCulture);
            AllowedPortalUsersTextBox.Text = policy.AllowedPortalUsersRaw;
            SetFactors((ScreenViewSecurityFactors)policy.RequiredFlags);
            // Only exact single-flag values map to presets, and None maps to 0. Any combination,
            // such as Password|PinCode, or an unknown value selects index 5, the combined mode.
            AuthorizationModeComboBox.SelectedIndex = ((ScreenViewSecurityFactors)policy.RequiredFlags) switch
            {
                ScreenViewSecurityFactors.None => 0,
                ScreenViewSecurityFactors.Password => 1,
                ScreenViewSecurityFactors.PinCode => 2,
                ScreenViewSecurityFactors.AgentApproval => 3,
                ScreenViewSecurityFactors.PortalUser => 4,
                _ => 5
            };
            ApplyBindingStatus(s);
            _loaded = true;
            // Called after _loaded is set so that the editor and Save button become enabled.
            SetBusy(false);
        }
        catch
        {
            _dialogs.ShowError(this, "Не удалось прочитать настройки службы ZenroTec Agent.", "ZenroTec Agent");
            Close();
        }
    }

    /// <summary>
    /// Builds the flag set purely from the checkbox states; an unchecked or indeterminate box adds
    /// nothing.
    /// </summary>
    private ScreenViewSecurityFactors GetFactors()
    {
        var flags = ScreenViewSecurityFactors.None;
        if (PasswordCheckBox.IsChecked == true) flags |= ScreenViewSecurityFactors.Password;
        if (ApprovalCheckBox.IsChecked == true) flags |= ScreenViewSecurityFactors.AgentApproval;
        if (PortalUserCheckBox.IsChecked == true) flags |= ScreenViewSecurityFactors.PortalUser;
        if (PinCodeCheckBox.IsChecked == true) flags |= ScreenViewSecurityFactors.PinCode;
        return flags;
    }

    private void SetFactors(ScreenViewSecurityFactors factors)
    {
        _updatingFactors = true;
        PasswordCheckBox.IsChecked = factors.HasFlag(ScreenViewSecurityFactors.Password);
        ApprovalCheckBox.IsChecked = factors.HasFlag(ScreenViewSecurityFactors.AgentApproval);
        PortalUserCheckBox.IsChecked = factors.HasFlag(ScreenViewSecurityFactors.PortalUser);
        PinCodeCheckBox.IsChecked = factors.HasFlag(ScreenViewSecurityFactors.PinCode);
        _updatingFactors = false;
        UpdateEditors();
    }

    private void AuthorizationMode_OnSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Returns early while FactorsPanel is still unassigned, for example if the event fires
        // during initialization.
        if (FactorsPanel is null) return;
        // Only index 5 lets the user edit the checkboxes. Any other index overwrites them with its
        // single factor; for example, index 2 leaves only PinCode checked.
        FactorsPanel.IsEnabled = AuthorizationModeComboBox.SelectedIndex == 5;
        if (AuthorizationModeComboBox.SelectedIndex != 5)
        {
            SetFactors(AuthorizationModeComboBox.SelectedIndex switch
            {
                1 => ScreenViewSecurityFactors.Password,
                2 => ScreenViewSecurityFactors.PinCode,
                3 => ScreenViewSecurityFactors.AgentApproval,
                4 => ScreenViewSecurityFactors.PortalUser,
                _ => ScreenViewSecurityFactors.None
            });
        }
        // For index 5 this is the only refresh, because SetFactors is not called.
        UpdateEditors();
    }

    private void Factor_OnChanged(object? sender, RoutedEventArgs e)
    {
        if (!_updatingFactors && ProtectionPanel is not null) UpdateEditors();
    }

    /// <summary>
    /// PinCode has no editor panel here. ProtectionPanel is shown when either the password or the
    /// approval editor is visible.
    /// </summary>
    private void UpdateEditors()
    {
        PortalUsersPanel.IsVisible = PortalUserCheckBox.IsChecked == true;
        PasswordPanel.IsVisible = PasswordCheckBox.IsChecked == true;
        ApprovalPanel.IsVisible = ApprovalCheckBox.IsChecked == true;
        ProtectionPanel.IsVisible = PasswordPanel.IsVisible || ApprovalPanel.IsVisible;
    }

    private void Cancel_OnClick(object? sender, RoutedEventArgs e) => Close();

    private async void Save_OnClick(object? sender, RoutedEventArgs e)
    {
        // Ignores clicks before a successful load or while a request is running.
        if (!_loaded || _busy) return;
        // Accepts only positive integers after trimming, so "0", "-5" and blank text are all
        // rejected.
        if (!TryParse(ApprovalTimeoutTextBox.Text, out var timeoutSeconds))
        {
            _dialogs.ShowWarning(this, "Timeout подтверждения должен быть положительным числом.", "ZenroTec Agent");
            return;
        }

        var requiredFlags = GetFactors();
        // Combined mode with nothing checked is rejected; a preset index of 0 still yields None
        // legitimately.
        if (AuthorizationModeComboBox.SelectedIndex == 5 && requiredFlags == ScreenViewSecurityFactors.None)
        {
            _dialogs.ShowWarning(this, "Для комбинированного режима выберите хотя бы один фактор.", "ZenroTec Agent");
            return;
        }
        // The raw text is parsed by GetAllowedPortalUsers, and the parsed list is re-joined with
        // newlines below, so the saved value is the parsed form rather than the typed text.
        var allowed = new ScreenViewSecurityPolicy { AllowedPortalUsersRaw = AllowedPortalUsersTextBox.Text ?? "" }
            .GetAllowedPortalUsers();
        if (requiredFlags.HasFlag(ScreenViewSecurityFactors.PortalUser) && allowed.Length == 0)
        {
            _dialogs.ShowWarning(this, "Для режима со списком пользователей укажите хотя бы один email.", "ZenroTec Agent");
            return;
        }
        // NewPassword is filled only when the Password factor is required and is null otherwise.
        var patch = new AgentPublicSettingsUpdate
        {
            ReconnectMinMs = _reconnectMinMs,
            ReconnectMaxMs = _reconnectMaxMs,
            RequiredFlags = (int)requiredFlags,
            ApprovalTimeoutSeconds = timeoutSeconds,
            AllowedPortalUsersRaw = string.Join(Environment.NewLine, allowed),
            NewPassword = requiredFlags.HasFlag(ScreenViewSecurityFactors.Password) ? PasswordTextBox.Text : null
        };
        SetBusy(true);
        try
        {
            var response = await _controlClient.SendAsync(new AgentControlRequest
            {
                Command = "save_public_settings",
                PublicSettings = patch
            }).ConfigureAwait(true);
            // A null response also counts as failure, and the service's message is shown when one
            // is present.
            if (response?.Ok != true)
            {
                _dialogs.ShowError(this, response?.Message ?? "Не удалось сохранить настройки.", "ZenroTec Agent");
                return;
            }
            // Errors from the refresh are swallowed because the settings are already saved, so the
            // window still closes.
            try
            {
                await _controlClient.SendAsync(new AgentControlRequest { Command = "refresh_screen_view_security" }).ConfigureAwait(true);
            }
            catch
            {
            }
            Close();
        }
        catch
        {
            _dialogs.ShowError(this, "Не удалось сохранить настройки службы.", "ZenroTec Agent");
        }
        finally
        {
            // Runs on every outcome, including failure, so the password must be typed again before
            // a retry.
            patch.NewPassword = null;
            PasswordTextBox.Text = "";
            SetBusy(false);
        }
    }

    /// <summary>
    /// Uses the service's status text when it is non-blank; otherwise it composes a bound message
    /// from the plan. It also toggles the unbound panel and the unbind button, then updates the
    /// account buttons.
    /// </summary>
    private void ApplyBindingStatus(AgentServiceStatusDto status)
    {
        _isAccountBound = status.IsBoundToAccount;
        BindingStatusText.Text = _isAccountBound
            ? string.IsNullOrWhiteSpace(status.BoundAccountStatus)
                ? "Привязано. Тариф: " + status.BoundAccountPlan + "."
                : status.BoundAccountStatus
            : "Устройство не привязано. Сгенерируйте код на portal.vendor.example и введите его ниже.";
        UnboundPanel.IsVisible = !_isAccountBound;
        UnbindButton.IsVisible = _isAccountBound;
        BindingFooterText.Text = _isAccountBound
            ? "Отвязка удалит устройство из списка на портале."
            : "Привязка нужна для лимитов устройств и раздела «Мои компьютеры» на портале.";
        UpdateAccountButtons();
    }

    /// <summary>
    /// Editor and Save enablement needs both _loaded and not busy. The account buttons are
    /// recomputed here too, so any pending request disables them.
    /// </summary>
    private void SetBusy(bool busy)
    {
        _busy = busy;
        EditorPanel.IsEnabled = _loaded && !busy;
        SaveButton.IsEnabled = _loaded && !busy;
        UpdateAccountButtons();
    }

    private void UpdateAccountButtons()
    {
        // Bind is enabled only when idle, unbound and a non-blank code has been typed.
        BindButton.IsEnabled = !_busy && !_isAccountBound && !string.IsNullOrWhiteSpace(BindCodeTextBox.Text);
        UnbindButton.IsEnabled = !_busy && _isAccountBound;
    }

    private void BindCode_OnTextChanged(object? sender, TextChangedEventArgs e)
    {
        // Skips the update while BindButton is not yet assigned.
        if (BindButton is not null) UpdateAccountButtons();
    }

    private async void BindAccount_OnClick(object? sender, RoutedEventArgs e)
    {
        // Re-checks the same conditions as the button enablement before sending; the code is
        // trimmed before it is sent.
        if (_busy || _isAccountBound || string.IsNullOrWhiteSpace(BindCodeTextBox.Text)) return;
        await ChangeAccountAsync("bind_account", BindCodeTextBox.Text.Trim());
    }

    private async void UnbindAccount_OnClick(object? sender, RoutedEventArgs e)
    {
        if (_busy || !_isAccountBound) return;
        // Unbinding proceeds only after the user confirms the dialog.
        if (!_dialogs.ShowConfirmation(this, "Отвязать это устройство от аккаунта? Для повторной привязки понадобится новый код на портале.", "ZenroTec Agent"))
            return;
        await ChangeAccountAsync("unbind_account", null);
    }

    /// <summary>
    /// Sends the command with BindCode, which is null for unbind. On success it clears the code box
    /// and re-reads status so the binding UI matches the service. A missing status leads to a
    /// warning, while exceptions lead to an error dialog.
    /// </summary>
    private async Task ChangeAccountAsync(string command, string? code)
    {
        SetBusy(true);
        try
        {
            var response = await _accountClient.SendAsync(new AgentControlRequest
            {
                Command = command,
                BindCode = code
            }).ConfigureAwait(true);
            if (response?.Ok != true)
            {
                _dialogs.ShowWarning(this, response?.Message ?? "Не удалось изменить привязку аккаунта.", "ZenroTec Agent");
                return;
            }
            BindCodeTextBox.Text = "";
            var status = (await _controlClient.SendAsync(new AgentControlRequest
            {
                Command = "get_status"
            }).ConfigureAwait(true))?.Status;
            if (status is not null)
            {
                ApplyBindingStatus(status);
            }
            else
            {
                _dialogs.ShowWarning(this, "Привязка изменена, но не удалось обновить статус службы.", "ZenroTec Agent");
            }
        }
        catch
        {
            _dialogs.ShowError(this, "Не удалось изменить привязку аккаунта.", "ZenroTec Agent");
        }
        finally
        {
            // Re-enables the controls on every path, including the early return on failure.
            SetBusy(false);
        }
    }

    private void OpenPortal_OnClick(object? sender, RoutedEventArgs e)
    {
        try
        {
            // Shell execution hands the URL to the operating system's default handler; any failure
            // shows a warning instead of throwing.
            Process.Start(new ProcessStartInfo("https://portal.vendor.example/settings/account")
            {
                UseShellExecute = true
            });
        }
        catch
        {
            _dialogs.ShowWarning(this, "Не удалось открыть портал в браузере.", "ZenroTec Agent");
        }
    }

    private async void OpenGnomeSettings_OnClick(object? sender, RoutedEventArgs e)
    {
        // Disabling the button also blocks repeated clicks while launch attempts are running.
        if (!OperatingSystem.IsLinux() || !OpenGnomeSettingsButton.IsEnabled)
        {
            return;
        }

        OpenGnomeSettingsButton.IsEnabled = false;
        try
        {
            // Candidates are tried in order: the "system" panel, then "sharing", then no argument
            // at all, represented by the empty string.
            string[] panels = ["system", "sharing", ""];
            foreach (var panel in panels)
            {
                try
                {
                    var startInfo = new ProcessStartInfo("gnome-control-center")
                    {
                        UseShellExecute = false
                    };
                    if (panel.Length != 0)
                    {
                        startInfo.ArgumentList.Add(panel);
                    }

                    using var process = Process.Start(startInfo);
                    if (process is null)
                    {
                        // A null process moves on to the next candidate.
                        continue;
                    }
                    // If the process is still running after one second, the launch counts as
                    // successful. An exit code of 0 also counts, while a non-zero code or an
                    // exception moves on to the next candidate.
                    using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(1));
                    try
                    {
                        await process.WaitForExitAsync(timeout.Token).ConfigureAwait(true);
                    }
                    catch (OperationCanceledException) when (timeout.IsCancellationRequested)
                    {
                        // Окно GNOME может остаться открытым; это считается успешным запуском.
                        return;
                    }
                    if (process.ExitCode == 0)
                    {
                        return;
                    }
                }
                catch
                {
                    // Пробуем следующую панель, затем общее окно настроек.
                }
            }

            // Reached only after all three attempts fail.
            _dialogs.ShowWarning(
                this,
                "Не удалось открыть настройки GNOME. Откройте их вручную: «Система → Удалённый рабочий стол → Удалённый вход (Remote Login)» или «Общий доступ» в старых версиях GNOME. Убедитесь, что GNOME Settings установлен.",
                "ZenroTec Agent");
        }
        finally
        {
            // Restores the button whether the launch succeeded, failed or threw.
            OpenGnomeSettingsButton.IsEnabled = true;
        }
    }
    /// <summary>
    /// Parses with the invariant culture and additionally requires the value to be greater than
    /// zero.
    /// </summary>
    private static bool TryParse(string? value, out int parsed)
        => int.TryParse(value?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed) && parsed > 0;
}
