/*
 * Runs a window for browsing and changing files on the remote side, turning button clicks, list
 * selections, keyboard input and dropped files into calls on the attached FileManagerViewModel.
 * Each async action goes through ExecuteGuardedAsync, so a failed operation shows a warning and
 * the window stays usable. The window listens to the view model's PropertyChanged, and closes
 * itself once when IsDisconnected turns true. A counter shared by the drag handlers keeps the
 * entries area highlighted while files are dragged over it. The file also holds the converter that
 * turns byte counts into short size text.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ZenroTec.Viewer.ViewModels;
using ZenroTec.Wpf.Services;
using Microsoft.Win32;

namespace ZenroTec.Viewer;

public partial class FileManagerWindow : Window
{
    /// <summary>
    /// Shared by every instance of the window; the static constructor freezes these brushes so they
    /// cannot be changed, which lets one set serve all windows.
    /// </summary>
    private static readonly Brush EntriesHostDefaultBorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#DBE5F0")!);
    private static readonly Brush EntriesHostDefaultBackgroundBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FCFDFF")!);
    private static readonly Brush EntriesHostDropBorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#2B73FF")!);
    private static readonly Brush EntriesHostDropBackgroundBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#EEF4FF")!);

    static FileManagerWindow()
    {
        EntriesHostDefaultBorderBrush.Freeze();
        EntriesHostDefaultBackgroundBrush.Freeze();
        EntriesHostDropBorderBrush.Freeze();
        EntriesHostDropBackgroundBrush.Freeze();
    }

    private readonly WpfDialogService _dialogs = new();
    /// <summary>
    /// Makes sure the window closes only once, even if IsDisconnected is raised again while Close
    /// is already in progress.
    /// </summary>
    private bool _disconnectHandled;
    /// <summary>
    /// Counts nested DragEnter events, because entering a child element of the host raises
    /// DragEnter and DragLeave again; the highlight is removed only when the count drops back to
    /// zero.
    /// </summary>
    private int _entriesDropDepth;
    private FileManagerViewModel? _subscribedViewModel;

    public FileManagerWindow()
    {
        InitializeComponent();
        Loaded += FileManagerWindow_OnLoaded;
        DataContextChanged += (_, _) => AttachViewModel();
    }

    private FileManagerViewModel? ViewModel => DataContext as FileManagerViewModel;

    private async void FileManagerWindow_OnLoaded(object sender, RoutedEventArgs e)
    {
        if (ViewModel is null)
        {
            return;
        }

        // ConfigureAwait(true) brings the continuation back to the UI thread, which the warning
        // dialog in ExecuteGuardedAsync needs.
        await ExecuteGuardedAsync(() => ViewModel.InitializeAsync()).ConfigureAwait(true);
    }

    /// <summary>
    /// Moves the PropertyChanged handler from the previous DataContext to the new one, so a
    /// replaced view model can no longer close this window.
    /// </summary>
    private void AttachViewModel()
    {
        if (_subscribedViewModel is not null)
        {
            _subscribedViewModel.PropertyChanged -= ViewModelOnPropertyChanged;
        }

        _subscribedViewModel = ViewModel;
        if (_subscribedViewModel is not null)
        {
            _subscribedViewModel.PropertyChanged += ViewModelOnPropertyChanged;
        }
    }

    private void ViewModelOnPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Acts only when IsDisconnected is the property that changed and is now true; a change
        // back to false, or any other property, is ignored.
        if (e.PropertyName != nameof(FileManagerViewModel.IsDisconnected) ||
            ViewModel?.IsDisconnected != true ||
            _disconnectHandled)
        {
            return;
        }

        _disconnectHandled = true;
        Close();
    }

    private void Card_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState != MouseButtonState.Pressed || e.ChangedButton != MouseButton.Left)
        {
            return;
        }

        // DragMove throws when the left button is no longer down, so the exception is swallowed
        // and the click simply does nothing.
        try
        {
            DragMove();
        }
        catch
        {
        }
    }

    private void Close_OnClick(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void Minimize_OnClick(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState.Minimized;
    }

    private async void Refresh_OnClick(object sender, RoutedEventArgs e)
    {
        if (ViewModel is null)
        {
            return;
        }

        await ExecuteGuardedAsync(() => ViewModel.RefreshAsync()).ConfigureAwait(true);
    }

    private async void GoUp_OnClick(object sender, RoutedEventArgs e)
    {
        if (ViewModel is null)
        {
            return;
        }

        await ExecuteGuardedAsync(() => ViewModel.NavigateUpAsync()).ConfigureAwait(true);
    }

    private async void Upload_OnClick(object sender, RoutedEventArgs e)
    {
        if (ViewModel is null)
        {
            return;
        }

        var dialog = new OpenFileDialog
        {
            Multiselect = true,
            Title = "Выберите файлы для загрузки"
        };

        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        // The overwrite question is asked only when at least one picked file name matches an entry
        // in the current listing; with no match, overwrite is false and no prompt appears. A "no"
        // answer still starts the upload, with overwrite false.
        var overwrite = dialog.FileNames.Any(file => ViewModel.ContainsEntryNamed(Path.GetFileName(file)))
            ? _dialogs.ShowConfirmation(this, "На удалённой стороне уже есть файлы с такими именами. Перезаписать?", "ZenroTec Viewer")
            : false;

        await ExecuteGuardedAsync(() => ViewModel.UploadFilesAsync(dialog.FileNames, overwrite)).ConfigureAwait(true);
    }

    private async void Download_OnClick(object sender, RoutedEventArgs e)
    {
        // Only a selected entry that is not a directory can be downloaded; with nothing selected,
        // or a folder selected, the click does nothing.
        if (ViewModel?.SelectedEntry is not { IsDirectory: false } selected)
        {
            return;
        }

        var dialog = new SaveFileDialog
        {
            FileName = selected.Name,
            Title = "Сохранить файл",
            OverwritePrompt = true
        };

        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        await ExecuteGuardedAsync(() => ViewModel.DownloadSelectedFileAsync(dialog.FileName)).ConfigureAwait(true);
    }

    private async void CreateFolder_OnClick(object sender, RoutedEventArgs e)
    {
        // Creating a folder depends on CanUpload, the same flag that allows writing into the
        // current location.
        if (ViewModel?.CanUpload != true)
        {
            return;
        }

        var folderName = ShowTextEntryDialog(
            "Новая папка",
            "Файловый менеджер",
            "Введите имя новой папки",
            initialValue: "",
            validationMessage: "Введите имя папки.");
        // Covers both a cancelled dialog (null) and a name that is only whitespace.
        if (string.IsNullOrWhiteSpace(folderName))
        {
            return;
        }

        await ExecuteGuardedAsync(() => ViewModel.CreateDirectoryAsync(folderName)).ConfigureAwait(true);
    }

    private async void Rename_OnClick(object sender, RoutedEventArgs e)
    {
        if (ViewModel?.CanModifySelected != true)
        {
            return;
        }

        // The dialog starts with the current name; the null-forgiving operator relies on
        // CanModifySelected being true only when an entry is selected.
        var newName = ShowTextEntryDialog(
            "Переименование",
            "Файловый менеджер",
            "Введите новое имя файла или папки",
            ViewModel.SelectedEntry!.Name,
            validationMessage: "Введите новое имя.");
        if (string.IsNullOrWhiteSpace(newName))
        {
            return;
        }

        await ExecuteGuardedAsync(() => ViewModel.RenameSelectedAsync(newName)).ConfigureAwait(true);
    }

    private async void Delete_OnClick(object sender, RoutedEventArgs e)
    {
        if (ViewModel?.CanModifySelected != true)
        {
            return;
        }

        if (!_dialogs.ShowConfirmation(this, $"Удалить '{ViewModel.SelectedEntry!.Name}'?", "ZenroTec Viewer"))
        {
            return;
        }

        await ExecuteGuardedAsync(() => ViewModel.DeleteSelectedAsync()).ConfigureAwait(true);
    }

    private void ShowDrives_OnClick(object sender, RoutedEventArgs e)
    {
        ViewModel?.ShowDrives();
    }

    private async void RootsListBox_OnPreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (ViewModel is null)
        {
            return;
        }

        // Clicks on the list's blank space or scrollbar find no item container, give null, and
        // navigate nowhere.
        var root = FindRootUnderSource(e.OriginalSource);
        if (root is null)
        {
            return;
        }

        await ExecuteGuardedAsync(() => ViewModel.NavigateToAsync(root.FullPath, null)).ConfigureAwait(true);
    }

    private async void RootsListBox_OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (ViewModel is null || (e.Key is not Key.Enter and not Key.Space))
        {
            return;
        }

        var selected = RootsListBox.SelectedItem;
        if (selected is not ZenroTec.Protocol.RemoteFileEntryPayload root)
        {
            return;
        }

        // Marked handled before the await so the ListBox does not also treat Enter or Space as its
        // own key press.
        e.Handled = true;
        await ExecuteGuardedAsync(() => ViewModel.NavigateToAsync(root.FullPath, null)).ConfigureAwait(true);
    }

    private ZenroTec.Protocol.RemoteFileEntryPayload? FindRootUnderSource(object? source)
    {
        if (source is not DependencyObject dependencyObject)
        {
            return null;
        }

        // ContainerFromElement walks up from the clicked visual to the ListBoxItem that holds it,
        // so a click on any text or icon inside an item still finds that item's root entry.
        return ItemsControl.ContainerFromElement(RootsListBox, dependencyObject) is ListBoxItem { DataContext: ZenroTec.Protocol.RemoteFileEntryPayload root }
            ? root
            : null;
    }

    private async void QuickAccessButton_OnClick(object sender, RoutedEventArgs e)
    {
        // Each quick-access button carries its target path in Tag; a button without a non-blank
        // string Tag is ignored.
        if (ViewModel is null || sender is not Button { Tag: string path } || string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        await ExecuteGuardedAsync(() => ViewModel.OpenQuickAccessAsync(path)).ConfigureAwait(true);
    }

    private async void EntriesDataGrid_OnMouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (ViewModel is null)
        {
            return;
        }

        await ExecuteGuardedAsync(() => ViewModel.OpenSelectedAsync()).ConfigureAwait(true);
    }

    private async void SaveEditor_OnClick(object sender, RoutedEventArgs e)
    {
        if (ViewModel is null)
        {
            return;
        }

        await ExecuteGuardedAsync(() => ViewModel.SaveEditorAsync()).ConfigureAwait(true);
    }

    private void CloseEditor_OnClick(object sender, RoutedEventArgs e)
    {
        ViewModel?.CloseEditor();
    }

    private void EntriesHost_OnDragOver(object sender, DragEventArgs e)
    {
        // Only file drops are accepted; any other data shows the "no drop" cursor.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop)
            ? DragDropEffects.Copy
            : DragDropEffects.None;
        e.Handled = true;
    }

    private void EntriesHost_OnDragEnter(object sender, DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            return;
        }

        _entriesDropDepth++;
        ApplyEntriesHostDropStyle();
        e.Handled = true;
    }

    private void EntriesHost_OnDragLeave(object sender, DragEventArgs e)
    {
        // The guard keeps the counter from going negative when DragLeave arrives for data that
        // DragEnter ignored.
        if (_entriesDropDepth > 0)
        {
            _entriesDropDepth--;
        }

        if (_entriesDropDepth == 0)
        {
            ResetEntriesHostDropStyle();
        }

        e.Handled = true;
    }

    private void ApplyEntriesHostDropStyle()
    {
        EntriesHost.BorderBrush = EntriesHostDropBorderBrush;
        EntriesHost.Background = EntriesHostDropBackgroundBrush;
        EntriesDropHint.Foreground = EntriesHostDropBorderBrush;
        EntriesDropHint.FontWeight = FontWeights.SemiBold;
    }

    private void ResetEntriesHostDropStyle()
    {
        // Clearing the counter here means a drop, which raises no matching DragLeave, also starts
        // the next drag from zero.
        _entriesDropDepth = 0;
        EntriesHost.BorderBrush = EntriesHostDefaultBorderBrush;
        EntriesHost.Background = EntriesHostDefaultBackgroundBrush;
        // Uses a resource reference instead of a fixed brush, so the hint follows the
        // MutedTextBrush resource again after the highlight ends.
        EntriesDropHint.SetResourceReference(global::System.Windows.Controls.TextBlock.ForegroundProperty, "MutedTextBrush");
        EntriesDropHint.FontWeight = FontWeights.Normal;
    }

    private async void EntriesHost_OnDrop(object sender, DragEventArgs e)
    {
        // The style is reset before any checks so the highlight clears even when the drop is
        // rejected.
        ResetEntriesHostDropStyle();
        if (ViewModel is null || !e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            return;
        }

        if (e.Data.GetData(DataFormats.FileDrop) is not string[] paths || paths.Length == 0)
        {
            return;
        }

        // Keeps only paths that exist as files, so dropped folders are silently left out; if only
        // folders were dropped, the user gets a warning instead of an upload.
        var filePaths = paths.Where(File.Exists).ToArray();
        if (filePaths.Length == 0)
        {
            _dialogs.ShowWarning(this, "В v1 можно загружать только файлы.", "ZenroTec Viewer");
            return;
        }

        var overwrite = filePaths.Any(file => ViewModel.ContainsEntryNamed(Path.GetFileName(file)))
            ? _dialogs.ShowConfirmation(this, "На удалённой стороне уже есть файлы с такими именами. Перезаписать?", "ZenroTec Viewer")
            : false;

        await ExecuteGuardedAsync(() => ViewModel.UploadFilesAsync(filePaths, overwrite)).ConfigureAwait(true);
    }

    /// <summary>
    /// Catches every exception from the action and shows its Message as a warning; without this, an
    /// exception escaping an async void handler would reach the dispatcher unhandled.
    /// </summary>
    private async Task ExecuteGuardedAsync(Func<Task> action)
    {
        try
        {
            await action().ConfigureAwait(true);
        }
        catch (Exception exception)
        {
            _dialogs.ShowWarning(this, exception.Message, "ZenroTec Viewer");
        }
    }

    private string? ShowTextEntryDialog(string title, string caption, string description, string initialValue, string validationMessage)
    {
        var viewModel = new TextEntryDialogViewModel(_dialogs, title, caption, description, initialValue, validationMessage, false, "Сохранить");
        var dialog = new TextEntryDialog(viewModel)
        {
            Owner = this
        };

        // Returns the entered value only when the dialog ends with true; Cancel or closing the
        // dialog gives null.
        return dialog.ShowDialog() == true ? viewModel.Value : null;
    }
}

public sealed class FileSizeConverter : global::System.Windows.Data.IValueConverter
{
    private static readonly string[] Units = ["Б", "КБ", "МБ", "ГБ", "ТБ"];

    public object Convert(object value, global::System.Type targetType, object parameter, global::System.Globalization.CultureInfo culture)
    {
        // Values that are not long count as 0, and negative values are clamped to 0, so both show
        // "0 Б".
        var bytes = value is long number ? Math.Max(0, number) : 0;
        if (bytes < 1024)
        {
            return $"{bytes} Б";
        }

        double scaled = bytes;
        var unitIndex = 0;
        // Divides by 1024 until the value is below 1024 or the last unit is reached. For example,
        // 1,572,864 becomes 1536 and then 1.5 in the third unit; values of 1024^5 bytes or more
        // stay in the last unit, as in 2048.0 of it.
        while (scaled >= 1024 && unitIndex < Units.Length - 1)
        {
            scaled /= 1024;
            unitIndex++;
        }

        // The "0.0" format always shows one decimal place, using the current culture's decimal
        // separator.
        return $"{scaled:0.0} {Units[unitIndex]}";
    }

    public object ConvertBack(object value, global::System.Type targetType, object parameter, global::System.Globalization.CultureInfo culture)
    {
        return global::System.Windows.Data.Binding.DoNothing;
    }
}
