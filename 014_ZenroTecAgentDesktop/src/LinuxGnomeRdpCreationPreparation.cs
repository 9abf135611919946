/*
 * Decides whether a desktop RDP connection to the local GNOME Remote Login service may be created,
 * and can set GNOME's shared credentials along the way. PrepareAsync checks the request, asks the
 * agent control client for the GNOME status, and checks that status with ConfigurationIssue. It
 * then keeps the existing credentials, or prompts for new ones, writes them, refreshes the service
 * and checks the status again. Every outcome becomes Success, Cancelled or Failed, and each
 * failure message goes through Fail. The secret and result types keep the prompted password in a
 * byte array that is zeroed when disposed.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using ZenroTec.Agent.Control;
using ZenroTec.ConnectionFile;
using System.Buffers;
using System.Net;
using System.Security.Cryptography;

namespace ZenroTec.Agent.Desktop;

/// <summary>
/// Makes every decision in order, and each early return leaves the credentials untouched. An
/// outcome counts as Success only after the status has been checked again following a write and
/// refresh, or when the user keeps credentials that are already present and ready.
/// </summary>
internal sealed class LinuxGnomeRdpCreationPreparation : IConnectionCreationPreparation
{
    private readonly Window _owner;
    private readonly IAgentControlClient _control;
    private readonly ILinuxGnomeRdpCredentialDialogService _credentials;
    private readonly ILinuxGnomeRdpCredentialWriter _writer;
    private readonly Func<string, bool> _localUser;
    private readonly Func<bool> _isRoot;
    private readonly Func<string, CancellationToken, Task> _message;
    private readonly Func<CancellationToken, Task<bool>> _confirmRefresh;
    /// <summary>
    /// Default wiring: the real dialog service and writer, a local check against /etc/passwd, the
    /// writer's root check, and a plain OK message box owned by the given window.
    /// </summary>
    internal LinuxGnomeRdpCreationPreparation(Window owner, IAgentControlClient control) : this(owner, control, new LinuxGnomeRdpCredentialDialogService(), new LinuxGnomeRdpCredentialWriter(), IsLocalLoginUser, LinuxGnomeRdpCredentialWriter.IsRoot, (message, token) => ShowMessageAsync(owner, message, token)) { }
    internal LinuxGnomeRdpCreationPreparation(
        Window owner, 
        IAgentControlClient control, 
        ILinuxGnomeRdpCredentialDialogService credentials, 
        ILinuxGnomeRdpCredentialWriter writer,
        Func<string, bool> localUser, 
        Func<bool> isRoot, 
        Func<string, CancellationToken, Task> message,
        Func<CancellationToken, Task<bool>>? confirmRefresh = null)
    {
        _owner = owner; _control = control; _credentials = credentials; _writer = writer;
        // When no confirmation is supplied, it uses a two-button dialog. The dialog returns true
        // only if the allow button is clicked; Cancel, closing the owner or the token all count as
        // a refusal.
        _localUser = localUser; _isRoot = isRoot; _message = message; _confirmRefresh = confirmRefresh
            ?? (token => ShowMessageCoreAsync(owner, "Сохранение изменит общие реквизиты GNOME Remote Login. Затем будет перезапущена активная служба GNOME: ВСЕ текущие GNOME RDP-сеансы, включая подключения не через ZenroTec, будут отключены. Разрешить запись реквизитов и этот перезапуск?", token, requireChoice: true));
    }
    public async Task<ConnectionCreationPreparationResult> PrepareAsync(ConnectionCreationPreparationRequest request, CancellationToken cancellationToken)
    {
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (request.LaunchMode != RdpLaunchMode.Desktop)
                return await Fail("GNOME Remote Login поддерживает рабочий стол, а не RemoteApp. Выберите «Рабочий стол».", cancellationToken);
            // Rejects any domain, any user name holding '\\', '/' or '@', and any name that
            // _localUser does not accept. This happens before the agent is contacted, so bad input
            // costs no round trip.
            if (!string.IsNullOrEmpty(request.RdpDomain) || request.RdpUserName.IndexOfAny(['\\', '/', '@']) >= 0 || !_localUser(request.RdpUserName))
                return await Fail("Выберите существующего локального пользователя Linux с интерактивным входом. Доменная учётная запись не поддерживается этой настройкой GNOME.", cancellationToken);
            var status = await GetStatus(cancellationToken);
            var statusIssue = ConfigurationIssue(status);
            if (statusIssue != null) return await Fail(statusIssue, cancellationToken);
            // The null-forgiving operator holds because ConfigurationIssue returns a message for a
            // null status, which is then reported as an unknown authentication mode. Replacement
            // is offered only when both a user name and a password are already known to be
            // present.
            if (status!.GatewayUsernamePresent == true && status.GatewayPasswordPresent == true)
            {
                var replace = await _credentials.ConfirmCredentialReplacementAsync(_owner, request.RdpUserName, cancellationToken);
                cancellationToken.ThrowIfCancellationRequested();
                if (!replace)
                {
                    // ConfigurationIssue accepts the "not_ready" code, so keeping the existing
                    // credentials still needs Ready to be true here.
                    if (!status.Ready) return await Fail("GNOME Remote Login пока не готов. Проверьте службу и настройки на компьютере агента.", cancellationToken);
                    await _message("Существующие общие реквизиты GNOME сохранены. ZenroTec не проверяет, совпадает ли их имя с выбранным пользователем. В Viewer используйте настроенные реквизиты GNOME; затем GNOME может отдельно запросить вход в локальную учётную запись.", cancellationToken);
                    return ConnectionCreationPreparationResult.Success;
                }
            }
            // Root is checked only after the keep-existing path. A user without root can therefore
            // still keep credentials that are already present, but cannot write new ones.
            if (!_isRoot()) return await Fail("Для настройки реквизитов GNOME откройте ZenroTec Agent с правами администратора. Существующие реквизиты не изменены.", cancellationToken);
            // Disposing the result disposes the secret and zeroes its password bytes when
            // PrepareAsync exits, after the write has finished.
            using var prompted = await _credentials.PromptCredentialsAsync(_owner, request.RdpUserName, cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            var secret = prompted.Secret;
            if (secret is null) return ConnectionCreationPreparationResult.Cancelled;
            // The user name is compared ordinally, so a name entered as "Demo" against the
            // requested "demo" fails even on a case-insensitive match.
            if (!secret.ConsentAcknowledged || !string.Equals(secret.UserName, request.RdpUserName, StringComparison.Ordinal))
                return await Fail("Для этой настройки укажите выбранного пользователя и подтвердите согласие на общие реквизиты GNOME. Изменения не выполнены.", cancellationToken);
            // Asks for the restart consent only after valid credentials are in hand. A refusal
            // here returns Cancelled before anything has been written.
            if (!await _confirmRefresh(cancellationToken)) return ConnectionCreationPreparationResult.Cancelled;
            cancellationToken.ThrowIfCancellationRequested();
            // Any write result other than SavedRefreshRequired is a failure, and in that case no
            // refresh is attempted.
            if (await _writer.WriteAsync(secret, cancellationToken) != LinuxGnomeRdpCredentialWriteResult.SavedRefreshRequired)
                return await Fail("Не удалось настроить реквизиты GNOME. Проверьте права администратора и установленный агент; код подключения не создан.", cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            if (!await _writer.RefreshAsync(cancellationToken)) return await Fail("Реквизиты GNOME сохранены, но обновить активную службу не удалось. Администратору необходимо проверить и обновить GNOME Remote Login. Код подключения не создан.", cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            var updated = await GetStatus(cancellationToken);
            // statusIssue is reused here so that a fresh configuration problem is reported ahead
            // of the generic not-ready message. A null updated status also lands in the first
            // branch.
            if ((statusIssue = ConfigurationIssue(updated)) != null || updated?.Ready != true)
                return await Fail(statusIssue ?? "Служба GNOME обновлена, но инфраструктура RDP ещё не готова. Код подключения не создан.", cancellationToken);
            await _message("Общие реквизиты GNOME сохранены, служба обновлена. Проверена готовность инфраструктуры, но успешный вход и действительность TLS сертификата не проверены. В Viewer используйте заданные реквизиты GNOME.", cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            return ConnectionCreationPreparationResult.Success;
        }
        catch (OperationCanceledException) { return ConnectionCreationPreparationResult.Cancelled; }
        catch { return await Fail("Не удалось проверить GNOME Remote Login. Проверьте службу ZenroTec Agent; код подключения не создан.", cancellationToken); }
    }
    private async Task<GnomeRdpStatusDto?> GetStatus(CancellationToken token)
    {
        // Fetches the status with one control command. A null response, or one where Ok is not
        // true, gives null, which callers treat as an unknown status.
        var response = await _control.SendAsync(new AgentControlRequest { Command = "get_gnome_rdp_status" }, token);
        token.ThrowIfCancellationRequested();
        return response?.Ok == true ? response.GnomeRdpStatus : null;
    }
    private async Task<ConnectionCreationPreparationResult> Fail(string message, CancellationToken token)
    {
        // When cancellation has already been requested, no message is shown and the result is
        // Cancelled. A failure while showing the message still gives Failed rather than an
        // exception.
        if (token.IsCancellationRequested) return ConnectionCreationPreparationResult.Cancelled;
        try { await _message(message, token); }
        catch (OperationCanceledException) { return ConnectionCreationPreparationResult.Cancelled; }
        catch { return ConnectionCreationPreparationResult.Failed; }
        // A caller that cancels after the user-visible dialog closed still gets deterministic
        // non-activating cancellation, never a successful launch or file-write result.
        return token.IsCancellationRequested ? ConnectionCreationPreparationResult.Cancelled : ConnectionCreationPreparationResult.Failed;
    }

    private static async Task ShowMessageAsync(Window owner, string message, CancellationToken token)
        => _ = await ShowMessageCoreAsync(owner, message, token, requireChoice: false);

    /// <summary>
    /// Runs on the UI thread, resending itself through the dispatcher when called from another
    /// thread. The dialog is modeless, and the call completes when the dialog closes, the owner
    /// closes or the token fires.
    /// </summary>
    private static async Task<bool> ShowMessageCoreAsync(Window owner, string message, CancellationToken token, bool requireChoice)
    {
        if (!Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
            return await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => ShowMessageCoreAsync(owner, message, token, requireChoice));
        token.ThrowIfCancellationRequested();
        // Continuations run asynchronously, so the code after the await does not run inline inside
        // the dialog's Closed event handler.
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var accepted = false;
        var okButton = new Button { Content = requireChoice ? "Разрешить" : "OK" };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        var dialog = new Window { Title = "GNOME Remote Login", Width = 460, Height = 240, WindowStartupLocation = WindowStartupLocation.CenterOwner, Content = new StackPanel { Margin = new Avalonia.Thickness(20), Spacing = 16, Children = { new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap }, buttons } } };
        // accepted is set only by this button. Every other way of closing the dialog returns
        // false, or throws when cancelled.
        okButton.Click += (_, __) => { accepted = true; dialog.Close(); };
        buttons.Children.Add(okButton);
        if (requireChoice)
        {
            var cancelButton = new Button { Content = "Отмена" };
            cancelButton.Click += (_, __) => dialog.Close();
            buttons.Children.Add(cancelButton);
        }
        dialog.Closed += (_, __) => done.TrySetResult();
        EventHandler closeWithOwner = (_, __) => dialog.Close();
        if (owner is not null) owner.Closed += closeWithOwner;
        // Closes the dialog through the UI dispatcher, because the token may fire on any thread.
        using var cancellationRegistration = token.Register(() => Avalonia.Threading.Dispatcher.UIThread.Post(dialog.Close));
        try
        {
            token.ThrowIfCancellationRequested();
            if (owner?.IsVisible == true) dialog.Show(owner); else dialog.Show();
            // WaitAsync throws OperationCanceledException as soon as the token fires, even if the
            // posted close has not run yet.
            await done.Task.WaitAsync(token);
            token.ThrowIfCancellationRequested();
            return accepted;
        }
        finally
        {
            // Closing the dialog again is harmless once it is closed, and unsubscribing from the
            // owner's Closed event stops a dialog that has gone from being closed later.
            dialog.Close(); if (owner is not null) owner.Closed -= closeWithOwner;
        }
    }

    /// <summary>
    /// Checks run in a fixed order and the first match wins: auth mode, unknown auth, status code,
    /// loopback host, service state, ports, TLS, listener, credential-presence flags. A null result
    /// means infrastructure looks usable, but it does not mean Ready.
    /// </summary>
    internal static string? ConfigurationIssue(GnomeRdpStatusDto? status)
    {
        if (status?.Code == "auth_mode_unsupported" || status?.CredentialsAuthenticationSupported == false || status?.KerberosAuthenticationEnabled == true)
            return "Настройка поддерживает только режим GNOME «credentials», без Kerberos. Измените режим авторизации администратором.";
        if (status?.Code == "auth_mode_unknown" || status?.CredentialsAuthenticationSupported == null || status?.KerberosAuthenticationEnabled == null)
            return "Режим авторизации GNOME неизвестен. Проверьте поддержку режима «credentials» установленной версией GNOME.";
        if (status is null || status.Code is not ("infrastructure_ready_identity_unverified" or "not_ready"))
            return "Статус GNOME неизвестен. Проверьте установленную службу GNOME Remote Login и ZenroTec Agent.";
        if (!status.RdpHost.Equals("localhost", StringComparison.OrdinalIgnoreCase) && (!IPAddress.TryParse(status.RdpHost, out var address) || !IPAddress.IsLoopback(address)))
            return "Настроенный RDP endpoint не является локальным. Настройка GNOME не может проверить удалённый сервер.";
        if (status.ServiceActive != true || status.Enabled != true)
            return "Включите GNOME Remote Login и запустите системную службу gnome-remote-desktop.";
        // The port must be between 1 and 65535 and must equal GNOME's own port. For example,
        // RdpPort 3389 with GnomePort 3390 is rejected.
        if (status.RdpPort < 1 || status.RdpPort > 65535 || status.GnomePort != status.RdpPort)
            return "Порт GNOME Remote Login не совпадает с RDP endpoint агента. Исправьте настройки портов.";
        if (status.TlsCertificateConfigured != true || status.TlsKeyConfigured != true) return "Настройте TLS сертификат и ключ GNOME Remote Login. Наличие настроек не подтверждает действительность сертификата.";
        if (status.PassiveListenerPresent != true)
            return "RDP listener не отвечает на настроенном endpoint агента. Проверьте службу GNOME и порт.";
        if (status.GatewayUsernamePresent == null || status.GatewayPasswordPresent == null)
            return "Невозможно определить наличие общих реквизитов GNOME. Изменения не выполнены.";
        return null;
    }

    private static bool IsLocalLoginUser(string user)
    {
        if (string.IsNullOrWhiteSpace(user)) return false;
        // Matches a passwd entry by its first field and needs a non-empty seventh (shell) field.
        // For example "demo:x:1001:1001::/home/demo:/bin/bash" passes, while the same entry ending
        // in "/usr/sbin/nologin" or "/bin/false" does not. Any stops reading at the first match.
        return File.ReadLines("/etc/passwd").Any(line => { var fields = line.Split(':'); return fields.Length >= 7 && fields[0] == user && fields[6].Length > 0 && !fields[6].EndsWith("/nologin", StringComparison.Ordinal) && !fields[6].EndsWith("/false", StringComparison.Ordinal); });
    }
}

/// <summary>
/// Owns a private copy of the password bytes until it is disposed. After that, both the copy method
/// and the byte count throw ObjectDisposedException.
/// </summary>
public sealed class LinuxGnomeRdpCredentialSecret : IDisposable
{
    private byte[]? _passwordBytes;
    private bool _disposed;
    public string UserName { get; }
    public bool ConsentAcknowledged { get; }
    public LinuxGnomeRdpCredentialSecret(string userName, ReadOnlySpan<byte> passwordBytes, bool consentAcknowledged)
    {
        // A null user name is stored as empty, so it can never match a requested user name that is
        // not empty.
        UserName = userName ?? string.Empty;
        ConsentAcknowledged = consentAcknowledged;
        _passwordBytes = passwordBytes.ToArray();
    }
    /// <summary>
    /// Returns a new array that the caller owns, so wiping or changing it does not affect the
    /// stored bytes.
    /// </summary>
    public byte[] GetPasswordBytesCopy()
    {
        ObjectDisposedException.ThrowIf(_disposed || _passwordBytes is null, this);
        var copy = new byte[_passwordBytes.Length];
        Array.Copy(_passwordBytes, copy, _passwordBytes.Length);
        return copy;
    }
    public int PasswordByteCount
    {
        get
        {
            ObjectDisposedException.ThrowIf(_disposed || _passwordBytes is null, this);
            return _passwordBytes.Length;
        }
    }

    /// <summary>
    /// Can be called more than once. The first call zeroes the bytes and drops the array, and later
    /// calls do nothing.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        if (_passwordBytes is not null)
        {
            CryptographicOperations.ZeroMemory(_passwordBytes);
            _passwordBytes = null;
        }
    }
}

/// <summary>
/// Pairs a status with an optional secret. Cancelled always carries no secret, and disposing the
/// result disposes the secret it holds.
/// </summary>
public sealed class LinuxGnomeRdpCredentialResult : IDisposable
{
    public LinuxGnomeRdpCredentialResultStatus Status { get; }
    public LinuxGnomeRdpCredentialSecret? Secret { get; }
    private LinuxGnomeRdpCredentialResult(LinuxGnomeRdpCredentialResultStatus status, LinuxGnomeRdpCredentialSecret? secret)
    { Status = status; Secret = secret; }
    public static LinuxGnomeRdpCredentialResult Cancelled() => new(LinuxGnomeRdpCredentialResultStatus.Cancelled, null);
    public static LinuxGnomeRdpCredentialResult Confirmed(LinuxGnomeRdpCredentialSecret secret) => new(LinuxGnomeRdpCredentialResultStatus.Confirmed, secret);
    public void Dispose() => Secret?.Dispose();
}
