/*
 * Reads JSON-RPC 2.0 messages from a client session, answers initialize, ping, tools, resources
 * and prompts requests, and turns tool calls into calls on an IMcpWorkspaceFacade whose results
 * are serialized to JSON text. HandleSessionAsync runs the read loop: it handles cancellation and
 * initialized notifications itself, answers initialize before reading on, and runs every other
 * message on its own task. Both that loop and ProcessSingleMessageAsync pass requests to
 * DispatchMessageAsync. A per-session McpSessionContext carries the negotiated protocol version,
 * client name and initialized flag from one message to the next. Tool, resource and prompt
 * listings are built once as static JSON trees and deep-cloned for each reply.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using PrintSplitter.Application;
using PrintSplitter.Application.Mcp;
using PrintSplitter.Domain;
using PrintSplitter.Domain.Localization;
using PrintSplitter.Infrastructure.Mcp;

namespace PrintSplitter.App.Services;

/// <summary>
/// Has no per-session fields, so one instance can serve many sessions; each HandleSessionAsync call
/// keeps its own context and in-flight tables in locals. The only instance state is the facade, the
/// reported version and the mutation callback, all set once in the constructor.
/// </summary>
public sealed class McpProtocolServer
{
    /// <summary>
    /// Sent back from initialize for any requested version other than the legacy one, including a
    /// missing or unknown value.
    /// </summary>
    public const string PrimaryProtocolVersion = "2025-03-26";
    /// <summary>
    /// Echoed back only when the client asks for exactly this string.
    /// </summary>
    public const string LegacyProtocolVersion = "2024-11-05";
    public const string ServerName = "printsplitter";
    /// <summary>
    /// These five are the standard JSON-RPC 2.0 error codes; application failures use -32000
    /// instead and carry their own code under error.data.code.
    /// </summary>
    private const int JsonRpcParseError = -32700;
    private const int JsonRpcInvalidRequest = -32600;
    private const int JsonRpcMethodNotFound = -32601;
    private const int JsonRpcInvalidParams = -32602;
    private const int JsonRpcInternalError = -32603;

    /// <summary>
    /// Shared by every payload this class serializes: property names become camelCase, null
    /// properties are left out and enums are written by name, so a facade result's DuplexMode shows
    /// up as "OneSided" rather than a number.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// Built once per process. Replies always send a DeepClone, because a JsonNode can belong to
    /// only one parent and putting the cached node into a second response object would throw.
    /// </summary>
    private static readonly JsonNode CachedToolsList = BuildToolsListNode();
    private static readonly JsonNode CachedResourcesList = BuildResourcesListNode();
    private static readonly JsonNode CachedResourceTemplatesList = BuildResourceTemplatesListNode();
    private static readonly JsonNode CachedPromptsList = BuildPromptsListNode();

    /// <summary>
    /// Handles every tool call and resource read; the constructor rejects null, so later calls
    /// never check it.
    /// </summary>
    private readonly IMcpWorkspaceFacade _facade;
    /// <summary>
    /// Reported as serverInfo.version in the initialize reply.
    /// </summary>
    private readonly string _serverVersion;
    /// <summary>
    /// Optional listener called with the tool name and affected batch id after a state-changing
    /// tool succeeds; it may be null.
    /// </summary>
    private readonly Action<string, Guid?>? _onBatchMutated;

    /// <summary>
    /// serverVersion falls back to the assembly version when null, empty or whitespace, and is
    /// trimmed otherwise.
    /// </summary>
    public McpProtocolServer(IMcpWorkspaceFacade facade, string? serverVersion = null, Action<string, Guid?>? onBatchMutated = null)
    {
        ArgumentNullException.ThrowIfNull(facade);
        _facade = facade;
        _serverVersion = string.IsNullOrWhiteSpace(serverVersion)
            ? typeof(McpProtocolServer).Assembly.GetName().Version?.ToString(3) ?? "1.4.0"
            : serverVersion.Trim();
        _onBatchMutated = onBatchMutated;
    }

    /// <summary>
    /// Adapts a pipe session to the delegate-based overload, so the loop itself never depends on
    /// the transport.
    /// </summary>
    public Task HandleSessionAsync(McpPipeSession session, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(session);
        return HandleSessionAsync(session.ReadMessageAsync, session.SendMessageAsync, ct);
    }

    /// <summary>
    /// Runs until the reader returns null, the token is cancelled or the framing breaks. Responses
    /// can go out in a different order than requests arrive, because each request after initialize
    /// runs on its own task; JSON-RPC ties replies to requests by id, not by order.
    /// </summary>
    public async Task HandleSessionAsync(
        Func<CancellationToken, Task<string?>> readMessageAsync,
        Func<string, CancellationToken, Task> sendMessageAsync,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(readMessageAsync);
        ArgumentNullException.ThrowIfNull(sendMessageAsync);

        // Shared by every request task of this session; initialize writes it and tools/call reads
        // ClientName from it.
        var context = new McpSessionContext();
        // Maps a normalized request id to the token source of that running request, so a
        // notifications/cancelled message can find it. A later request reusing the same id
        // replaces the entry.
        var inFlightCts = new ConcurrentDictionary<string, CancellationTokenSource>(StringComparer.Ordinal);
        // Kept until the session ends so the finally block can wait for every started task; keyed
        // by a local counter because notifications have no id.
        var inFlightTasks = new ConcurrentDictionary<long, Task>();
        long sequence = 0;

        try
        {
            while (!ct.IsCancellationRequested)
            {
                string? rawJson;
                try
                {
                    // A null result means the peer closed the stream.
                    rawJson = await readMessageAsync(ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    break;
                }
                catch (InvalidDataException)
                {
                    var parseError = BuildJsonRpcError(null, JsonRpcParseError, "Invalid framed JSON payload.");
                    await TrySendAsync(sendMessageAsync, parseError, ct).ConfigureAwait(false);
                    break;
                }

                if (rawJson is null)
                {
                    break;
                }

                // A leading UTF-8 byte order mark would make JsonNode.Parse fail, so it is
                // stripped first.
                rawJson = rawJson.TrimStart('\uFEFF');
                if (string.IsNullOrWhiteSpace(rawJson))
                {
                    // Blank frames, such as keep-alive newlines, get no reply.
                    continue;
                }

                JsonObject? request;
                try
                {
                    // A JSON array (batch) or a bare value parses without error, but the cast
                    // turns it into null, so it is answered as an invalid request below.
                    request = JsonNode.Parse(rawJson) as JsonObject;
                }
                catch (JsonException ex)
                {
                    var parseResponse = BuildJsonRpcError(null, JsonRpcParseError, $"JSON parse error: {ex.Message}");
                    await TrySendAsync(sendMessageAsync, parseResponse, ct).ConfigureAwait(false);
                    continue;
                }

                if (request is null)
                {
                    var invalidResponse = BuildJsonRpcError(null, JsonRpcInvalidRequest, "JSON-RPC message must be a JSON object.");
                    await TrySendAsync(sendMessageAsync, invalidResponse, ct).ConfigureAwait(false);
                    continue;
                }

                var method = TryGetString(request, "method");
                var hasId = request.ContainsKey("id");
                // The id is cloned so it can be attached to response objects without being
                // detached from the request tree.
                JsonNode? idNode = hasId ? request["id"]?.DeepClone() : null;

                // Handled right here and not queued as a task, so the cancellation takes effect
                // while the target request is still running; a queued handler could only run
                // alongside or after it.
                if (string.Equals(method, "notifications/cancelled", StringComparison.Ordinal))
                {
                    HandleCancelledNotification(request, inFlightCts);
                    continue;
                }

                // Marks the session ready immediately, without the jsonrpc version check that
                // DispatchMessageAsync applies.
                if (string.Equals(method, "notifications/initialized", StringComparison.Ordinal))
                {
                    context.Initialized = true;
                    continue;
                }

                // Awaited inline, before the next message is read, so the negotiated version and
                // client name are stored in the context before any later request runs.
                if (string.Equals(method, "initialize", StringComparison.Ordinal))
                {
                    var response = await DispatchMessageAsync(request, context, sendMessageAsync, ct).ConfigureAwait(false);
                    if (response is not null)
                    {
                        await TrySendAsync(sendMessageAsync, response, ct).ConfigureAwait(false);
                    }

                    continue;
                }

                // Notifications reach this point too; they get no entry in the in-flight table,
                // and DispatchMessageAsync returns null for them, so nothing is sent.
                var idKey = hasId ? NormalizeIdKey(idNode) : null;
                // Linked to the session token, so it fires on session shutdown or when a matching
                // notifications/cancelled arrives.
                var requestCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                if (idKey is not null)
                {
                    inFlightCts[idKey] = requestCts;
                }

                // The counter only keys the task table; it has nothing to do with JSON-RPC ids.
                var seq = Interlocked.Increment(ref sequence);
                // Passing CancellationToken.None makes sure the task always starts, so its finally
                // block always runs and disposes the token source.
                var task = Task.Run(async () =>
                {
                    try
                    {
                        string? response;
                        try
                        {
                            // request is never null here because null requests were answered and
                            // skipped above.
                            response = await DispatchMessageAsync(request!, context, sendMessageAsync, requestCts.Token).ConfigureAwait(false);
                        }
                        catch (OperationCanceledException) when (requestCts.IsCancellationRequested)
                        {
                            response = BuildJsonRpcError(idNode, JsonRpcInvalidRequest, "Request cancelled by client.", "CANCELLED");
                        }
                        catch (Exception ex)
                        {
                            response = BuildJsonRpcError(idNode, JsonRpcInternalError, ex.Message, "INTERNAL_ERROR");
                        }

                        if (response is not null && !requestCts.IsCancellationRequested)
                        {
                            // Sent with the session token and not requestCts, because requestCts
                            // is known to be uncancelled at this point.
                            await TrySendAsync(sendMessageAsync, response, ct).ConfigureAwait(false);
                        }
                    }
                    finally
                    {
                        // Removes the table entry and disposes it in one step; when the id has no
                        // entry, the else branch disposes the local source instead.
                        if (idKey is not null && inFlightCts.TryRemove(idKey, out var stored))
                        {
                            stored.Dispose();
                        }
                        else
                        {
                            requestCts.Dispose();
                        }
                    }
                }, CancellationToken.None);

                inFlightTasks[seq] = task;
            }
        }
        finally
        {
            // Only an external shutdown cancels running requests. When the stream simply ends,
            // they keep running and get the bounded wait below.
            if (ct.IsCancellationRequested)
            {
                foreach (var pending in inFlightCts.Values)
                {
                    try
                    {
                        // A request can finish and dispose its source between reading Values and
                        // calling Cancel; the empty catch covers that race.
                        pending.Cancel();
                    }
                    catch (ObjectDisposedException)
                    {
                    }
                }
            }

            var pendingTasks = inFlightTasks.Values.ToArray();
            if (pendingTasks.Length > 0)
            {
                try
                {
                    // Waits at most five seconds. A TimeoutException from WaitAsync is swallowed,
                    // and tasks still running after that continue in the background.
                    await Task.WhenAll(pendingTasks).WaitAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false);
                }
                catch
                {
                }
            }
        }
    }

    /// <summary>
    /// Handles one message without a session loop: no task per request, no in-flight table and no
    /// special handling of notifications/cancelled. It returns the reply text, or null when there
    /// is nothing to send.
    /// </summary>
    public async Task<string?> ProcessSingleMessageAsync(
        string rawJson,
        McpSessionContext context,
        Func<string, CancellationToken, Task>? sendNotificationAsync = null,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(context);
        // A null input becomes empty text and yields null below, the same as a blank frame.
        rawJson = rawJson?.TrimStart('\uFEFF') ?? string.Empty;
        if (string.IsNullOrWhiteSpace(rawJson))
        {
            return null;
        }

        JsonObject? request;
        try
        {
            request = JsonNode.Parse(rawJson) as JsonObject;
        }
        catch (JsonException ex)
        {
            return BuildJsonRpcError(null, JsonRpcParseError, $"JSON parse error: {ex.Message}");
        }

        if (request is null)
        {
            return BuildJsonRpcError(null, JsonRpcInvalidRequest, "JSON-RPC message must be a JSON object.");
        }

        // Without a sink, progress notifications from tool calls are built and then discarded.
        sendNotificationAsync ??= static (_, _) => Task.CompletedTask;
        return await DispatchMessageAsync(request, context, sendNotificationAsync, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Shared request router. It returns the serialized reply, or null for notifications and for
    /// invalid messages that carry no id. It never throws except for cancellation.
    /// </summary>
    private async Task<string?> DispatchMessageAsync(
        JsonObject request,
        McpSessionContext context,
        Func<string, CancellationToken, Task> sendNotificationAsync,
        CancellationToken ct)
    {
        var hasId = request.ContainsKey("id");
        JsonNode? idNode = hasId ? request["id"]?.DeepClone() : null;

        // The version must be the exact string "2.0". A bad message without an id is dropped
        // silently, because JSON-RPC allows no reply to a notification.
        if (!string.Equals(TryGetString(request, "jsonrpc"), "2.0", StringComparison.Ordinal))
        {
            return hasId
                ? BuildJsonRpcError(idNode, JsonRpcInvalidRequest, "Unsupported or missing jsonrpc version (expected '2.0').")
                : null;
        }

        var method = TryGetString(request, "method");
        if (string.IsNullOrWhiteSpace(method))
        {
            return hasId
                ? BuildJsonRpcError(idNode, JsonRpcInvalidRequest, "Missing JSON-RPC method.")
                : null;
        }

        // params that are missing, or are not an object such as a positional array, become null;
        // each handler then reports its own missing arguments.
        var parameters = request["params"] as JsonObject;
        // Every notification other than initialized is accepted and ignored, and none of them gets
        // a reply.
        if (!hasId)
        {
            if (string.Equals(method, "notifications/initialized", StringComparison.Ordinal))
            {
                context.Initialized = true;
            }

            return null;
        }

        try
        {
            // The list methods send deep clones of the static trees; tools/call and resources/read
            // run asynchronously against the facade.
            JsonNode result = method switch
            {
                "initialize" => HandleInitialize(parameters, context),
                "ping" => new JsonObject(),
                "tools/list" => CachedToolsList.DeepClone(),
                "tools/call" => await HandleToolsCallAsync(parameters, context, sendNotificationAsync, ct).ConfigureAwait(false),
                "resources/list" => CachedResourcesList.DeepClone(),
                "resources/templates/list" => CachedResourceTemplatesList.DeepClone(),
                "resources/read" => await HandleResourcesReadAsync(parameters, ct).ConfigureAwait(false),
                "prompts/list" => CachedPromptsList.DeepClone(),
                "prompts/get" => HandlePromptsGet(parameters),
                _ => throw new JsonRpcMethodException(JsonRpcMethodNotFound, $"Method not found: {method}")
            };

            return BuildJsonRpcSuccess(idNode, result);
        }
        catch (JsonRpcMethodException ex)
        {
            return BuildJsonRpcError(idNode, ex.Code, ex.Message, ex.ErrorCode);
        }
        catch (McpOperationException ex)
        {
            return BuildJsonRpcError(idNode, -32000, ex.Message, ex.Code);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            return BuildJsonRpcError(idNode, JsonRpcInternalError, ex.Message, "INTERNAL_ERROR");
        }
    }

    /// <summary>
    /// Stores the negotiated version and the client name in the context. Calling it again
    /// overwrites the version, but keeps the previous name when the new clientInfo has no non-blank
    /// name.
    /// </summary>
    private JsonObject HandleInitialize(JsonObject? parameters, McpSessionContext context)
    {
        var requestedVersion = TryGetString(parameters, "protocolVersion");
        // Negotiation is a single equality test: the legacy version string gets the legacy reply,
        // and everything else, including a newer or unknown version, gets the primary version.
        var negotiated = string.Equals(requestedVersion, LegacyProtocolVersion, StringComparison.Ordinal)
            ? LegacyProtocolVersion
            : PrimaryProtocolVersion;
        context.ProtocolVersion = negotiated;

        if (parameters?["clientInfo"] is JsonObject clientInfo)
        {
            var clientName = TryGetString(clientInfo, "name");
            if (!string.IsNullOrWhiteSpace(clientName))
            {
                context.ClientName = clientName;
            }
        }

        // Every capability says listChanged false and resources say subscribe false, which fits
        // the listings being static for the life of the process.
        return new JsonObject
        {
            ["protocolVersion"] = negotiated,
            ["capabilities"] = new JsonObject
            {
                ["tools"] = new JsonObject { ["listChanged"] = false },
                ["resources"] = new JsonObject { ["subscribe"] = false, ["listChanged"] = false },
                ["prompts"] = new JsonObject { ["listChanged"] = false }
            },
            ["serverInfo"] = new JsonObject
            {
                ["name"] = ServerName,
                ["version"] = _serverVersion
            }
        };
    }

    /// <summary>
    /// Runs one named tool and wraps its result in tool content. Failures inside the tool come back
    /// as a tool result with isError true, not as a JSON-RPC error. The exceptions are a missing or
    /// unknown tool name, which become a JSON-RPC error, and cancellation of the token, which is
    /// rethrown.
    /// </summary>
    private async Task<JsonObject> HandleToolsCallAsync(
        JsonObject? parameters,
        McpSessionContext context,
        Func<string, CancellationToken, Task> sendNotificationAsync,
        CancellationToken ct)
    {
        var toolName = TryGetString(parameters, "name");
        if (string.IsNullOrWhiteSpace(toolName))
        {
            throw new JsonRpcMethodException(JsonRpcInvalidParams, "Missing required 'name' parameter for tools/call.");
        }

        // A call without arguments gets an empty object, so tools whose arguments are all optional
        // still run with their defaults.
        var args = parameters?["arguments"] as JsonObject ?? new JsonObject();
        // A reporter exists only when the client sent _meta.progressToken; the facade gets null
        // otherwise. Only simulate_batch and request_physical_print receive it.
        var progressTokenNode = (parameters?["_meta"] as JsonObject)?["progressToken"]?.DeepClone();
        OrderedProgressReporter? progressReporter = progressTokenNode is not null
            ? new OrderedProgressReporter(progressTokenNode, sendNotificationAsync, ct)
            : null;

        try
        {
            // Set by the local functions below, and only after the facade call returns, so a
            // mutation that throws never fires the change callback.
            Guid? mutatedBatchId = null;
            var mutated = false;
            // Each branch parses its own arguments right before calling the facade, so an argument
            // error throws McpOperationException before any work is done. list_batches defaults to
            // 20 items, and a null status from get_batch_status becomes NOT_FOUND.
            object payload = toolName switch
            {
                "list_printers" => await _facade.ListPrintersAsync(
                    TryGetBool(args, "includeVirtual") ?? false,
                    TryGetBool(args, "includeOffline") ?? false,
                    TryGetBool(args, "useSimulation") ?? false,
                    ct).ConfigureAwait(false),
                "analyze_documents" => await _facade.AnalyzeDocumentsAsync(GetRequiredStringArray(args, "paths"), ct).ConfigureAwait(false),
                "preview_split_plan" => await _facade.PreviewSplitPlanAsync(ParsePlanRequest(args), ct).ConfigureAwait(false),
                "list_batches" => await _facade.ListBatchesAsync(TryGetInt(args, "limit") ?? 20, ct).ConfigureAwait(false),
                "get_batch_status" => await _facade.GetBatchStatusAsync(GetRequiredGuid(args, "batchId"), ct).ConfigureAwait(false)
                    ?? throw new McpOperationException("NOT_FOUND", SR.Get("Infra.Common.BatchNotFound")),
                "list_templates" => await _facade.ListTemplatesAsync(ct).ConfigureAwait(false),
                "export_batch_report" => await _facade.ExportBatchReportAsync(GetRequiredGuid(args, "batchId"), GetRequiredString(args, "destinationPath"), ParseRequiredEnum<ExportFormat>(args, "format"), ct).ConfigureAwait(false),
                "freeze_batch" => await FreezeAsync().ConfigureAwait(false),
                "simulate_batch" => await SimulateAsync().ConfigureAwait(false),
                "request_physical_print" => await PhysicalAsync().ConfigureAwait(false),
                "pause_batch" => await PauseAsync().ConfigureAwait(false),
                "cancel_batch" => await CancelAsync().ConfigureAwait(false),
                "list_attention_items" => await ListAttentionAsync().ConfigureAwait(false),
                "request_reprint" => await ReprintAsync().ConfigureAwait(false),
                _ => throw new JsonRpcMethodException(JsonRpcInvalidParams, $"Unknown tool: {toolName}")
            };

            // Waits for every queued progress notification to be written, so all of them reach the
            // client before the final reply, which is sent only after this method returns.
            if (progressReporter is not null)
            {
                await progressReporter.FlushAsync().ConfigureAwait(false);
            }

            if (mutated)
            {
                // Runs after the flush but before the reply is serialized; a listener exception is
                // swallowed there and cannot change the result.
                NotifyBatchMutatedSafely(toolName, mutatedBatchId);
            }

            // The payload is serialized to JSON text and sent as one text block, not as structured
            // JSON.
            return BuildToolSuccess(JsonSerializer.Serialize(payload, SerializerOptions));

            // The local functions share args, ct and the captured flags with the switch. Each
            // mutating one records the batch id: freeze uses the id the facade returns, and the
            // others use the id from the arguments.
            async Task<object> FreezeAsync()
            {
                var result = await _facade.FreezeBatchAsync(ParseFreezeRequest(args), context.ClientName, ct).ConfigureAwait(false);
                mutated = true;
                mutatedBatchId = result.BatchId;
                return result;
            }

            async Task<object> SimulateAsync()
            {
                var batchId = GetRequiredGuid(args, "batchId");
                var result = await _facade.SimulateBatchAsync(batchId, context.ClientName, progressReporter, ct).ConfigureAwait(false);
                mutated = true;
                mutatedBatchId = batchId;
                return result;
            }

            async Task<object> PhysicalAsync()
            {
                var batchId = GetRequiredGuid(args, "batchId");
                var result = await _facade.RequestPhysicalPrintAsync(batchId, context.ClientName, progressReporter, ct).ConfigureAwait(false);
                mutated = true;
                mutatedBatchId = batchId;
                return result;
            }

            async Task<object> PauseAsync()
            {
                var batchId = GetRequiredGuid(args, "batchId");
                // The reason is optional for pause and cancel and is passed on as an empty string
                // when missing or not a string.
                var result = await _facade.PauseBatchAsync(batchId, context.ClientName, TryGetString(args, "reason") ?? string.Empty, ct).ConfigureAwait(false);
                mutated = true;
                mutatedBatchId = batchId;
                return result;
            }

            async Task<object> CancelAsync()
            {
                var batchId = GetRequiredGuid(args, "batchId");
                var result = await _facade.CancelBatchAsync(batchId, context.ClientName, TryGetString(args, "reason") ?? string.Empty, ct).ConfigureAwait(false);
                mutated = true;
                mutatedBatchId = batchId;
                return result;
            }

            async Task<object> ListAttentionAsync()
            {
                // A missing or blank batchId means attention items across all batches; a malformed
                // one still throws a validation error.
                var batchId = TryGetOptionalGuid(args, "batchId");
                return await _facade.ListAttentionItemsAsync(batchId, ct).ConfigureAwait(false);
            }

            async Task<object> ReprintAsync()
            {
                var batchId = GetRequiredGuid(args, "batchId");
                var childJobId = GetRequiredGuid(args, "childJobId");
                // Unlike pause and cancel, a reprint needs a non-blank reason, and it is checked
                // after both ids.
                var reason = GetRequiredString(args, "reason");
                var result = await _facade.RequestReprintAsync(batchId, childJobId, reason, context.ClientName, ct).ConfigureAwait(false);
                mutated = true;
                mutatedBatchId = batchId;
                return result;
            }
        }
        catch (McpOperationException ex)
        {
            if (progressReporter is not null)
            {
                await progressReporter.FlushAsync().ConfigureAwait(false);
            }

            return BuildToolError(ex.Code, ex.Message);
        }
        catch (JsonRpcMethodException)
        {
            throw;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            if (progressReporter is not null)
            {
                await progressReporter.FlushAsync().ConfigureAwait(false);
            }

            return BuildToolError("INTERNAL_ERROR", ex.Message);
        }
    }

    /// <summary>
    /// Maps a resource URI to a facade call and returns the JSON-serialized result as one text
    /// content item. A missing uri is a protocol error; a bad or unknown URI is an application
    /// error, which becomes -32000 in DispatchMessageAsync.
    /// </summary>
    private async Task<JsonObject> HandleResourcesReadAsync(JsonObject? parameters, CancellationToken ct)
    {
        var uri = TryGetString(parameters, "uri");
        if (string.IsNullOrWhiteSpace(uri))
        {
            throw new JsonRpcMethodException(JsonRpcInvalidParams, "Missing required 'uri' parameter for resources/read.");
        }

        object payload;
        if (string.Equals(uri, "printsplitter://status", StringComparison.OrdinalIgnoreCase))
        {
            payload = await _facade.GetStatusAsync(ct).ConfigureAwait(false);
        }
        else if (string.Equals(uri, "printsplitter://printers", StringComparison.OrdinalIgnoreCase))
        {
            // The printers resource includes offline printers but leaves out virtual ones and runs
            // without simulation, matching none of list_printers' defaults.
            payload = await _facade.ListPrintersAsync(false, true, false, ct).ConfigureAwait(false);
        }
        else if (string.Equals(uri, "printsplitter://templates", StringComparison.OrdinalIgnoreCase))
        {
            payload = await _facade.ListTemplatesAsync(ct).ConfigureAwait(false);
        }
        else if (uri.StartsWith("printsplitter://batches/", StringComparison.OrdinalIgnoreCase))
        {
            var raw = uri["printsplitter://batches/".Length..].Trim();
            if (!Guid.TryParse(raw, out var batchId))
            {
                throw new McpOperationException("VALIDATION_ERROR", $"Invalid batchId in resource URI: {uri}");
            }

            payload = await _facade.GetBatchStatusAsync(batchId, ct).ConfigureAwait(false)
                      ?? throw new McpOperationException("NOT_FOUND", SR.Get("Infra.Common.BatchNotFound"));
        }
        else
        {
            throw new McpOperationException("NOT_FOUND", $"Unknown resource URI: {uri}");
        }

        var text = JsonSerializer.Serialize(payload, SerializerOptions);
        return new JsonObject
        {
            ["contents"] = new JsonArray
            {
                new JsonObject
                {
                    // The URI is echoed exactly as the client sent it, including its casing, not
                    // in a normalized form.
                    ["uri"] = uri,
                    ["mimeType"] = "application/json",
                    ["text"] = text
                }
            }
        };
    }

    /// <summary>
    /// Expands one of two named prompts into a single user message of fixed instruction text. Names
    /// are matched case-sensitively, and any other name is a protocol error.
    /// </summary>
    private static JsonObject HandlePromptsGet(JsonObject? parameters)
    {
        var name = TryGetString(parameters, "name");
        if (string.IsNullOrWhiteSpace(name))
        {
            throw new JsonRpcMethodException(JsonRpcInvalidParams, "Missing required 'name' parameter for prompts/get.");
        }

        // Prompt arguments are read only as JSON strings; a value of any other type counts as
        // absent and takes the default text.
        var args = parameters?["arguments"] as JsonObject;
        if (string.Equals(name, "plan_bulk_print", StringComparison.Ordinal))
        {
            var files = TryGetString(args, "filePaths") ?? "<specify local file paths>";
            var copies = TryGetString(args, "copies") ?? "1";
            var printerHint = TryGetString(args, "printerHint") ?? "auto-select compatible online printers";
            // The argument values are inserted verbatim, so filePaths stays whatever
            // comma-separated text the client sent; nothing here splits or checks it.
            var text = $"Plan a safe bulk print job in PrintSplitter.\n" +
                       $"Files: {files}\n" +
                       $"Copies per file: {copies}\n" +
                       $"Printer preference: {printerHint}\n\n" +
                       $"Follow these steps strictly:\n" +
                       $"1. Call list_printers to inspect available online printers and their capabilities.\n" +
                       $"2. Call analyze_documents on the requested local file paths to verify page counts and protection status.\n" +
                       $"3. Call preview_split_plan to verify chunking, sheets, impressions, and printer pool balance.\n" +
                       $"4. Call freeze_batch to archive inputs and create a frozen batch.\n" +
                       $"5. Call simulate_batch first if you want a zero-paper dry run.\n" +
                       $"6. Only call request_physical_print when the user explicitly requests real printing; the desktop confirmation dialog will require manual approval.";

            return new JsonObject
            {
                ["description"] = "Step-by-step bulk print planning workflow with simulation before physical printing.",
                ["messages"] = new JsonArray
                {
                    new JsonObject
                    {
                        // Returned as a user-role message, so the client presents the workflow as
                        // if the user had asked for it.
                        ["role"] = "user",
                        ["content"] = new JsonObject
                        {
                            ["type"] = "text",
                            ["text"] = text
                        }
                    }
                }
            };
        }

        // This prompt has a required argument; it is checked here because the prompt list only
        // declares it.
        if (string.Equals(name, "diagnose_print_batch", StringComparison.Ordinal))
        {
            // The batchId is only checked for being present, not parsed as a UUID; it is copied
            // into the text as given.
            var batchId = TryGetString(args, "batchId");
            if (string.IsNullOrWhiteSpace(batchId))
            {
                throw new JsonRpcMethodException(JsonRpcInvalidParams, "Prompt 'diagnose_print_batch' requires argument 'batchId'.");
            }

            var text = $"Diagnose PrintSplitter batch {batchId}.\n" +
                       $"1. Call get_batch_status with batchId='{batchId}' to review child jobs, attempts, and audit events.\n" +
                       $"2. Call list_attention_items with batchId='{batchId}' to inspect any FailedConfirmed or Unknown items.\n" +
                       $"3. Summarize root causes and actionable next steps.\n" +
                       $"4. SAFETY RULE: Never attempt to auto-reprint child jobs in Unknown state; instruct the operator to verify physical paper output and resolve them manually in the PrintSplitter desktop app.";

            return new JsonObject
            {
                ["description"] = "Diagnose a PrintSplitter batch, attention items, and safe recovery options.",
                ["messages"] = new JsonArray
                {
                    new JsonObject
                    {
                        // Same single-message shape as the planning prompt, so clients handle both
                        // prompts alike.
                        ["role"] = "user",
                        ["content"] = new JsonObject
                        {
                            ["type"] = "text",
                            ["text"] = text
                        }
                    }
                }
            };
        }

        throw new JsonRpcMethodException(JsonRpcInvalidParams, $"Unknown prompt: {name}");
    }

    /// <summary>
    /// Guards the completed mutation against the listener: any exception the callback throws is
    /// discarded, so the tool still reports success.
    /// </summary>
    private void NotifyBatchMutatedSafely(string toolName, Guid? batchId)
    {
        try
        {
            _onBatchMutated?.Invoke(toolName, batchId);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Cancels the in-flight request whose id matches params.requestId. A missing params object, a
    /// missing requestId or an id that is not running is silently ignored, as notifications get no
    /// reply.
    /// </summary>
    private static void HandleCancelledNotification(
        JsonObject request,
        ConcurrentDictionary<string, CancellationTokenSource> inFlightCts)
    {
        var notificationParams = request["params"] as JsonObject;
        if (notificationParams is null || !notificationParams.ContainsKey("requestId"))
        {
            return;
        }

        // Normalized the same way as request ids, so a cancellation for requestId 5 matches
        // request id 5 but not id "5".
        var requestId = NormalizeIdKey(notificationParams["requestId"]);
        if (inFlightCts.TryGetValue(requestId, out var cts))
        {
            try
            {
                // The request may have finished and disposed its source between the lookup and
                // this call; the empty catch absorbs that.
                cts.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }
        }
    }

    /// <summary>
    /// Uses the raw JSON text as the key, so a number and a string stay distinct: 7 gives "7" while
    /// "7" gives "\"7\"". A missing or JSON null id gives the text null.
    /// </summary>
    private static string NormalizeIdKey(JsonNode? idNode) => idNode?.ToJsonString() ?? "null";

    /// <summary>
    /// Sends one message and swallows the usual signs of a gone peer: cancellation of the given
    /// token, I/O errors and a disposed stream. Any other exception still reaches the caller.
    /// </summary>
    private static async Task TrySendAsync(
        Func<string, CancellationToken, Task> sendMessageAsync,
        string json,
        CancellationToken ct)
    {
        try
        {
            await sendMessageAsync(json, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        catch (IOException)
        {
        }
        catch (ObjectDisposedException)
        {
        }
    }

    /// <summary>
    /// Turns facade progress reports into notifications/progress messages. It chains each send onto
    /// the previous one, so messages go out in Report order even when reports come from several
    /// threads, and Report itself never waits for I/O.
    /// </summary>
    private sealed class OrderedProgressReporter(
        JsonNode progressToken,
        Func<string, CancellationToken, Task> sendNotificationAsync,
        CancellationToken ct) : IProgress<ExecutionProgress>
    {
        /// <summary>
        /// Guards _tail, so two concurrent Report calls cannot both chain onto the same
        /// predecessor.
        /// </summary>
        private readonly object _sync = new();
        /// <summary>
        /// The last send in the chain; FlushAsync hands it out so callers can wait for everything
        /// queued so far.
        /// </summary>
        private Task _tail = Task.CompletedTask;

        public void Report(ExecutionProgress value)
        {
            // After cancellation, reports are dropped instead of queued.
            if (ct.IsCancellationRequested)
            {
                return;
            }

            // Progress is counted in impressions; a report of 40 completed out of 120 total is
            // sent as progress 40, total 120, with the message text.
            var notification = new JsonObject
            {
                ["jsonrpc"] = "2.0",
                ["method"] = "notifications/progress",
                ["params"] = new JsonObject
                {
                    ["progressToken"] = progressToken.DeepClone(),
                    ["progress"] = value.CompletedImpressions,
                    ["total"] = value.TotalImpressions,
                    ["message"] = value.Message
                }
            };

            // Serialized outside the lock to keep the critical section down to linking the chain.
            var payload = notification.ToJsonString();
            lock (_sync)
            {
                // The continuation ignores how the previous send ended and always runs the next
                // one. Unwrap makes the tail the inner send task, not the outer task that only
                // starts it. The explicit default scheduler keeps sends off whatever scheduler is
                // current on the reporting thread.
                _tail = _tail.ContinueWith(
                        _ => TrySendAsync(sendNotificationAsync, payload, ct),
                        CancellationToken.None,
                        TaskContinuationOptions.None,
                        TaskScheduler.Default)
                    .Unwrap();
            }
        }

        /// <summary>
        /// Returns the tail as it is now; reports queued after this call are not included in the
        /// returned task.
        /// </summary>
        public Task FlushAsync()
        {
            lock (_sync)
            {
                return _tail;
            }
        }
    }

    /// <summary>
    /// Builds the preview request. chunkSize stays null when absent, autoSplit defaults to true and
    /// useSimulation to false, the same defaults the tool schema declares.
    /// </summary>
    private static McpPlanRequest ParsePlanRequest(JsonObject args)
    {
        var sources = ParseSources(args);
        var printers = GetRequiredStringArray(args, "selectedPrinterIds");
        var chunkSize = TryGetInt(args, "chunkSize");
        var autoSplit = TryGetBool(args, "autoSplit") ?? true;
        var useSimulation = TryGetBool(args, "useSimulation") ?? false;
        return new McpPlanRequest(sources, printers, chunkSize, autoSplit, useSimulation);
    }

    /// <summary>
    /// Same fields as the preview request plus a required name, which is checked first, so a call
    /// missing both name and sources reports the name.
    /// </summary>
    private static McpFreezeRequest ParseFreezeRequest(JsonObject args)
    {
        var name = GetRequiredString(args, "name");
        var sources = ParseSources(args);
        var printers = GetRequiredStringArray(args, "selectedPrinterIds");
        var chunkSize = TryGetInt(args, "chunkSize");
        var autoSplit = TryGetBool(args, "autoSplit") ?? true;
        var useSimulation = TryGetBool(args, "useSimulation") ?? false;
        return new McpFreezeRequest(name, sources, printers, chunkSize, autoSplit, useSimulation);
    }

    /// <summary>
    /// Parses each source object in order, with the defaults the source schema declares. The first
    /// bad entry throws, and no partial list is returned.
    /// </summary>
    private static IReadOnlyList<McpSourceSpec> ParseSources(JsonObject args)
    {
        if (args["sources"] is not JsonArray sourcesArray || sourcesArray.Count == 0)
        {
            throw new McpOperationException("VALIDATION_ERROR", "Parameter 'sources' must be a non-empty array.");
        }

        var parsed = new List<McpSourceSpec>(sourcesArray.Count);
        foreach (var node in sourcesArray)
        {
            if (node is not JsonObject obj)
            {
                throw new McpOperationException("VALIDATION_ERROR", "Each entry in 'sources' must be an object.");
            }

            var path = GetRequiredString(obj, "path");
            // Copies is taken as given; an absent value becomes 1, and no range check is applied
            // here.
            var copies = TryGetInt(obj, "copies") ?? 1;
            var paperSize = TryGetString(obj, "paperSize") ?? "A4";
            // Enum values go through TryParseEnum, so duplex given as two_sided_long_edge parses
            // to TwoSidedLongEdge.
            var orientation = ParseOptionalEnum(obj, "orientation", PageOrientation.Portrait);
            var duplex = ParseOptionalEnum(obj, "duplex", DuplexMode.OneSided);
            var colorMode = ParseOptionalEnum(obj, "colorMode", PrintColorMode.Monochrome);
            var finishing = ParseOptionalEnum(obj, "finishing", FinishingMode.None);
            var collate = TryGetBool(obj, "collate") ?? true;
            var forceWholeDocument = TryGetBool(obj, "forceWholeDocument") ?? false;
            var paperSource = TryGetString(obj, "paperSource");
            var mediaType = TryGetString(obj, "mediaType");

            parsed.Add(new McpSourceSpec(
                path,
                copies,
                paperSize,
                orientation,
                duplex,
                colorMode,
                finishing,
                collate,
                forceWholeDocument,
                paperSource,
                mediaType));
        }

        return parsed;
    }

    /// <summary>
    /// Blank, missing and non-string values all count as missing. A valid value is returned
    /// untrimmed.
    /// </summary>
    private static string GetRequiredString(JsonObject obj, string key)
    {
        var value = TryGetString(obj, key);
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new McpOperationException("VALIDATION_ERROR", $"Missing required string parameter '{key}'.");
        }

        return value;
    }

    /// <summary>
    /// Guid.TryParse accepts the usual textual forms, with or without hyphens or braces; any other
    /// text gives a validation error naming the key.
    /// </summary>
    private static Guid GetRequiredGuid(JsonObject obj, string key)
    {
        var raw = GetRequiredString(obj, key);
        if (!Guid.TryParse(raw, out var id))
        {
            throw new McpOperationException("VALIDATION_ERROR", $"Parameter '{key}' must be a valid UUID.");
        }

        return id;
    }

    /// <summary>
    /// Returns null for an absent, blank or non-string value; only a present string that is not a
    /// UUID is rejected.
    /// </summary>
    private static Guid? TryGetOptionalGuid(JsonObject obj, string key)
    {
        var raw = TryGetString(obj, key);
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        if (!Guid.TryParse(raw, out var id))
        {
            throw new McpOperationException("VALIDATION_ERROR", $"Parameter '{key}' must be a valid UUID.");
        }

        return id;
    }

    /// <summary>
    /// The whole array is rejected if it is empty or if any one entry is not a non-blank string;
    /// the accepted entries are returned untrimmed.
    /// </summary>
    private static IReadOnlyList<string> GetRequiredStringArray(JsonObject obj, string key)
    {
        if (obj[key] is not JsonArray array || array.Count == 0)
        {
            throw new McpOperationException("VALIDATION_ERROR", $"Parameter '{key}' must be a non-empty string array.");
        }

        var result = new List<string>(array.Count);
        foreach (var node in array)
        {
            if (node is not JsonValue value || !value.TryGetValue<string>(out var text) || string.IsNullOrWhiteSpace(text))
            {
                throw new McpOperationException("VALIDATION_ERROR", $"All entries in '{key}' must be non-empty strings.");
            }

            result.Add(text);
        }

        return result;
    }

    /// <summary>
    /// Never throws: a missing key, a JSON null, a number, a boolean, an object or an array all
    /// give null. That is why a required string sent as a number is reported as missing rather than
    /// mistyped.
    /// </summary>
    private static string? TryGetString(JsonObject? obj, string key)
    {
        if (obj is null || !obj.TryGetPropertyValue(key, out var node) || node is null)
        {
            return null;
        }

        if (node is not JsonValue value || !value.TryGetValue<string>(out var text))
        {
            return null;
        }

        return text;
    }

    /// <summary>
    /// Accepts JSON true or false, or a string that bool.TryParse reads, such as "True". A missing
    /// key or JSON null gives null so the caller's default applies; any other present value throws.
    /// </summary>
    private static bool? TryGetBool(JsonObject obj, string key)
    {
        if (obj is null || !obj.TryGetPropertyValue(key, out var node) || node is null)
        {
            return null;
        }

        if (node is JsonValue value)
        {
            if (value.TryGetValue<bool>(out var b))
            {
                return b;
            }

            if (value.TryGetValue<string>(out var raw) && bool.TryParse(raw, out var parsed))
            {
                return parsed;
            }
        }

        throw new McpOperationException("VALIDATION_ERROR", $"Parameter '{key}' must be a boolean.");
    }

    /// <summary>
    /// Accepts JSON numbers that fit in an int: 20 gives 20, while "20" (a string), 2.5 or
    /// 3000000000 throw a validation error. A missing key or JSON null gives null.
    /// </summary>
    private static int? TryGetInt(JsonObject obj, string key)
    {
        if (obj is null || !obj.TryGetPropertyValue(key, out var node) || node is null)
        {
            return null;
        }

        if (node is JsonValue value)
        {
            if (value.TryGetValue<int>(out var i))
            {
                return i;
            }

            if (value.TryGetValue<long>(out var l) && l is >= int.MinValue and <= int.MaxValue)
            {
                return (int)l;
            }
        }

        throw new McpOperationException("VALIDATION_ERROR", $"Parameter '{key}' must be an integer.");
    }

    /// <summary>
    /// Unlike the optional form, a missing value is an error and no default is used.
    /// </summary>
    private static TEnum ParseRequiredEnum<TEnum>(JsonObject obj, string key) where TEnum : struct, Enum
    {
        var raw = GetRequiredString(obj, key);
        if (TryParseEnum(raw, out TEnum parsed))
        {
            return parsed;
        }

        throw new McpOperationException("VALIDATION_ERROR", $"Invalid value '{raw}' for parameter '{key}'.");
    }

    /// <summary>
    /// A missing, blank or non-string value gives the default; only a present string that names no
    /// member throws.
    /// </summary>
    private static TEnum ParseOptionalEnum<TEnum>(JsonObject obj, string key, TEnum defaultValue) where TEnum : struct, Enum
    {
        var raw = TryGetString(obj, key);
        if (string.IsNullOrWhiteSpace(raw))
        {
            return defaultValue;
        }

        if (TryParseEnum(raw, out TEnum parsed))
        {
            return parsed;
        }

        throw new McpOperationException("VALIDATION_ERROR", $"Invalid value '{raw}' for parameter '{key}'.");
    }

    /// <summary>
    /// Tries the trimmed text case-insensitively, then again without underscores and hyphens, so
    /// "Two-Sided-Long-Edge" matches TwoSidedLongEdge. Enum.IsDefined rejects results that name no
    /// single member, so a numeric string passes only if it equals a member's value.
    /// </summary>
    private static bool TryParseEnum<TEnum>(string raw, out TEnum value) where TEnum : struct, Enum
    {
        var normalized = raw.Trim();
        if (Enum.TryParse(normalized, ignoreCase: true, out value) && Enum.IsDefined(value))
        {
            return true;
        }

        if (Enum.TryParse(normalized.Replace("_", string.Empty, StringComparison.Ordinal).Replace("-", string.Empty, StringComparison.Ordinal), ignoreCase: true, out value) && Enum.IsDefined(value))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Wraps already-serialized payload text as the single text content item of a tool result.
    /// </summary>
    private static JsonObject BuildToolSuccess(string text)
    {
        return new JsonObject
        {
            ["content"] = new JsonArray
            {
                new JsonObject
                {
                    // The payload travels as text, so clients must parse the JSON string
                    // themselves.
                    ["type"] = "text",
                    ["text"] = text
                }
            },
            ["isError"] = false
        };
    }

    /// <summary>
    /// Produces the same shape as a success result, but with isError true and a text body of
    /// camelCase JSON holding code and message, for example a NOT_FOUND code with its message.
    /// </summary>
    public static JsonObject BuildToolError(string code, string message)
    {
        var structured = JsonSerializer.Serialize(new { code, message }, SerializerOptions);
        return new JsonObject
        {
            ["content"] = new JsonArray
            {
                new JsonObject
                {
                    ["type"] = "text",
                    ["text"] = structured
                }
            },
            ["isError"] = true
        };
    }

    /// <summary>
    /// Builds the success envelope. A null id is written as JSON null, and the id is cloned because
    /// the same node may be attached to more than one response tree.
    /// </summary>
    private static string BuildJsonRpcSuccess(JsonNode? idNode, JsonNode result)
    {
        var response = new JsonObject
        {
            ["jsonrpc"] = "2.0",
            ["id"] = idNode?.DeepClone(),
            ["result"] = result
        };

        return response.ToJsonString();
    }

    /// <summary>
    /// Builds the error envelope. The application code goes under error.data.code only when it is
    /// non-blank, so a NOT_FOUND failure becomes code -32000, the message, and data with code
    /// NOT_FOUND.
    /// </summary>
    private static string BuildJsonRpcError(JsonNode? idNode, int code, string message, string? appErrorCode = null)
    {
        var error = new JsonObject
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

        var response = new JsonObject
        {
            ["jsonrpc"] = "2.0",
            ["id"] = idNode?.DeepClone(),
            ["error"] = error
        };

        return response.ToJsonString();
    }

    /// <summary>
    /// Marks failures that must stay JSON-RPC errors; HandleToolsCallAsync rethrows it, unlike
    /// McpOperationException, which it turns into a tool result.
    /// </summary>
    private sealed class JsonRpcMethodException(int code, string message, string? errorCode = null) : Exception(message)
    {
        public int Code { get; } = code;
        public string? ErrorCode { get; } = errorCode;
    }

    /// <summary>
    /// Shared by preview_split_plan and freeze_batch. The defaults and enum names listed here match
    /// what ParseSources applies, although the parser also accepts other casings and underscore or
    /// hyphen variants.
    /// </summary>
    private static JsonObject BuildSourceItemSchema()
    {
        return new JsonObject
        {
            ["type"] = "object",
            ["required"] = new JsonArray("path"),
            ["properties"] = new JsonObject
            {
                ["path"] = new JsonObject { ["type"] = "string", ["description"] = "Absolute local file path." },
                ["copies"] = new JsonObject { ["type"] = "integer", ["minimum"] = 1, ["default"] = 1 },
                ["paperSize"] = new JsonObject { ["type"] = "string", ["default"] = "A4" },
                ["orientation"] = new JsonObject { ["type"] = "string", ["enum"] = new JsonArray("Portrait", "Landscape"), ["default"] = "Portrait" },
                ["duplex"] = new JsonObject { ["type"] = "string", ["enum"] = new JsonArray("OneSided", "TwoSidedLongEdge", "TwoSidedShortEdge"), ["default"] = "OneSided" },
                ["colorMode"] = new JsonObject { ["type"] = "string", ["enum"] = new JsonArray("Monochrome", "Color"), ["default"] = "Monochrome" },
                ["finishing"] = new JsonObject { ["type"] = "string", ["enum"] = new JsonArray("None", "Staple", "Booklet", "SaddleStitch"), ["default"] = "None" },
                ["collate"] = new JsonObject { ["type"] = "boolean", ["default"] = true },
                ["forceWholeDocument"] = new JsonObject { ["type"] = "boolean", ["default"] = false },
                ["paperSource"] = new JsonObject { ["type"] = "string" },
                ["mediaType"] = new JsonObject { ["type"] = "string" }
            }
        };
    }

    /// <summary>
    /// Adds behaviour hints for clients to every tool. openWorldHint is always false, and each
    /// tool's read-only, destructive and idempotent flags are given by its caller below.
    /// </summary>
    private static JsonObject BuildToolDefinition(string name, string description, JsonObject inputSchema, bool readOnlyHint, bool destructiveHint, bool idempotentHint)
    {
        return new JsonObject
        {
            ["name"] = name,
            ["description"] = description,
            ["inputSchema"] = inputSchema,
            ["annotations"] = new JsonObject
            {
                ["readOnlyHint"] = readOnlyHint,
                ["destructiveHint"] = destructiveHint,
                ["idempotentHint"] = idempotentHint,
                ["openWorldHint"] = false
            }
        };
    }

    /// <summary>
    /// The tool names here have to match the switch in HandleToolsCallAsync. A listed name with no
    /// case there would fail with Unknown tool, and a case with no listing would be callable but
    /// hidden from clients.
    /// </summary>
    private static JsonNode BuildToolsListNode()
    {
        // The required lists and minimums here are advertised to clients only; the parsing helpers
        // perform their own checks on the arguments they read.
        var tools = new JsonArray
        {
            BuildToolDefinition(
                "list_printers",
                "List available physical or simulated printers and their paper, duplex, color, and finishing capabilities.",
                new JsonObject
                {
                    ["type"] = "object",
                    ["properties"] = new JsonObject
                    {
                        ["includeVirtual"] = new JsonObject { ["type"] = "boolean", ["default"] = false },
                        ["includeOffline"] = new JsonObject { ["type"] = "boolean", ["default"] = false },
                        ["useSimulation"] = new JsonObject { ["type"] = "boolean", ["default"] = false }
                    }
                },
                readOnlyHint: true,
                destructiveHint: false,
                idempotentHint: true),
            BuildToolDefinition(
                "analyze_documents",
                "Analyze local PDF, Office, or image files for format, page count, protection status, and file size.",
                new JsonObject
                {
                    ["type"] = "object",
                    ["required"] = new JsonArray("paths"),
                    ["properties"] = new JsonObject
                    {
                        ["paths"] = new JsonObject
                        {
                            ["type"] = "array",
                            ["minItems"] = 1,
                            ["items"] = new JsonObject { ["type"] = "string" }
                        }
                    }
                },
                readOnlyHint: true,
                destructiveHint: false,
                idempotentHint: true),
            BuildToolDefinition(
                "preview_split_plan",
                "Preview deterministic job splitting, estimated impressions, sheets, and printer pool distribution without modifying state.",
                new JsonObject
                {
                    ["type"] = "object",
                    ["required"] = new JsonArray("sources", "selectedPrinterIds"),
                    ["properties"] = new JsonObject
                    {
                        ["sources"] = new JsonObject
                        {
                            ["type"] = "array",
                            ["minItems"] = 1,
                            ["items"] = BuildSourceItemSchema()
                        },
                        ["selectedPrinterIds"] = new JsonObject
                        {
                            ["type"] = "array",
                            ["minItems"] = 1,
                            ["items"] = new JsonObject { ["type"] = "string" }
                        },
                        ["chunkSize"] = new JsonObject { ["type"] = "integer", ["minimum"] = 1 },
                        ["autoSplit"] = new JsonObject { ["type"] = "boolean", ["default"] = true },
                        ["useSimulation"] = new JsonObject { ["type"] = "boolean", ["default"] = false }
                    }
                },
                readOnlyHint: true,
                destructiveHint: false,
                idempotentHint: true),
            BuildToolDefinition(
                "list_batches",
                "List recent print batches in PrintSplitter ordered by creation time descending.",
                new JsonObject
                {
                    ["type"] = "object",
                    ["properties"] = new JsonObject
                    {
                        ["limit"] = new JsonObject { ["type"] = "integer", ["minimum"] = 1, ["default"] = 20 }
                    }
                },
                readOnlyHint: true,
                destructiveHint: false,
                idempotentHint: true),
            BuildToolDefinition(
                "get_batch_status",
                "Retrieve detailed status, child jobs, attempts, and recent audit events for a specific batch.",
                new JsonObject
                {
                    ["type"] = "object",
                    ["required"] = new JsonArray("batchId"),
                    ["properties"] = new JsonObject
                    {
                        ["batchId"] = new JsonObject { ["type"] = "string", ["format"] = "uuid" }
                    }
                },
                readOnlyHint: true,
                destructiveHint: false,
                idempotentHint: true),
            BuildToolDefinition(
                "list_templates",
                "List saved PrintSplitter print task templates.",
                new JsonObject
                {
                    ["type"] = "object",
                    ["properties"] = new JsonObject()
                },
                readOnlyHint: true,
                destructiveHint: false,
                idempotentHint: true),
            BuildToolDefinition(
                "export_batch_report",
                "Export a batch audit and execution report as JSON or CSV to an allowed local destination path.",
                new JsonObject
                {
                    ["type"] = "object",
                    ["required"] = new JsonArray("batchId", "destinationPath", "format"),
                    ["properties"] = new JsonObject
                    {
                        ["batchId"] = new JsonObject { ["type"] = "string", ["format"] = "uuid" },
                        ["destinationPath"] = new JsonObject { ["type"] = "string" },
                        ["format"] = new JsonObject { ["type"] = "string", ["enum"] = new JsonArray("Json", "Csv", "json", "csv") }
                    }
                },
                readOnlyHint: false,
                destructiveHint: false,
                idempotentHint: true),
            BuildToolDefinition(
                "freeze_batch",
                "Archive source files and freeze an immutable split print batch ready for simulation or confirmed physical execution.",
                new JsonObject
                {
                    ["type"] = "object",
                    ["required"] = new JsonArray("name", "sources", "selectedPrinterIds"),
                    ["properties"] = new JsonObject
                    {
                        ["name"] = new JsonObject { ["type"] = "string", ["minLength"] = 1 },
                        ["sources"] = new JsonObject
                        {
                            ["type"] = "array",
                            ["minItems"] = 1,
                            ["items"] = BuildSourceItemSchema()
                        },
                        ["selectedPrinterIds"] = new JsonObject
                        {
                            ["type"] = "array",
                            ["minItems"] = 1,
                            ["items"] = new JsonObject { ["type"] = "string" }
                        },
                        ["chunkSize"] = new JsonObject { ["type"] = "integer", ["minimum"] = 1 },
                        ["autoSplit"] = new JsonObject { ["type"] = "boolean", ["default"] = true },
                        ["useSimulation"] = new JsonObject { ["type"] = "boolean", ["default"] = false }
                    }
                },
                readOnlyHint: false,
                destructiveHint: false,
                idempotentHint: false),
            BuildToolDefinition(
                "simulate_batch",
                "Execute a frozen batch strictly on simulated printers with zero physical paper consumption.",
                new JsonObject
                {
                    ["type"] = "object",
                    ["required"] = new JsonArray("batchId"),
                    ["properties"] = new JsonObject
                    {
                        ["batchId"] = new JsonObject { ["type"] = "string", ["format"] = "uuid" }
                    }
                },
                readOnlyHint: false,
                destructiveHint: false,
                idempotentHint: false),
            BuildToolDefinition(
                "request_physical_print",
                "Request physical printing of a frozen batch. Requires valid license and explicit manual approval in the desktop confirmation dialog.",
                new JsonObject
                {
                    ["type"] = "object",
                    ["required"] = new JsonArray("batchId"),
                    ["properties"] = new JsonObject
                    {
                        ["batchId"] = new JsonObject { ["type"] = "string", ["format"] = "uuid" }
                    }
                },
                readOnlyHint: false,
                destructiveHint: true,
                idempotentHint: false),
            BuildToolDefinition(
                "pause_batch",
                "Pause an active print batch with an audit reason.",
                new JsonObject
                {
                    ["type"] = "object",
                    ["required"] = new JsonArray("batchId"),
                    ["properties"] = new JsonObject
                    {
                        ["batchId"] = new JsonObject { ["type"] = "string", ["format"] = "uuid" },
                        ["reason"] = new JsonObject { ["type"] = "string" }
                    }
                },
                readOnlyHint: false,
                destructiveHint: false,
                idempotentHint: true),
            BuildToolDefinition(
                "cancel_batch",
                "Cancel pending child jobs in a batch with an audit reason.",
                new JsonObject
                {
                    ["type"] = "object",
                    ["required"] = new JsonArray("batchId"),
                    ["properties"] = new JsonObject
                    {
                        ["batchId"] = new JsonObject { ["type"] = "string", ["format"] = "uuid" },
                        ["reason"] = new JsonObject { ["type"] = "string" }
                    }
                },
                readOnlyHint: false,
                destructiveHint: true,
                idempotentHint: true),
            BuildToolDefinition(
                "list_attention_items",
                "List child jobs that require attention (FailedConfirmed or Unknown) across all batches or a specific batch.",
                new JsonObject
                {
                    ["type"] = "object",
                    ["properties"] = new JsonObject
                    {
                        ["batchId"] = new JsonObject { ["type"] = "string", ["format"] = "uuid" }
                    }
                },
                readOnlyHint: true,
                destructiveHint: false,
                idempotentHint: true),
            BuildToolDefinition(
                "request_reprint",
                "Request a manual reprint of a confirmed terminal child job (never allowed for Unknown jobs). Requires manual approval in the desktop confirmation dialog.",
                new JsonObject
                {
                    ["type"] = "object",
                    ["required"] = new JsonArray("batchId", "childJobId", "reason"),
                    ["properties"] = new JsonObject
                    {
                        ["batchId"] = new JsonObject { ["type"] = "string", ["format"] = "uuid" },
                        ["childJobId"] = new JsonObject { ["type"] = "string", ["format"] = "uuid" },
                        ["reason"] = new JsonObject { ["type"] = "string", ["minLength"] = 1 }
                    }
                },
                readOnlyHint: false,
                destructiveHint: true,
                idempotentHint: false)
        };

        // Built once into CachedToolsList during static initialization and cloned for every
        // tools/list reply.
        return new JsonObject { ["tools"] = tools };
    }

    /// <summary>
    /// These fixed URIs are the ones HandleResourcesReadAsync compares against, although it also
    /// accepts other casings.
    /// </summary>
    private static JsonNode BuildResourcesListNode()
    {
        return new JsonObject
        {
            ["resources"] = new JsonArray
            {
                new JsonObject
                {
                    // Served from the facade's status call; the description states what the client
                    // should expect the payload to contain.
                    ["uri"] = "printsplitter://status",
                    ["name"] = "PrintSplitter Status",
                    ["description"] = "Current PrintSplitter version, simulation mode, MCP state, license summary, and batch counts.",
                    ["mimeType"] = "application/json"
                },
                new JsonObject
                {
                    ["uri"] = "printsplitter://printers",
                    ["name"] = "Available Printers",
                    ["description"] = "Detected printers and their capabilities.",
                    ["mimeType"] = "application/json"
                },
                new JsonObject
                {
                    ["uri"] = "printsplitter://templates",
                    ["name"] = "Print Task Templates",
                    ["description"] = "Saved reusable print configuration templates.",
                    ["mimeType"] = "application/json"
                }
            }
        };
    }

    /// <summary>
    /// The single template matches the batches prefix branch in HandleResourcesReadAsync, which
    /// reads the UUID from the rest of the URI.
    /// </summary>
    private static JsonNode BuildResourceTemplatesListNode()
    {
        return new JsonObject
        {
            ["resourceTemplates"] = new JsonArray
            {
                new JsonObject
                {
                    // The placeholder stands for a batch UUID; any text after the prefix that does
                    // not parse as one is rejected with VALIDATION_ERROR.
                    ["uriTemplate"] = "printsplitter://batches/{batchId}",
                    ["name"] = "Print Batch Detail",
                    ["description"] = "Detailed batch snapshot including child jobs, attempts, and recent audit events.",
                    ["mimeType"] = "application/json"
                }
            }
        };
    }

    /// <summary>
    /// Lists the two prompts HandlePromptsGet can expand, with their arguments. The required flags
    /// are only advertised; HandlePromptsGet enforces batchId itself and fills in defaults for the
    /// others.
    /// </summary>
    private static JsonNode BuildPromptsListNode()
    {
        return new JsonObject
        {
            ["prompts"] = new JsonArray
            {
                new JsonObject
                {
                    // All three of its arguments are optional, and each one that is missing gets
                    // fixed placeholder text in the expanded prompt.
                    ["name"] = "plan_bulk_print",
                    ["description"] = "Guide safe bulk print planning from document analysis and split preview through freeze and simulation.",
                    ["arguments"] = new JsonArray
                    {
                        new JsonObject
                        {
                            // Passed on as one string; nothing splits the comma-separated paths
                            // before they are written into the prompt.
                            ["name"] = "filePaths",
                            ["description"] = "Comma-separated local document paths to print.",
                            ["required"] = false
                        },
                        new JsonObject
                        {
                            ["name"] = "copies",
                            ["description"] = "Desired copy count per document.",
                            ["required"] = false
                        },
                        new JsonObject
                        {
                            ["name"] = "printerHint",
                            ["description"] = "Preferred printer or capability hint.",
                            ["required"] = false
                        }
                    }
                },
                new JsonObject
                {
                    ["name"] = "diagnose_print_batch",
                    ["description"] = "Inspect a batch and its attention items while enforcing manual verification for Unknown jobs.",
                    ["arguments"] = new JsonArray
                    {
                        new JsonObject
                        {
                            // Required here and checked again in HandlePromptsGet, which throws
                            // invalid params when it is blank.
                            ["name"] = "batchId",
                            ["description"] = "Batch UUID to diagnose.",
                            ["required"] = true
                        }
                    }
                }
            }
        };
    }
}
