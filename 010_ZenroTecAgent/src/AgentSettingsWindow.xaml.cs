/*
 * Backs a settings dialog that edits the agent's screen-view security policy and binds or unbinds
 * the device to an account through the agent's control channel. The constructor merges stored
 * options with the caller's reconnect and policy values and fills a private EditorModel, which WPF
 * binds to as DataContext. Once the window loads, it asks the service for the binding status.
 * SaveClick checks the edited factors, then builds a new AgentOptions in Result, copying every
 * non-policy setting unchanged from the merged originals. Bind, unbind and status refresh all go
 * through the one AgentControlClient, and IsBinding blocks overlapping requests.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using ZenroTec.Agent.Control;
using ZenroTec.Protocol;
using ZenroTec.Protocol.Security;

namespace ZenroTec.Agent
{
    public partial class AgentSettingsWindow : Window
    {
        /// <summary>
        /// One client is shared by the status refresh, bind and unbind, so all control requests go
        /// to the same endpoint.
        /// </summary>
        private readonly AgentControlClient _controlClient = new();

        public AgentSettingsWindow(AgentOptions options)
        {
            InitializeComponent();
            // Starts from the stored options, so fields the caller does not supply (relay,
            // billing, RDP, STUN) still come from the store.
            _originalOptions = AgentOptionsStore.LoadEffectiveOptions();
            if (options != null)
            {
                _originalOptions.ReconnectMinMs = options.ReconnectMinMs;
                _originalOptions.ReconnectMaxMs = options.ReconnectMaxMs;
                // A null policy from the caller becomes an empty policy, so later reads of
                // _originalOptions.ScreenViewSecurityPolicy never hit null.
                _originalOptions.ScreenViewSecurityPolicy = options.ScreenViewSecurityPolicy ?? new ScreenViewSecurityPolicy();
            }

            _model = new EditorModel
            {
                ReconnectMinMsText = _originalOptions.ReconnectMinMs.ToString(CultureInfo.InvariantCulture),
                ReconnectMaxMsText = _originalOptions.ReconnectMaxMs.ToString(CultureInfo.InvariantCulture),
                ApprovalTimeoutSecondsText = _originalOptions.ScreenViewSecurityPolicy.ApprovalTimeoutSeconds.ToString(CultureInfo.InvariantCulture),
                AllowedPortalUsersText = _originalOptions.ScreenViewSecurityPolicy.AllowedPortalUsersRaw ?? ""
            };
            // Factors are loaded after the text fields because LoadFactors also picks
            // AuthorizationMode from the same flag value.
            _model.LoadFactors((ScreenViewSecurityFactors)_originalOptions.ScreenViewSecurityPolicy.RequiredFlags);

            DataContext = _model;
            // The status query waits until the window has loaded, so the model is already bound
            // and the window can own any message boxes.
            Loaded += async (_, _) => await RefreshBindingStatusAsync();
        }

        /// <summary>
        /// Stays null unless SaveClick gets past every check; callers should read it only when the
        /// dialog returns true.
        /// </summary>
        public AgentOptions Result { get; private set; }

        private void SaveClick(object sender, RoutedEventArgs e)
        {
            // The timeout is checked first: "0", "-3", blank or non-numeric text stops the save
            // with a warning and leaves Result unset.
            if (!TryParsePositive(_model.ApprovalTimeoutSecondsText, out var approvalTimeoutSeconds))
            {
                System.Windows.MessageBox.Show(this, "Timeout подтверждения должен быть положительным числом.", "ZenroTec Agent", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // The flags are rebuilt from the four checkboxes rather than from AuthorizationMode,
            // so combined mode saves whatever subset is ticked.
            var requiredFlags = ScreenViewSecurityFactors.None;
            if (_model.RequirePassword) requiredFlags |= ScreenViewSecurityFactors.Password;
            if (_model.RequireApproval) requiredFlags |= ScreenViewSecurityFactors.AgentApproval;
            if (_model.RequirePortalUser) requiredFlags |= ScreenViewSecurityFactors.PortalUser;
            if (_model.RequirePinCode) requiredFlags |= ScreenViewSecurityFactors.PinCode;

            // Only combined mode can leave all boxes unticked; the single-factor modes always set
            // exactly one flag, and "none" legitimately saves no flags.
            if (_model.AuthorizationMode == "combined" && requiredFlags == ScreenViewSecurityFactors.None)
            {
                System.Windows.MessageBox.Show(this, "Для комбинированного режима выберите хотя бы один фактор.", "ZenroTec Agent", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // The list is normalised before the emptiness check, so input made only of blank lines
            // counts as empty.
            var allowedPortalUsersRaw = NormalizeAllowedPortalUsers(_model.AllowedPortalUsersText);
            if (requiredFlags.HasFlag(ScreenViewSecurityFactors.PortalUser) &&
                string.IsNullOrWhiteSpace(allowedPortalUsersRaw))
            {
                System.Windows.MessageBox.Show(this, "Для режима со списком пользователей укажите хотя бы один email.", "ZenroTec Agent", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // The stored password and PIN material is the default, so saving without retyping the
            // password keeps the existing hash.
            var passwordHash = _originalOptions.ScreenViewSecurityPolicy.PasswordHash ?? "";
            var passwordSalt = _originalOptions.ScreenViewSecurityPolicy.PasswordSalt ?? "";
            var passwordIterations = _originalOptions.ScreenViewSecurityPolicy.PasswordIterations;
            var pinSecret = _originalOptions.ScreenViewSecurityPolicy.PinSecret ?? "";
            var pinDigits = _originalOptions.ScreenViewSecurityPolicy.PinDigits;
            var pinPeriodSeconds = _originalOptions.ScreenViewSecurityPolicy.PinPeriodSeconds;
            // The password is read straight from the PasswordBox control, not from the model.
            var plainPassword = PasswordBox.Password ?? "";

            if (requiredFlags.HasFlag(ScreenViewSecurityFactors.Password))
            {
                // A blank box keeps the stored hash; otherwise the trimmed text is hashed with a
                // fresh salt triple, so "  pw  " and "pw" give the same credential.
                if (!string.IsNullOrWhiteSpace(plainPassword))
                {
                    (passwordHash, passwordSalt, passwordIterations) = ScreenViewPasswordHasher.HashPassword(plainPassword.Trim(), ScreenViewPasswordHasher.DefaultIterations);
                }
                // This runs after the optional rehash: password mode with an empty box and no
                // stored hash, salt or positive iteration count is rejected.
                if (string.IsNullOrWhiteSpace(passwordHash) || string.IsNullOrWhiteSpace(passwordSalt) || passwordIterations <= 0)
                {
                    System.Windows.MessageBox.Show(this, "Для режима с паролем укажите новый пароль или сохраните уже существующий.", "ZenroTec Agent", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            }
            else
            {
                // When the password factor is off, the stored credential is wiped rather than
                // kept.
                passwordHash = "";
                passwordSalt = "";
                passwordIterations = 0;
            }

            if (requiredFlags.HasFlag(ScreenViewSecurityFactors.PinCode))
            {
                // A PIN secret is created only when none exists, so re-saving keeps any
                // authenticator already set up against the old secret.
                if (string.IsNullOrWhiteSpace(pinSecret))
                {
                    pinSecret = ScreenViewPinCode.GenerateSecret();
                }
                // Stored digit count and period are passed through the library's normalisers, so
                // values of 0 from a policy that had no PIN get replaced before saving.
                pinDigits = ScreenViewPinCode.NormalizeDigits(pinDigits);
                pinPeriodSeconds = ScreenViewPinCode.NormalizePeriodSeconds(pinPeriodSeconds);
            }
            else
            {
                // Turning the PIN factor off discards the secret; turning it back on later
                // generates a new one.
                pinSecret = "";
                pinDigits = 0;
                pinPeriodSeconds = 0;
            }

            // Apart from the policy, every setting is copied from _originalOptions, so edits to
            // the reconnect text fields on the model do not reach Result.
            Result = new AgentOptions
            {
                ReconnectMinMs = _originalOptions.ReconnectMinMs,
                ReconnectMaxMs = _originalOptions.ReconnectMaxMs,
                HeartbeatIntervalSeconds = _originalOptions.HeartbeatIntervalSeconds,
                ExpectedRelayOfflineTimeoutSeconds = _originalOptions.ExpectedRelayOfflineTimeoutSeconds,
                RelayTcpKeepAliveTimeSeconds = _originalOptions.RelayTcpKeepAliveTimeSeconds,
                RelayTcpKeepAliveIntervalSeconds = _originalOptions.RelayTcpKeepAliveIntervalSeconds,
                RelayTlsEnabled = _originalOptions.RelayTlsEnabled,
                RelayTlsServerName = _originalOptions.RelayTlsServerName,
                RdpHost = _originalOptions.RdpHost,
                RdpPort = _originalOptions.RdpPort,
                BillingInternalApiKey = _originalOptions.BillingInternalApiKey,
                DeviceCertificateThumbprint = _originalOptions.DeviceCertificateThumbprint,
                BillingEntitlementApiBaseUrl = _originalOptions.BillingEntitlementApiBaseUrl,
                BillingEntitlementCacheSeconds = _originalOptions.BillingEntitlementCacheSeconds,
                BillingFreeMaxConcurrentSessions = _originalOptions.BillingFreeMaxConcurrentSessions,
                BillingFreeMaxSessionDurationMinutes = _originalOptions.BillingFreeMaxSessionDurationMinutes,
                ScreenViewSecurityPolicy = new ScreenViewSecurityPolicy
                {
                    RequiredFlags = (int)requiredFlags,
                    ApprovalTimeoutSeconds = approvalTimeoutSeconds,
                    PasswordHash = passwordHash,
                    PasswordSalt = passwordSalt,
                    PasswordIterations = passwordIterations,
                    AllowedPortalUsersRaw = requiredFlags.HasFlag(ScreenViewSecurityFactors.PortalUser)
                        ? allowedPortalUsersRaw
                        : "",
                    PinSecret = pinSecret,
                    PinDigits = pinDigits,
                    PinPeriodSeconds = pinPeriodSeconds
                },
                WebRtcStunUrls = _originalOptions.WebRtcStunUrls is { Length: > 0 }
                    ? (string[])_originalOptions.WebRtcStunUrls.Clone()
                    : System.Array.Empty<string>()
            };

            // Setting DialogResult to true closes a modal dialog and makes ShowDialog return true;
            // Result is already set by this point.
            DialogResult = true;
            Close();
        }

        private void CancelClick(object sender, RoutedEventArgs e)
        {
            // false tells the caller to ignore Result, which remains null.
            DialogResult = false;
            Close();
        }

        private async void BindAccountClick(object sender, RoutedEventArgs e)
        {
            // A null or blank code, or a bind or unbind already running, makes the click do
            // nothing.
            var code = (_model.BindCode ?? "").Trim();
            if (string.IsNullOrWhiteSpace(code) || _model.IsBinding) return;

            // IsBinding turns CanBind and CanUnbind off while the request runs, and the finally
            // block clears it on every path.
            _model.IsBinding = true;
            try
            {
                // ConfigureAwait(true) resumes on the UI thread, which the model updates and
                // MessageBox calls after the await require.
                var response = await _controlClient.SendAsync(
                    new AgentControlRequest { Command = "bind_account", BindCode = code },
                    CancellationToken.None).ConfigureAwait(true);
                // A null response and an Ok of false are both failures; the service message is
                // shown if present, otherwise a fixed "no response" text.
                if (response == null || !response.Ok)
                {
                    System.Windows.MessageBox.Show(
                        this,
                        "Не удалось привязать устройство.\n\n" + (response?.Message ?? "Нет ответа."),
                        "ZenroTec Agent",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                // On success the code is cleared and the status refreshed, so IsAccountBound and
                // the status text reflect the new binding before the confirmation appears.
                _model.BindCode = "";
                await RefreshBindingStatusAsync().ConfigureAwait(true);
                System.Windows.MessageBox.Show(this, "Устройство успешно привязано к аккаунту.", "ZenroTec Agent", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception exception)
            {
                System.Windows.MessageBox.Show(this, "Ошибка привязки устройства.\n\n" + exception.Message, "ZenroTec Agent", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                _model.IsBinding = false;
            }
        }

        private async void UnbindAccountClick(object sender, RoutedEventArgs e)
        {
            // Unbinding needs a bound device and no request in flight; this is the same condition
            // as CanUnbind.
            if (!_model.IsAccountBound || _model.IsBinding) return;

            // The question defaults to No, so pressing Enter or closing the box cancels the
            // unbind.
            var confirm = System.Windows.MessageBox.Show(
                this,
                "Отвязать это устройство от аккаунта?\n\nДля повторной привязки понадобится новый код на портале.",
                "ZenroTec Agent",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question,
                MessageBoxResult.No);
            if (confirm != MessageBoxResult.Yes) return;

            _model.IsBinding = true;
            try
            {
                var response = await _controlClient.SendAsync(
                    new AgentControlRequest { Command = "unbind_account" },
                    CancellationToken.None).ConfigureAwait(true);
                if (response == null || !response.Ok)
                {
                    System.Windows.MessageBox.Show(
                        this,
                        "Не удалось отвязать устройство.\n\n" + (response?.Message ?? "Нет ответа."),
                        "ZenroTec Agent",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                // The status is reloaded instead of clearing IsAccountBound directly, so the UI
                // shows what the service reports.
                await RefreshBindingStatusAsync().ConfigureAwait(true);
                System.Windows.MessageBox.Show(this, "Устройство отвязано от аккаунта.", "ZenroTec Agent", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception exception)
            {
                System.Windows.MessageBox.Show(this, "Ошибка отвязки устройства.\n\n" + exception.Message, "ZenroTec Agent", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                _model.IsBinding = false;
            }
        }

        private void OpenPortalClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // UseShellExecute hands the link to the shell, which opens it in the default
                // browser; a failed launch is ignored.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "https://portal.example/settings/account",
                    UseShellExecute = true
                });
            }
            catch { }
        }

        /// <summary>
        /// The custom close button behaves like Cancel, so Result stays null.
        /// </summary>
        private void ChromeClose_OnClick(object sender, RoutedEventArgs e) => CancelClick(sender, e);

        private void Card_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Only a left-button press starts a drag, and DragMove throws if the button is no
            // longer down, so that exception is swallowed.
            if (e.ButtonState != MouseButtonState.Pressed || e.ChangedButton != MouseButton.Left) return;
            try { DragMove(); } catch { }
        }

        /// <summary>
        /// Turns free text into one lower-cased entry per line with duplicates removed. For example
        /// " Ann\r\n\r\nann\nBob " becomes "ann" and "bob" joined by Environment.NewLine, and blank
        /// input returns "".
        /// </summary>
        private static string NormalizeAllowedPortalUsers(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return "";
            // "\r" is removed before splitting on '\n', so both CRLF and LF line ends work, and
            // trimming with RemoveEmptyEntries drops blank lines.
            var lines = raw
                .Replace("\r", "")
                .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(x => x.Trim().ToLowerInvariant())
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Distinct(StringComparer.Ordinal)
                .ToArray();
            return lines.Length == 0 ? "" : string.Join(System.Environment.NewLine, lines);
        }

        /// <summary>
        /// Asks the service to recheck the account binding and falls back to a plain status query
        /// if that fails. Any exception, such as the service being unreachable, leaves the model
        /// unbound with an error text instead of escaping the Loaded handler.
        /// </summary>
        private async Task RefreshBindingStatusAsync()
        {
            try
            {
                var response = await _controlClient.SendAsync(
                    new AgentControlRequest { Command = "refresh_account_binding" },
                    CancellationToken.None).ConfigureAwait(true);
                // The fallback covers both a missing response and one with Ok false; the second
                // response goes to ApplyBindingStatus even if it also failed.
                if (response == null || !response.Ok)
                {
                    response = await _controlClient.SendAsync(
                        new AgentControlRequest { Command = "get_status" },
                        CancellationToken.None).ConfigureAwait(true);
                }
                ApplyBindingStatus(response);
            }
            catch
            {
                _model.BindingStatusText = "Не удалось получить статус службы.";
                _model.IsAccountBound = false;
            }
        }

        /// <summary>
        /// Sets IsAccountBound before BindingStatusText because the text is chosen from the new
        /// bound state.
        /// </summary>
        private void ApplyBindingStatus(AgentControlResponse response)
        {
            // A response without a Status block is treated as the agent service not responding,
            // whatever its Ok flag says.
            if (response?.Status == null)
            {
                _model.BindingStatusText = "Служба агента не отвечает.";
                _model.IsAccountBound = false;
                return;
            }
            _model.IsAccountBound = response.Status.IsBoundToAccount;
            // For a bound device, the service's own status text wins; if it is blank, a default
            // line with BoundAccountPlan is built instead.
            _model.BindingStatusText = _model.IsAccountBound
                ? (string.IsNullOrWhiteSpace(response.Status.BoundAccountStatus)
                    ? "Привязано. Тариф: " + response.Status.BoundAccountPlan + "."
                    : response.Status.BoundAccountStatus!)
                : "Устройство не привязано. Сгенерируйте код на portal.example и введите его ниже.";
        }

        /// <summary>
        /// Parses with the invariant culture and NumberStyles.Integer, so " 30 " gives 30 while
        /// "0", "-5", "1,5" and null give false.
        /// </summary>
        private static bool TryParsePositive(string value, out int parsed)
            => int.TryParse(value?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed) && parsed > 0;

        /// <summary>
        /// Set in the constructor, and it is the DataContext for all bindings.
        /// </summary>
        private readonly EditorModel _model;
        /// <summary>
        /// The merged stored-plus-caller options; they are read only as the source for Result,
        /// never changed after construction.
        /// </summary>
        private readonly AgentOptions _originalOptions;

        /// <summary>
        /// A view model with change notification. Each setter goes through SetField, and when the
        /// value really changes it also raises the derived properties (Show*, Can*, HasAnyFactor,
        /// footer text) that depend on it, so bound visibility and enabled states update.
        /// </summary>
        private sealed class EditorModel : INotifyPropertyChanged
        {
            /// <summary>
            /// Starts as "none", so loading no flags is a no-op in the setter.
            /// </summary>
            private string _authorizationMode = "none";
            private bool _requirePassword;
            private bool _requireApproval;
            private bool _requirePortalUser;
            private bool _requirePinCode;

            public event PropertyChangedEventHandler PropertyChanged;

            public string ReconnectMinMsText { get; set; } = "";
            public string ReconnectMaxMsText { get; set; } = "";
            public string ApprovalTimeoutSecondsText { get; set; } = "";
            public string PasswordText { get; set; } = "";
            public string AllowedPortalUsersText { get; set; } = "";
            private string _bindCode = "";
            private string _bindingStatusText = "Загрузка статуса…";
            private bool _isAccountBound;
            private bool _isBinding;

            public string AuthorizationMode
            {
                get => _authorizationMode;
                set
                {
                    // Blank input becomes "none" and values are trimmed and lower-cased, so
                    // "Password " and "password" pick the same mode.
                    var normalized = string.IsNullOrWhiteSpace(value) ? "none" : value.Trim().ToLowerInvariant();
                    // The switch runs only on a real change, so reselecting the current mode does
                    // not reset factors the user ticked.
                    if (!SetField(ref _authorizationMode, normalized)) return;
                    switch (normalized)
                    {
                        // Picking a single-factor mode replaces all four checkboxes, for example
                        // switching from combined Password+PinCode to "approval" leaves only
                        // RequireApproval on.
                        case "password": SetFactors(password: true, approval: false, portalUser: false, pinCode: false); break;
                        case "approval": SetFactors(password: false, approval: true, portalUser: false, pinCode: false); break;
                        case "portal": SetFactors(password: false, approval: false, portalUser: true, pinCode: false); break;
                        case "pin": SetFactors(password: false, approval: false, portalUser: false, pinCode: true); break;
                        // Combined mode keeps the current checkboxes and only refreshes the
                        // mode-dependent properties, then returns early to skip the duplicate
                        // notifications below.
                        case "combined":
                            OnPropertyChanged(nameof(IsCombinedMode));
                            OnPropertyChanged(nameof(ShowPortalUsersEditor));
                            return;
                        // Any unknown mode string falls back to clearing every factor, like
                        // "none".
                        default: SetFactors(password: false, approval: false, portalUser: false, pinCode: false); break;
                    }
                    OnPropertyChanged(nameof(IsCombinedMode));
                    OnPropertyChanged(nameof(ShowPortalUsersEditor));
                }
            }

            public bool RequirePassword
            {
                get => _requirePassword;
                set
                {
                    if (!SetField(ref _requirePassword, value)) return;
                    OnPropertyChanged(nameof(HasAnyFactor));
                    OnPropertyChanged(nameof(ShowProtectionParameters));
                    OnPropertyChanged(nameof(ShowPasswordEditor));
                }
            }

            public bool RequireApproval
            {
                get => _requireApproval;
                set
                {
                    if (!SetField(ref _requireApproval, value)) return;
                    OnPropertyChanged(nameof(HasAnyFactor));
                    OnPropertyChanged(nameof(ShowProtectionParameters));
                    OnPropertyChanged(nameof(ShowApprovalEditor));
                }
            }

            public bool RequirePortalUser
            {
                get => _requirePortalUser;
                set
                {
                    if (!SetField(ref _requirePortalUser, value)) return;
                    OnPropertyChanged(nameof(HasAnyFactor));
                    OnPropertyChanged(nameof(ShowPortalUsersEditor));
                }
            }

            public bool RequirePinCode
            {
                get => _requirePinCode;
                set
                {
                    if (!SetField(ref _requirePinCode, value)) return;
                    OnPropertyChanged(nameof(HasAnyFactor));
                }
            }

            /// <summary>
            /// Uses the normalised backing field, so it is true only for the exact lower-case value
            /// "combined".
            /// </summary>
            public bool IsCombinedMode => string.Equals(_authorizationMode, "combined", StringComparison.Ordinal);
            public bool HasAnyFactor => RequirePassword || RequireApproval || RequirePortalUser || RequirePinCode;
            public bool ShowPortalUsersEditor => RequirePortalUser;
            /// <summary>
            /// The PIN and portal-user factors do not affect this panel, which is why
            /// RequirePinCode and RequirePortalUser do not raise it.
            /// </summary>
            public bool ShowProtectionParameters => RequirePassword || RequireApproval;
            public bool ShowPasswordEditor => RequirePassword;
            public bool ShowApprovalEditor => RequireApproval;
            /// <summary>
            /// All three inputs raise CanBind in their own setters, so the bind button updates when
            /// any of them changes.
            /// </summary>
            public bool CanBind => !_isBinding && !IsAccountBound && !string.IsNullOrWhiteSpace(BindCode);
            public bool CanUnbind => !_isBinding && IsAccountBound;
            public string BindingFooterText => IsAccountBound
                ? "Отвязка удалит устройство из списка на портале."
                : "Привязка нужна для лимитов устройств и раздела «Мои компьютеры» на портале.";

            public string BindCode
            {
                get => _bindCode;
                set
                {
                    if (!SetField(ref _bindCode, value)) return;
                    OnPropertyChanged(nameof(CanBind));
                }
            }

            public string BindingStatusText
            {
                get => _bindingStatusText;
                set => SetField(ref _bindingStatusText, value);
            }

            public bool IsAccountBound
            {
                get => _isAccountBound;
                set
                {
                    if (!SetField(ref _isAccountBound, value)) return;
                    OnPropertyChanged(nameof(CanBind));
                    OnPropertyChanged(nameof(CanUnbind));
                    OnPropertyChanged(nameof(BindingFooterText));
                }
            }

            public bool IsBinding
            {
                get => _isBinding;
                set
                {
                    if (!SetField(ref _isBinding, value)) return;
                    OnPropertyChanged(nameof(CanBind));
                    OnPropertyChanged(nameof(CanUnbind));
                }
            }

            /// <summary>
            /// Sets the checkboxes first and then derives the mode. A lone flag maps to its
            /// single-factor mode, whose SetFactors call finds nothing to change. Any mix, for
            /// example Password|PinCode, maps to "combined", which leaves the loaded boxes alone.
            /// </summary>
            public void LoadFactors(ScreenViewSecurityFactors factors)
            {
                RequirePassword = factors.HasFlag(ScreenViewSecurityFactors.Password);
                RequireApproval = factors.HasFlag(ScreenViewSecurityFactors.AgentApproval);
                RequirePortalUser = factors.HasFlag(ScreenViewSecurityFactors.PortalUser);
                RequirePinCode = factors.HasFlag(ScreenViewSecurityFactors.PinCode);
                AuthorizationMode = factors switch
                {
                    ScreenViewSecurityFactors.None => "none",
                    ScreenViewSecurityFactors.Password => "password",
                    ScreenViewSecurityFactors.AgentApproval => "approval",
                    ScreenViewSecurityFactors.PortalUser => "portal",
                    ScreenViewSecurityFactors.PinCode => "pin",
                    _ => "combined"
                };
            }

            /// <summary>
            /// Assigns through the public setters so each change raises its own notifications.
            /// </summary>
            private void SetFactors(bool password, bool approval, bool portalUser, bool pinCode)
            {
                RequirePassword = password;
                RequireApproval = approval;
                RequirePortalUser = portalUser;
                RequirePinCode = pinCode;
            }

            private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string name = null)
                => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

            /// <summary>
            /// Returns false without notifying when the new value equals the old one; callers use
            /// that result to skip raising their derived properties.
            /// </summary>
            private bool SetField<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string name = null)
            {
                if (EqualityComparer<T>.Default.Equals(field, value)) return false;
                field = value;
                OnPropertyChanged(name);
                return true;
            }
        }
    }
}
