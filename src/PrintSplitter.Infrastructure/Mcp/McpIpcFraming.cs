/*
 * Sends and receives length-prefixed, strict UTF-8 JSON messages over named pipes. McpIpcFraming
 * holds the stream-agnostic framing, and both endpoint classes call it. McpNamedPipeClient opens
 * one local, current-user outbound connection and must connect before it sends or reads.
 * McpPipeSession wraps one server stream that was already accepted. Each endpoint serialises
 * writes through its own SemaphoreSlim, while reads take no lock. Both endpoints use an
 * Interlocked disposed flag so that disposal runs once, and disposal waits up to one second for an
 * in-flight write before disposing the lock.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.IO.Pipes;
using System.Text;

namespace PrintSplitter.Infrastructure.Mcp;

/// <summary>
/// Strict transport framing used by the MCP pipe connector.
/// <para>
/// Frame layout: 4‑byte unsigned 32‑bit little‑endian payload length followed by an
/// exact number of UTF‑8 bytes. The maximum accepted payload is 4 MiB (4 194 304 bytes).
/// Every received length prefix is checked against that ceiling before allocation; a zero
/// length, an oversized length, a partial header or a partial payload raises
/// <see cref="InvalidDataException"/>. Payload bytes must decode as
/// strict UTF‑8 (malformed sequences raise <see cref="InvalidDataException"/>).
/// </para>
/// <para>
/// The framer is stream‑agnostic and is shared by the pipe client and the per-connection session.
/// Multi‑byte reads are loop‑driven, so <see cref="Stream.ReadAsync(Memory{byte}, CancellationToken)"/>
/// partial results are normal; when zero bytes arrive, a clean disconnect
/// (no header bytes read) yields <c>null</c>, while truncation (some bytes but not the full frame) raises.
/// </para>
/// </summary>
public static class McpIpcFraming
{
    /// <summary>
    /// The false argument omits a byte-order mark, and throwOnInvalidBytes makes encoding throw on
    /// lone surrogates and decoding throw on malformed bytes.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, throwOnInvalidBytes: true);

    private const int HeaderSize = 4;

    /// <summary>Maximum accepted payload length in bytes (4 MiB = 4 194 304 bytes).</summary>
    public const int MaxFrameBytes = 4 * 1024 * 1024;

    /// <summary>
    /// Writes a single binary frame to <paramref name="stream"/>.
    /// The framer prepends a 4-byte
    /// <b>little-endian</b> unsigned 32-bit length and writes length + payload in one
    /// <see cref="Stream.WriteAsync(ReadOnlyMemory{byte}, CancellationToken)"/>
    /// call (single allocation: a rented 4 + N buffer). When <paramref name="writeLock"/>
    /// is supplied, the write and flush are serialised through it.
    /// </summary>
    public static async Task WriteFrameAsync(Stream stream, ReadOnlyMemory<byte> utf8Payload, SemaphoreSlim? writeLock = null, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(stream);
        // Zero-length payloads are refused here just as the reader refuses a zero length prefix,
        // so a writer cannot emit a frame its peer would reject.
        if (utf8Payload.Length == 0 || utf8Payload.Length > MaxFrameBytes)
        {
            throw new InvalidDataException(
                $"IPC frame payload length {utf8Payload.Length} is out of bounds (allowed: 1..{MaxFrameBytes} bytes).");
        }

        var totalLength = HeaderSize + utf8Payload.Length;
        // Rent can return a larger array, so only the first totalLength bytes are used; for
        // example, a 10-byte payload gives totalLength 14.
        var rented = ArrayPool<byte>.Shared.Rent(totalLength);
        var lockAcquired = false;
        try
        {
            // A 300-byte payload writes the header bytes 2C 01 00 00.
            BinaryPrimitives.WriteUInt32LittleEndian(rented.AsSpan(0, HeaderSize), (uint)utf8Payload.Length);
            utf8Payload.Span.CopyTo(rented.AsSpan(HeaderSize, utf8Payload.Length));
            // The frame is built before the lock is taken, so the lock is held only for the write
            // and flush.
            if (writeLock is not null)
            {
                await writeLock.WaitAsync(ct).ConfigureAwait(false);
                // lockAcquired is set only after WaitAsync succeeds, so a cancelled wait never
                // releases a lock it does not hold.
                lockAcquired = true;
            }
            // Header and payload go out in one write, so under the lock two frames cannot
            // interleave; without a writeLock, concurrent callers are not serialised.
            await stream.WriteAsync(rented.AsMemory(0, totalLength), ct).ConfigureAwait(false);
            await stream.FlushAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            if (lockAcquired)
            {
                writeLock!.Release();
            }
            // The buffer is returned on every path, after the lock is released.
            ArrayPool<byte>.Shared.Return(rented);
        }
    }

    /// <summary>
    /// Encodes <paramref name="json"/> with a strict UTF-8 encoding
    /// instance and writes the length-prefixed payload via <see cref="WriteFrameAsync"/>.
    /// A lone UTF-16 surrogate raises <see cref="EncoderFallbackException"/> rather
    /// than being silently substituted.
    /// </summary>
    public static Task WriteJsonFrameAsync(Stream stream, string json, SemaphoreSlim? writeLock = null, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(stream);
        ArgumentNullException.ThrowIfNull(json);
        // An empty string encodes to zero bytes and is then rejected by WriteFrameAsync; an
        // EncoderFallbackException propagates as is rather than as InvalidDataException.
        var bytes = StrictUtf8.GetBytes(json);
        return WriteFrameAsync(stream, bytes, writeLock, ct);
    }

    /// <summary>
    /// Reads one frame and returns its decoded UTF-16 string. A clean disconnect
    /// (zero bytes read on the 4-byte length prefix) returns <c>null</c>; partial
    /// disconnects, zero or oversized declared lengths, and invalid UTF-8 bytes
    /// all raise <see cref="InvalidDataException"/>.
    /// </summary>
    public static async Task<string?> ReadFrameAsync(Stream stream, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(stream);

        var header = new byte[HeaderSize];
        var headerRead = 0;
        while (headerRead < HeaderSize)
        {
            // Short reads are accumulated; for example, reads of 1 byte and then 3 bytes complete
            // the header.
            var read = await stream.ReadAsync(header.AsMemory(headerRead, HeaderSize - headerRead), ct).ConfigureAwait(false);
            if (read == 0)
            {
                if (headerRead == 0)
                {
                    // Clean disconnect before any bytes of a new frame arrived.
                    return null;
                }
                throw new InvalidDataException(
                    $"Truncated IPC frame header: expected {HeaderSize} bytes, received {headerRead} bytes.");
            }
            headerRead += read;
        }

        // The length is read as unsigned and bounds-checked before any cast to int, so prefixes
        // above int.MaxValue are rejected rather than becoming negative.
        var payloadLength = BinaryPrimitives.ReadUInt32LittleEndian(header);
        if (payloadLength == 0 || payloadLength > MaxFrameBytes)
        {
            throw new InvalidDataException(
                $"Invalid IPC frame length {payloadLength} (allowed: 1..{MaxFrameBytes} bytes).");
        }

        // Loop-driven payload read: stream.ReadAsync may return partial frames.
        var rented = ArrayPool<byte>.Shared.Rent((int)payloadLength);
        // The buffer is rented only after the length check, so a declared length can never
        // allocate more than 4 MiB.
        try
        {
            var payloadRead = 0;
            while (payloadRead < (int)payloadLength)
            {
                var read = await stream.ReadAsync(rented.AsMemory(payloadRead, (int)payloadLength - payloadRead), ct).ConfigureAwait(false);
                // A zero-byte read after a complete header is always truncation, even when no
                // payload bytes have arrived.
                if (read == 0)
                {
                    throw new InvalidDataException(
                        $"Truncated IPC frame payload: expected {payloadLength} bytes, received {payloadRead} bytes.");
                }
                payloadRead += read;
            }
            try
            {
                // Reuse the same strict encoding instance as the writer so invalid byte
                // sequences raise DecoderFallbackException.
                return StrictUtf8.GetString(rented, 0, (int)payloadLength);
            }
            catch (DecoderFallbackException ex)
            {
                // The decode error is wrapped so callers see InvalidDataException for every
                // framing fault.
                throw new InvalidDataException("IPC frame payload is not valid UTF-8.", ex);
            }
        }
        finally
        {
            // The decoded string is independent of the buffer, so returning it here is done on
            // both the success and error paths.
            ArrayPool<byte>.Shared.Return(rented);
        }
    }
}

/// <summary>
/// Connector-side named-pipe client. Opens an outbound pipe connection to the
/// GUI's MCP pipe server and exchanges <see cref="McpIpcFraming"/>-framed UTF-8
/// JSON messages.
/// </summary>
public sealed class McpNamedPipeClient : IAsyncDisposable
{
    /// <summary>Default connect deadline.</summary>
    public static readonly TimeSpan DefaultConnectTimeout = TimeSpan.FromSeconds(3);

    private readonly string _pipeName;
    /// <summary>
    /// This field stays null until a connect succeeds and is swapped back to null by DisposeAsync.
    /// </summary>
    private NamedPipeClientStream? _stream;
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    /// <summary>
    /// 0 means live and 1 means disposed; the value changes only through Interlocked.Exchange.
    /// </summary>
    private int _disposed;

    public McpNamedPipeClient(string pipeName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(pipeName);
        _pipeName = pipeName;
    }

    /// <summary>The pipe name passed at construction.</summary>
    public string PipeName => _pipeName;

    /// <summary>Whether the underlying stream is connected (best-effort; subject to asynchronous close notice).</summary>
    public bool IsConnected
    {
        get
        {
            if (Volatile.Read(ref _disposed) != 0)
            {
                return false;
            }
            // The field is read once into a local so a concurrent disposal cannot null it between
            // the check and the IsConnected call.
            var stream = _stream;
            return stream is not null && stream.IsConnected;
        }
    }

    /// <summary>
    /// Opens a client-initiated connection to the MCP pipe. Uses
    /// <see cref="DefaultConnectTimeout"/>; throws <see cref="TimeoutException"/> if the
    /// server is not listening within the deadline. <c>CurrentUserOnly</c>
    /// restricts the connection to a pipe owned by the current user.
    /// </summary>
    public Task ConnectAsync(CancellationToken ct = default)
        => ConnectAsync(DefaultConnectTimeout, ct);

    /// <summary>
    /// Connects with a caller-specified timeout. A finite positive duration is passed to
    /// <see cref="NamedPipeClientStream.ConnectAsync(int, CancellationToken)"/>; use
    /// <see cref="Timeout.InfiniteTimeSpan"/> to wait indefinitely (the caller <paramref name="ct"/>
    /// still controls cancellation). Zero/negative non-infinite timeouts are rejected.
    /// </summary>
    public async Task ConnectAsync(TimeSpan timeout, CancellationToken ct = default)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        // Timeout.InfiniteTimeSpan is -1 ms, so it is the only non-positive value allowed through.
        if (timeout <= TimeSpan.Zero && timeout != Timeout.InfiniteTimeSpan)
        {
            throw new ArgumentOutOfRangeException(nameof(timeout), "Connection timeout must be positive or Timeout.InfiniteTimeSpan.");
        }
        // Only one successful connection is allowed per instance; a failed attempt leaves _stream
        // null, so it can be retried.
        if (_stream is not null)
        {
            throw new InvalidOperationException("Named pipe client is already connected.");
        }

        // "." targets the local computer only, bounding the pipe to the same machine.
        var pipe = new NamedPipeClientStream(
            serverName: ".",
            pipeName: _pipeName,
            direction: PipeDirection.InOut,
            options: PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);

        try
        {
            // Rounds up and clamps so short timeouts never become zero; for example, 0.2 ms
            // becomes 1 and 2500.4 ms becomes 2501.
            var millisecondsTimeout = timeout == Timeout.InfiniteTimeSpan
                ? Timeout.Infinite
                : (int)Math.Clamp(Math.Ceiling(timeout.TotalMilliseconds), 1, int.MaxValue);
            await pipe.ConnectAsync(millisecondsTimeout, ct).ConfigureAwait(false);
            // The stream is published only after connecting, so send and read never see a
            // half-open pipe.
            _stream = pipe;
        }
        catch
        {
            // A pipe whose connect failed or was cancelled is disposed here, not leaked, before
            // the exception is rethrown.
            await pipe.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>Sends one UTF-8 JSON message (length-prefixed frame).</summary>
    public Task SendMessageAsync(string json, CancellationToken ct = default)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        // Until ConnectAsync succeeds, and after disposal swaps the stream out, this throws
        // instead of writing.
        return McpIpcFraming.WriteJsonFrameAsync(_stream ?? throw new InvalidOperationException(
            "Named pipe client is not connected."), json, _writeLock, ct);
    }

    /// <summary>Reads the next UTF-8 JSON message; returns <c>null</c> on a clean disconnect.</summary>
    public Task<string?> ReadMessageAsync(CancellationToken ct = default)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        return McpIpcFraming.ReadFrameAsync(_stream ?? throw new InvalidOperationException(
            "Named pipe client is not connected."), ct);
    }

    /// <summary>Disposes the client. Continues with stream disposal even if the write lock is busy (best-effort cleanup).</summary>
    public async ValueTask DisposeAsync()
    {
        // Only the first caller proceeds; repeated or concurrent disposals return at once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        // The stream is disposed before waiting on the lock, so an in-flight write fails fast and
        // releases it.
        if (Interlocked.Exchange(ref _stream, null) is { } stream)
        {
            await stream.DisposeAsync().ConfigureAwait(false);
        }
        // If a write still holds the lock after one second, the semaphore is left undisposed
        // rather than disposed while in use.
        if (await _writeLock.WaitAsync(TimeSpan.FromSeconds(1)).ConfigureAwait(false))
        {
            _writeLock.Dispose();
        }
    }
}

/// <summary>
/// Per-connection handle for a single accepted pipe client.
/// Owns the server-side <see cref="NamedPipeServerStream"/> for the life of that
/// client and exposes the framed transport. Disposal disconnects the
/// per-connection stream so the listener can accept the next client.
/// </summary>
public sealed class McpPipeSession : IAsyncDisposable
{
    private readonly NamedPipeServerStream _stream;
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    private int _disposed;

    /// <summary>
    /// Each accepted stream gets its own session and a fresh SessionId, and the session takes over
    /// disposal of the stream.
    /// </summary>
    internal McpPipeSession(NamedPipeServerStream stream)
    {
        ArgumentNullException.ThrowIfNull(stream);
        _stream = stream;
        SessionId = Guid.NewGuid();
    }

    /// <summary>Opaque per-connection identifier (a fresh value on each accept).</summary>
    public Guid SessionId { get; }

    /// <summary>Whether the per-connection stream is still connected.</summary>
    public bool IsConnected => Volatile.Read(ref _disposed) == 0 && _stream.IsConnected;

    /// <summary>Reads the client's next length-prefixed frame; returns null on a clean disconnect.</summary>
    public Task<string?> ReadMessageAsync(CancellationToken ct = default)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        // Reads take no lock, so callers should keep one pending read per session.
        return McpIpcFraming.ReadFrameAsync(_stream, ct);
    }

    /// <summary>Sends one length-prefixed UTF-8 JSON frame to the client.</summary>
    public Task SendMessageAsync(string json, CancellationToken ct = default)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        return McpIpcFraming.WriteJsonFrameAsync(_stream, json, _writeLock, ct);
    }

    /// <summary>Disposes the per-connection stream so the listening endpoint can accept the next client.</summary>
    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }
        try
        {
            // Disconnect is attempted only while connected, and the two expected exceptions from a
            // peer that already hung up or a racing disposal are ignored.
            if (_stream.IsConnected)
            {
                _stream.Disconnect();
            }
        }
        catch (IOException)
        {
            // Best-effort cleanup: the client may already have hung up.
        }
        catch (ObjectDisposedException)
        {
            // Already disposed by a concurrent path.
        }
        // The stream is disposed whether or not Disconnect succeeded.
        await _stream.DisposeAsync().ConfigureAwait(false);
        // Like the client, the session waits at most one second for a pending write before
        // disposing the lock.
        if (await _writeLock.WaitAsync(TimeSpan.FromSeconds(1)).ConfigureAwait(false))
        {
            _writeLock.Dispose();
        }
    }
}
