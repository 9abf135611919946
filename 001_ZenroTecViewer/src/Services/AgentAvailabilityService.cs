/*
 * Answers whether a remote agent is online, and whether a viewer may connect to it, by querying
 * two HTTPS endpoints with the agent id, token and connection id. Availability results go into an
 * LRU cache keyed per connection and shared by every instance built through the public
 * constructor. Concurrent lookups for the same key share a single in-flight request. A fresh
 * cached entry is returned directly; otherwise a fetch runs, and if it fails an older entry within
 * a longer fallback window is reused or an unknown snapshot is returned. Preflight checks are not
 * cached and map any failure except caller cancellation to a blocked result.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ZenroTec.Protocol;
using Microsoft.Extensions.Logging;

namespace ZenroTec.Viewer.Services;

public sealed class AgentAvailabilityService
{
    /// <summary>
    /// Maximum number of connection keys kept in the shared cache before the least recently used
    /// one is evicted.
    /// </summary>
    private const int DefaultCacheCapacity = 512;
    private static readonly HttpClient StatusClient = CreateClient();
    /// <summary>
    /// Static, so availability recorded or fetched by one instance is visible to every other
    /// instance created with the public constructor.
    /// </summary>
    private static readonly AvailabilityCache SharedCache = new(DefaultCacheCapacity);
    private readonly ILogger<AgentAvailabilityService> _logger;
    private readonly HttpClient _statusClient;
    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// How old a cached snapshot may be and still be returned without a request (5 seconds from the
    /// public constructor).
    /// </summary>
    private readonly TimeSpan _cacheTtl;
    /// <summary>
    /// Longer window (30 seconds by default) within which a cached snapshot is still reused after a
    /// failed fetch, instead of reporting an unknown state.
    /// </summary>
    private readonly TimeSpan _failureFallbackTtl;
    /// <summary>
    /// Bounds each resolve request through its own token, independent of any caller's cancellation.
    /// </summary>
    private readonly TimeSpan _requestTimeout;
    private readonly AvailabilityCache _cache;
    /// <summary>
    /// One pending fetch per cache key; Lazy with ExecutionAndPublication makes racing callers that
    /// reach the same key start the request only once.
    /// </summary>
    private readonly ConcurrentDictionary<string, Lazy<Task<AgentAvailabilitySnapshot>>> _inFlight =
        new(StringComparer.Ordinal);

    public AgentAvailabilityService(ILogger<AgentAvailabilityService> logger)
        : this(logger, StatusClient, TimeProvider.System, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(5), SharedCache)
    {
    }

    private AgentAvailabilityService(
        ILogger<AgentAvailabilityService> logger,
        HttpClient statusClient,
        TimeProvider timeProvider,
        TimeSpan cacheTtl,
        TimeSpan failureFallbackTtl,
        TimeSpan requestTimeout,
        AvailabilityCache cache)
    {
        _logger = logger;
        _statusClient = statusClient;
        _timeProvider = timeProvider;
        _cacheTtl = cacheTtl;
        _failureFallbackTtl = failureFallbackTtl;
        _requestTimeout = requestTimeout;
        _cache = cache;
    }

    /// <summary>
    /// An unknown state (IsOnline null) counts as offline here, so only a confirmed online result
    /// yields true.
    /// </summary>
    public async Task<bool> IsAgentOnlineAsync(
        ViewerConnectionParams connection,
        CancellationToken cancellationToken)
    {
        var snapshot = await GetAvailabilityAsync(connection, cancellationToken).ConfigureAwait(false);
        return snapshot.IsOnline == true;
    }

    /// <summary>
    /// Stores a status learned elsewhere, stamped with the current time so it counts as fresh for
    /// the cache TTL. Incomplete connection values are ignored without error.
    /// </summary>
    public void RecordAvailability(
        ViewerConnectionParams connection,
        bool? isOnline,
        DateTimeOffset? lastOnlineUtc = null)
    {
        ArgumentNullException.ThrowIfNull(connection);
        if (!HasRequiredConnectionValues(connection))
        {
            return;
        }

        var cacheKey = BuildCacheKey(connection);
        _cache.Set(cacheKey, CreateSnapshot(isOnline, lastOnlineUtc));
    }

    /// <summary>
    /// forceRefresh skips only the fresh-cache check; it still joins a request already in flight
    /// for the key and still falls back to older cached data on failure.
    /// </summary>
    public async Task<AgentAvailabilitySnapshot> GetAvailabilityAsync(
        ViewerConnectionParams connection,
        CancellationToken cancellationToken,
        bool forceRefresh = false)
    {
        ArgumentNullException.ThrowIfNull(connection);
        cancellationToken.ThrowIfCancellationRequested();
        if (!HasRequiredConnectionValues(connection))
        {
            // Missing agent id, token or connection id gives an unknown snapshot without touching
            // the cache or the network.
            return CreateSnapshot(null, lastOnlineUtc: null);
        }

        var cacheKey = BuildCacheKey(connection);
        if (!forceRefresh && TryGetCachedSnapshot(cacheKey, _cacheTtl, out var cached))
        {
            return cached;
        }

        var lazy = _inFlight.GetOrAdd(
            cacheKey,
            _ => new Lazy<Task<AgentAvailabilitySnapshot>>(
                () => FetchAvailabilityAsync(connection, cacheKey),
                LazyThreadSafetyMode.ExecutionAndPublication));

        // Every caller attaches this cleanup, but removing by key and value pair deletes the entry
        // only while it still holds this same Lazy, so a newer request added later is left in
        // place. Once the fetch completes, the next cache miss starts a new request.
        _ = lazy.Value.ContinueWith(
            _ => _inFlight.TryRemove(new KeyValuePair<string, Lazy<Task<AgentAvailabilitySnapshot>>>(cacheKey, lazy)),
            CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);

        // WaitAsync lets this caller stop waiting on cancellation while the shared fetch keeps
        // running for other waiters and still fills the cache.
        return await lazy.Value.WaitAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Unlike availability, the preflight result is neither cached nor shared, and the caller's
    /// token goes straight to the request.
    /// </summary>
    public async Task<ViewerConnectionPreflight> CheckPreflightAsync(
        ViewerConnectionParams connection,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);
        if (!HasRequiredConnectionValues(connection))
        {
            return ViewerConnectionPreflight.Blocked("unauthorized", "Некорректные параметры подключения.");
        }

        try
        {
            var uri = BuildApiUri(
                "/api/direct/preflight",
                connection.TargetAgentId.Trim(),
                connection.Token.Trim(),
                connection.ConnectionId.Trim());
            using var response = await _statusClient.GetAsync(uri, cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning(
                    "Viewer preflight failed with HTTP {StatusCode}. agentId={AgentId}",
                    (int)response.StatusCode,
                    connection.TargetAgentId);
                return ViewerConnectionPreflight.Blocked(null, "Не удалось проверить возможность подключения.");
            }

            await using var responseStream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            var admission = await JsonSerializer.DeserializeAsync<DirectConnectAdmissionResponse>(
                    responseStream,
                    ProtocolJson.Options,
                    cancellationToken)
                .ConfigureAwait(false);
            // The deserialized body can be null if the response JSON is the literal null; it is
            // passed on as is.
            var result = ViewerConnectionPreflight.FromAdmissionResponse(admission);
            if (!result.CanConnect)
            {
                _logger.LogInformation(
                    "Viewer preflight blocked: agentId={AgentId}, code={Code}, message={Message}",
                    connection.TargetAgentId,
                    result.ErrorCode ?? "<none>",
                    result.UserMessage);
            }

            return result;
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Cancellation while the caller's token is not signalled comes from the client's own
            // timeout, so it is reported as a failed check rather than rethrown.
            _logger.LogWarning(
                "Viewer preflight timed out. agentId={AgentId}",
                connection.TargetAgentId);
            return ViewerConnectionPreflight.Blocked(null, "Не удалось проверить возможность подключения.");
        }
        catch (OperationCanceledException)
        {
            // Cancellation requested by the caller propagates to the caller.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(
                ex,
                "Viewer preflight failed. agentId={AgentId}",
                connection.TargetAgentId);
            return ViewerConnectionPreflight.Blocked(null, "Не удалось проверить возможность подключения.");
        }
    }

    /// <summary>
    /// Counts entries in whichever cache this instance uses, which is the shared one for the public
    /// constructor.
    /// </summary>
    internal int CachedEntryCount => _cache.Count;

    internal static string BuildCacheKeyForTests(ViewerConnectionParams connection)
    {
        return BuildCacheKey(connection);
    }

    /// <summary>
    /// Only a successfully parsed response stores a new snapshot; every failure path returns
    /// fallback data without writing the cache, so a failure never refreshes CheckedUtc.
    /// </summary>
    private async Task<AgentAvailabilitySnapshot> FetchAvailabilityAsync(
        ViewerConnectionParams connection,
        string cacheKey)
    {
        try
        {
            // Uses its own timeout source instead of a caller's token because the request is
            // shared by several waiters, so one caller cancelling does not abort it for the
            // others.
            using var timeoutCts = new CancellationTokenSource(_requestTimeout);
            var timeoutToken = timeoutCts.Token;
            var uri = BuildApiUri(
                "/api/direct/resolve",
                connection.TargetAgentId.Trim(),
                connection.Token.Trim(),
                connection.ConnectionId.Trim());
            using var response = await _statusClient.GetAsync(uri, timeoutToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning(
                    "Viewer agent status check failed with HTTP {StatusCode}. agentId={AgentId}",
                    (int)response.StatusCode,
                    connection.TargetAgentId);
                return GetFallbackSnapshot(cacheKey);
            }

            await using var responseStream = await response.Content.ReadAsStreamAsync(timeoutToken).ConfigureAwait(false);
            var resolve = await JsonSerializer.DeserializeAsync<DirectConnectResolveResponse>(
                    responseStream,
                    ProtocolJson.Options,
                    timeoutToken)
                .ConfigureAwait(false);
            if (resolve is null)
            {
                return GetFallbackSnapshot(cacheKey);
            }

            // Ok true is stamped with the current time as the last-online time; false or null is
            // taken as offline with the server's OfflineSinceUtc, which may itself be null.
            var snapshot = resolve.Ok == true
                ? CreateSnapshot(true, _timeProvider.GetUtcNow())
                : CreateSnapshot(false, resolve.OfflineSinceUtc);
            _cache.Set(cacheKey, snapshot);
            return snapshot;
        }
        catch (OperationCanceledException)
        {
            _logger.LogWarning(
                "Viewer agent status check timed out. agentId={AgentId}",
                connection.TargetAgentId);
            // Covers both this timeout token and the HttpClient Timeout.
            return GetFallbackSnapshot(cacheKey);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(
                ex,
                "Viewer agent status check failed. agentId={AgentId}",
                connection.TargetAgentId);
            return GetFallbackSnapshot(cacheKey);
        }
    }

    /// <summary>
    /// Example with defaults: a snapshot checked at T is too old for the 5-second TTL at T+10, so a
    /// fetch runs; if it fails, the entry is reused because 10 s is within 30 s. At T+40 the result
    /// is an unknown snapshot instead.
    /// </summary>
    private AgentAvailabilitySnapshot GetFallbackSnapshot(string cacheKey)
    {
        return TryGetCachedSnapshot(cacheKey, _failureFallbackTtl, out var cached)
            ? cached
            : CreateSnapshot(null, lastOnlineUtc: null);
    }

    private bool TryGetCachedSnapshot(
        string cacheKey,
        TimeSpan maxAge,
        out AgentAvailabilitySnapshot snapshot)
    {
        // The lookup marks the key as recently used even when the entry then turns out too old.
        if (_cache.TryGet(cacheKey, out snapshot) &&
            _timeProvider.GetUtcNow() - snapshot.CheckedUtc <= maxAge)
        {
            return true;
        }

        snapshot = null!;
        return false;
    }

    private AgentAvailabilitySnapshot CreateSnapshot(bool? isOnline, DateTimeOffset? lastOnlineUtc)
    {
        return new AgentAvailabilitySnapshot(isOnline, lastOnlineUtc, _timeProvider.GetUtcNow());
    }

    private static bool HasRequiredConnectionValues(ViewerConnectionParams connection)
    {
        return !string.IsNullOrWhiteSpace(connection.TargetAgentId) &&
            !string.IsNullOrWhiteSpace(connection.Token) &&
            !string.IsNullOrWhiteSpace(connection.ConnectionId);
    }

    /// <summary>
    /// Joins trimmed agent id, trimmed connection id and the uppercase hex SHA-256 of the trimmed
    /// token with '|'; agent ' a1 ' and connection 'c1' give 'a1|c1|' plus 64 hex digits.
    /// Whitespace differences therefore map to the same entry, and the raw token is not part of the
    /// key.
    /// </summary>
    private static string BuildCacheKey(ViewerConnectionParams connection)
    {
        var tokenHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(connection.Token?.Trim() ?? "")));
        return string.Join(
            "|",
            connection.TargetAgentId?.Trim() ?? "",
            connection.ConnectionId?.Trim() ?? "",
            tokenHash);
    }

    /// <summary>
    /// EscapeDataString keeps characters such as '&amp;' or '=' inside a value from splitting the
    /// query string.
    /// </summary>
    private static Uri BuildApiUri(string path, string targetAgentId, string token, string connectionId)
    {
        var builder = new UriBuilder(Uri.UriSchemeHttps, "control.example", 443, path)
        {
            Query = string.Join(
                "&",
                "targetAgentId=" + Uri.EscapeDataString(targetAgentId),
                "token=" + Uri.EscapeDataString(token),
                "connectionId=" + Uri.EscapeDataString(connectionId))
        };
        return builder.Uri;
    }

    private static HttpClient CreateClient()
    {
        // PooledConnectionLifetime retires pooled connections after five minutes, so this
        // long-lived static client opens new ones and picks up DNS changes.
        var client = new HttpClient(new SocketsHttpHandler { PooledConnectionLifetime = TimeSpan.FromMinutes(5) });
        // This 5-second timeout applies to every request sent through the client, including
        // preflight, in addition to any token passed.
        client.Timeout = TimeSpan.FromSeconds(5);
        return client;
    }

    /// <summary>
    /// LRU map: a dictionary for lookup plus a linked list ordered from least recently used at the
    /// front to most recently used at the back. Each item keeps its own list node so moves need no
    /// search, and every access goes through one lock.
    /// </summary>
    private sealed class AvailabilityCache
    {
        private readonly int _capacity;
        private readonly Dictionary<string, CacheItem> _items = new(StringComparer.Ordinal);
        private readonly LinkedList<string> _usage = new();
        private readonly object _gate = new();

        public AvailabilityCache(int capacity)
        {
            // A capacity below 1 is raised to 1.
            _capacity = Math.Max(1, capacity);
        }

        public int Count
        {
            get
            {
                lock (_gate)
                {
                    return _items.Count;
                }
            }
        }

        public bool TryGet(string key, out AgentAvailabilitySnapshot snapshot)
        {
            lock (_gate)
            {
                if (!_items.TryGetValue(key, out var item))
                {
                    snapshot = null!;
                    return false;
                }

                _usage.Remove(item.Node);
                _usage.AddLast(item.Node);
                snapshot = item.Snapshot;
                return true;
            }
        }

        /// <summary>
        /// Example with capacity 2: set A, set B, get A, set C leaves the order B, A, C, so B is
        /// evicted and A and C remain.
        /// </summary>
        public void Set(string key, AgentAvailabilitySnapshot snapshot)
        {
            lock (_gate)
            {
                if (_items.TryGetValue(key, out var existing))
                {
                    // Overwriting an existing key leaves the count unchanged, so no eviction is
                    // needed.
                    existing.Snapshot = snapshot;
                    _usage.Remove(existing.Node);
                    _usage.AddLast(existing.Node);
                    return;
                }

                var node = _usage.AddLast(key);
                _items[key] = new CacheItem(snapshot, node);
                while (_items.Count > _capacity)
                {
                    var oldest = _usage.First;
                    if (oldest is null)
                    {
                        break;
                    }

                    _usage.RemoveFirst();
                    _items.Remove(oldest.Value);
                }
            }
        }

        private sealed class CacheItem
        {
            public CacheItem(AgentAvailabilitySnapshot snapshot, LinkedListNode<string> node)
            {
                Snapshot = snapshot;
                Node = node;
            }

            public AgentAvailabilitySnapshot Snapshot { get; set; }

            public LinkedListNode<string> Node { get; }
        }
    }
}

/// <summary>
/// IsOnline null means unknown; CheckedUtc is when the snapshot was made and drives every cache-age
/// check.
/// </summary>
public sealed record AgentAvailabilitySnapshot(
    bool? IsOnline,
    DateTimeOffset? LastOnlineUtc,
    DateTimeOffset CheckedUtc);
