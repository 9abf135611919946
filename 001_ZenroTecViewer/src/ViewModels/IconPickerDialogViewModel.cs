using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using ZenroTec.Protocol;
using ZenroTec.Wpf.Commands;

namespace ZenroTec.Viewer.ViewModels;

/// <summary>
/// Icon and colour choice for one connection. The selections start at the connection's current
/// values; the caller reads them after the dialog returns true and treats null as "unchanged".
/// </summary>
public sealed class IconPickerDialogViewModel : INotifyPropertyChanged
{
    private static readonly string[] IconIds =
    [
        ConnectionIconId.Auto, ConnectionIconId.Desktop, ConnectionIconId.Laptop, ConnectionIconId.LaptopCode,
        ConnectionIconId.Server, ConnectionIconId.Tv, ConnectionIconId.Terminal, ConnectionIconId.Cloud, ConnectionIconId.Globe,
    ];

    private static readonly string[] ColorIds =
    [
        ConnectionIconColorId.Blue, ConnectionIconColorId.Indigo, ConnectionIconColorId.Amber, ConnectionIconColorId.Green,
        ConnectionIconColorId.Gray, ConnectionIconColorId.Purple, ConnectionIconColorId.Red, ConnectionIconColorId.Teal,
        ConnectionIconColorId.Pink, ConnectionIconColorId.Sky,
    ];

    private string? _selectedIconId;
    private string? _selectedColorId;

    public IconPickerDialogViewModel(string? currentIconId, string? currentColorId)
    {
        _selectedIconId = string.IsNullOrWhiteSpace(currentIconId) ? null : currentIconId.Trim();
        _selectedColorId = string.IsNullOrWhiteSpace(currentColorId) ? null : currentColorId.Trim();
        Icons = new ObservableCollection<IconPickerOption>(IconIds.Select(id => new IconPickerOption(id, id == _selectedIconId)));
        Colors = new ObservableCollection<IconPickerOption>(ColorIds.Select(id => new IconPickerOption(id, id == _selectedColorId)));
        SelectIconCommand = new RelayCommand(parameter =>
        {
            SelectedIconId = (parameter as IconPickerOption)?.Id ?? parameter as string;
            return Task.CompletedTask;
        });
        SelectColorCommand = new RelayCommand(parameter =>
        {
            SelectedColorId = (parameter as IconPickerOption)?.Id ?? parameter as string;
            return Task.CompletedTask;
        });
        OkCommand = new RelayCommand(_ =>
        {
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

    public ObservableCollection<IconPickerOption> Icons { get; }
    public ObservableCollection<IconPickerOption> Colors { get; }
    public ICommand SelectIconCommand { get; }
    public ICommand SelectColorCommand { get; }
    public ICommand OkCommand { get; }
    public ICommand CancelCommand { get; }

    public string? SelectedIconId
    {
        get => _selectedIconId;
        set
        {
            _selectedIconId = value;
            foreach (var option in Icons)
            {
                option.IsSelected = option.Id == value;
            }

            OnPropertyChanged();
        }
    }

    public string? SelectedColorId
    {
        get => _selectedColorId;
        set
        {
            _selectedColorId = value;
            foreach (var option in Colors)
            {
                option.IsSelected = option.Id == value;
            }

            OnPropertyChanged();
        }
    }

    private void OnPropertyChanged([CallerMemberName] string? name = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

/// <summary>One icon or colour tile; the brushes come from <see cref="ConnectionIconMapper"/>.</summary>
public sealed class IconPickerOption(string id, bool isSelected) : INotifyPropertyChanged
{
    private bool _isSelected = isSelected;

    public event PropertyChangedEventHandler? PropertyChanged;

    public string Id { get; } = id;
    public FontAwesome.WPF.FontAwesomeIcon Icon => ConnectionIconMapper.ToFontAwesomeIcon(Id);
    public string Background => ConnectionIconMapper.ColorAccentBackground(Id);
    public string Foreground => ConnectionIconMapper.ColorAccentForeground(Id);

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (_isSelected == value)
            {
                return;
            }

            _isSelected = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
        }
    }
}
