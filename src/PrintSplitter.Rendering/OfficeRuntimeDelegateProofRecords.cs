/*
 * Two positional records that only carry data: one describes a type in a delegate signature that
 * failed validation, and the other holds the evidence gathered about a generated delegate.
 */
using System;
using System.Collections.Concurrent;
using System.Linq.Expressions;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.Loader;

namespace PrintSplitter.Rendering;

/// <summary>
/// Being a record, two failures are equal only when all twelve fields match.
/// </summary>
internal sealed record OfficeRuntimeDelegateSignatureFailure(
    string TypeName,
    string AssemblyName,
    string Role,
    int Depth,
    bool IsByRef,
    bool IsPointer,
    bool IsFunctionPointer,
    bool HasElementType,
    bool IsConstructedGenericType,
    bool ContainsGenericParameters,
    bool AssemblyIsDynamic,
    bool AssemblyLocationPresent);

/// <summary>
/// Record equality compares the Types array by reference rather than element by element, so two
/// proofs with equal contents but separate arrays are not equal.
/// </summary>
internal sealed record OfficeRuntimeGeneratedDelegateProof(
    string Kind,
    Guid ModuleVersionId,
    bool OracleReferenceEquals,
    bool OracleResultMatches,
    string ChallengeSha256,
    string ShapeSha256,
    OfficeRuntimeDelegateType[] Types,
    string ProviderName,
    string ProviderLocation,
    Guid ProviderModuleVersionId,
    string ProviderSha256);
