using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using System;
using System.Text;

namespace ZenroTec.Agent.Desktop;

/// <summary>
/// Модальный диалог ввода общих системных учетных данных для GNOME RDP gateway.
/// Все секреты хранятся в памяти только для немедленной передачи authority в Core.
/// </summary>
public partial class LinuxGnomeRdpCredentialDialog : Window
{
    /// <summary>
    /// Дополнительный потолок длины имени пользователя в закодированных UTF-8 байтах.
    /// </summary>
    public const int MaxUserNameBytes = 256;

    /// <summary>
    /// Дополнительный потолок длины пароля в закодированных UTF-8 байтах.
    /// </summary>
    public const int MaxPasswordBytes = 1024;
    
    /// <summary>
    /// Минимальная допустимая длина пароля.
    /// </summary>
    public const int MinPasswordChars = 2;

    private System.Threading.CancellationTokenRegistration _cancellationRegistration;
    /// <summary>
    /// Starts as Cancelled, so closing through the window frame without submitting yields
    /// Cancelled.
    /// </summary>
    private LinuxGnomeRdpCredentialResult _result = LinuxGnomeRdpCredentialResult.Cancelled();

    public LinuxGnomeRdpCredentialDialog()
    {
        InitializeComponent();
        // Closed fires on every close path, including the window frame, so fields are cleared even
        // without Cancel or Submit.
        Closed += OnClosed;
    }

    /// <summary>
    /// Показывает диалог модально поверх видимого владельца или, если владельца нет либо он
    /// скрыт, отдельным окном и дожидается его закрытия. Отмена токена закрывает окно и
    /// возвращает Cancelled; регистрация отмены снимается после закрытия диалога. Отмена до
    /// показа не открывает UI и возвращает Cancelled.
    /// </summary>
    public static async System.Threading.Tasks.Task<LinuxGnomeRdpCredentialResult> ShowModalAsync(
        Window owner,
        string prefilledUserName,
        System.Threading.CancellationToken cancellationToken = default)
    {
        if (cancellationToken.IsCancellationRequested)
        {
            return LinuxGnomeRdpCredentialResult.Cancelled();
        }

        if (!Dispatcher.UIThread.CheckAccess())
        {
            // Окно показывается только в UI-потоке, поэтому вызов повторяется там.
            return await Dispatcher.UIThread.InvokeAsync(() => ShowModalAsync(owner, prefilledUserName, cancellationToken));
        }

        var dialog = new LinuxGnomeRdpCredentialDialog();
        // A blank or whitespace-only prefill leaves the field empty.
        if (!string.IsNullOrWhiteSpace(prefilledUserName))
        {
            dialog.UserNameTextBox.Text = prefilledUserName;
        }

        if (cancellationToken.CanBeCanceled)
        {
            // The callback may run on any thread, so setting the result and closing are posted to
            // the UI thread.
            dialog._cancellationRegistration = cancellationToken.Register(() =>
            {
                Dispatcher.UIThread.Post(() =>
                {
                    dialog._result = LinuxGnomeRdpCredentialResult.Cancelled();
                    dialog.Close();
                });
            });
        }

        // Registering on an already-cancelled token runs the callback at once, and cancellation
        // can also arrive between the first check and registration. Returning here keeps the
        // window from ever being shown.
        if (cancellationToken.IsCancellationRequested)
        {
            dialog._cancellationRegistration.Dispose();
            return LinuxGnomeRdpCredentialResult.Cancelled();
        }

        try
        {
            if (owner is not null && owner.IsVisible)
            {
                await dialog.ShowDialog(owner);
            }
            else
            {
                // ShowDialog needs a visible owner. Otherwise the Closed event completes the wait
                // for a plain window.
                var completion = new System.Threading.Tasks.TaskCompletionSource<bool>();
                dialog.Closed += (_, _) => completion.TrySetResult(true);
                dialog.Show();
                await completion.Task;
            }

            if (cancellationToken.IsCancellationRequested)
            {
                // Отмена после подтверждения освобождает уже полученный результат.
                dialog._result.Dispose();
                return LinuxGnomeRdpCredentialResult.Cancelled();
            }

            return dialog._result;
        }
        finally
        {
            // Runs on every exit, including an exception while showing the window. Disposing a
            // default registration does nothing when the token cannot be cancelled.
            dialog._cancellationRegistration.Dispose();
        }
    }

    /// <summary>
    /// Любое закрытие диалога очищает все текстовые поля, включая успешный путь.
    /// </summary>
    private void OnClosed(object? sender, EventArgs e)
    {
        ClearSensitiveFields();
    }

    private void ClearSensitiveFields()
    {
        UserNameTextBox.Text = string.Empty;
        PasswordTextBox.Text = string.Empty;
        ConfirmPasswordTextBox.Text = string.Empty;
        ConsentCheckBox.IsChecked = false;
        ValidationMessageTextBlock.Text = string.Empty;
        ValidationMessageTextBlock.IsVisible = false;
    }

    private void CancelButton_OnClick(object? sender, RoutedEventArgs e)
    {
        _result = LinuxGnomeRdpCredentialResult.Cancelled();
        Close();
    }

    private void SubmitButton_OnClick(object? sender, RoutedEventArgs e)
    {
        // Only the user name is trimmed. Spaces around the password are kept as part of it.
        var userName = UserNameTextBox.Text?.Trim() ?? string.Empty;
        var password = PasswordTextBox.Text ?? string.Empty;
        var confirm = ConfirmPasswordTextBox.Text ?? string.Empty;
        var explicitConsent = ConsentCheckBox.IsChecked == true;

        // Checks run in order and stop at the first failure, whose message is shown and whose
        // field gets focus.
        if (string.IsNullOrWhiteSpace(userName))
        {
            ShowValidation("Укажите имя пользователя в системе.");
            UserNameTextBox.Focus();
            return;
        }

        if (ContainsControlCharacters(userName))
        {
            ShowValidation("Имя пользователя содержит недопустимые управляющие символы.");
            UserNameTextBox.Focus();
            return;
        }

        // Длины полей ограничиваются в UTF-8 байтах до передачи в Core.
        if (Encoding.UTF8.GetByteCount(userName) > MaxUserNameBytes)
        {
            ShowValidation($"Имя пользователя слишком длинное (максимум {MaxUserNameBytes} байт).");
            UserNameTextBox.Focus();
            return;
        }

        // A password made only of spaces passes this check.
        if (string.IsNullOrEmpty(password))
        {
            ShowValidation("Введите пароль для подключения.");
            PasswordTextBox.Focus();
            return;
        }

        if (ContainsControlCharacters(password))
        {
            ShowValidation("Пароль содержит недопустимые управляющие символы.");
            PasswordTextBox.Focus();
            return;
        }

        // Counts UTF-16 code units, not bytes: "é" counts as 1 here but takes 2 UTF-8 bytes.
        if (password.Length < MinPasswordChars)
        {
            ShowValidation($"Пароль должен содержать не менее {MinPasswordChars} символов.");
            PasswordTextBox.Focus();
            return;
        }

        // Multi-byte characters reach the limit sooner: 512 Cyrillic letters at 2 bytes each make
        // exactly 1024 bytes.
        if (Encoding.UTF8.GetByteCount(password) > MaxPasswordBytes)
        {
            ShowValidation($"Пароль слишком длинный (максимум {MaxPasswordBytes} байт).");
            PasswordTextBox.Focus();
            return;
        }

        // Ordinal comparison without Unicode normalization. It runs only after the password passes
        // its own rules.
        if (!string.Equals(password, confirm, StringComparison.Ordinal))
        {
            ShowValidation("Пароли не совпадают. Повторите ввод подтверждения.");
            ConfirmPasswordTextBox.Focus();
            return;
        }

        if (!explicitConsent)
        {
            ShowValidation("Необходимо подтвердить настройку системного шлюза с указанными учетными данными.");
            ConsentCheckBox.Focus();
            return;
        }

        var passwordBytes = Encoding.UTF8.GetBytes(password);
        try
        {
            var secret = new LinuxGnomeRdpCredentialSecret(userName, passwordBytes, explicitConsent);
            _result = LinuxGnomeRdpCredentialResult.Confirmed(secret);
        }
        finally
        {
            // Байты пароля очищаются немедленно независимо от успеха передачи в Core authority.
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(passwordBytes);
        }

        // Очистка UI-полей происходит до закрытия окна.
        ClearSensitiveFields();
        Close();
    }

    /// <summary>
    /// Отказывает при наличии любого управляющего символа (C0/C1), включая NUL, \r, \n и \t.
    /// </summary>
    private static bool ContainsControlCharacters(string text)
    {
        foreach (var character in text)
        {
            if (char.IsControl(character))
            {
                return true;
            }
        }
        return false;
    }

    private void ShowValidation(string message)
    {
        // The message is replaced on each failed submit and is hidden again only when the fields
        // are cleared.
        ValidationMessageTextBlock.Text = message;
        ValidationMessageTextBlock.IsVisible = true;
    }
}
