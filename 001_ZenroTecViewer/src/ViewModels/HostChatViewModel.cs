using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using ZenroTec.Protocol;
using ZenroTec.Wpf.Commands;

namespace ZenroTec.Viewer.ViewModels;

/// <summary>
/// The chat overlay shown on this PC while it shares its screen (viewer-host mode): messages from
/// the operator arrive through <see cref="AddMessage"/>, the host's replies go out through the send
/// callback. Closing the overlay only hides it until the next message.
/// </summary>
internal sealed class HostChatViewModel : INotifyPropertyChanged, ICaptureChatWindowViewModel
{
    private readonly Func<string, Task> _sendAsync;
    private bool _isExpanded = true;
    private string _chatInputText = "";
    private string _titleText = "Чат с оператором";

    public HostChatViewModel(Func<string, Task> sendAsync)
    {
        _sendAsync = sendAsync;
        SendChatMessageCommand = new RelayCommand(_ => SendAsync(), _ => !string.IsNullOrWhiteSpace(ChatInputText));
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    public event Action? ChatScrollToEndRequested;
    public event Action? ClosedByUser;

    public ObservableCollection<CaptureChatMessage> ChatMessages { get; } = [];
    public ICommand SendChatMessageCommand { get; }

    public bool IsExpanded
    {
        get => _isExpanded;
        set => SetField(ref _isExpanded, value);
    }

    public string TitleText
    {
        get => _titleText;
        set => SetField(ref _titleText, value);
    }

    public string ChatInputText
    {
        get => _chatInputText;
        set
        {
            if (SetField(ref _chatInputText, value ?? ""))
            {
                ((RelayCommand)SendChatMessageCommand).RaiseCanExecuteChanged();
            }
        }
    }

    public void AddMessage(CaptureChatMessage message)
    {
        ChatMessages.Add(message);
        ChatScrollToEndRequested?.Invoke();
    }

    public void ChatWindowClosedByUser() => ClosedByUser?.Invoke();

    private async Task SendAsync()
    {
        var text = ChatInputText.Trim();
        if (text.Length == 0)
        {
            return;
        }

        ChatInputText = "";
        await _sendAsync(text).ConfigureAwait(true);
    }

    private bool SetField<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        return true;
    }
}
