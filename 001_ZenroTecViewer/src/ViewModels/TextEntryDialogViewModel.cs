/*
 * Backs a single-field text entry dialog. It holds trimmed display texts and a value, validates on
 * OK, and reports the outcome through CloseRequested, with true for OK and false for cancel. For
 * secret input, the view supplies the text through SetSecretValueResolver. SetDialogOwner sets the
 * window passed as owner of the validation warning.
 */
using ZenroTec.Wpf.Commands;
using ZenroTec.Wpf.Services;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;

namespace ZenroTec.Viewer.ViewModels;

public sealed class TextEntryDialogViewModel : INotifyPropertyChanged
{
    private readonly IDialogService _dialogs;
    private readonly string _validationMessage;
    private Window? _owner;
    private string _value;
    /// <summary>
    /// Read only when IsSecret is set; if it is unset or returns null, OkCommand falls back to
    /// Value.
    /// </summary>
    private Func<string>? _secretValueResolver;

    public TextEntryDialogViewModel(
        IDialogService dialogs,
        string title,
        string caption,
        string description,
        string initialValue,
        string validationMessage,
        bool isSecret = false,
        string? acceptButtonText = null)
    {
        _dialogs = dialogs;
        Title = title?.Trim() ?? "";
        Caption = caption?.Trim() ?? "";
        Description = description?.Trim() ?? "";
        IsSecret = isSecret;
        // A blank or missing button text or validation message falls back to default wording, and
        // null texts become empty strings.
        AcceptButtonText = string.IsNullOrWhiteSpace(acceptButtonText) ? "Сохранить" : acceptButtonText.Trim();
        _value = initialValue?.Trim() ?? "";
        _validationMessage = string.IsNullOrWhiteSpace(validationMessage) ? "Введите значение." : validationMessage.Trim();

        OkCommand = new RelayCommand(_ =>
        {
            var candidateValue = IsSecret ? _secretValueResolver?.Invoke() ?? Value : Value;
            // Whitespace-only input shows the warning and leaves the dialog open; no close is
            // requested.
            if (string.IsNullOrWhiteSpace(candidateValue))
            {
                _dialogs.ShowWarning(_owner, _validationMessage, "ZenroTec Viewer");
                return Task.CompletedTask;
            }

            // The accepted text, secret or not, is trimmed and stored in Value before closing, so
            // callers read the result from Value.
            Value = candidateValue.Trim();
            CloseRequested?.Invoke(true);
            return Task.CompletedTask;
        });

        CancelCommand = new RelayCommand(_ =>
        {
            CloseRequested?.Invoke(false);
            return Task.CompletedTask;
        });
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    public event Action<bool>? CloseRequested;

    public string Title { get; }
    public string Caption { get; }
    public string Description { get; }
    public bool IsSecret { get; }
    public string AcceptButtonText { get; }
    public string Value
    {
        get => _value;
        set => SetField(ref _value, value ?? "");
    }

    public ICommand OkCommand { get; }
    public ICommand CancelCommand { get; }

    public void SetDialogOwner(Window owner)
    {
        _owner = owner;
    }

    public void SetSecretValueResolver(Func<string> secretValueResolver)
    {
        _secretValueResolver = secretValueResolver;
    }

    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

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
