/*
 * Drives a remote task manager view: it sends list, kill and release commands through the capture
 * client, rebuilds its rows from each returned snapshot, and keeps a filtered, sorted copy in
 * Processes for binding. Snapshot rows live in _allRows, and ApplyFilterAndSort derives Processes
 * from them whenever the search text, sort order or snapshot changes. InitializeAsync must run
 * before RefreshAsync does anything, and ResetConnectionState clears that flag, so a new
 * connection needs it again. Refresh and kill run through ExecuteBusyAsync, which allows one at a
 * time and turns failures into a status message before rethrowing.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using ZenroTec.Protocol;
using ZenroTec.Viewer.Services;
using Microsoft.Extensions.Logging;

namespace ZenroTec.Viewer.ViewModels;

internal sealed class TaskManagerViewModel : INotifyPropertyChanged
{
    private readonly CaptureClientService _captureClient;
    private readonly ILogger<TaskManagerViewModel> _logger;
    /// <summary>
    /// Every row from the last snapshot, unfiltered and unsorted; Processes is rebuilt from this
    /// list.
    /// </summary>
    private readonly List<ProcessRow> _allRows = [];

    /// <summary>
    /// Set by InitializeAsync and cleared by ResetConnectionState; RefreshAsync does nothing while
    /// it is false.
    /// </summary>
    private bool _initialized;
    private bool _isBusy;
    private bool _isDisconnected;
    private ProcessRow? _selectedProcess;
    private RemoteSystemStatsPayload? _stats;
    private string _statusText = "Подготовка диспетчера задач…";
    private string _searchText = "";
    /// <summary>
    /// Holds a ProcessRow property name; the default puts the heaviest CPU users first.
    /// </summary>
    private string _sortColumn = nameof(ProcessRow.CpuPercent);
    private bool _sortDescending = true;

    public TaskManagerViewModel(
        CaptureClientService captureClient,
        ILogger<TaskManagerViewModel> logger)
    {
        _captureClient = captureClient;
        _logger = logger;
        Processes = [];
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public ObservableCollection<ProcessRow> Processes { get; }

    public bool IsBusy
    {
        get => _isBusy;
        private set => SetField(ref _isBusy, value);
    }

    public bool IsDisconnected
    {
        get => _isDisconnected;
        private set => SetField(ref _isDisconnected, value);
    }

    public string StatusText
    {
        get => _statusText;
        private set => SetField(ref _statusText, value);
    }

    public string SearchText
    {
        get => _searchText;
        set
        {
            // SetField returns false when the text is unchanged, which skips a needless re-filter;
            // null is stored as an empty string.
            if (!SetField(ref _searchText, value ?? ""))
            {
                return;
            }

            ApplyFilterAndSort();
        }
    }

    public ProcessRow? SelectedProcess
    {
        get => _selectedProcess;
        set
        {
            if (!SetField(ref _selectedProcess, value))
            {
                return;
            }

            // HasSelection is computed from SelectedProcess, so its change has to be raised by
            // hand.
            OnPropertyChanged(nameof(HasSelection));
        }
    }

    public bool HasSelection => SelectedProcess is not null;

    public string FooterText
    {
        get
        {
            // Without stats, the count falls back to Processes, which holds only rows that pass
            // the search filter, and the other figures show zero.
            var processCount = _stats?.ProcessCount ?? Processes.Count;
            var cpu = _stats?.CpuPercent ?? 0;
            var used = _stats?.MemoryUsedBytes ?? 0;
            var total = _stats?.MemoryTotalBytes ?? 0;
            return $"Процессов: {processCount}   ЦП: {cpu:0.0}%   Память: {FormatBytes(used)} / {FormatBytes(total)}";
        }
    }

    public async Task InitializeAsync()
    {
        // Set before refreshing so the guard in RefreshAsync lets the first load through.
        _initialized = true;
        await RefreshAsync().ConfigureAwait(true);
    }

    public async Task RefreshAsync()
    {
        if (IsDisconnected || !_initialized)
        {
            return;
        }

        // If another command is still running, ExecuteBusyAsync returns at once and this refresh
        // is dropped; a failed result is thrown by EnsureSuccess, and its message ends up in
        // StatusText.
        await ExecuteBusyAsync(async () =>
        {
            var result = await _captureClient
                .SendTaskCommandAsync(new RemoteTaskCommandPayload
                {
                    Command = "list_processes",
                }, CancellationToken.None)
                .ConfigureAwait(true);

            EnsureSuccess(result);
            ApplySnapshot(result);
            StatusText = "Список процессов обновлён.";
        }).ConfigureAwait(true);
    }

    public async Task KillSelectedAsync(bool killTree)
    {
        if (SelectedProcess is null || IsDisconnected)
        {
            return;
        }

        // PID and name are read before awaiting, because the refresh inside the command replaces
        // SelectedProcess with a new row or null.
        var pid = SelectedProcess.ProcessId;
        var name = SelectedProcess.Name;
        await ExecuteBusyAsync(async () =>
        {
            var result = await _captureClient
                .SendTaskCommandAsync(new RemoteTaskCommandPayload
                {
                    Command = "kill_process",
                    ProcessId = pid,
                    KillTree = killTree,
                }, CancellationToken.None)
                .ConfigureAwait(true);

            EnsureSuccess(result);
            StatusText = killTree
                ? $"Завершено дерево процесса {name} ({pid})."
                : $"Завершён процесс {name} ({pid}).";

            // Called directly rather than through RefreshAsync: IsBusy is still true here, so
            // ExecuteBusyAsync would skip it. A failed list result is ignored, which keeps the
            // kill message in StatusText.
            await RefreshQuietAsync().ConfigureAwait(true);
        }).ConfigureAwait(true);
    }

    public void SortBy(string column)
    {
        // Choosing the current column again flips the direction. A new column starts descending,
        // except Name and UserName, which start ascending; for example, SortBy("Name") while
        // sorted by CPU gives A to Z, and a second call gives Z to A.
        if (string.Equals(_sortColumn, column, StringComparison.Ordinal))
        {
            _sortDescending = !_sortDescending;
        }
        else
        {
            _sortColumn = column;
            _sortDescending = !string.Equals(column, nameof(ProcessRow.Name), StringComparison.Ordinal)
                              && !string.Equals(column, nameof(ProcessRow.UserName), StringComparison.Ordinal);
        }

        ApplyFilterAndSort();
    }

    public void MarkDisconnected(string? message = null)
    {
        // Dispatch runs this on the UI thread, because StatusText and IsDisconnected feed
        // bindings.
        Dispatch(() =>
        {
            StatusText = string.IsNullOrWhiteSpace(message)
                ? "Соединение с Screen View потеряно."
                : message.Trim();
            IsDisconnected = true;
        });
    }

    public void ResetConnectionState()
    {
        Dispatch(() =>
        {
            IsDisconnected = false;
            // Clearing this makes RefreshAsync a no-op until InitializeAsync is called again.
            _initialized = false;
            _allRows.Clear();
            Processes.Clear();
            SelectedProcess = null;
            _stats = null;
            StatusText = "Подготовка диспетчера задач…";
            // _stats is a plain field, so the footer needs an explicit change notice.
            OnPropertyChanged(nameof(FooterText));
        });
    }

    public void Release()
    {
        // The returned task is discarded; ReleaseCoreAsync catches its own errors.
        _ = ReleaseCoreAsync();
    }

    private async Task ReleaseCoreAsync()
    {
        try
        {
            // ConfigureAwait(false) is enough here because nothing after the await touches UI
            // state.
            await _captureClient.SendTaskCommandAsync(new RemoteTaskCommandPayload
            {
                Command = "release",
            }, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Release failures are only logged at debug level and never reach the caller.
            _logger.LogDebug(ex, "Task manager release failed.");
        }
    }

    private async Task RefreshQuietAsync()
    {
        var result = await _captureClient
            .SendTaskCommandAsync(new RemoteTaskCommandPayload
            {
                Command = "list_processes",
            }, CancellationToken.None)
            .ConfigureAwait(true);

        if (result.Ok)
        {
            ApplySnapshot(result);
        }
    }

    private void ApplySnapshot(RemoteTaskCommandResultPayload result)
    {
        // Each snapshot creates new ProcessRow objects, so the selection is remembered by PID and
        // looked up again after the rebuild; if that process is gone or filtered out,
        // FirstOrDefault sets the selection to null.
        var selectedPid = SelectedProcess?.ProcessId;
        _allRows.Clear();
        // A null process list yields an empty table rather than an exception.
        foreach (var process in result.Processes ?? [])
        {
            _allRows.Add(new ProcessRow(process));
        }

        _stats = result.Stats;
        ApplyFilterAndSort();

        if (selectedPid is { } pid)
        {
            SelectedProcess = Processes.FirstOrDefault(row => row.ProcessId == pid);
        }

        OnPropertyChanged(nameof(FooterText));
    }

    private void ApplyFilterAndSort()
    {
        IEnumerable<ProcessRow> query = _allRows;
        // The search text is trimmed. Name and user match case-insensitively anywhere, and the PID
        // matches as a substring of its decimal text, so "12" finds PID 1234.
        var search = SearchText.Trim();
        if (!string.IsNullOrWhiteSpace(search))
        {
            query = query.Where(row =>
                row.Name.Contains(search, StringComparison.OrdinalIgnoreCase)
                || row.UserName.Contains(search, StringComparison.OrdinalIgnoreCase)
                || row.ProcessId.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    .Contains(search, StringComparison.Ordinal));
        }

        // Any column name not listed here, including CpuPercent, sorts by CPU. Status sorts by its
        // display text.
        query = _sortColumn switch
        {
            nameof(ProcessRow.Name) => _sortDescending
                ? query.OrderByDescending(row => row.Name)
                : query.OrderBy(row => row.Name),
            nameof(ProcessRow.ProcessId) => _sortDescending
                ? query.OrderByDescending(row => row.ProcessId)
                : query.OrderBy(row => row.ProcessId),
            nameof(ProcessRow.UserName) => _sortDescending
                ? query.OrderByDescending(row => row.UserName)
                : query.OrderBy(row => row.UserName),
            nameof(ProcessRow.SessionId) => _sortDescending
                ? query.OrderByDescending(row => row.SessionId)
                : query.OrderBy(row => row.SessionId),
            nameof(ProcessRow.WorkingSetBytes) => _sortDescending
                ? query.OrderByDescending(row => row.WorkingSetBytes)
                : query.OrderBy(row => row.WorkingSetBytes),
            nameof(ProcessRow.Status) => _sortDescending
                ? query.OrderByDescending(row => row.Status)
                : query.OrderBy(row => row.Status),
            _ => _sortDescending
                ? query.OrderByDescending(row => row.CpuPercent)
                : query.OrderBy(row => row.CpuPercent),
        };

        // The sorted result is built in full first; then Processes is cleared and refilled,
        // raising a reset followed by one add per row.
        var ordered = query.ToList();
        Processes.Clear();
        foreach (var row in ordered)
        {
            Processes.Add(row);
        }
    }

    private async Task ExecuteBusyAsync(Func<Task> action)
    {
        // A second command while one is running is dropped, not queued.
        if (IsBusy)
        {
            return;
        }

        IsBusy = true;
        try
        {
            await action().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            // ex.Message may already be text produced by MapError in EnsureSuccess; mapping it
            // again leaves it unchanged, because it matches no code and falls to the default arm.
            StatusText = MapError(ex.Message);
            _logger.LogWarning(ex, "Task manager command failed.");
            // Rethrown after reporting, so callers of RefreshAsync and KillSelectedAsync still see
            // the exception.
            throw;
        }
        finally
        {
            // Cleared in finally, so a failure cannot leave the view stuck as busy.
            IsBusy = false;
        }
    }

    private static void EnsureSuccess(RemoteTaskCommandResultPayload result)
    {
        if (!result.Ok)
        {
            throw new InvalidOperationException(MapError(result.Message));
        }
    }

    private static string MapError(string? message)
    {
        var code = (message ?? "").Trim();
        // Known agent error codes become user text, a null or blank message becomes a generic
        // failure, and any other code is shown as received after trimming.
        return code switch
        {
            "permission_denied:command_execution" =>
                "Владелец удалённого ПК запретил выполнение команд.",
            "task_manager_requires_active_session" =>
                "Диспетчер задач доступен только в активном сеансе.",
            "user_session_required" =>
                "Не выбрана пользовательская сессия.",
            "process_not_found" =>
                "Процесс уже завершён.",
            "protected_process" =>
                "Этот процесс ZenroTec нельзя завершить.",
            "access_denied" =>
                "Недостаточно прав, чтобы завершить процесс.",
            "unknown_task_command" =>
                "Агент не поддерживает эту команду диспетчера задач.",
            "file_helper_unavailable" =>
                "Не удалось запустить помощник в пользовательской сессии.",
            "" => "Не удалось выполнить команду диспетчера задач.",
            _ => code
        };
    }

    internal static string FormatBytes(long bytes)
    {
        // Below 1024 the exact byte count is shown. Larger values are divided by 1024 until they
        // fall under 1024 or the unit reaches ТБ. For example, 5368709120 becomes 5242880 КБ, then
        // 5120 МБ, then 5 ГБ, shown with one decimal.
        if (bytes < 1024)
        {
            return $"{bytes} Б";
        }

        double value = bytes;
        string[] units = ["КБ", "МБ", "ГБ", "ТБ"];
        var unitIndex = 0;
        value /= 1024;
        while (value >= 1024 && unitIndex < units.Length - 1)
        {
            value /= 1024;
            unitIndex++;
        }

        return $"{value:0.0} {units[unitIndex]}";
    }

    private static void Dispatch(Action action)
    {
        var dispatcher = Application.Current?.Dispatcher;
        // Runs inline when there is no WPF application or the caller is already on the UI thread;
        // otherwise Invoke blocks until the dispatcher has run the action.
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            action();
            return;
        }

        dispatcher.Invoke(action);
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    private bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    /// <summary>
    /// One process from a snapshot, flattened for display; null strings become empty, so filtering
    /// and sorting never meet null.
    /// </summary>
    internal sealed class ProcessRow
    {
        public ProcessRow(RemoteProcessEntryPayload process)
        {
            ProcessId = process.ProcessId;
            Name = process.Name ?? "";
            UserName = process.UserName ?? "";
            SessionId = process.SessionId;
            CpuPercent = process.CpuPercent;
            WorkingSetBytes = process.WorkingSetBytes;
            // Status is stored as display text derived from the Responding flag, so sorting by it
            // orders these two labels.
            Status = process.Responding ? "Работает" : "Не отвечает";
            FileName = process.FileName ?? "";
        }

        public int ProcessId { get; }
        public string Name { get; }
        public string UserName { get; }
        public int SessionId { get; }
        public double CpuPercent { get; }
        public long WorkingSetBytes { get; }
        public string MemoryText => FormatBytes(WorkingSetBytes);
        public string CpuText => $"{CpuPercent:0.0}";
        public string Status { get; }
        public string FileName { get; }
    }
}
