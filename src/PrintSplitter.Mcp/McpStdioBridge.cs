/*
 * Relays line-delimited JSON-RPC between a text reader/writer pair and a local named pipe.
 * RunAsync reads lines and passes each one to a BridgeSession. The session connects lazily,
 * records each request that has an id and forwards the raw line. A background loop copies each
 * pipe message back to output as a single line and clears the matching pending entry. When the
 * pipe can't be reached or drops, the session answers locally: initialize and ping get synthetic
 * results, tools/call gets an error-flagged tool result, and anything else gets a JSON-RPC error.
 * One semaphore serializes output writes and another serializes connection changes.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;
using PrintSplitter.Infrastructure.Mcp;

namespace PrintSplitter.Mcp;

public static class McpStdioBridge
{
    /// <summary>
    /// The legacy version is negotiated only when the client asks for exactly that string; any
    /// other requested value, or none, gets the primary version.
    /// </summary>
    public const string PrimaryProtocolVersion = "2025-03-26";
    public const string LegacyProtocolVersion = "2024-11-05";
    public const string AppNotRunningCode = "APP_NOT_RUNNING";

    private const int JsonRpcParseError = -32700;
    private const int JsonRpcInvalidRequest = -32600;
    /// <summary>
    /// This code falls in the JSON-RPC range set aside for server-defined errors and is paired with
    /// AppNotRunningCode in the error's data.
    /// </summary>
    private const int JsonRpcAppNotRunning = -32001;
    private const string AppNotRunningMessage =
        "PrintSplitter desktop application is not running or MCP integration is disabled. " +
        "Please open PrintSplitter and enable Settings -> AI / MCP Integration.";

    /// <summary>
    /// Accepts both "--data-root value" and "--data-root=value". A later occurrence overwrites an
    /// earlier one, and unrelated arguments are ignored. With no flag it returns true and leaves
    /// dataRoot null. A missing or blank value returns false with an error message.
    /// </summary>
    public static bool TryParseDataRoot(string[] args, out string? dataRoot, out string? error)
    {
        dataRoot = null;
        error = null;

        for (int i = 0; i < args.Length; i++)
        {
            string arg = args[i];
            if (string.Equals(arg, "--data-root", StringComparison.Ordinal))
            {
                if (i + 1 >= args.Length || string.IsNullOrWhiteSpace(args[i + 1]))
                {
                    error = "Missing value for --data-root argument.";
                    return false;
                }

                // The pre-increment consumes the value, so it is not examined as an argument on
                // the next pass; for example, ["--data-root", " a "] yields "a".
                dataRoot = args[++i].Trim();
            }
            else if (arg.StartsWith("--data-root=", StringComparison.Ordinal))
            {
                // Slices off the prefix and then trims, so "--data-root=  a " yields "a" and
                // "--data-root=" fails.
                string value = arg["--data-root=".Length..].Trim();
                if (string.IsNullOrWhiteSpace(value))
                {
                    error = "Missing value for --data-root argument.";
                    return false;
                }

                dataRoot = value;
            }
        }

        return true;
    }

    /// <summary>
    /// Reads lines until end of input or cancellation, then waits up to 5 seconds for forwarded
    /// requests that still have no reply. Disposing the session afterwards disconnects the pipe.
    /// </summary>
    public static async Task RunAsync(
        string pipeName,
        TextReader input,
        TextWriter output,
        TextWriter errorLog,
        CancellationToken ct = default,
        TimeSpan? connectTimeout = null,
        string? serverVersion = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(pipeName);
        ArgumentNullException.ThrowIfNull(input);
        ArgumentNullException.ThrowIfNull(output);
        ArgumentNullException.ThrowIfNull(errorLog);

        // An explicit version wins after trimming. Otherwise the first three components of the
        // assembly version are used, and the literal only when the assembly has no version.
        string resolvedServerVersion = !string.IsNullOrWhiteSpace(serverVersion)
            ? serverVersion.Trim()
            : typeof(McpStdioBridge).Assembly.GetName().Version?.ToString(3) ?? "1.4.0";

        // This timeout applies to every connection attempt. While the app is down, an attempt is
        // made for each incoming line.
        TimeSpan effectiveConnectTimeout = connectTimeout ?? TimeSpan.FromMilliseconds(1500);
        await using BridgeSession session = new(pipeName, output, errorLog, effectiveConnectTimeout, resolvedServerVersion);

        while (!ct.IsCancellationRequested)
        {
            string? line;
            try
            {
                line = await input.ReadLineAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }

            if (line is null) break;
            // Strips leading byte order marks that a client may put before its first line. Blank
            // lines get no reply.
            line = line.TrimStart('\uFEFF');
            if (string.IsNullOrWhiteSpace(line)) continue;

            await session.HandleIncomingLineAsync(line, ct).ConfigureAwait(false);
        }

        // If ct is already cancelled, the wait ends at once and the method swallows the resulting
        // exception.
        await session.WaitForPendingResponsesAsync(TimeSpan.FromSeconds(5), ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Owns the current pipe connection, the last initialize line (kept for replay) and the table
    /// of forwarded requests still awaiting replies.
    /// </summary>
    private sealed class BridgeSession : IAsyncDisposable
    {
        /// <summary>
        /// One forwarded request with an id. Completion is set when a reply carrying that id is
        /// relayed, or when a local fallback is written after the pipe ends. Asynchronous
        /// continuations keep waiters off the thread that calls TrySetResult.
        /// </summary>
        private sealed class PendingRequest
        {
            public PendingRequest(JsonNode? idNode, string method)
            {
                IdNode = idNode;
                Method = method;
                Completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            }

            public JsonNode? IdNode { get; }

            public string Method { get; }

            public TaskCompletionSource Completion { get; }
        }

        private readonly SemaphoreSlim _stdoutLock = new(1, 1);
        private readonly SemaphoreSlim _connectLock = new(1, 1);
        /// <summary>
        /// Keys are the id's JSON text, so the number 1 ("1") and the string "1" ("\"1\"") are
        /// distinct. A repeated id overwrites the earlier entry.
        /// </summary>
        private readonly ConcurrentDictionary<string, PendingRequest> _pendingRequests = new(StringComparer.Ordinal);

        private string _pipeName;
        private TextWriter _output;
        private TextWriter _errorLog;
        private TimeSpan _connectTimeout;
        /// <summary>
        /// The raw text of the most recent initialize request. A fresh connection receives it
        /// first, so the app sees a handshake before any other traffic.
        /// </summary>
        private string? _savedInitializeLine;
        private string _serverVersion;

        public BridgeSession(
            string pipeName,
            TextWriter output,
            TextWriter errorLog,
            TimeSpan connectTimeout,
            string serverVersion)
        {
            _pipeName = pipeName;
            _output = output;
            _errorLog = errorLog;
            _connectTimeout = connectTimeout;
            _serverVersion = serverVersion;
        }

        private McpNamedPipeClient? _client;
        private CancellationTokenSource? _pipeReadCts;
        private Task? _pipeReadTask;
        /// <summary>
        /// Tells EnsureConnectedAsync whether to follow a replayed initialize with the initialized
        /// notification.
        /// </summary>
        private bool _receivedInitializedNotification;

        public async Task HandleIncomingLineAsync(string rawLine, CancellationToken ct)
        {
            rawLine = rawLine.TrimStart('\uFEFF');
            if (string.IsNullOrWhiteSpace(rawLine))
            {
                return;
            }

            JsonObject? message;
            try
            {
                // Valid JSON that is not an object, such as an array or a number, becomes null
                // here and takes the invalid-request branch below.
                message = JsonNode.Parse(rawLine) as JsonObject;
            }
            catch (JsonException ex)
            {
                await WriteOutputLineAsync(BuildJsonRpcError(
                    id: null,
                    code: JsonRpcParseError,
                    message: $"JSON parse error: {ex.Message}"), ct).ConfigureAwait(false);
                return;
            }

            if (message is null)
            {
                await WriteOutputLineAsync(BuildJsonRpcError(
                    id: null,
                    code: JsonRpcInvalidRequest,
                    message: "JSON-RPC message must be a JSON object."), ct).ConfigureAwait(false);
                return;
            }

            string? method = TryGetString(message, "method");
            bool hasId = message.ContainsKey("id");
            // The clone detaches the id from message, so it can be put into other nodes. An
            // explicit "id": null gives a null node but still counts as having an id, with key
            // "null".
            JsonNode? idNode = hasId ? message["id"]?.DeepClone() : null;
            bool isInitialize = string.Equals(method, "initialize", StringComparison.Ordinal);

            if (isInitialize)
            {
                // Saved before any connection attempt, so the handshake can be replayed even if
                // the app starts later. A repeated initialize replaces the saved one.
                _savedInitializeLine = rawLine;
            }
            else if (string.Equals(method, "notifications/initialized", StringComparison.Ordinal))
            {
                _receivedInitializedNotification = true;
            }

            // An initialize needs no replay, because the line being forwarded is itself the
            // handshake. Any other message sent over a fresh connection is preceded by the saved
            // handshake.
            McpNamedPipeClient? forwardTarget = await EnsureConnectedAsync(
                replayInitialize: !isInitialize,
                ct).ConfigureAwait(false);

            if (forwardTarget is not null)
            {
                string? idKey = hasId ? NormalizeIdKey(idNode) : null;
                PendingRequest? pending = null;
                // Only messages with an id are tracked, because notifications get no reply. The
                // entry is registered before sending, so a fast reply picked up by the read loop
                // finds it.
                if (idKey is not null)
                {
                    pending = new PendingRequest(idNode, method ?? string.Empty);
                    _pendingRequests[idKey] = pending;
                }

                try
                {
                    await forwardTarget.SendMessageAsync(rawLine, ct).ConfigureAwait(false);
                    return;
                }
                catch (Exception ex) when (ex is IOException or InvalidOperationException)
                {
                    await LogErrorAsync($"MCP pipe send failed ({ex.Message}); falling back to degraded response.").ConfigureAwait(false);
                    if (idKey is not null && pending is not null)
                    {
                        // Removing by key and value leaves alone a newer entry that reused the
                        // same id.
                        _pendingRequests.TryRemove(new KeyValuePair<string, PendingRequest>(idKey, pending));
                    }

                    // After a failed send, control falls through to the local handling below, so
                    // the client still gets a reply.
                    await DisconnectAsync().ConfigureAwait(false);
                }
            }

            // With no pipe, notifications are dropped without output.
            if (!hasId)
            {
                return;
            }

            if (isInitialize)
            {
                // A missing params object or a non-string protocolVersion gives an empty string,
                // which negotiates the primary version.
                string initVersion = TryGetString(message["params"] as JsonObject, "protocolVersion") ?? string.Empty;
                string negotiatedProtocol = string.Equals(initVersion, LegacyProtocolVersion, StringComparison.Ordinal)
                    ? LegacyProtocolVersion
                    : PrimaryProtocolVersion;

                // Lets the client finish its handshake while the app is down. It advertises tools,
                // resources and prompts without list-change or subscribe support. The saved line
                // is replayed once the pipe becomes reachable.
                JsonObject initResult = new()
                {
                    ["jsonrpc"] = "2.0",
                    ["id"] = idNode?.DeepClone(),
                    ["result"] = new JsonObject
                    {
                        ["protocolVersion"] = negotiatedProtocol,
                        ["capabilities"] = new JsonObject
                        {
                            ["tools"] = new JsonObject { ["listChanged"] = false },
                            ["resources"] = new JsonObject { ["subscribe"] = false, ["listChanged"] = false },
                            ["prompts"] = new JsonObject { ["listChanged"] = false },
                        },
                        ["serverInfo"] = new JsonObject
                        {
                            ["name"] = "printsplitter",
                            ["version"] = _serverVersion,
                        }
                    }
                };
                await WriteOutputLineAsync(initResult.ToJsonString(), ct).ConfigureAwait(false);
                return;
            }

            if (string.Equals(method, "ping", StringComparison.Ordinal))
            {
                JsonObject pong = new()
                {
                    ["jsonrpc"] = "2.0",
                    ["id"] = idNode?.DeepClone(),
                    ["result"] = new JsonObject()
                };
                await WriteOutputLineAsync(pong.ToJsonString(), ct).ConfigureAwait(false);
                return;
            }

            // The not-running failure goes back as a successful JSON-RPC result with isError true,
            // so it shows up as tool output rather than as a protocol error.
            if (string.Equals(method, "tools/call", StringComparison.Ordinal))
            {
                await WriteOutputLineAsync(BuildToolAppNotRunningResponse(idNode), ct).ConfigureAwait(false);
                return;
            }

            // Every other request, for example tools/list, gets error -32001 with the application
            // code in data.
            await WriteOutputLineAsync(
                BuildJsonRpcError(
                    idNode,
                    JsonRpcAppNotRunning,
                    $"{AppNotRunningCode}: {AppNotRunningMessage}" ,
                    AppNotRunningCode),
                ct).ConfigureAwait(false);
        }

        /// <summary>
        /// Takes a snapshot of the pending tasks when called, so requests added afterwards are not
        /// awaited. A timeout or cancellation is swallowed.
        /// </summary>
        public async Task WaitForPendingResponsesAsync(TimeSpan maxWait, CancellationToken ct)
        {
            Task[] pending = _pendingRequests.Values.Select(static p => p.Completion.Task).ToArray();
            if (pending.Length == 0)
            {
                return;
            }

            try
            {
                // Completes once every snapshotted request has been answered by the app or by a
                // fallback.
                await Task.WhenAll(pending).WaitAsync(maxWait, ct).ConfigureAwait(false);
            }
            catch
            {
                // Best-effort flush only.
            }
        }

        /// <summary>
        /// Returns the live client, a newly connected one, or null after logging a failure. The
        /// check without the lock is a fast path, and the second check under the lock keeps
        /// concurrent callers from opening two connections.
        /// </summary>
        private async Task<McpNamedPipeClient?> EnsureConnectedAsync(bool replayInitialize, CancellationToken ct)
        {
            McpNamedPipeClient? client = _client;
            if (client is not null && client.IsConnected)
            {
                return client;
            }

            await _connectLock.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                client = _client;
                if (client is not null && client.IsConnected)
                {
                    return _client;
                }

                // Cancels the read loop of a dropped connection and disposes its client before a
                // new one is created.
                await DisconnectCoreAsync().ConfigureAwait(false);

                McpNamedPipeClient candidate = new(_pipeName);
                try
                {
                    await candidate.ConnectAsync(_connectTimeout, ct).ConfigureAwait(false);

                    if (replayInitialize && !string.IsNullOrWhiteSpace(_savedInitializeLine))
                    {
                        await candidate.SendMessageAsync(_savedInitializeLine, ct).ConfigureAwait(false);
                        // The reply to the replayed initialize is read and discarded here, before
                        // the read loop starts, so the client never sees a second initialize
                        // response.
                        _ = await candidate.ReadMessageAsync(ct).ConfigureAwait(false);
                        if (_receivedInitializedNotification)
                        {
                            await candidate.SendMessageAsync("{\"jsonrpc\":\"2.0\",\"method\":\"notifications/initialized\"}", ct).ConfigureAwait(false);
                        }
                    }

                    // The fields are published only after the handshake, so the fast path never
                    // returns a client that is still replaying.
                    CancellationTokenSource readCts = new();
                    _client = candidate;
                    _pipeReadCts = readCts;
                    // The loop is stopped by readCts, not by the caller's token. Passing None
                    // means the loop is always scheduled.
                    _pipeReadTask = Task.Run(() => ReadFromPipeLoopAsync(candidate, readCts.Token), CancellationToken.None);
                    return candidate;
                }
                catch (Exception ex) when (ex is TimeoutException or IOException or InvalidOperationException)
                {
                    // The failed candidate is disposed and null is returned. Exception types not
                    // listed here, such as cancellation, propagate to the caller.
                    await candidate.DisposeAsync().ConfigureAwait(false);
                    await LogErrorAsync($"Unable to connect to local PrintSplitter MCP pipe '{_pipeName}': {ex.Message}").ConfigureAwait(false);
                    return null;
                }
            }
            finally
            {
                _connectLock.Release();
            }
        }

        /// <summary>
        /// Copies app messages to output until the pipe returns null, fails or is cancelled. The
        /// line is written before MarkResponseReceived, so a shutdown waiter can't return before
        /// the reply has reached output.
        /// </summary>
        private async Task ReadFromPipeLoopAsync(McpNamedPipeClient client, CancellationToken ct)
        {
            try
            {
                while (!ct.IsCancellationRequested)
                {
                    string? payload = await client.ReadMessageAsync(ct).ConfigureAwait(false);
                    if (payload is null)
                    {
                        break;
                    }

                    // Output is one message per line, so CR and LF are removed. In valid JSON
                    // these can only be whitespace between tokens, because line breaks inside
                    // strings are escaped.
                    string singleLine = SanitizeSingleLine(payload);
                    await WriteOutputLineAsync(singleLine, ct).ConfigureAwait(false);
                    MarkResponseReceived(singleLine);
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or ObjectDisposedException)
            {
                await LogErrorAsync($"MCP pipe read ended: {ex.Message}").ConfigureAwait(false);
            }
            finally
            {
                // Clears the field only if it still refers to this client, so a newer connection
                // installed in the meantime is kept.
                if (ReferenceEquals(_client, client))
                {
                    _client = null;
                }

                // Requests still waiting when the pipe ends get a local not-running reply instead
                // of none.
                await FailRemainingPendingRequestsAsync().ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Only responses, which carry an id plus a result or an error, complete pending entries.
        /// App-to-client requests have an id but neither member, so they are skipped.
        /// </summary>
        private void MarkResponseReceived(string json)
        {
            try
            {
                JsonObject? obj = JsonNode.Parse(json) as JsonObject;
                if (obj is null || !obj.ContainsKey("id"))
                {
                    return;
                }

                if (!obj.ContainsKey("result") && !obj.ContainsKey("error"))
                {
                    return;
                }

                // Produces the same text as at registration; for example, id 7 gives "7" and id
                // "a" gives "\"a\"".
                string key = NormalizeIdKey(obj["id"]);
                if (_pendingRequests.TryRemove(key, out PendingRequest? pending))
                {
                    pending.Completion.TrySetResult();
                }
            }
            catch (JsonException)
            {
                // Unknown/invalid line from server; ignore for correlation purposes.
            }
        }

        private async Task FailRemainingPendingRequestsAsync()
        {
            // Works on a snapshot of the keys. TryRemove decides whether this loop or
            // MarkResponseReceived completes a given entry.
            string[] keys = _pendingRequests.Keys.ToArray();
            foreach (string key in keys)
            {
                if (_pendingRequests.TryRemove(key, out PendingRequest? pending))
                {
                    try
                    {
                        string response = string.Equals(pending.Method, "tools/call", StringComparison.Ordinal)
                            ? BuildToolAppNotRunningResponse(pending.IdNode)
                            : BuildJsonRpcError(
                                pending.IdNode,
                                JsonRpcAppNotRunning,
                                $"{AppNotRunningCode}: {AppNotRunningMessage}",
                                AppNotRunningCode);

                        // No token, so fallback replies are still written during shutdown.
                        await WriteOutputLineAsync(response, CancellationToken.None).ConfigureAwait(false);
                    }
                    catch
                    {
                        // Shutdown race; ignore.
                    }
                    finally
                    {
                        // Releases the waiter even if building or writing the reply failed.
                        pending.Completion.TrySetResult();
                    }
                }
            }
        }

        /// <summary>
        /// The lock keeps lines from the read loop and from the input handler from interleaving.
        /// Flushing after each line delivers it to the client right away.
        /// </summary>
        private async Task WriteOutputLineAsync(string line, CancellationToken ct)
        {
            await _stdoutLock.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                await _output.WriteLineAsync(line.AsMemory(), ct).ConfigureAwait(false);
                await _output.FlushAsync(ct).ConfigureAwait(false);
            }
            finally
            {
                _stdoutLock.Release();
            }
        }

        private async Task LogErrorAsync(string message)
        {
            try
            {
                await _errorLog.WriteLineAsync($"[PrintSplitter.Mcp] {message}").ConfigureAwait(false);
                await _errorLog.FlushAsync().ConfigureAwait(false);
            }
            catch
            {
                // Never throw from logging path.
            }
        }

        /// <summary>
        /// Takes the connect lock. DisconnectCoreAsync expects its caller to hold that lock, as
        /// EnsureConnectedAsync does.
        /// </summary>
        private async Task DisconnectAsync()
        {
            await _connectLock.WaitAsync().ConfigureAwait(false);
            try
            {
                await DisconnectCoreAsync().ConfigureAwait(false);
            }
            finally
            {
                _connectLock.Release();
            }
        }

        private async Task DisconnectCoreAsync()
        {
            // Each exchange takes ownership of a field and leaves null behind, so other code never
            // picks up a connection that is being torn down.
            CancellationTokenSource? cts = Interlocked.Exchange(ref _pipeReadCts, null);
            McpNamedPipeClient? client = Interlocked.Exchange(ref _client, null);
            Task? readTask = Interlocked.Exchange(ref _pipeReadTask, null);

            if (cts is not null)
            {
                try
                {
                    // Cancelling first stops the read loop. Disposing the client then unblocks a
                    // pending read. The loop gets up to one second to run its finally before the
                    // token source is disposed.
                    await cts.CancelAsync().ConfigureAwait(false);
                }
                catch (ObjectDisposedException)
                {
                }
            }

            if (client is not null)
            {
                await client.DisposeAsync().ConfigureAwait(false);
            }

            if (readTask is not null)
            {
                try
                {
                    await readTask.WaitAsync(TimeSpan.FromSeconds(1)).ConfigureAwait(false);
                }
                catch
                {
                    // Ignore shutdown races.
                }
            }

            cts?.Dispose();
        }

        /// <summary>
        /// The semaphores are disposed only after the disconnect has released the connect lock.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            await DisconnectAsync().ConfigureAwait(false);
            _connectLock.Dispose();
            _stdoutLock.Dispose();
        }
    }

    private static string SanitizeSingleLine(string json)
    {
        // Removes every CR and LF anywhere in the text, not only at its ends.
        return json.Replace("\r", string.Empty, StringComparison.Ordinal)
                   .Replace("\n", string.Empty, StringComparison.Ordinal);
    }

    private static string NormalizeIdKey(JsonNode? idNode)
    {
        // A missing or null id maps to the key "null".
        return idNode?.ToJsonString() ?? "null";
    }

    private static string? TryGetString(JsonObject? obj, string key)
    {
        if (obj is null || !obj.TryGetPropertyValue(key, out JsonNode? value) || value is null)
        {
            return null;
        }

        // Non-string values, such as numbers, give null rather than their text.
        return value is JsonValue jv && jv.TryGetValue<string>(out string? str)
            ? str
            : null;
    }

    private static string BuildToolAppNotRunningResponse(JsonNode? idNode)
    {
        // The code and message travel as a JSON object serialized into the text of a single
        // content item.
        string json = JsonSerializer.Serialize(new
        {
            code = AppNotRunningCode,
            message = AppNotRunningMessage
        });

        JsonObject response = new()
        {
            ["jsonrpc"] = "2.0",
            ["id"] = idNode?.DeepClone(),
            ["result"] = new JsonObject
            {
                ["content"] = new JsonArray
                {
                    new JsonObject
                    {
                        ["type"] = "text",
                        ["text"] = json
                    }
                },
                ["isError"] = true
            }
        };

        return response.ToJsonString();
    }

    /// <summary>
    /// The application code is added under data.code only when one is given. A null id is written
    /// as JSON null.
    /// </summary>
    private static string BuildJsonRpcError(JsonNode? id, int code, string message, string? appErrorCode = null)
    {
        JsonObject error = new()
        {
            ["code"] = code,
            ["message"] = message
        };

        if (!string.IsNullOrWhiteSpace(appErrorCode))
        {
            error["data"] = new JsonObject
            {
                ["code"] = appErrorCode
            };
        }

        JsonObject response = new()
        {
            ["jsonrpc"] = "2.0",
            ["id"] = id?.DeepClone(),
            ["error"] = error
        };

        return response.ToJsonString();
    }
}
