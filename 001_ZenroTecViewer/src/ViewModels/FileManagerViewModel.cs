/*
 * Backs a remote file-manager screen: every browse, edit, rename, delete and transfer goes to a
 * remote agent as a file command through CaptureClientService, and results are copied into
 * bindable collections and properties. Navigation calls carry a version counter, so a reply that
 * arrives after a newer navigation is dropped. Uploads send 256 KB chunks and wait for a per-chunk
 * ack, while downloads are written to disk from chunk events. Both kinds of transfer are tracked
 * in concurrent dictionaries keyed by transfer id. Both retry from the last confirmed offset, and
 * both are failed together when the connection is reported lost.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Threading;
using ZenroTec.Protocol;
using ZenroTec.Viewer.Services;
using Microsoft.Extensions.Logging;

namespace ZenroTec.Viewer.ViewModels;

/// <summary>
/// View model with no base class; it raises PropertyChanged itself through SetField and
/// OnPropertyChanged, including for computed properties whose inputs change.
/// </summary>
internal sealed class FileManagerViewModel : INotifyPropertyChanged
{
    private readonly CaptureClientService _captureClient;
    private readonly ILogger<FileManagerViewModel> _logger;
    /// <summary>
    /// Downloads in flight, keyed by the remote transfer id with ordinal comparison; the chunk
    /// handler looks a transfer up here, and an id that is missing means its chunks are ignored.
    /// </summary>
    private readonly ConcurrentDictionary<string, DownloadTransferState> _pendingDownloads = new(StringComparer.Ordinal);
    /// <summary>
    /// Uploads in flight, keyed the same way; the ack and final-chunk handlers complete the waiting
    /// tasks stored in each entry.
    /// </summary>
    private readonly ConcurrentDictionary<string, UploadTransferState> _pendingUploads = new(StringComparer.Ordinal);
    /// <summary>
    /// Set on the first InitializeAsync call before any remote work, so a later call only refreshes
    /// even if the first one threw.
    /// </summary>
    private bool _initialized;
    private bool _isBusy;
    private bool _isDisconnected;
    private string _statusText = "Подготовка файлового менеджера…";
    private string _transferStatusText = "";
    private string _currentPath = "";
    private string _parentPath = "";
    private bool _isDriveListView;
    private bool _isTransferInProgress;
    /// <summary>
    /// Reference count of running transfer operations; IsTransferring stays true until it drops
    /// back to zero or ClearTransferProgress resets it.
    /// </summary>
    private int _activeTransfers;
    /// <summary>
    /// Incremented by each navigation and by ShowDrives; an awaited listing compares its captured
    /// value with this one and discards its result if they differ.
    /// </summary>
    private int _navigationVersion;
    private RemoteFileEntryPayload? _selectedRoot;
    private RemoteFileEntryPayload? _selectedEntry;

    /// <summary>
    /// Maps remote error codes, case-insensitively, to user-facing text; DescribeRemoteError
    /// returns a code that is not listed here unchanged.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> RemoteErrorMessages = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["directory_not_found"] = "Папка не найдена на удалённой машине.",
        ["file_not_found"] = "Файл не найден на удалённой машине.",
        ["path_not_found"] = "Путь не найден на удалённой машине.",
        ["path_access_denied"] = "Нет доступа к этому пути.",
        ["drive_not_ready"] = "Диск не готов или отключён.",
        ["path_root_not_allowed"] = "Доступ к этому пути запрещён политикой агента.",
        ["absolute_path_required"] = "Требуется абсолютный путь.",
        ["invalid_path"] = "Некорректный путь.",
        ["invalid_path_root"] = "Некорректный корень пути.",
        ["target_already_exists"] = "Объект с таким именем уже существует.",
        ["recursive_delete_required"] = "Папку можно удалить только рекурсивно.",
        ["revision_conflict"] = "Файл был изменён на удалённой стороне. Откройте его заново.",
        ["text_file_too_large"] = "Файл слишком большой для встроенного редактора (максимум 1 МБ).",
        ["symbolic_links_are_not_supported"] = "Символические ссылки не поддерживаются.",
        ["device_paths_are_not_supported"] = "Пути устройств не поддерживаются.",
        ["invalid_unc_path"] = "Некорректный сетевой путь.",
        ["resume_offset_mismatch"] = "Не удалось возобновить передачу: файл изменился.",
        ["invalid_file_name"] = "Некорректное имя файла.",
        ["unknown_file_command"] = "Неизвестная файловая команда."
    };

    private bool _isEditorVisible;
    private string _editorText = "";
    private string _editorFileName = "";
    private string _editorPath = "";
    /// <summary>
    /// Encoding reported by the last read or save, falling back to utf-8; it is sent back with
    /// write_text_file so the file is saved the way it was read.
    /// </summary>
    private string _editorEncoding = "utf-8";
    /// <summary>
    /// Token from the last successful read or save, sent as ExpectedRevisionToken so the remote
    /// side can compare it with the file's current state.
    /// </summary>
    private string _editorRevisionToken = "";
    public FileManagerViewModel(CaptureClientService captureClient, ILogger<FileManagerViewModel> logger)
    {
        _captureClient = captureClient;
        _logger = logger;
        Roots = new ObservableCollection<RemoteFileEntryPayload>();
        QuickAccess = new ObservableCollection<RemoteFileEntryPayload>();
        Entries = new ObservableCollection<RemoteFileEntryPayload>();
        // The three event handlers run on whatever thread the client raises them on, which is why
        // they route UI updates through Dispatch.
        _captureClient.FileTransferChunkReceived += CaptureClientOnFileTransferChunkReceived;
        _captureClient.FileTransferAckReceived += CaptureClientOnFileTransferAckReceived;
        _captureClient.FatalErrorReceived += CaptureClientOnFatalErrorReceived;
    }
    public event PropertyChangedEventHandler? PropertyChanged;

    public ObservableCollection<RemoteFileEntryPayload> Roots { get; }

    public ObservableCollection<RemoteFileEntryPayload> QuickAccess { get; }

    public ObservableCollection<RemoteFileEntryPayload> Entries { get; }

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

    public string TransferStatusText
    {
        get => _transferStatusText;
        private set => SetField(ref _transferStatusText, value);
    }

    /// <summary>
    /// Has no setter; BeginTransfer and ClearTransferProgress raise its change notification by hand
    /// when the flag flips.
    /// </summary>
    public bool IsTransferring => _isTransferInProgress;

    public string CurrentPath
    {
        get => _currentPath;
        private set
        {
            // Dependent properties are notified only when the path actually changed, because
            // SetField returns false for an equal value.
            if (!SetField(ref _currentPath, value))
            {
                return;
            }

            OnPropertyChanged(nameof(LocationText));
            OnPropertyChanged(nameof(CanGoUp));
            OnPropertyChanged(nameof(CanUpload));
        }
    }

    public string ParentPath
    {
        get => _parentPath;
        private set
        {
            if (!SetField(ref _parentPath, value))
            {
                return;
            }

            OnPropertyChanged(nameof(CanGoUp));
        }
    }

    public bool IsDriveListView
    {
        get => _isDriveListView;
        private set
        {
            if (!SetField(ref _isDriveListView, value))
            {
                return;
            }

            OnPropertyChanged(nameof(LocationText));
            OnPropertyChanged(nameof(CanGoUp));
            OnPropertyChanged(nameof(CanUpload));
            OnPropertyChanged(nameof(CanModifySelected));
        }
    }

    /// <summary>
    /// In drive-list mode CurrentPath is empty, so a fixed label is shown instead of a blank
    /// location.
    /// </summary>
    public string LocationText => IsDriveListView ? "Этот компьютер" : CurrentPath;

    public RemoteFileEntryPayload? SelectedRoot
    {
        get => _selectedRoot;
        set => SetField(ref _selectedRoot, value);
    }

    public RemoteFileEntryPayload? SelectedEntry
    {
        get => _selectedEntry;
        set
        {
            if (!SetField(ref _selectedEntry, value))
            {
                return;
            }

            OnPropertyChanged(nameof(HasSelection));
            OnPropertyChanged(nameof(HasSelectedFile));
            OnPropertyChanged(nameof(HasSelectedDirectory));
            OnPropertyChanged(nameof(CanDownloadSelected));
            OnPropertyChanged(nameof(CanModifySelected));
        }
    }

    public bool IsEditorVisible
    {
        get => _isEditorVisible;
        private set => SetField(ref _isEditorVisible, value);
    }

    public string EditorText
    {
        get => _editorText;
        set => SetField(ref _editorText, value);
    }

    public string EditorFileName
    {
        get => _editorFileName;
        private set => SetField(ref _editorFileName, value);
    }

    public string EditorEncoding
    {
        get => _editorEncoding;
        private set => SetField(ref _editorEncoding, value);
    }

    /// <summary>
    /// Up is offered at a known root or at a top-level folder, where NavigateUpAsync shows the
    /// drive list instead. Otherwise it is offered only when the parent lies inside a known root or
    /// is a UNC path. With no roots loaded, the parent is not checked at all.
    /// </summary>
    public bool CanGoUp
    {
        get
        {
            if (IsDriveListView || string.IsNullOrWhiteSpace(CurrentPath))
            {
                return false;
            }

            // ApplyDirectoryResult sets ParentPath to CurrentPath when the remote side sends no
            // parent, so equal paths mean there is nowhere above this folder except the drive
            // list.
            if (IsKnownRoot(CurrentPath) || FileManagerPathRules.AreSame(CurrentPath, ParentPath))
            {
                return true;
            }

            if (Roots.Count == 0)
            {
                return true;
            }

            // Example: with roots C:\ and D:\, a current path of C:\Users with parent C:\ passes
            // this test. A parent of \\server\share passes through the UNC prefix check even
            // though it belongs to no root.
            return Roots.Any(root => FileManagerPathRules.IsSameOrChild(ParentPath, root.FullPath))
                || (ParentPath ?? "").StartsWith(@"\\", StringComparison.Ordinal);
        }
    }

    public bool CanUpload => !IsDriveListView && !string.IsNullOrWhiteSpace(CurrentPath);

    /// <summary>
    /// Drives listed as entries cannot be renamed or deleted, and nothing can be modified while the
    /// drive list is shown.
    /// </summary>
    public bool CanModifySelected => !IsDriveListView && SelectedEntry is { IsDrive: false };

    public bool HasSelectedFile => SelectedEntry is { IsDirectory: false };

    public bool HasSelectedDirectory => SelectedEntry is { IsDirectory: true };

    public bool HasSelection => SelectedEntry is not null;

    public bool CanDownloadSelected => SelectedEntry is { IsDirectory: false };

    /// <summary>
    /// First call loads roots and quick-access entries and shows the drive list; any later call
    /// refreshes the current view instead.
    /// </summary>
    public async Task InitializeAsync()
    {
        if (_initialized)
        {
            await RefreshAsync().ConfigureAwait(true);
            return;
        }

        _initialized = true;
        try
        {
            await LoadNavigationAsync().ConfigureAwait(true);

            if (Roots.Count > 0)
            {
                ShowDrives();
            }
            else
            {
                StatusText = "Локальные диски не найдены.";
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "File manager initialization failed");
            StatusText = ex.Message;
            // The status line already shows the error, but the exception is rethrown so the caller
            // also sees the failure.
            throw;
        }
    }

    /// <summary>
    /// In the drive list, roots and quick access are reloaded; otherwise the current folder is
    /// listed again and the selected entry is reselected by path.
    /// </summary>
    public async Task RefreshAsync()
    {
        if (IsDriveListView || string.IsNullOrWhiteSpace(CurrentPath))
        {
            // LoadNavigationAsync does not bump the version, so a change here means the user
            // navigated while it ran, and the drive list must not replace that newer view.
            var version = _navigationVersion;
            await LoadNavigationAsync().ConfigureAwait(true);
            if (version != _navigationVersion)
            {
                return;
            }

            ShowDrives();
            return;
        }

        await NavigateToAsync(CurrentPath, SelectedEntry?.FullPath).ConfigureAwait(true);
    }

    /// <summary>
    /// Switches to the drive list without a remote call, reusing the loaded Roots as the entry
    /// list. Bumping the version makes any listing still in flight drop its result.
    /// </summary>
    public void ShowDrives()
    {
        if (IsDisconnected)
        {
            return;
        }

        _navigationVersion++;
        IsBusy = false;
        IsDriveListView = true;
        CurrentPath = "";
        ParentPath = "";
        ApplyEntries(Entries, Roots.ToArray());
        SelectedEntry = null;
        SyncRootSelection();
        StatusText = Roots.Count == 0 ? "Локальные диски не найдены." : "Выберите диск или папку быстрого доступа.";
    }

    public async Task OpenQuickAccessAsync(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        await NavigateToAsync(path).ConfigureAwait(true);
    }

    public async Task NavigateToAsync(string path, string? selectPath = null)
    {
        if (IsDisconnected || string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        // Pre-increment so this call owns the new version; a later navigation or ShowDrives makes
        // this one stale.
        var version = ++_navigationVersion;
        IsBusy = true;
        try
        {
            var result = await _captureClient.SendFileCommandAsync(new RemoteFileCommandPayload
            {
                Command = "list_directory",
                Path = path
            }, CancellationToken.None).ConfigureAwait(true);
            // A stale reply is dropped before EnsureSuccess, so even an error from an outdated
            // request is not thrown.
            if (version != _navigationVersion) return;
            EnsureSuccess(result);
            ApplyDirectoryResult(result, selectPath);
            StatusText = $"Папка открыта: {CurrentPath}";
        }
        finally
        {
            // Only the latest navigation clears IsBusy, so an older call finishing first cannot
            // hide the busy state of a newer one still waiting.
            if (version == _navigationVersion)
            {
                IsBusy = false;
                SyncRootSelection();
            }
        }
    }

    public Task NavigateUpAsync()
    {
        if (!CanGoUp)
        {
            return Task.CompletedTask;
        }

        // The same top-level test used by CanGoUp; here it leads to the drive list rather than a
        // remote listing of the parent.
        if (IsKnownRoot(CurrentPath) || FileManagerPathRules.AreSame(CurrentPath, ParentPath))
        {
            ShowDrives();
            return Task.CompletedTask;
        }

        return NavigateToAsync(ParentPath);
    }

    /// <summary>
    /// Directories are opened by navigation; files are read as text with read_text_file and shown
    /// in the built-in editor.
    /// </summary>
    public async Task OpenSelectedAsync()
    {
        if (SelectedEntry is null)
        {
            return;
        }

        if (SelectedEntry.IsDirectory)
        {
            await NavigateToAsync(SelectedEntry.FullPath).ConfigureAwait(true);
            return;
        }

        await ExecuteBusyAsync(async () =>
        {
            var fileResult = await _captureClient.SendFileCommandAsync(new RemoteFileCommandPayload
            {
                Command = "read_text_file",
                Path = SelectedEntry.FullPath
            }, CancellationToken.None).ConfigureAwait(true);
            EnsureSuccess(fileResult);
            // The remote side's resolved path and revision token are kept privately for
            // SaveEditorAsync, not taken from the selected entry.
            _editorPath = fileResult.CurrentPath;
            _editorRevisionToken = fileResult.RevisionToken;
            EditorFileName = string.IsNullOrWhiteSpace(fileResult.FileName) ? Path.GetFileName(fileResult.CurrentPath) : fileResult.FileName;
            EditorEncoding = string.IsNullOrWhiteSpace(fileResult.TextEncoding) ? "utf-8" : fileResult.TextEncoding;
            EditorText = fileResult.TextContent ?? "";
            IsEditorVisible = true;
            StatusText = $"Открыт файл: {EditorFileName}";
        }).ConfigureAwait(true);
    }

    public async Task CreateDirectoryAsync(string folderName)
    {
        if (string.IsNullOrWhiteSpace(CurrentPath))
        {
            return;
        }

        // The folder name is trimmed and combined with the current folder; blank names are not
        // rejected here.
        var path = Path.Combine(CurrentPath, folderName.Trim());
        await ExecuteBusyAsync(async () =>
        {
            var result = await _captureClient.SendFileCommandAsync(new RemoteFileCommandPayload
            {
                Command = "create_directory",
                Path = path
            }, CancellationToken.None).ConfigureAwait(true);
            EnsureSuccess(result);
            // The folder is listed again so the new directory appears in Entries.
            await NavigateToAsync(CurrentPath).ConfigureAwait(true);
        }).ConfigureAwait(true);
    }

    public async Task RenameSelectedAsync(string newName)
    {
        if (!CanModifySelected || SelectedEntry is null || string.IsNullOrWhiteSpace(newName))
        {
            return;
        }

        // The entry is captured before the await, so later selection changes do not alter which
        // item is renamed.
        var entry = SelectedEntry;
        // The new name stays in the entry's own directory. When GetDirectoryName returns null, for
        // a root-like path, the current folder is used instead.
        var targetPath = Path.Combine(Path.GetDirectoryName(entry.FullPath) ?? CurrentPath, newName.Trim());
        await ExecuteBusyAsync(async () =>
        {
            var result = await _captureClient.SendFileCommandAsync(new RemoteFileCommandPayload
            {
                Command = "rename_path",
                Path = entry.FullPath,
                TargetPath = targetPath
            }, CancellationToken.None).ConfigureAwait(true);
            EnsureSuccess(result);
            await NavigateToAsync(CurrentPath).ConfigureAwait(true);
        }).ConfigureAwait(true);
    }

    public async Task DeleteSelectedAsync()
    {
        if (!CanModifySelected || SelectedEntry is null)
        {
            return;
        }

        var entry = SelectedEntry;
        await ExecuteBusyAsync(async () =>
        {
            var result = await _captureClient.SendFileCommandAsync(new RemoteFileCommandPayload
            {
                Command = "delete_path",
                Path = entry.FullPath,
                Recursive = true
            }, CancellationToken.None).ConfigureAwait(true);
            EnsureSuccess(result);
            await NavigateToAsync(CurrentPath).ConfigureAwait(true);
        }).ConfigureAwait(true);
    }

    /// <summary>
    /// Writes the editor text back with the stored revision token. On success the returned token
    /// replaces the stored one, so the next save is checked against this version.
    /// </summary>
    public async Task SaveEditorAsync()
    {
        if (!IsEditorVisible || string.IsNullOrWhiteSpace(_editorPath))
        {
            return;
        }

        await ExecuteBusyAsync(async () =>
        {
            var result = await _captureClient.SendFileCommandAsync(new RemoteFileCommandPayload
            {
                Command = "write_text_file",
                Path = _editorPath,
                TextContent = EditorText,
                TextEncoding = EditorEncoding,
                ExpectedRevisionToken = _editorRevisionToken
            }, CancellationToken.None).ConfigureAwait(true);
            EnsureSuccess(result);
            _editorRevisionToken = result.RevisionToken;
            EditorEncoding = string.IsNullOrWhiteSpace(result.TextEncoding) ? EditorEncoding : result.TextEncoding;
            StatusText = $"Файл сохранён: {EditorFileName}";
            await NavigateToAsync(CurrentPath).ConfigureAwait(true);
        }).ConfigureAwait(true);
    }

    /// <summary>
    /// Clearing the path and token makes SaveEditorAsync do nothing until another file is opened.
    /// </summary>
    public void CloseEditor()
    {
        IsEditorVisible = false;
        EditorText = "";
        EditorFileName = "";
        _editorPath = "";
        _editorRevisionToken = "";
    }

    /// <summary>
    /// Uploads into the current folder; local paths that do not exist are silently skipped, and
    /// nothing happens if none remain.
    /// </summary>
    public async Task UploadFilesAsync(IReadOnlyList<string> localPaths, bool overwriteExisting)
    {
        if (string.IsNullOrWhiteSpace(CurrentPath) || localPaths.Count == 0)
        {
            return;
        }

        var validPaths = localPaths.Where(File.Exists).ToArray();
        if (validPaths.Length == 0)
        {
            return;
        }

        if (IsDisconnected)
        {
            return;
        }

        // A single BeginTransfer covers the whole batch; EndTransfer in the finally block balances
        // it.
        IsBusy = true;
        BeginTransfer();
        try
        {
            // At most three files upload at once; each file still sends its own chunks one at a
            // time.
            using var uploadSlots = new SemaphoreSlim(3, 3);
            // If any file fails after its retries, WhenAll rethrows once the others finish,
            // skipping the refresh and summary status below.
            await Task.WhenAll(validPaths.Select(async localPath =>
            {
                await uploadSlots.WaitAsync().ConfigureAwait(true);
                try
                {
                    await UploadSingleFileAsync(localPath, overwriteExisting).ConfigureAwait(true);
                }
                finally
                {
                    uploadSlots.Release();
                }
            })).ConfigureAwait(true);

            await NavigateToAsync(CurrentPath).ConfigureAwait(true);
            Dispatch(() => StatusText = validPaths.Length == 1
                ? $"Файл загружен: {Path.GetFileName(validPaths[0])}"
                : $"Загружено файлов: {validPaths.Length}");
        }
        finally
        {
            IsBusy = false;
            Dispatch(EndTransfer);
        }
    }

    /// <summary>
    /// Each attempt opens a new remote transfer starting at resumeOffset and registers its state
    /// under the returned TransferId until the attempt ends.
    /// </summary>
    private async Task UploadSingleFileAsync(string localPath, bool overwriteExisting)
    {
        var info = new FileInfo(localPath);
        var resumeOffset = 0L;
        // At most three attempts; the retry filter on the catch below decides whether a failed
        // attempt is repeated.
        for (var attempt = 0; attempt < 3; attempt++)
        {
            Dispatch(() => StatusText = resumeOffset > 0 ? $"Загрузка (возобновление): {info.Name}" : $"Загрузка: {info.Name}");
            var startResult = await _captureClient.SendFileCommandAsync(new RemoteFileCommandPayload
            {
                Command = "start_upload",
                TargetPath = Path.Combine(CurrentPath, info.Name),
                FileName = info.Name,
                FileSize = info.Length,
                Overwrite = overwriteExisting,
                ResumeOffset = resumeOffset
            }, CancellationToken.None).ConfigureAwait(true);
            EnsureSuccess(startResult);

            var upload = new UploadTransferState(info.Name, info.Length);
            _pendingUploads[startResult.TransferId] = upload;
            try
            {
                const int chunkSize = 256 * 1024;
                using var stream = new FileStream(localPath, FileMode.Open, FileAccess.Read, FileShare.Read);
                if (resumeOffset > 0)
                {
                    stream.Seek(resumeOffset, SeekOrigin.Begin);
                }

                // The read buffer is reused on every pass, so each chunk's bytes are copied into a
                // fresh array before being handed to the client.
                var buffer = new byte[chunkSize];
                long sent = resumeOffset;
                while (true)
                {
                    var read = await stream.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(true);
                    if (read <= 0)
                    {
                        break;
                    }

                    var chunk = new byte[read];
                    Buffer.BlockCopy(buffer, 0, chunk, 0, read);
                    // Offset carries the end position after this chunk, not its start. Example:
                    // 614,400 bytes in 262,144-byte chunks sends offsets 262,144, 524,288 and
                    // 614,400, and each ack must echo that same number.
                    sent += read;
                    Dispatch(() => SetTransferProgress($"Загрузка {info.Name}: {sent:n0} / {info.Length:n0} байт"));
                    // The ack source is created before sending, so an ack that arrives quickly
                    // still finds something to complete.
                    upload.PrepareChunkAck(sent);
                    await _captureClient.SendFileTransferChunkAsync(new RemoteFileTransferChunkPayload
                    {
                        TransferId = startResult.TransferId,
                        RequestId = startResult.RequestId,
                        Direction = "upload",
                        FileName = info.Name,
                        Offset = sent,
                        TotalBytes = info.Length,
                        Data = chunk,
                        IsFinal = false
                    }, CancellationToken.None).ConfigureAwait(true);
                    // Each chunk waits up to 60 seconds for its ack; a timeout throws
                    // TimeoutException, which goes through the same retry filter as any other
                    // failure.
                    var chunkAck = await upload.ChunkAck!.Task.WaitAsync(TimeSpan.FromSeconds(60)).ConfigureAwait(true);
                    if (!chunkAck.Ok || chunkAck.Offset != sent)
                    {
                        throw new InvalidOperationException(chunkAck.Message ?? "transfer_ack_mismatch");
                    }
                }

                // An empty final chunk with Offset equal to the file length marks the end; the
                // remote side's closing chunk completes upload.Completion through the chunk
                // handler.
                await _captureClient.SendFileTransferChunkAsync(new RemoteFileTransferChunkPayload
                {
                    TransferId = startResult.TransferId,
                    RequestId = startResult.RequestId,
                    Direction = "upload",
                    FileName = info.Name,
                    Offset = info.Length,
                    TotalBytes = info.Length,
                    Data = [],
                    IsFinal = true
                }, CancellationToken.None).ConfigureAwait(true);

                var result = await upload.Completion.Task.WaitAsync(TimeSpan.FromSeconds(90)).ConfigureAwait(true);
                if (!result.Ok)
                {
                    throw new InvalidOperationException(result.Message);
                }

                // The remote side must report the full length as both total and final offset, or
                // the upload counts as failed.
                if (result.TotalBytes != upload.TotalBytes || result.Offset != upload.TotalBytes)
                {
                    throw new InvalidOperationException("transfer_ack_mismatch");
                }

                break;
            }
            catch (Exception ex) when (attempt < 2 && upload.LastAckedOffset > resumeOffset && upload.LastAckedOffset < info.Length)
            {
                // A retry happens only when this attempt got past its starting offset and short of
                // the end, with attempts left. Example: a failure after an ack at 524,288 of
                // 614,400 restarts at 524,288; a failure before any new ack is rethrown.
                _logger.LogWarning(ex, "Upload failed for {FileName} at offset {Offset}, retrying", info.Name, upload.LastAckedOffset);
                resumeOffset = upload.LastAckedOffset;
            }
            finally
            {
                // Runs after every attempt, so acks for an abandoned transfer id find no state and
                // are ignored.
                _pendingUploads.TryRemove(startResult.TransferId, out _);
            }
        }
    }

    /// <summary>
    /// Downloads the selected file to localPath. Bytes are written by the chunk handler, while this
    /// method only starts the transfer and waits for it to complete.
    /// </summary>
    public async Task DownloadSelectedFileAsync(string localPath)
    {
        var selectedFile = SelectedEntry;
        if (selectedFile is null || selectedFile.IsDirectory)
        {
            return;
        }

        await ExecuteBusyAsync(async () =>
        {
            BeginTransfer();
            try
            {
                var resumeOffset = 0L;
                // Up to three attempts; an attempt that got partway resumes from the bytes already
                // on disk.
                for (var attempt = 0; attempt < 3; attempt++)
                {
                    StatusText = resumeOffset > 0
                    ? $"Скачивание (возобновление): {selectedFile.Name}"
                    : $"Скачивание: {selectedFile.Name}";
                    var startResult = await _captureClient.SendFileCommandAsync(new RemoteFileCommandPayload
                    {
                        Command = "start_download",
                        Path = selectedFile.FullPath,
                        ResumeOffset = resumeOffset
                    }, CancellationToken.None).ConfigureAwait(true);
                    EnsureSuccess(startResult);

                    var directoryPath = Path.GetDirectoryName(localPath);
                    if (!string.IsNullOrWhiteSpace(directoryPath))
                    {
                        Directory.CreateDirectory(directoryPath);
                    }

                    // The tracker opens the local file now, truncating it on a fresh start and
                    // seeking to the resume point otherwise, and must be registered before chunks
                    // for this id arrive.
                    var tracker = new DownloadTransferState(localPath, startResult.FileName, startResult.FileSize, resumeOffset);
                    _pendingDownloads[startResult.TransferId] = tracker;
                    try
                    {
                        Dispatch(() => SetTransferProgress($"Скачивание {startResult.FileName}: 0 / {startResult.FileSize:n0} байт"));
                        // The whole file has ten minutes; the chunk handler completes or faults
                        // this task.
                        await tracker.Completion.Task.WaitAsync(TimeSpan.FromMinutes(10)).ConfigureAwait(true);
                        StatusText = $"Скачивание завершено: {startResult.FileName}";
                        // Success leaves the whole busy action; the outer finally still ends the
                        // transfer.
                        return;
                    }
                    catch (Exception ex) when (attempt < 2 && tracker.BytesReceived > resumeOffset && tracker.BytesReceived < tracker.TotalBytes)
                    {
                        _logger.LogWarning(ex, "Download failed for {FileName} at offset {Offset}, retrying", startResult.FileName, tracker.BytesReceived);
                        // The chunk handler deletes the local file on a mismatch error, so after
                        // such a failure the file is gone and the retry starts from zero. After a
                        // timeout the partial file remains and the retry resumes at BytesReceived.
                        resumeOffset = File.Exists(tracker.LocalPath) ? tracker.BytesReceived : 0;
                    }
                    finally
                    {
                        _pendingDownloads.TryRemove(startResult.TransferId, out _);
                        // The stream is closed before the next attempt reopens the same file,
                        // since it was opened with FileShare.None.
                        tracker.DisposeStream();
                    }
                }
            }
            finally
            {
                Dispatch(EndTransfer);
            }
        }).ConfigureAwait(true);
    }

    /// <summary>
    /// Case-insensitive match against the currently listed entries only.
    /// </summary>
    public bool ContainsEntryNamed(string name) => Entries.Any(entry => string.Equals(entry.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Fails every pending transfer so awaiting code faults right away instead of waiting for a
    /// timeout. Setting IsDisconnected then blocks navigation, ShowDrives and ExecuteBusyAsync.
    /// </summary>
    public void MarkDisconnected(string? message = null)
    {
        Dispatch(() =>
        {
            var text = string.IsNullOrWhiteSpace(message) ? "Соединение с Screen View потеряно." : message.Trim();
            FailPendingTransfers(text);
            StatusText = text;
            IsDisconnected = true;
        });
    }

    public void ResetConnectionState()
    {
        Dispatch(() =>
        {
            IsDisconnected = false;
            ClearTransferProgress();
        });
    }

    /// <summary>
    /// Fire-and-forget; errors are caught inside ReleaseCoreAsync, so the discarded task cannot
    /// fault unobserved.
    /// </summary>
    public void Release()
    {
        _ = ReleaseCoreAsync();
    }

    private async Task ReleaseCoreAsync()
    {
        try
        {
            // ConfigureAwait(false) is fine here because nothing after the await touches UI state.
            await _captureClient.SendFileCommandAsync(new RemoteFileCommandPayload
            {
                Command = "release"
            }, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "File manager release failed.");
        }
    }

    /// <summary>
    /// Roots and quick-access entries are fetched one after the other; a failure in either throws
    /// from EnsureSuccess and leaves the collections as far as they got.
    /// </summary>
    private async Task LoadNavigationAsync()
    {
        var rootsResult = await _captureClient.SendFileCommandAsync(new RemoteFileCommandPayload
        {
            Command = "list_roots"
        }, CancellationToken.None).ConfigureAwait(true);
        EnsureSuccess(rootsResult);
        ApplyEntries(Roots, rootsResult.Entries);
        // An empty root list with a message from the remote side shows that message as the status.
        if (Roots.Count == 0 && !string.IsNullOrWhiteSpace(rootsResult.Message))
        {
            StatusText = rootsResult.Message;
        }

        if (SelectedRoot is not null)
        {
            // The previous selection is matched by path, case-insensitively, to the newly loaded
            // entry, or becomes null if that root is gone.
            SelectedRoot = Roots.FirstOrDefault(root => string.Equals(root.FullPath, SelectedRoot.FullPath, StringComparison.OrdinalIgnoreCase));
        }

        var quickResult = await _captureClient.SendFileCommandAsync(new RemoteFileCommandPayload
        {
            Command = "list_quick_access"
        }, CancellationToken.None).ConfigureAwait(true);
        EnsureSuccess(quickResult);
        ApplyEntries(QuickAccess, quickResult.Entries);
        if (QuickAccess.Count == 0 && !string.IsNullOrWhiteSpace(quickResult.Message))
        {
            StatusText = quickResult.Message;
        }
    }

    private void ApplyDirectoryResult(RemoteFileCommandResultPayload result, string? selectPath = null)
    {
        IsDriveListView = false;
        // With no parent reported, ParentPath takes the current path, which CanGoUp and
        // NavigateUpAsync read as the top of the folder tree.
        ParentPath = !string.IsNullOrWhiteSpace(result.ParentPath)
            ? result.ParentPath
            : result.CurrentPath ?? "";
        CurrentPath = result.CurrentPath ?? "";
        ApplyEntries(Entries, result.Entries);
        // Reselection compares full paths with AreSame, so a refresh keeps the same entry selected
        // if it still exists.
        SelectedEntry = string.IsNullOrWhiteSpace(selectPath)
            ? null
            : Entries.FirstOrDefault(entry => FileManagerPathRules.AreSame(entry.FullPath, selectPath));
    }

    private bool IsKnownRoot(string path) => Roots.Any(root => FileManagerPathRules.AreSame(root.FullPath, path));

    /// <summary>
    /// Highlights the root that contains the current folder, or none in the drive list.
    /// </summary>
    private void SyncRootSelection()
    {
        var selectedRoot = IsDriveListView
            ? null
            : Roots.FirstOrDefault(root => FileManagerPathRules.IsSameOrChild(CurrentPath, root.FullPath));
        // SetField would stay silent for the same object, so the change is raised directly to make
        // bound controls re-read the selection.
        if (ReferenceEquals(selectedRoot, _selectedRoot))
        {
            OnPropertyChanged(nameof(SelectedRoot));
            return;
        }

        SelectedRoot = selectedRoot;
    }

    /// <summary>
    /// Only upload acks are handled; TryCompleteChunkAck ignores an ack whose offset is not the one
    /// currently awaited.
    /// </summary>
    private void CaptureClientOnFileTransferAckReceived(RemoteFileTransferAckPayload ack)
    {
        if (ack is null || !string.Equals(ack.Direction, "upload", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        if (_pendingUploads.TryGetValue(ack.TransferId ?? "", out var upload))
        {
            upload.TryCompleteChunkAck(ack);
        }
    }

    /// <summary>
    /// Upload chunks here only carry the remote side's closing result; download chunks are checked,
    /// written to the local file and acknowledged.
    /// </summary>
    private void CaptureClientOnFileTransferChunkReceived(RemoteFileTransferChunkPayload chunk)
    {
        if (chunk is null)
        {
            return;
        }

        if (string.Equals(chunk.Direction, "upload", StringComparison.OrdinalIgnoreCase))
        {
            // A final chunk resolves the upload's Completion; any non-final upload chunk is
            // ignored.
            if (_pendingUploads.TryGetValue(chunk.TransferId ?? "", out var uploadTransfer) && chunk.IsFinal)
            {
                uploadTransfer.Completion.TrySetResult(chunk);
            }
            return;
        }

        if (!string.Equals(chunk.Direction, "download", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        if (!_pendingDownloads.TryGetValue(chunk.TransferId ?? "", out var transfer))
        {
            return;
        }

        try
        {
            if (chunk.TotalBytes != transfer.TotalBytes)
            {
                throw new InvalidOperationException("transfer_total_mismatch");
            }

            if (chunk.Data is { Length: > 0 })
            {
                // Like upload offsets, a download chunk's Offset is its end position. Example:
                // after 262,144 bytes, a 100,000-byte chunk must carry Offset 362,144. checked
                // makes an overflow throw and fail the transfer.
                var expectedOffset = checked(transfer.BytesReceived + chunk.Data.Length);
                if (chunk.Offset != expectedOffset)
                {
                    throw new InvalidOperationException("transfer_offset_mismatch");
                }

                transfer.Stream.Write(chunk.Data, 0, chunk.Data.Length);
                transfer.BytesReceived = expectedOffset;
                Dispatch(() => SetTransferProgress($"Скачивание {transfer.FileName}: {transfer.BytesReceived:n0} / {transfer.TotalBytes:n0} байт"));
                // Each written chunk is acknowledged with the new total without awaiting the send.
                _ = _captureClient.SendFileTransferAckAsync(new RemoteFileTransferAckPayload
                {
                    TransferId = chunk.TransferId ?? "",
                    RequestId = chunk.RequestId ?? "",
                    Direction = "download",
                    Offset = transfer.BytesReceived,
                    Ok = true
                }, CancellationToken.None);
            }

            if (!chunk.IsFinal)
            {
                return;
            }

            // The final chunk, which may carry no data, must report the same end offset that was
            // actually written.
            if (chunk.Offset != transfer.BytesReceived)
            {
                throw new InvalidOperationException("transfer_final_offset_mismatch");
            }

            if (chunk.Ok && transfer.BytesReceived != transfer.TotalBytes)
            {
                throw new InvalidOperationException("transfer_incomplete");
            }

            // The stream is closed before completing, so the waiting method and any retry find the
            // file released.
            transfer.DisposeStream();
            if (chunk.Ok)
            {
                transfer.Completion.TrySetResult(true);
            }
            else
            {
                // A final chunk reporting failure removes the partial file and fails the download
                // with the remote side's message.
                TryDeleteLocalFile(transfer.LocalPath);
                transfer.Completion.TrySetException(new InvalidOperationException(chunk.Message));
            }
        }
        catch (Exception ex)
        {
            // Any check or write error deletes the partial file and faults the waiting download,
            // which then decides about a retry.
            transfer.DisposeStream();
            TryDeleteLocalFile(transfer.LocalPath);
            transfer.Completion.TrySetException(ex);
        }
    }

    private void CaptureClientOnFatalErrorReceived(string message)
    {
        MarkDisconnected(message);
    }

    /// <summary>
    /// Skips the action entirely while disconnected and keeps IsBusy set for the whole action,
    /// including any navigation it awaits.
    /// </summary>
    private async Task ExecuteBusyAsync(Func<Task> action)
    {
        if (IsDisconnected)
        {
            return;
        }

        IsBusy = true;
        try
        {
            await action().ConfigureAwait(true);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Converts a failed result into an exception carrying user-facing text, so callers only handle
    /// the success path.
    /// </summary>
    private static void EnsureSuccess(RemoteFileCommandResultPayload result)
    {
        if (!result.Ok)
        {
            throw new InvalidOperationException(DescribeRemoteError(result.Message));
        }
    }

    /// <summary>
    /// Blank or missing codes give a generic message; a known code is translated; anything else is
    /// returned as it was received.
    /// </summary>
    private static string DescribeRemoteError(string? message)
    {
        var code = (message ?? "").Trim();
        if (code.Length == 0)
        {
            return "Удалённая файловая команда завершилась с ошибкой.";
        }

        return RemoteErrorMessages.TryGetValue(code, out var translated) ? translated : code;
    }

    /// <summary>
    /// Replaces the collection's contents in place so bindings keep the same instance; a null
    /// source leaves it empty.
    /// </summary>
    private static void ApplyEntries(ObservableCollection<RemoteFileEntryPayload> target, IReadOnlyCollection<RemoteFileEntryPayload>? source)
    {
        target.Clear();
        if (source is null)
        {
            return;
        }

        foreach (var entry in source)
        {
            target.Add(entry);
        }
    }

    /// <summary>
    /// Cleanup runs inside error paths, so any failure to delete is ignored rather than hiding the
    /// original error.
    /// </summary>
    private static void TryDeleteLocalFile(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Runs inline when there is no application dispatcher or the caller is already on the UI
    /// thread; otherwise it blocks until the UI thread has run the action.
    /// </summary>
    private static void Dispatch(Action action)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            action();
            return;
        }

        dispatcher.Invoke(action);
    }

    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    /// <summary>
    /// Returns whether the value changed, letting setters raise notifications for dependent
    /// properties only on a real change.
    /// </summary>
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

    /// <summary>
    /// Upload waits on both the current chunk ack and the final completion are faulted. Downloads
    /// also close their stream and lose their partial file. Both dictionaries are then cleared.
    /// </summary>
    private void FailPendingTransfers(string message)
    {
        foreach (var transfer in _pendingUploads.Values)
        {
            transfer.ChunkAck?.TrySetException(new InvalidOperationException(message));
            transfer.Completion.TrySetException(new InvalidOperationException(message));
        }

        _pendingUploads.Clear();

        foreach (var transfer in _pendingDownloads)
        {
            transfer.Value.DisposeStream();
            TryDeleteLocalFile(transfer.Value.LocalPath);
            transfer.Value.Completion.TrySetException(new InvalidOperationException(message));
        }

        _pendingDownloads.Clear();
        // This also resets the transfer count to zero, so later EndTransfer calls from the faulted
        // operations cannot make it negative.
        ClearTransferProgress();
    }

    /// <summary>
    /// The first active transfer turns IsTransferring on; nested starts only increase the count.
    /// </summary>
    private void BeginTransfer()
    {
        _activeTransfers++;
        if (_isTransferInProgress)
        {
            return;
        }

        _isTransferInProgress = true;
        OnPropertyChanged(nameof(IsTransferring));
    }

    /// <summary>
    /// Example: with two downloads active, the first EndTransfer leaves the count at 1 and the
    /// progress text stays; the second clears it.
    /// </summary>
    private void EndTransfer()
    {
        if (_activeTransfers > 0)
        {
            _activeTransfers--;
        }

        if (_activeTransfers > 0)
        {
            return;
        }

        ClearTransferProgress();
    }

    private void SetTransferProgress(string text) => TransferStatusText = text;

    private void ClearTransferProgress()
    {
        _activeTransfers = 0;
        TransferStatusText = "";
        if (!_isTransferInProgress)
        {
            return;
        }

        _isTransferInProgress = false;
        OnPropertyChanged(nameof(IsTransferring));
    }

    /// <summary>
    /// Per-attempt upload state: the final result from the remote side plus one ack source that is
    /// replaced for every chunk.
    /// </summary>
    private sealed class UploadTransferState
    {
        public UploadTransferState(string fileName, long totalBytes)
        {
            FileName = fileName;
            TotalBytes = totalBytes;
            Completion = new TaskCompletionSource<RemoteFileTransferChunkPayload>(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        public string FileName { get; }
        public long TotalBytes { get; }
        public TaskCompletionSource<RemoteFileTransferChunkPayload> Completion { get; }
        public TaskCompletionSource<RemoteFileTransferAckPayload>? ChunkAck { get; private set; }
        /// <summary>
        /// Replaces the previous chunk's source, so only an ack for the newest chunk can complete a
        /// wait.
        /// </summary>
        public void PrepareChunkAck(long expectedOffset)
        {
            ChunkAck = new TaskCompletionSource<RemoteFileTransferAckPayload>(TaskCreationOptions.RunContinuationsAsynchronously);
            ExpectedChunkOffset = expectedOffset;
        }

        public long ExpectedChunkOffset { get; private set; }
        /// <summary>
        /// Highest offset confirmed by a matching ack; the retry logic resumes from it.
        /// </summary>
        public long LastAckedOffset { get; private set; }

        public void TryCompleteChunkAck(RemoteFileTransferAckPayload ack)
        {
            if (ChunkAck is null || ack.Offset != ExpectedChunkOffset)
            {
                return;
            }

            LastAckedOffset = ack.Offset;
            ChunkAck.TrySetResult(ack);
        }
    }

    /// <summary>
    /// Per-attempt download state owning the open local file; BytesReceived starts at the resume
    /// offset and counts the absolute position in the file.
    /// </summary>
    private sealed class DownloadTransferState
    {
        public DownloadTransferState(string localPath, string fileName, long totalBytes, long resumeOffset = 0)
        {
            LocalPath = localPath;
            FileName = fileName;
            TotalBytes = totalBytes;
            BytesReceived = resumeOffset;
            // OpenOrCreate keeps bytes already written when resuming, while Create truncates for a
            // fresh start; FileShare.None blocks other writers while the transfer runs.
            Stream = new FileStream(localPath, resumeOffset > 0 ? FileMode.OpenOrCreate : FileMode.Create, FileAccess.Write, FileShare.None);
            if (resumeOffset > 0)
            {
                Stream.Seek(resumeOffset, SeekOrigin.Begin);
            }
            Completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        public string LocalPath { get; }
        public string FileName { get; }
        public long TotalBytes { get; }
        public long BytesReceived { get; set; }
        public FileStream Stream { get; }
        public TaskCompletionSource<bool> Completion { get; }

        /// <summary>
        /// Called from several paths, sometimes more than once for the same transfer, so errors
        /// while closing are ignored.
        /// </summary>
        public void DisposeStream()
        {
            try
            {
                Stream.Dispose();
            }
            catch
            {
            }
        }
    }
}
