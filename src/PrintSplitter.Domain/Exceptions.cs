/*
 * Domain exceptions; the state-transition one builds its message from a localized template filled
 * with the entity and both states.
 */
using PrintSplitter.Domain.Localization;

namespace PrintSplitter.Domain;

public sealed class DomainValidationException(string message) : Exception(message);
public sealed class InvalidStateTransitionException(string entity, string from, string to) : InvalidOperationException(SR.Format("Domain.States.InvalidTransition", entity, from, to));
