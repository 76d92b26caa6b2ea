/*
 * Lists the outcomes of a renewal attempt, with Skipped as member zero and so the default value.
 */
using PrintSplitter.Domain;

namespace PrintSplitter.Application;

public enum RenewalOutcome { Skipped, Renewed, Busy, Deferred, Denied, Cancelled }
