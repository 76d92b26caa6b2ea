/*
 * Owns the lifetime of the named-pipe server that passes sessions to McpProtocolServer, driven by
 * settings loaded or saved through McpSettingsStore. InitializeAsync, ApplySettingsAsync,
 * StopAsync and DisposeAsync all run under one semaphore, so starts and stops never overlap, and
 * the first three raise StateChanged after releasing it. Settings and the last error are read
 * without locking through volatile reads, while the activity log has its own lock and is capped at
 * MaxActivityEntries, newest first. TestLocalConnectionAsync connects as an ordinary client and
 * runs an initialize, initialized and ping exchange. BuildClientConfigJson produces the mcpServers
 * JSON a client program uses to launch the executable.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using PrintSplitter.Application.Mcp;
using PrintSplitter.Domain.Localization;
using PrintSplitter.Infrastructure.Mcp;

namespace PrintSplitter.App.Services;

/// <summary>
/// ProtocolVersion is set once initialize has succeeded, even when the later ping fails.
/// </summary>
public sealed record McpPipeTestResult(bool Succeeded, string? ProtocolVersion, string? ErrorMessage);

public sealed class McpHostService : IMcpActivityRecorder, IAsyncDisposable
{
    public const int MaxActivityEntries = 50;

    /// <summary>
    /// Used only by BuildClientConfigJson, which emits indented text.
    /// </summary>
    private static readonly JsonSerializerOptions ConfigJsonOptions = new()
    {
        WriteIndented = true,
    };

    /// <summary>
    /// A SemaphoreSlim rather than a lock statement, because the guarded start and stop work
    /// awaits.
    /// </summary>
    private readonly SemaphoreSlim _lifecycleLock = new(1, 1);
    /// <summary>
    /// Guards only _recentActivity, so Record never waits behind a slow start or stop.
    /// </summary>
    private readonly object _activityLock = new();
    private readonly LinkedList<McpActivityEntry> _recentActivity = new();
    private readonly string _dataRoot;
    private readonly McpSettingsStore _settingsStore;
    private readonly McpProtocolServer _protocolServer;
    /// <summary>
    /// Null whenever the server is stopped; it is set only under _lifecycleLock and taken out
    /// atomically by StopPipeServerCoreAsync.
    /// </summary>
    private McpNamedPipeServer? _pipeServer;
    /// <summary>
    /// Holds defaults until InitializeAsync loads the stored settings.
    /// </summary>
    private McpSettings _currentSettings = McpSettings.Default;
    private string? _lastError;
    /// <summary>
    /// Goes from 0 to 1 once, through Interlocked.Exchange in DisposeAsync.
    /// </summary>
    private int _disposed;

    public McpHostService(
        string dataRoot,
        McpProtocolServer protocolServer,
        McpSettingsStore? settingsStore = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataRoot);
        ArgumentNullException.ThrowIfNull(protocolServer);
        // Normalized once, so the pipe name and the default settings store both receive the full
        // path.
        _dataRoot = Path.GetFullPath(dataRoot);
        _protocolServer = protocolServer;
        _settingsStore = settingsStore ?? new McpSettingsStore(_dataRoot);
        PipeName = McpPipeName.GetPipeName(_dataRoot);
    }

    public string PipeName { get; }
    public string DataRoot => _dataRoot;
    public McpSettings CurrentSettings => Volatile.Read(ref _currentSettings);
    /// <summary>
    /// False before the first start and after any stop, because _pipeServer is null then.
    /// </summary>
    public bool IsRunning => _pipeServer?.IsRunning == true;
    public string? LastError => Volatile.Read(ref _lastError);

    public event Action? StateChanged;
    public event Action<McpActivityEntry>? ActivityRecorded;

    /// <summary>
    /// Returns a snapshot array, newest first, that callers can enumerate while Record keeps
    /// adding.
    /// </summary>
    public IReadOnlyList<McpActivityEntry> GetRecentActivity()
    {
        lock (_activityLock)
            return _recentActivity.ToArray();
    }

    /// <summary>
    /// Blank client or tool names become fixed placeholders and a null summary becomes empty;
    /// ActivityRecorded runs on the caller's thread.
    /// </summary>
    public void Record(string clientName, string toolName, bool succeeded, string summary)
    {
        var entry = new McpActivityEntry(
            DateTimeOffset.UtcNow,
            string.IsNullOrWhiteSpace(clientName) ? "unknown-mcp-client" : clientName.Trim(),
            string.IsNullOrWhiteSpace(toolName) ? "unknown" : toolName.Trim(),
            succeeded,
            summary ?? string.Empty);
        lock (_activityLock)
        {
            // The newest entry goes to the front, so with the cap at 50 the 51st call evicts the
            // oldest entry from the back.
            _recentActivity.AddFirst(entry);
            while (_recentActivity.Count > MaxActivityEntries)
                _recentActivity.RemoveLast();
        }

        // Raised after the lock is released, so handlers never run while holding _activityLock.
        ActivityRecorded?.Invoke(entry);
    }

    public async Task<McpSettings> InitializeAsync(CancellationToken ct = default)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        await _lifecycleLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            McpSettings settings;
            try
            {
                settings = await _settingsStore.LoadAsync(ct).ConfigureAwait(false);
                Volatile.Write(ref _lastError, null);
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
            {
                settings = McpSettings.Default;
                Volatile.Write(ref _lastError, ex.Message);
            }

            Volatile.Write(ref _currentSettings, settings);
            // A failure to start the server still propagates, after the reconcile step has set
            // LastError.
            await ReconcilePipeServerCoreAsync(settings.Enabled).ConfigureAwait(false);
            return settings;
        }
        finally
        {
            _lifecycleLock.Release();
            // Raised even on failure and only after release, so a handler that starts another
            // lifecycle call does not wait on itself.
            StateChanged?.Invoke();
        }
    }

    /// <summary>
    /// Validates before taking the lock, then saves before adopting the settings, so a failed save
    /// leaves the current settings and server unchanged.
    /// </summary>
    public async Task ApplySettingsAsync(McpSettings settings, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        McpSettingsStore.Validate(settings);

        await _lifecycleLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await _settingsStore.SaveAsync(settings, ct).ConfigureAwait(false);
            Volatile.Write(ref _currentSettings, settings);
            Volatile.Write(ref _lastError, null);
            await ReconcilePipeServerCoreAsync(settings.Enabled).ConfigureAwait(false);
        }
        finally
        {
            _lifecycleLock.Release();
            StateChanged?.Invoke();
        }
    }

    /// <summary>
    /// Returns at once after disposal; it stops the server but keeps the settings, so a later
    /// ApplySettingsAsync or InitializeAsync can start it again.
    /// </summary>
    public async Task StopAsync()
    {
        if (Volatile.Read(ref _disposed) != 0)
            return;

        await _lifecycleLock.WaitAsync().ConfigureAwait(false);
        try
        {
            await StopPipeServerCoreAsync().ConfigureAwait(false);
        }
        finally
        {
            _lifecycleLock.Release();
            StateChanged?.Invoke();
        }
    }

    /// <summary>
    /// Runs a full client exchange against this process's own pipe, without taking _lifecycleLock:
    /// initialize with id 1, the initialized notification, then ping with id 2.
    /// </summary>
    public async Task<McpPipeTestResult> TestLocalConnectionAsync(CancellationToken ct = default)
    {
        if (!IsRunning)
            return new McpPipeTestResult(false, null, SR.Get("Mcp.Error.Disabled"));

        try
        {
            await using var client = new McpNamedPipeClient(PipeName);
            // Gives up after three seconds if no connection is accepted.
            await client.ConnectAsync(TimeSpan.FromSeconds(3), ct).ConfigureAwait(false);

            var initializeRequest = new JsonObject
            {
                ["jsonrpc"] = "2.0",
                ["id"] = 1,
                ["method"] = "initialize",
                ["params"] = new JsonObject
                {
                    ["protocolVersion"] = McpProtocolServer.PrimaryProtocolVersion,
                    ["capabilities"] = new JsonObject(),
                    ["clientInfo"] = new JsonObject
                    {
                        ["name"] = "printsplitter-settings-test",
                        ["version"] = typeof(McpHostService).Assembly.GetName().Version?.ToString(3) ?? "1.4.0",
                    },
                },
            };
            await client.SendMessageAsync(initializeRequest.ToJsonString(), ct).ConfigureAwait(false);
            var initializeResponse = await client.ReadMessageAsync(ct).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(initializeResponse))
                return new McpPipeTestResult(false, null, "No initialize response received from local MCP pipe.");

            // A reply that is not a JSON object leaves root null and falls into the
            // invalid-response branch; malformed JSON throws JsonException, which the catch below
            // handles.
            var root = JsonNode.Parse(initializeResponse) as JsonObject;
            var protocolVersion = root?["result"]?["protocolVersion"]?.GetValue<string>();
            if (string.IsNullOrWhiteSpace(protocolVersion))
            {
                var initError = root?["error"]?["message"]?.GetValue<string>() ?? "Invalid initialize response.";
                return new McpPipeTestResult(false, null, initError);
            }

            var initializedNotification = new JsonObject
            {
                ["jsonrpc"] = "2.0",
                ["method"] = "notifications/initialized",
            };
            // No reply is read here: a notification carries no id, so the next message read
            // answers the ping.
            await client.SendMessageAsync(initializedNotification.ToJsonString(), ct).ConfigureAwait(false);

            var pingRequest = new JsonObject
            {
                ["jsonrpc"] = "2.0",
                ["id"] = 2,
                ["method"] = "ping",
            };
            await client.SendMessageAsync(pingRequest.ToJsonString(), ct).ConfigureAwait(false);
            var pingResponse = await client.ReadMessageAsync(ct).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(pingResponse))
                return new McpPipeTestResult(false, protocolVersion, "No ping response received from local MCP pipe.");

            var pingRoot = JsonNode.Parse(pingResponse) as JsonObject;
            // Only an error object counts as failure; any other reply is taken as success.
            if (pingRoot?["error"] is JsonObject pingError)
            {
                var pingMessage = pingError["message"]?.GetValue<string>() ?? "Ping failed.";
                return new McpPipeTestResult(false, protocolVersion, pingMessage);
            }

            return new McpPipeTestResult(true, protocolVersion, null);
        }
        catch (Exception ex) when (ex is IOException or TimeoutException or OperationCanceledException or JsonException or InvalidOperationException)
        {
            return new McpPipeTestResult(false, null, ex.Message);
        }
    }

    /// <summary>
    /// Without a path, points at PrintSplitter.Mcp.exe beside this app; args are added only when
    /// dataRoot differs from the default root.
    /// </summary>
    public static string BuildClientConfigJson(string? mcpExePath = null, string? dataRoot = null)
    {
        var exe = string.IsNullOrWhiteSpace(mcpExePath)
            ? Path.Combine(AppContext.BaseDirectory, "PrintSplitter.Mcp.exe")
            : mcpExePath.Trim();
        var entry = new JsonObject
        {
            ["command"] = exe,
        };

        if (!string.IsNullOrWhiteSpace(dataRoot))
        {
            // Both paths are made full, stripped of trailing slashes and compared ignoring case,
            // so C:\Data\ and c:\data count as the same root and add no args.
            var normalized = Path.GetFullPath(dataRoot.Trim()).TrimEnd('\\', '/');
            var defaultRoot = Path.GetFullPath(McpPipeName.ResolveDefaultDataRoot()).TrimEnd('\\', '/');
            if (!string.Equals(normalized, defaultRoot, StringComparison.OrdinalIgnoreCase))
            {
                entry["args"] = new JsonArray("--data-root", normalized);
            }
        }

        var root = new JsonObject
        {
            ["mcpServers"] = new JsonObject
            {
                ["printsplitter"] = entry,
            },
        };
        return root.ToJsonString(ConfigJsonOptions);
    }

    /// <summary>
    /// Only the first call does any work: it waits for any running lifecycle call, stops the server
    /// and disposes the lock, after which InitializeAsync and ApplySettingsAsync throw and
    /// StopAsync returns at once.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;

        await _lifecycleLock.WaitAsync().ConfigureAwait(false);
        try
        {
            await StopPipeServerCoreAsync().ConfigureAwait(false);
        }
        finally
        {
            _lifecycleLock.Release();
            _lifecycleLock.Dispose();
        }
    }

    /// <summary>
    /// Callers must hold _lifecycleLock; it stops the server when disabled, leaves a running one
    /// alone, and otherwise replaces a stopped instance with a new one.
    /// </summary>
    private async Task ReconcilePipeServerCoreAsync(bool enabled)
    {
        if (!enabled)
        {
            await StopPipeServerCoreAsync().ConfigureAwait(false);
            return;
        }

        if (_pipeServer?.IsRunning == true)
            return;

        // Clears a server that exists but no longer runs before a new one is created on the same
        // pipe name.
        await StopPipeServerCoreAsync().ConfigureAwait(false);
        try
        {
            var server = new McpNamedPipeServer(
                PipeName,
                (session, serverCt) => _protocolServer.HandleSessionAsync(session, serverCt),
                8);
            server.Start();
            // Assigned only after Start succeeds, so a failed start leaves _pipeServer null and
            // IsRunning false.
            _pipeServer = server;
            Volatile.Write(ref _lastError, null);
        }
        catch (Exception ex)
        {
            Volatile.Write(ref _lastError, ex.Message);
            throw;
        }
    }

    private async Task StopPipeServerCoreAsync()
    {
        // Taken out before disposal, so IsRunning reads false at once and a second stop finds
        // nothing to dispose.
        var server = Interlocked.Exchange(ref _pipeServer, null);
        if (server is not null)
            await server.DisposeAsync().ConfigureAwait(false);
    }
}
