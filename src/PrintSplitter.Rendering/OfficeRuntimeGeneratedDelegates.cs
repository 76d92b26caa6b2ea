using System.IO;
using System.Collections.Frozen;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using PrintSplitter.Application;
#if NETCOREAPP
using System.Linq.Expressions;
#endif
namespace PrintSplitter.Rendering;
internal static class OfficeRuntimeGeneratedDelegates
{
    internal const string Kind = "PublicExpressionGeneratedDelegateReferenceV1"; internal const string Name = "Snippets, Version=0.0.0.0, Culture=neutral, PublicKeyToken=null";
    private const BindingFlags Declared = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly;
    private const string SignatureFailureKey = "PrintSplitter.RejectedDelegateSignature";
    private static readonly Regex DelegateName = new("^Delegate([1-9][0-9]*)\\$[1-9][0-9]*$", RegexOptions.CultureInvariant); private static Assembly? _container;
    internal static OfficeRuntimeDelegateSignatureFailure? SignatureFailure(Exception error) => error.Data[SignatureFailureKey] as OfficeRuntimeDelegateSignatureFailure;
    internal static string ShapeSha(OfficeRuntimeDelegateType[] types)
        => OfficeWorkerRuntimeAdmission.Hash(JsonSerializer.SerializeToUtf8Bytes(types));
    internal static string Challenge(OfficeRuntimeTicket t, int sequence, string phase, Guid module,
        Guid provider, string providerSha, string shapeSha) => $"{Kind}|{t.Nonce:N}|{t.RequestId:N}|{t.RequestSha256}|{t.PlanSha256}|{sequence}|{phase}|{module:N}|{provider:N}|{providerSha}|{shapeSha}";
    internal static string ChallengeSha(OfficeRuntimeTicket t, int sequence, string phase, Guid module,
        Guid provider, string providerSha, string shapeSha) => OfficeWorkerRuntimeAdmission.Hash(Encoding.UTF8.GetBytes(Challenge(t, sequence, phase, module, provider, providerSha, shapeSha)));
    internal static string ExpectedDescriptor(string name, string[] signature) =>
        JsonSerializer.Serialize(new { Name = name, TypeAttributes = 0x020101, Base = typeof(MulticastDelegate).AssemblyQualifiedName,
            Interfaces = new[] { typeof(ICloneable).AssemblyQualifiedName, typeof(System.Runtime.Serialization.ISerializable).AssemblyQualifiedName },
            Generic = false, DeclaredMembers = new[] { ".ctor", "Invoke" }, ConstructorAttributes = 6278, InvokeAttributes = 454, ImplementationFlags = 3,
            CallingConvention = 33, ConstructorParameters = new[] { typeof(object).AssemblyQualifiedName, typeof(IntPtr).AssemblyQualifiedName }, Signature = signature,
            ParameterAttributes = 0, CustomAttributes = 0, CustomModifiers = 0, HasBody = false });
    internal static bool ValidShape(OfficeRuntimeDelegateType type) => type is not null && type.Signature is not null
        && type.Signature.Length is > 1 and <= 32 && !type.Signature.Any(s => string.IsNullOrWhiteSpace(s) || s.Length > 4096)
        && type.OracleReferenceEquals && DelegateName.Match(type.Name ?? "") is { Success: true } m
        && int.TryParse(m.Groups[1].Value, out int arity) && arity == type.Signature.Length && type.Descriptor == ExpectedDescriptor(type.Name!, type.Signature);
    internal static OfficeRuntimeDelegateScope RequestScope(OfficeEngineDescriptor engine, bool probeOnly)
        => probeOnly || engine.Family != OfficeEngineFamily.MicrosoftOffice ? OfficeRuntimeDelegateScope.None
        : engine.Kind switch { OfficeDocumentKind.Docx => OfficeRuntimeDelegateScope.WordDocx,
            OfficeDocumentKind.Xlsx => OfficeRuntimeDelegateScope.ExcelXlsx,
            OfficeDocumentKind.Pptx => OfficeRuntimeDelegateScope.PowerPointPptx, _ => OfficeRuntimeDelegateScope.None };
    internal static bool ValidForScope(OfficeRuntimeDelegateType[] types, OfficeRuntimeDelegateScope scope)
        => scope == OfficeRuntimeDelegateScope.WordDocx || (scope is OfficeRuntimeDelegateScope.ExcelXlsx or OfficeRuntimeDelegateScope.PowerPointPptx && types is not null && types.Length == 1 && types[0].Name == "Delegate3$1" && types[0].Signature.SequenceEqual([typeof(void).MakePointerType().AssemblyQualifiedName!, typeof(IntPtr).MakePointerType().AssemblyQualifiedName!, typeof(int).AssemblyQualifiedName!]));
    internal static OfficeRuntimeGeneratedDelegateProof? Observe(Assembly candidate, OfficeRuntimeTicket ticket, int sequence, string phase, OfficeRuntimeDelegateScope scope)
    {
        if (ticket.ProbeOnly || scope is not (OfficeRuntimeDelegateScope.WordDocx or OfficeRuntimeDelegateScope.ExcelXlsx or OfficeRuntimeDelegateScope.PowerPointPptx) || phase is "CONVERTED" or "CLEANUP" || !candidate.IsDynamic || candidate.FullName != Name) return null;
        Module[] modules = candidate.GetModules(); Type[] raw = candidate.GetTypes();
        Need(modules.Length == 1 && raw.Length is > 0 and <= 32 && modules[0].ModuleVersionId != Guid.Empty, "OFFICE_RUNTIME_DELEGATE_TYPE_SET");
        OfficeRuntimeDelegateType[] types = [.. raw.Select(t => Measure(candidate, modules[0], t)).OrderBy(t => t.Name, StringComparer.Ordinal)];
        Need(types.All(ValidShape) && types.Select(t => t.Name).Distinct(StringComparer.Ordinal).Count() == types.Length, "OFFICE_RUNTIME_DELEGATE_SHAPE");
        if (!ValidForScope(types, scope)) return null;
        if (_container is not null) Need(ReferenceEquals(candidate, _container), "OFFICE_RUNTIME_DELEGATE_CONTAINER_CHANGED"); _container = candidate;
        Assembly provider = typeof(Expression).Assembly; Need(!provider.IsDynamic && !string.IsNullOrWhiteSpace(provider.Location), "OFFICE_RUNTIME_DELEGATE_PROVIDER");
        string providerSha = OfficeWorkerEvidence.Hash(provider.Location); string shapeSha = ShapeSha(types);
        string challenge = Challenge(ticket, sequence, phase, modules[0].ModuleVersionId, provider.ManifestModule.ModuleVersionId, providerSha, shapeSha);
        Need(Expression.Lambda<Func<string>>(Expression.Constant(challenge)).Compile()() == challenge, "OFFICE_RUNTIME_DELEGATE_ORACLE_RESULT");
        Need(new HashSet<Type>(raw, ReferenceEqualityComparer.Instance).SetEquals(candidate.GetTypes()) && ShapeSha([.. candidate.GetTypes().Select(t => Measure(candidate, modules[0], t)).OrderBy(t => t.Name, StringComparer.Ordinal)]) == shapeSha, "OFFICE_RUNTIME_DELEGATE_TYPE_SET_CHANGED");
        return new(Kind, modules[0].ModuleVersionId, true, true, ChallengeSha(ticket, sequence, phase, modules[0].ModuleVersionId, provider.ManifestModule.ModuleVersionId, providerSha, shapeSha), shapeSha, types, provider.FullName!, provider.Location, provider.ManifestModule.ModuleVersionId, providerSha);
    }
    internal static OfficeRuntimeDelegateType MeasureExistingDelegate(Assembly candidate, Module module, Type type) => Measure(candidate, module, type);
    private static OfficeRuntimeDelegateType Measure(Assembly candidate, Module module, Type type)
    {
        Need(ReferenceEquals(type.Assembly, candidate) && ReferenceEquals(type.Module, module) && type.Attributes == (TypeAttributes.Public | TypeAttributes.Sealed | TypeAttributes.AutoClass)
            && type.BaseType == typeof(MulticastDelegate) && !type.IsGenericType && !type.ContainsGenericParameters && !type.IsNested
            && type.GetCustomAttributesData().Count == 0 && type.TypeInitializer is null && type.GetInterfaces().ToHashSet().SetEquals([typeof(ICloneable), typeof(System.Runtime.Serialization.ISerializable)]),
            "OFFICE_RUNTIME_DELEGATE_SHAPE");
        MemberInfo[] members = type.GetMembers(Declared); ConstructorInfo[] ctors = type.GetConstructors(Declared); MethodInfo[] methods = type.GetMethods(Declared);
        Need(members.Length == 2 && ctors.Length == 1 && methods.Length == 1 && methods[0].Name == "Invoke"
            && members.Count(m => m.MemberType == MemberTypes.Constructor && m.Name == ".ctor") == 1
            && members.Count(m => m.MemberType == MemberTypes.Method && m.Name == "Invoke") == 1, "OFFICE_RUNTIME_DELEGATE_MEMBERS");
        ConstructorInfo ctor = ctors[0]; MethodInfo invoke = methods[0]; VerifyMethod(ctor, 6278); VerifyMethod(invoke, 454);
        Need(ctor.GetParameters().Select(p => p.ParameterType).SequenceEqual([typeof(object), typeof(IntPtr)]), "OFFICE_RUNTIME_DELEGATE_CONSTRUCTOR");
        VerifyParameter(invoke.ReturnParameter);
        Type[] signature = [.. invoke.GetParameters().Select(p => p.ParameterType), invoke.ReturnType];
        Need(signature.Length is >= 2 and <= 32, "OFFICE_RUNTIME_DELEGATE_SIGNATURE");
        for (int i = 0; i < signature.Length; i++) VerifySignatureType(signature[i], 0, i == signature.Length - 1 ? "return" : "parameter-" + i);
        Type? declaredDelegate = Expression.GetDelegateType(signature);
        Type? inferredDelegate = Expression.GetDelegateType(signature);
        Need(ReferenceEquals(type, declaredDelegate) && ReferenceEquals(type, inferredDelegate) && ReferenceEquals(candidate, declaredDelegate.Assembly), "OFFICE_RUNTIME_DELEGATE_REFERENCE");
        string[] names = signature.Select(t => t.AssemblyQualifiedName ?? throw new InvalidDataException("OFFICE_RUNTIME_DELEGATE_SIGNATURE")).ToArray();
        return new(type.FullName!, names, ExpectedDescriptor(type.FullName!, names), true);
    }
    private static void VerifyMethod(MethodBase method, int attributes)
    {
        Need((int)method.Attributes == attributes && method.GetMethodImplementationFlags() == MethodImplAttributes.CodeTypeMask
            && method.CallingConvention == (CallingConventions.Standard | CallingConventions.HasThis) && !method.IsGenericMethod
            && !method.ContainsGenericParameters && method.GetMethodBody() is null && method.GetCustomAttributesData().Count == 0, "OFFICE_RUNTIME_DELEGATE_METHOD");
        foreach (ParameterInfo parameter in method.GetParameters()) VerifyParameter(parameter);
    }
    private static void VerifyParameter(ParameterInfo parameter) => Need((int)parameter.Attributes == 0 && !parameter.HasDefaultValue
        && parameter.GetCustomAttributesData().Count == 0 && parameter.GetRequiredCustomModifiers().Length == 0
        && parameter.GetOptionalCustomModifiers().Length == 0, "OFFICE_RUNTIME_DELEGATE_PARAMETER");
    internal static void VerifySignatureType(Type type, int depth, string role)
    {
        bool accepted = depth == 0 && ((role == "parameter-0" && type == typeof(void).MakePointerType()) || (role == "parameter-1" && type == typeof(IntPtr).MakePointerType()));
        if (depth >= 16 || type.ContainsGenericParameters || (type.IsPointer && !accepted) || type.IsFunctionPointer || type.Assembly.IsDynamic || string.IsNullOrWhiteSpace(type.Assembly.Location))
        {
            InvalidDataException error = new("OFFICE_RUNTIME_DELEGATE_SIGNATURE");
            try { error.Data[SignatureFailureKey] = new OfficeRuntimeDelegateSignatureFailure(Truncate(type.FullName), Truncate(type.Assembly.FullName), role, depth, type.IsByRef, type.IsPointer,
                type.IsFunctionPointer, type.HasElementType, type.IsConstructedGenericType, type.ContainsGenericParameters, type.Assembly.IsDynamic, !type.Assembly.IsDynamic && !string.IsNullOrWhiteSpace(type.Assembly.Location)); } catch { }
            throw error;
        }
        if (type.HasElementType) VerifySignatureType(type.GetElementType()!, depth + 1, role + "/element");
        if (type.IsConstructedGenericType) { Type[] arguments = type.GetGenericArguments(); for (int i = 0; i < arguments.Length; i++) VerifySignatureType(arguments[i], depth + 1, role + "/generic-" + i); }
    }
    private static void Need(bool condition, string reason) => OfficeWorkerRuntimeAdmission.Need(condition, reason);
    internal static string Truncate(string? text) => text is null ? "" : text[..Math.Min(text.Length, 4096)];
}

/// <summary>The delegate shapes a request may load: none, or those of one open-format document kind.</summary>
internal enum OfficeRuntimeDelegateScope { None, WordDocx, ExcelXlsx, PowerPointPptx }
