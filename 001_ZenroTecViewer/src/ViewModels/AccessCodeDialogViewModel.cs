using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using ZenroTec.Wpf.Commands;
using ZenroTec.Wpf.Services;

namespace ZenroTec.Viewer.ViewModels;

/// <summary>
/// Asks for an access code; the view closes itself on CloseRequested, true for accept. An accepted
/// code is stored in its digits-only form, the form the portal redeems.
/// </summary>
public sealed class AccessCodeDialogViewModel : INotifyPropertyChanged
{
    private readonly IDialogService _dialogs;
    private Window? _owner;
    private string _accessCode;

    public AccessCodeDialogViewModel(IDialogService dialogs, string? initialAccessCode)
    {
        _dialogs = dialogs;
        _accessCode = initialAccessCode?.Trim() ?? "";
        OkCommand = new RelayCommand(_ =>
        {
            var normalized = ViewerConnectionCodeClient.NormalizeAccessCode(AccessCode);
            if (string.IsNullOrWhiteSpace(normalized))
            {
                _dialogs.ShowWarning(_owner, "Введите код подключения из цифр.", "ZenroTec Viewer");
                return Task.CompletedTask;
            }

            AccessCode = normalized;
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

    public string AccessCode
    {
        get => _accessCode;
        set
        {
            if (_accessCode == (value ?? ""))
            {
                return;
            }

            _accessCode = value ?? "";
            OnPropertyChanged();
        }
    }

    public ICommand OkCommand { get; }
    public ICommand CancelCommand { get; }

    public void SetDialogOwner(Window owner) => _owner = owner;

    private void OnPropertyChanged([CallerMemberName] string? name = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
