/*
 * Accepts connections on a named pipe that only the current user can open, and runs each one
 * through a caller-supplied session handler on its own task. A semaphore caps concurrency. The
 * accept loop takes a slot before it listens on a pipe instance, and that slot passes to the
 * session, which releases it when it ends. So connected sessions never exceed
 * maxConcurrentSessions. Start launches the loop once. DisposeAsync cancels the shared token,
 * waits a grace period for the loop and then for the sessions, and force-disposes any session
 * still running. Two dictionaries keyed by session id hold the running sessions and their
 * completion tasks so shutdown can reach them.
 */
using System.Collections.Concurrent;
using System.IO.Pipes;

namespace PrintSplitter.Infrastructure.Mcp;

/// <summary>
/// Hardened named-pipe server implementation for MCP session execution.
/// </summary>
public sealed class McpNamedPipeServer : IAsyncDisposable
{
    /// <summary>
    /// Applied once to the accept loop and again to the sessions, so shutdown can wait up to twice
    /// this before it forces sessions closed.
    /// </summary>
    private static readonly TimeSpan ShutdownGracePeriod = TimeSpan.FromSeconds(3);
    /// <summary>
    /// Extra wait after force-disposing stuck sessions, so their finally blocks can release slots
    /// and complete.
    /// </summary>
    private static readonly TimeSpan ForcedShutdownWait = TimeSpan.FromMilliseconds(500);

    private readonly string _pipeName;
    private readonly Func<McpPipeSession, CancellationToken, Task> _sessionHandler;
    /// <summary>
    /// One slot is held for each connected session and for the one pipe instance waiting for a
    /// connection.
    /// </summary>
    private readonly SemaphoreSlim _sessionSlots;

    private Task? _acceptLoopTask;
    /// <summary>
    /// 0/1 flags changed with Interlocked, so Start and DisposeAsync each take effect only once
    /// across threads.
    /// </summary>
    private int _started;
    private int _disposed;

    /// <summary>
    /// Maps a session id to a task that completes only after that session's cleanup has run;
    /// DisposeAsync waits on these.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, Task> _activeSessions = new();
    /// <summary>
    /// Holds the session objects so shutdown can dispose them when handlers do not finish in time.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, McpPipeSession> _sessions = new();
    /// <summary>
    /// Cancelled once by DisposeAsync; its token flows to the accept loop and to every session
    /// handler.
    /// </summary>
    private readonly CancellationTokenSource _shutdownCts = new();

    public McpNamedPipeServer(
        string pipeName,
        Func<McpPipeSession, CancellationToken, Task> sessionHandler,
        int maxConcurrentSessions = 8)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(pipeName);
        ArgumentNullException.ThrowIfNull(sessionHandler);

        if (maxConcurrentSessions < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(maxConcurrentSessions), "Maximum concurrent sessions must be at least 1.");
        }

        _pipeName = pipeName;
        _sessionHandler = sessionHandler;
        // Initial and maximum counts are equal, so releasing more slots than were taken throws,
        // which keeps the slot accounting strict.
        _sessionSlots = new SemaphoreSlim(maxConcurrentSessions, maxConcurrentSessions);
    }

    public string PipeName => _pipeName;

    /// <summary>
    /// Turns false as soon as disposal begins, even while sessions are still draining.
    /// </summary>
    public bool IsRunning => Volatile.Read(ref _started) == 1 && Volatile.Read(ref _disposed) == 0;

    public int ActiveSessionCount => _activeSessions.Count;

    /// <summary>
    /// Starts the accept loop. Acquires the first session slot up front so shutdown can never
    /// observe a continuation in which a newly accepted connection lacks a slot to release.
    /// </summary>
    public void Start()
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);

        // Only the first caller goes on; later calls return without doing anything.
        if (Interlocked.CompareExchange(ref _started, 1, 0) != 0)
        {
            return;
        }

        _sessionSlots.Wait(_shutdownCts.Token);

        NamedPipeServerStream? initialStream = null;
        try
        {
            initialStream = CreateServerStream();
            // The loop takes ownership of both the stream and the slot. If creating or scheduling
            // throws, the catch returns both and resets _started so Start can be called again.
            _acceptLoopTask = Task.Run(() => AcceptLoopAsync(initialStream, _shutdownCts.Token));
        }
        catch
        {
            initialStream?.Dispose();
            _sessionSlots.Release();
            Volatile.Write(ref _started, 0);
            throw;
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Only the first call runs the shutdown sequence.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        try
        {
            // Cancelling ends WaitAsync and WaitForConnectionAsync in the loop and signals
            // handlers through their token.
            await _shutdownCts.CancelAsync().ConfigureAwait(false);
        }
        catch (ObjectDisposedException)
        {
        }

        var acceptTask = _acceptLoopTask;

        if (acceptTask is not null)
        {
            // Waits at most the grace period; a loop still running after that is not awaited
            // further.
            await Task.WhenAny(acceptTask, Task.Delay(ShutdownGracePeriod)).ConfigureAwait(false);
        }

        // Each task in this snapshot completes only after its session's finally block has released
        // its slot.
        var activeSessions = _activeSessions.Values.ToArray();

        if (activeSessions.Length > 0)
        {
            var allDone = Task.WhenAll(activeSessions);
            await Task.WhenAny(allDone, Task.Delay(ShutdownGracePeriod)).ConfigureAwait(false);

            if (!allDone.IsCompleted)
            {
                // Disposes sessions whose handlers ignored cancellation; RunSessionAsync's finally
                // disposes each one again when the handler unwinds.
                foreach (var session in _sessions.Values.ToArray())
                {
                    await session.DisposeAsync().ConfigureAwait(false);
                }

                await Task.WhenAny(allDone, Task.Delay(ForcedShutdownWait)).ConfigureAwait(false);
            }
        }

        _shutdownCts.Dispose();

        // The semaphore is disposed only when nothing can still release into it: the loop has
        // finished and no session remains.
        if (acceptTask is null || acceptTask.IsCompleted)
        {
            if (_activeSessions.IsEmpty)
            {
                _sessionSlots.Dispose();
            }
        }
    }

    private NamedPipeServerStream CreateServerStream()
    {
        // All instances share the name and allow the maximum instance count, so a new instance can
        // listen while earlier ones stay connected.
        return new NamedPipeServerStream(
            _pipeName,
            PipeDirection.InOut,
            NamedPipeServerStream.MaxAllowedServerInstances,
            PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
    }

    private async Task AcceptLoopAsync(NamedPipeServerStream? pendingStream, CancellationToken ct)
    {
        // Start() pre-acquires one slot and hands us its pre-created stream. pendingStream
        // and ownsSlot are always read here, after that hand-off has completed, so they are
        // never racing with Start()'s own writes through its local variable.
        var ownsSlot = pendingStream is not null;

        // Exceptions other than shutdown-time cancellation and a client dropping while connecting
        // end the loop and fault its task; the finally still returns any stream and slot not yet
        // handed to a session.
        try
        {
            while (!ct.IsCancellationRequested)
            {
                if (!ownsSlot)
                {
                    // Waits here while every slot is in use, so no new instance listens until some
                    // session ends.
                    await _sessionSlots.WaitAsync(ct).ConfigureAwait(false);
                    ownsSlot = true;
                }

                // The first pass reuses the stream from Start; later passes create a fresh
                // instance.
                pendingStream ??= CreateServerStream();

                try
                {
                    await pendingStream.WaitForConnectionAsync(ct).ConfigureAwait(false);
                }
                catch (IOException)
                {
                    // Only this instance is broken; the slot is kept and a fresh instance listens
                    // on the next pass.
                    await pendingStream.DisposeAsync().ConfigureAwait(false);
                    pendingStream = null;
                    continue;
                }

                // From here the stream and slot belong to the session; clearing both keeps the
                // finally block from disposing or releasing them.
                var connectedStream = pendingStream;
                pendingStream = null;
                ownsSlot = false;

                var session = new McpPipeSession(connectedStream);
                // RunContinuationsAsynchronously keeps DisposeAsync's continuations from running
                // on the session task that completes this.
                var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                // Registered before the session task starts, so the removal in RunSessionAsync
                // cannot run ahead of these inserts.
                _sessions[session.SessionId] = session;
                _activeSessions[session.SessionId] = completion.Task;

                // Detached on purpose: one session must never block the accept loop. A slow or
                // misbehaving client cannot promptly abort blocking pipe I/O, so awaiting the
                // session here would let it stall every other client and every shutdown.
                _ = Task.Run(() => RunSessionAsync(session, completion, ct), CancellationToken.None);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        catch (ObjectDisposedException) when (ct.IsCancellationRequested)
        {
        }
        finally
        {
            if (pendingStream is not null)
            {
                await pendingStream.DisposeAsync().ConfigureAwait(false);
            }

            if (ownsSlot)
            {
                _sessionSlots.Release();
            }
        }
    }

    private async Task RunSessionAsync(
        McpPipeSession session,
        TaskCompletionSource completion,
        CancellationToken ct)
    {
        try
        {
            // Every handler exception is swallowed, so one failing session cannot affect the
            // others, and the cleanup in finally always runs.
            await _sessionHandler(session, ct).ConfigureAwait(false);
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
        catch (Exception)
        {
        }
        finally
        {
            // The entries are removed and the session disposed before the slot is released. The
            // completion is set last, so a session task DisposeAsync sees as finished has already
            // given back its slot.
            _activeSessions.TryRemove(session.SessionId, out _);
            _sessions.TryRemove(session.SessionId, out _);
            await session.DisposeAsync().ConfigureAwait(false);
            _sessionSlots.Release();
            completion.TrySetResult();
        }
    }
}
