using Microsoft.Extensions.Logging;

namespace ZenroTec.Viewer.Services;

/// <summary>
/// Проводит обычное standalone-соединение через ту же транспортную логику capture, но наружу
/// отдаёт только готовность PTY. Захват экрана и видеомодули при этом не запускаются.
/// </summary>
internal sealed class TerminalSessionController : IViewerSessionController, IDisposable
{
    private readonly CaptureClientService _client;
    private readonly ViewerConnectionParams _connection;
    private readonly ILogger _logger;
    private readonly CancellationTokenSource _lifetime = new();
    private readonly TaskCompletionSource<bool> _readySource = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly object _shutdownLock = new();
    private int _started;
    private volatile bool _connected;
    private volatile bool _transportConnected;
    private Task? _shutdownTask;

    public TerminalSessionController(
        CaptureClientService client,
        ViewerConnectionParams connection,
        ILogger logger)
    {
        _client = client;
        _connection = connection;
        _logger = logger;
    }

    public bool IsConnected => _connected;
    public Task Ready => _readySource.Task;
    public string? LastError { get; private set; }

    public void StartAutoConnect()
    {
        // Only the first call starts the connection. Later calls do nothing.
        if (Interlocked.Exchange(ref _started, 1) != 0)
            return;
        _ = ConnectAndOpenAsync();
    }

    private async Task ConnectAndOpenAsync()
    {
        try
        {
            // Set only after the transport is up, so shutdown knows whether a terminal close is
            // needed.
            await _client.ConnectAsync(_connection, "terminal_standalone", _lifetime.Token).ConfigureAwait(false);
            _transportConnected = true;
            await _client.OpenTerminalSessionAsync(_connection, _lifetime.Token).ConfigureAwait(false);
            _connected = true;
        }
        catch (Exception ex)
        {
            // A cancel triggered by our own shutdown is not reported as an error, so LastError
            // stays null.
            if (ex is not OperationCanceledException || !_lifetime.IsCancellationRequested)
            {
                LastError = TunnelService.GetUserFacingMessage(ex);
                _logger.LogWarning(ex, "Terminal standalone session failed");
            }
            _connected = false;
            // Cleanup errors are ignored so that Ready still completes below.
            try { await _client.DisconnectAsync("terminal_start_failed").ConfigureAwait(false); }
            catch { }
            _transportConnected = false;
        }
        finally
        {
            // Ready always completes, with true only when no error was recorded. Shutdown awaits
            // it.
            _readySource.TrySetResult(LastError is null);
        }
    }

    public Task PrepareForShutdownAsync()
    {
        // Shutdown runs once; every caller gets the same task.
        lock (_shutdownLock)
            return _shutdownTask ??= PrepareForShutdownCoreAsync();
    }

    private async Task PrepareForShutdownCoreAsync()
    {
        try
        {
            // Если идёт подключение — не ждём его завершения. Отменяем попытку
            // и (или) уже открытый PTY; в закрытии ниже используется CancellationToken.None.
            if (!_readySource.Task.IsCompleted)
            {
                _lifetime.Cancel();
                // Если подключение ещё не запускалось, запрещаем его запуск и сами завершаем Ready.
                if (Interlocked.Exchange(ref _started, 1) == 0)
                    _readySource.TrySetResult(false);
            }

            // Waits for the attempt to unwind so _transportConnected no longer changes.
            await _readySource.Task.ConfigureAwait(false);
            if (_transportConnected)
            {
                try { await _client.CloseTerminalAsync(CancellationToken.None).ConfigureAwait(false); }
                catch { }
            }
            // Требование владельца standalone-окна закрывать PTY немедленно. Отменяем ещё раз на
            // случай, если процесс был запущен, но не дошёл до входа внутрь CaptureClientService.
            _lifetime.Cancel();
            try
            {
                await _client.DisconnectAsync("application_shutdown").ConfigureAwait(false);
            }
            catch
            {
            }
        }
        finally
        {
            _connected = false;
            _transportConnected = false;
        }
    }

    public void Dispose()
    {
        // A second Dispose finds the source disposed. Cancel then throws, which is caught so
        // Dispose can repeat.
        try { _lifetime.Cancel(); } catch (ObjectDisposedException) { }
        _lifetime.Dispose();
    }
}
