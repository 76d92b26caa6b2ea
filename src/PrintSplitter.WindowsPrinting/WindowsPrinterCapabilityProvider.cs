/*
 * Enumerates local and connected print queues through System.Printing into
 * PrinterCapabilityProfile records, caches that list for a short TTL, and checks settings against
 * a queue. GetPrintersAsync is single-flight. Under _sync it either returns a fresh cached list,
 * joins the running enumeration in _inFlight, or registers a new TaskCompletionSource and starts
 * ExecuteRefreshAsync. That refresh stores its result only if _cacheGeneration is unchanged since
 * registration. ValidateAsync runs the cached profile check first and then a live driver check.
 * CreateValidatedPrintTicketXmlAsync returns the driver-merged ticket as XML. Every spooler access
 * goes through RunStaAsync, and each operation opens and disposes its own LocalPrintServer.
 */
using System.Diagnostics.CodeAnalysis;
using System.Printing;
using System.Printing.Interop;
using System.Security.Cryptography;
using System.Text;
using PrintSplitter.Application;
using PrintSplitter.Domain;
using PrintSplitter.Domain.Localization;
using PrintSplitter.WindowsPrinting;

namespace PrintSplitter.WindowsPrinting;

/// <summary>Enumerates Windows queues and validates printer-specific settings.</summary>
public sealed class WindowsPrinterCapabilityProvider : IPrinterCapabilityProvider
{
    /// <summary>Default TTL for the local printer enumeration cache.</summary>
    /// <remarks>
    /// Balances responsiveness with freshness after a driver change. Results
    /// are only stored while the cache generation has been stable across the
    /// enumeration.
    /// </remarks>
    public static readonly TimeSpan DefaultCacheTtl = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Guards _cachedProfiles, _cachedAtUtc, _inFlight and _cacheGeneration; every read and write
    /// of those fields happens inside this lock.
    /// </summary>
    private readonly object _sync = new();
    private readonly TimeSpan _cacheTtl;
    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// Produces a full profile list; ExecuteRefreshAsync always invokes it with the default token,
    /// so no caller's cancellation reaches the enumeration.
    /// </summary>
    private readonly Func<CancellationToken, Task<IReadOnlyList<PrinterCapabilityProfile>>> _enumerator;
    private IReadOnlyList<PrinterCapabilityProfile>? _cachedProfiles;
    /// <summary>
    /// Set from _timeProvider when a result is stored; cache age is measured against it.
    /// </summary>
    private DateTimeOffset _cachedAtUtc;
    /// <summary>
    /// Task of the enumeration callers currently join; cleared when that enumeration finishes or
    /// when the cache is invalidated.
    /// </summary>
    private Task<IReadOnlyList<PrinterCapabilityProfile>>? _inFlight;

    /// <summary>
    /// Monotonic cache generation. Incremented by <see cref="InvalidateCache"/>
    /// so an enumeration that started before the invalidation cannot store a
    /// stale result (a driver may have changed while the spooler was queried).
    /// </summary>
    private long _cacheGeneration;

    /// <summary>Uses a two-second cached local enumeration.</summary>
    public WindowsPrinterCapabilityProvider() : this(DefaultCacheTtl) { }

    /// <summary>Creates a provider with an explicit cache lifetime.</summary>
    internal WindowsPrinterCapabilityProvider(
        TimeSpan cacheTtl,
        TimeProvider? timeProvider = null,
        Func<CancellationToken, Task<IReadOnlyList<PrinterCapabilityProfile>>>? enumerator = null)
    {
        // A negative TTL is rejected, but zero is accepted and disables caching, because both the
        // lookup and the store require a TTL above zero.
        ArgumentOutOfRangeException.ThrowIfLessThan(cacheTtl, TimeSpan.Zero);

        _cacheTtl = cacheTtl;
        _timeProvider = timeProvider ?? TimeProvider.System;
        // By default Enumerate runs through RunStaAsync, receiving the token the refresh passes
        // in.
        _enumerator = enumerator ?? (ct => RunStaAsync(() => Enumerate(ct)));
    }

    /// <summary>
    /// Drops the cached printer list so the next call enumerates the spooler.
    /// Use when the user explicitly requests a refresh.
    /// </summary>
    public void InvalidateCache()
    {
        // Clearing _inFlight makes the next caller start a new enumeration instead of joining the
        // old one; the old one still completes for its existing waiters but, seeing a different
        // generation, does not store its result.
        lock (_sync)
        {
            _cachedProfiles = null;
            _cachedAtUtc = default;
            _inFlight = null;
            _cacheGeneration++;
        }
    }

    /// <summary>Gets all local printer queues.</summary>
    public Task<IReadOnlyList<PrinterCapabilityProfile>> GetPrintersAsync(
        CancellationToken cancellationToken = default)
    {
        // An already-cancelled token yields a cancelled task without taking the lock or touching
        // the cache.
        if (cancellationToken.IsCancellationRequested)
        {
            return Task.FromCanceled<IReadOnlyList<PrinterCapabilityProfile>>(cancellationToken);
        }

        // Single-flight: either reuse a recent result or join the one that is
        // already enumerating the spooler. Concurrent callers never start a
        // second enumeration.
        Task<IReadOnlyList<PrinterCapabilityProfile>> shared;
        // Only the caller that registers a new enumeration gets a non-null source; its generation
        // is captured under the same lock so it matches the state at registration.
        TaskCompletionSource<IReadOnlyList<PrinterCapabilityProfile>>? started = null;
        long generation = 0;
        lock (_sync)
        {
            if (TryGetFreshCachedLocked(out var cached))
            {
                return Task.FromResult(cached);
            }

            if (_inFlight is not null)
            {
                shared = _inFlight;
            }
            else
            {
                // RunContinuationsAsynchronously stops joined callers' continuations from running
                // inline on the thread that completes the source inside ExecuteRefreshAsync.
                started = new TaskCompletionSource<IReadOnlyList<PrinterCapabilityProfile>>(
                    TaskCreationOptions.RunContinuationsAsynchronously);
                shared = started.Task;
                _inFlight = shared;
                generation = _cacheGeneration;
            }
        }

        // Exceptions are routed onto the shared task, never swallowed.
        if (started is not null)
        {
            // Started after the lock is released, so the enumerator never runs while _sync is
            // held; the returned task is discarded because its outcome is delivered through the
            // source.
            _ = ExecuteRefreshAsync(started, generation);
        }

        // The underlying enumeration is intentionally not cancellable, so
        // bound the wait with the requested token instead. Cancelling the wait
        // never cancels or disturbs the shared enumeration other callers are
        // joined to.
        return cancellationToken.CanBeCanceled
            ? shared.WaitAsync(cancellationToken)
            : shared;
    }

    /// <summary>
    /// Called only with _sync held, since it may clear _cachedProfiles. Example with a 2 s TTL and
    /// a list stored at 10:00:00: at 10:00:01.5 the age is 1.5 s, so it is a hit; at 10:00:02 the
    /// age is 2 s, so the list is dropped and this returns false.
    /// </summary>
    private bool TryGetFreshCachedLocked(
        [NotNullWhen(true)] out IReadOnlyList<PrinterCapabilityProfile>? profiles)
    {
        if (_cachedProfiles is not null && _cacheTtl > TimeSpan.Zero)
        {
            // A negative age, meaning the clock moved backwards, fails the range check and is
            // treated as stale.
            var age = _timeProvider.GetUtcNow() - _cachedAtUtc;
            if (age >= TimeSpan.Zero && age < _cacheTtl)
            {
                profiles = _cachedProfiles;
                return true;
            }

            _cachedProfiles = null;
        }

        profiles = null;
        return false;
    }

    private async Task ExecuteRefreshAsync(
        TaskCompletionSource<IReadOnlyList<PrinterCapabilityProfile>> tcs,
        long generation)
    {
        try
        {
            var profiles = await _enumerator(default).ConfigureAwait(false);
            lock (_sync)
            {
                // If InvalidateCache ran during the enumeration, waiters still receive the result
                // but it is not cached; the timestamp records completion, not start.
                if (_cacheGeneration == generation && _cacheTtl > TimeSpan.Zero)
                {
                    _cachedProfiles = profiles;
                    _cachedAtUtc = _timeProvider.GetUtcNow();
                }

                // A newer enumeration may already have replaced _inFlight after an invalidation,
                // so only this refresh's own task is cleared.
                if (ReferenceEquals(_inFlight, tcs.Task))
                {
                    _inFlight = null;
                }
            }

            // Completed outside the lock, after the cache state is settled, so a joined caller
            // that retries sees the stored list.
            tcs.TrySetResult(profiles);
        }
        catch (Exception exception)
        {
            lock (_sync)
            {
                if (ReferenceEquals(_inFlight, tcs.Task))
                {
                    _inFlight = null;
                }
            }

            // An OperationCanceledException from the enumerator makes the shared task cancelled,
            // not faulted, carrying the exception's token.
            if (exception is OperationCanceledException canceled)
            {
                tcs.TrySetCanceled(canceled.CancellationToken);
                return;
            }

            // Routes the fault onto the shared task, then marks the observation
            // as handled so a cancelled wait can never surface an
            // UnobservedTaskException later.
            tcs.TrySetException(exception);
            _ = tcs.Task.Exception;
        }
    }

    /// <summary>Validates profile-level data and then asks the print driver to validate the ticket.</summary>
    public async Task<CapabilityCheck> ValidateAsync(
        string printerId,
        PrintSettings settings,
        CancellationToken cancellationToken = default)
    {
        // May return a list up to the TTL old, so the profile check can use slightly stale data,
        // while the driver check below always queries the spooler live.
        var printers = await GetPrintersAsync(cancellationToken).ConfigureAwait(false);
        // SingleOrDefault throws if two profiles share an id when compared case-insensitively; no
        // match returns a localized queue-not-found result.
        var profile = printers.SingleOrDefault(item =>
            string.Equals(item.PrinterId, printerId, StringComparison.OrdinalIgnoreCase));
        if (profile is null)
        {
            return new(false, [SR.Get("WinPrint.Capability.QueueNotFound")]);
        }

        // A profile-level incompatibility is returned directly, skipping the driver round trip.
        var profileCheck = profile.Check(settings);
        if (!profileCheck.IsCompatible)
        {
            return profileCheck;
        }

        return await RunStaAsync(() => ValidateTicket(printerId, settings)).ConfigureAwait(false);
    }

    /// <summary>Creates and driver-validates a one-copy ticket on an STA marshalling thread.</summary>
    public Task<string> CreateValidatedPrintTicketXmlAsync(
        string printerId,
        PrintSettings settings,
        int copies,
        CancellationToken cancellationToken = default)
    {
        // The token is checked once, when the work starts on the STA thread; spooler calls made
        // after that run to completion.
        return RunStaAsync(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            using var server = new LocalPrintServer();
            using var queue = FindQueue(server, printerId);
            var candidate = PrintTicketFactory.Create(settings, copies);
            // The default ticket is the base and the candidate is overlaid on it; the driver
            // resolves any conflicts into ValidatedPrintTicket.
            var validation = queue.MergeAndValidatePrintTicket(queue.DefaultPrintTicket, candidate);

            // Derived from the queue's stapling capabilities and the default ticket's current
            // Stapling value, then passed to ValidateDriverResult together with the requested
            // copies.
            var omitNoStapling = PrintTicketFactory.CanOmitNoStapling(
                queue.GetPrintCapabilities(queue.DefaultPrintTicket).StaplingCapability,
                queue.DefaultPrintTicket.Stapling);
            // Unlike ValidateTicket, nothing catches a failure here, so it faults the returned
            // task.
            PrintTicketFactory.ValidateDriverResult(
                validation.ValidatedPrintTicket,
                validation.ConflictStatus,
                settings,
                copies,
                omitNoStapling);

            // Deliberately the driver-validated ticket, not a hand-built one.
            return PrintTicketFactory.ToXml(validation.ValidatedPrintTicket);
        });
    }

    private static IReadOnlyList<PrinterCapabilityProfile> Enumerate(CancellationToken cancellationToken)
    {
        // Cancellation is checked between per-queue probes: the in-flight
        // queue finishes, but the rest of the pass is skipped.
        using var server = new LocalPrintServer();
        // Same queue types as FindQueue, so every id produced here can be resolved again later.
        using var queues = server.GetPrintQueues([
            EnumeratedPrintQueueTypes.Local,
            EnumeratedPrintQueueTypes.Connections
        ]);
        var profiles = new List<PrinterCapabilityProfile>();
        foreach (var queue in queues)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Each queue is disposed after its probe, whether mapping succeeds or falls back.
            using (queue)
            {
                try
                {
                    // Refreshes the queue's status before Map reads IsOffline and IsInError.
                    queue.Refresh();
                    profiles.Add(Map(queue));
                }
                catch (PrintSystemException)
                {
                    // A queue that throws PrintSystemException still appears, as an offline
                    // profile with no capabilities; any other exception type aborts the whole
                    // pass.
                    profiles.Add(Unavailable(queue));
                }
            }
        }

        // Sorted by display name, case-insensitive in the current culture; ToArray gives a fixed
        // snapshot that all cache readers share.
        return profiles
            .OrderBy(item => item.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();
    }

    internal static PrinterCapabilityProfile Map(PrintQueue queue)
    {
        // All capability sets are read relative to the queue's default ticket.
        var capabilities = queue.GetPrintCapabilities(queue.DefaultPrintTicket);
        var printerId = queue.FullName;
        var driverName = queue.QueueDriver?.Name ?? string.Empty;
        var portName = queue.QueuePort?.Name ?? string.Empty;
        var metadata = WindowsPrinterDriverIdentity.ReadMetadata(printerId);
        // For example, ISOA4 becomes "A4", while an unlisted name passes through unchanged. Null
        // names are dropped, and the case-insensitive set merges duplicates.
        var paperSizes = capabilities.PageMediaSizeCapability
            .Select(item => NormalizePaper(item.PageMediaSizeName?.ToString()))
            .Where(item => item is not null)
            .Cast<string>()
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Orientations collapse to two values, so the set holds at most Portrait and Landscape.
        var orientations = capabilities.PageOrientationCapability
            .Select(MapOrientation)
            .ToHashSet();
        var duplexModes = capabilities.DuplexingCapability
            .Select(MapDuplex)
            .ToHashSet();
        var sources = capabilities.InputBinCapability
            .Select(item => item.ToString())
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var media = capabilities.PageMediaTypeCapability
            .Select(item => item.ToString())
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // None is always offered; Staple is added only when some stapling option other than
        // Unknown or None is reported.
        var finishing = new HashSet<FinishingMode> { FinishingMode.None };
        if (capabilities.StaplingCapability.Any(item => item != Stapling.Unknown && item != Stapling.None))
        {
            finishing.Add(FinishingMode.Staple);
        }

        // The fifth argument, the capability hash, starts empty because the hash is computed over
        // this populated record below; the last argument hashes the default ticket's XML, or is
        // null when there is no default ticket.
        var profile = new PrinterCapabilityProfile(
            printerId,
            queue.Name,
            driverName,
            portName,
            string.Empty,
            PrinterClassification.IsVirtual(printerId, driverName, portName),
            IsOnline: !queue.IsOffline && !queue.IsInError,
            paperSizes,
            orientations,
            duplexModes,
            SupportsColor: capabilities.OutputColorCapability.Contains(OutputColor.Color),
            SupportsCollation: capabilities.CollationCapability.Contains(Collation.Collated),
            sources,
            media,
            finishing,
            metadata.DriverVersion,
            queue.DefaultPrintTicket is null ? null : ComputeHashText(PrintTicketFactory.ToXml(queue.DefaultPrintTicket)));
        // DriverHardwareId and PhysicalEndpoint are assigned after hashing and are not part of the
        // ComputeHash payload.
        return profile with
        {
            CapabilityHash = ComputeHash(profile),
            DriverHardwareId = metadata.DriverHardwareId,
            PhysicalEndpoint = ReadPhysicalEndpoint(queue, portName)
        };
    }

    /// <summary>
    /// Examples: a local queue on port "usb001" yields "local:USB001"; port "LPT1" yields null; any
    /// queue whose full name starts with \\ yields null whatever its port.
    /// </summary>
    private static string? ReadPhysicalEndpoint(PrintQueue queue, string port)
    {
        // Network (\\server\queue) queues have no local hardware endpoint; only
        // local USB/DOT4 ports map to one.
        if (queue.FullName.StartsWith(@"\\", StringComparison.Ordinal)
            || !System.Text.RegularExpressions.Regex.IsMatch(
                port, "^(USB|DOT4)[0-9]+$", System.Text.RegularExpressions.RegexOptions.IgnoreCase|System.Text.RegularExpressions.RegexOptions.CultureInvariant))
        {
            return null;
        }
        return "local:" + port.ToUpperInvariant();
    }

    /// <summary>
    /// The queue has already failed once, so every property read is wrapped in Safe. The id falls
    /// back to Name and then to "unknown", and it also serves as the display name.
    /// </summary>
    private static PrinterCapabilityProfile Unavailable(PrintQueue queue)
    {
        var printerId = Safe(() => queue.FullName) ?? Safe(() => queue.Name) ?? "unknown";
        var driverName = Safe(() => queue.QueueDriver?.Name) ?? string.Empty;
        var portName = Safe(() => queue.QueuePort?.Name) ?? string.Empty;
        // The capability hash is the hash of the id plus "|unavailable", which stays stable for
        // the same id across passes.
        return new(
            printerId,
            printerId,
            driverName,
            portName,
            ComputeHashText(printerId + "|unavailable"),
            PrinterClassification.IsVirtual(printerId, driverName, portName),
            IsOnline: false,
            new HashSet<string>(),
            new HashSet<Domain.PageOrientation>(),
            new HashSet<DuplexMode>(),
            SupportsColor: false,
            SupportsCollation: false,
            new HashSet<string>(),
            new HashSet<string>(),
            new HashSet<FinishingMode> { FinishingMode.None },
            null,
            null);
    }

    /// <summary>
    /// Checks a one-copy ticket. A DomainValidationException from ValidateDriverResult becomes an
    /// incompatible result with one localized message; other exceptions, such as FindQueue's
    /// PrintQueueException, propagate.
    /// </summary>
    private static CapabilityCheck ValidateTicket(string printerId, PrintSettings settings)
    {
        using var server = new LocalPrintServer();
        using var queue = FindQueue(server, printerId);
        var desired = PrintTicketFactory.Create(settings, 1);
        var validation = queue.MergeAndValidatePrintTicket(queue.DefaultPrintTicket, desired);
        var omitNoStapling = PrintTicketFactory.CanOmitNoStapling(
            queue.GetPrintCapabilities(queue.DefaultPrintTicket).StaplingCapability,
            queue.DefaultPrintTicket.Stapling);
        try
        {
            PrintTicketFactory.ValidateDriverResult(
                validation.ValidatedPrintTicket,
                validation.ConflictStatus,
                settings,
                1,
                omitNoStapling);
            return new(true, []);
        }
        catch (DomainValidationException)
        {
            return new(false, [SR.Get("WinPrint.Capability.DriverChangedSettings")]);
        }
    }

    /// <summary>
    /// Matches FullName or Name, case-insensitively. More than one match makes SingleOrDefault
    /// throw; no match throws PrintQueueException. The caller disposes the returned queue.
    /// </summary>
    internal static PrintQueue FindQueue(LocalPrintServer server, string printerId)
    {
        using var queues = server.GetPrintQueues([
            EnumeratedPrintQueueTypes.Local,
            EnumeratedPrintQueueTypes.Connections]);
        var all = queues.Cast<PrintQueue>().ToList();
        var matches = all
            .Where(item => string.Equals(item.FullName, printerId, StringComparison.OrdinalIgnoreCase)
                || string.Equals(item.Name, printerId, StringComparison.OrdinalIgnoreCase))
            .ToList();
        foreach (var item in all)
        {
            if (matches.Count != 1 || !ReferenceEquals(item, matches[0]))
            {
                item.Dispose();
            }
        }

        return matches.SingleOrDefault()
            ?? throw new PrintQueueException(SR.Format("WinPrint.Capability.PrinterNotFound", printerId));
    }

    /// <summary>
    /// Fields are joined with '|' and each set is sorted first, so the hash does not depend on
    /// enumeration order; for example, {Letter, A4} becomes "A4,Letter". Null version and ticket
    /// hash are replaced by fixed marker text.
    /// </summary>
    private static string ComputeHash(PrinterCapabilityProfile profile)
    {
        string payload = string.Join('|',
            profile.PrinterId,
            profile.DriverName,
            profile.DriverVersion ?? "driver-version-unavailable",
            profile.DefaultTicketHash ?? "default-ticket-unavailable",
            profile.PortName,
            string.Join(',', profile.PaperSizes.Order(StringComparer.OrdinalIgnoreCase)),
            string.Join(',', profile.Orientations.Order()),
            string.Join(',', profile.DuplexModes.Order()),
            profile.SupportsColor,
            profile.SupportsCollation,
            string.Join(',', profile.PaperSources.Order(StringComparer.OrdinalIgnoreCase)),
            string.Join(',', profile.MediaTypes.Order(StringComparer.OrdinalIgnoreCase)),
            string.Join(',', profile.FinishingModes.Order()));
        return ComputeHashText(payload);
    }

    /// <summary>
    /// UTF-8 bytes are hashed with SHA-256 and returned as 64 uppercase hex characters.
    /// </summary>
    private static string ComputeHashText(string value)
    {
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(value));
        return Convert.ToHexString(bytes);
    }

    private static string? NormalizePaper(string? value) => value switch
    {
        "ISOA4" => "A4",
        "ISOA3" => "A3",
        "ISOA5" => "A5",
        "NorthAmericaLetter" => "Letter",
        "NorthAmericaLegal" => "Legal",
        _ => value
    };

    /// <summary>
    /// ReverseLandscape counts as Landscape; every other value, including unknown ones, maps to
    /// Portrait.
    /// </summary>
    private static Domain.PageOrientation MapOrientation(System.Printing.PageOrientation value)
        => value is System.Printing.PageOrientation.Landscape or System.Printing.PageOrientation.ReverseLandscape
            ? Domain.PageOrientation.Landscape
            : Domain.PageOrientation.Portrait;

    /// <summary>
    /// One-sided and any unrecognised duplexing value map to OneSided.
    /// </summary>
    private static DuplexMode MapDuplex(Duplexing value) => value switch
    {
        Duplexing.TwoSidedShortEdge => DuplexMode.TwoSidedShortEdge,
        Duplexing.TwoSidedLongEdge => DuplexMode.TwoSidedLongEdge,
        _ => DuplexMode.OneSided
    };

    /// <summary>
    /// Only PrintSystemException is swallowed, returning default, which is null for reference
    /// types; other exceptions propagate.
    /// </summary>
    private static T? Safe<T>(Func<T?> getter)
    {
        try
        {
            return getter();
        }
        catch (PrintSystemException)
        {
            return default;
        }
    }

    /// <summary>
    /// The single route by which this class runs System.Printing work.
    /// </summary>
    private static Task<T> RunStaAsync<T>(Func<T> action) =>
        SystemPrintingSta.RunAsync(action);
}
