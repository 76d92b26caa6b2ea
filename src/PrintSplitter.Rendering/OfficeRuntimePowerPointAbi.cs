/*
 * Builds a text descriptor of the expected PowerPoint COM interface shape and checks a candidate
 * assembly against it by reflection, returning a proof record only when every check passes.
 * ExpectedDescriptor drives the Record helpers to produce one line each for the module, the
 * interfaces, their vtable gaps, the methods and the parameters. ObserveOwned compares a
 * caller-supplied transcript with that string, then inspects the candidate's single module and two
 * types through VerifyType. Any failed check throws InvalidDataException with a fixed code, so the
 * first stage that fails is the one the caller sees. The proof binds the ticket, sequence, phase
 * and both module version ids into a challenge hash.
 */
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace PrintSplitter.Rendering;

/// <summary>Describes and verifies the product-owned PowerPoint COM interface shape by exact reference evidence.</summary>
internal static class OfficeRuntimePowerPointAbi
{
    /// <summary>
    /// Leads both the proof record and the challenge string, so changing it changes every challenge
    /// hash.
    /// </summary>
    internal const string Kind = "ProductOwnedPowerPointAbiReferenceV1";
    /// <summary>
    /// Compared with the candidate's full name exactly, so the version, culture and token must
    /// match as well.
    /// </summary>
    internal const string Name = "PrintSplitter.PowerPointNativeAbi, Version=0.0.0.0, Culture=neutral, PublicKeyToken=null";
    /// <summary>
    /// Ordered signature of ExportAsFixedFormat. The expression body builds a fresh array on every
    /// access, so no caller can alter what later reads see. The index positions here must stay
    /// aligned with MarshalFor.
    /// </summary>
    internal static Type[] ExportParameters => [typeof(string), typeof(int), typeof(int), typeof(int), typeof(int), typeof(int), typeof(int),
        typeof(object), typeof(int), typeof(string), typeof(bool), typeof(bool), typeof(bool), typeof(bool), typeof(bool), typeof(object)];
    /// <summary>
    /// The two strings (0, 9) map to BStr, the object at 7 to Interface, the five bools at 10–14 to
    /// VariantBool and the last object at 15 to Struct. The int positions return null, which both
    /// the descriptor and VerifyType treat as having no marshaling attribute.
    /// </summary>
    internal static UnmanagedType? MarshalFor(int index) => index switch
    {
        0 or 9 => UnmanagedType.BStr, 7 => UnmanagedType.Interface, >= 10 and <= 14 => UnmanagedType.VariantBool,
        15 => UnmanagedType.Struct, _ => null
    };
    /// <summary>
    /// All Record helpers do nothing when target is null, because the null-conditional skips the
    /// whole append chain.
    /// </summary>
    internal static void RecordInterface(StringBuilder? target, string name, string iid, int slots)
    {
        // Flags are written as the int value of the enum combination, so the descriptor text
        // depends on the enum values rather than on their names.
        target?.Append("Interface|").Append(name).Append('|').Append(iid).Append('|')
            .Append((int)(TypeAttributes.Public | TypeAttributes.Import | TypeAttributes.ClassSemanticsMask | TypeAttributes.Abstract)).Append("|0\n");
        // Each interface line is followed by a gap line; for slots 38 it reads _VtblGap1_38, the
        // same name VerifyType looks for.
        target?.Append("Gap|_VtblGap1_").Append(slots).Append('|').Append((int)(MethodAttributes.FamANDAssem | MethodAttributes.Family | MethodAttributes.SpecialName | MethodAttributes.RTSpecialName))
            .Append("|3|System.Void\n");
    }
    internal static void RecordMethod(StringBuilder? target, string name, int dispId, Type result,
        Type[] parameters, bool getter)
    {
        // The same attribute set VerifyType demands, and getters additionally carry SpecialName.
        var attributes = MethodAttributes.FamANDAssem | MethodAttributes.Family | MethodAttributes.Virtual
            | MethodAttributes.HideBySig | MethodAttributes.NewSlot | MethodAttributes.Abstract;
        if (getter) attributes |= MethodAttributes.SpecialName;
        // Parameter types are joined with commas by full name, so an empty list leaves the last
        // field empty.
        target?.Append("Method|").Append(name).Append('|').Append(dispId).Append('|').Append((int)attributes)
            .Append("|4099|").Append(result.FullName).Append('|')
            .Append(string.Join(',', parameters.Select(p => p.FullName))).Append('\n');
    }
    internal static void RecordParameter(StringBuilder? target, int index, Type type, UnmanagedType? marshal)
    {
        // The position is written one-based while the name stays zero-based, e.g. index 0 gives
        // 1|arg0. A null marshal is written as none.
        target?.Append("Parameter|").Append(index + 1).Append("|arg").Append(index).Append('|')
            .Append((int)ParameterAttributes.In).Append('|').Append(type.FullName).Append('|')
            .Append(marshal.HasValue ? ((int)marshal.Value).ToString(System.Globalization.CultureInfo.InvariantCulture) : "none").Append('\n');
    }
    /// <summary>
    /// The call order fixes the line order, and ObserveOwned requires an exact string match, so
    /// reordering these calls would reject every transcript.
    /// </summary>
    internal static string ExpectedDescriptor()
    {
        var expected = new StringBuilder("Module|Interop\n");
        RecordInterface(expected, "PowerPointApplication", "91493442-5A91-11CF-8700-00AA0060263B", 38);
        RecordMethod(expected, "get_HWND", 2031, typeof(int), Type.EmptyTypes, true);
        RecordInterface(expected, "PowerPointPresentation", "9149349D-5A91-11CF-8700-00AA0060263B", 108);
        RecordMethod(expected, "ExportAsFixedFormat", 2096, typeof(void), ExportParameters, false);
        // Sixteen parameter lines follow the ExportAsFixedFormat method line; the get_HWND getter
        // gets none.
        for (var i = 0; i < ExportParameters.Length; i++) RecordParameter(expected, i, ExportParameters[i], MarshalFor(i));
        return expected.ToString();
    }
    /// <summary>
    /// Joins the kind, the ids in Guid N form (32 hex digits, no hyphens), the request and plan
    /// hashes, the invariant-culture sequence, the phase, both module ids and the descriptor hash
    /// with '|', then hashes the UTF-8 bytes, so a change in any field changes the result.
    /// </summary>
    internal static string ChallengeSha(OfficeRuntimeTicket t, int sequence, string phase,
        Guid candidate, Guid provider, string descriptorSha)
        => OfficeWorkerRuntimeAdmission.Hash(Encoding.UTF8.GetBytes(Kind + "|" + t.Nonce.ToString("N") + "|" + t.RequestId.ToString("N")
            + "|" + t.RequestSha256 + "|" + t.PlanSha256 + "|" + sequence.ToString(System.Globalization.CultureInfo.InvariantCulture)
            + "|" + phase + "|" + candidate.ToString("N") + "|" + provider.ToString("N") + "|" + descriptorSha));
    internal static OfficeRuntimePowerPointProof ObserveOwned(Assembly candidate, Type application,
        Type presentation, string transcript, OfficeRuntimeTicket ticket, int sequence, string phase)
    {
        // Checked first: probe-only tickets and phases other than CONVERTED or CLEANUP fail here
        // before any reflection, as does a candidate the binding does not report as its own.
        Need((!ticket.ProbeOnly && phase is "CONVERTED" or "CLEANUP")
            && PowerPointNativeBinding.OwnsExistingAbi(candidate, application, presentation), "OFFICE_RUNTIME_ABI_REFERENCE");
        // The transcript must equal the freshly built descriptor character for character.
        Need(transcript == ExpectedDescriptor(), "OFFICE_RUNTIME_ABI_EMISSION");
        var modules = candidate.GetModules();
        var types = candidate.GetTypes();
        // Requires exactly one module holding exactly the two given types, compared by reference,
        // so a type with the same name from elsewhere fails.
        Need(candidate.FullName == Name && modules.Length == 1 && types.Length == 2
            && types.Contains(application) && types.Contains(presentation)
            && ReferenceEquals(application.Module, modules[0]) && ReferenceEquals(presentation.Module, modules[0]), "OFFICE_RUNTIME_ABI_TYPE_SET");
        VerifyType(application, "PowerPointApplication", "91493442-5A91-11CF-8700-00AA0060263B", "get_HWND",
            2031, typeof(int), Type.EmptyTypes, true, 38);
        VerifyType(presentation, "PowerPointPresentation", "9149349D-5A91-11CF-8700-00AA0060263B", "ExportAsFixedFormat",
            2096, typeof(void), ExportParameters, false, 108);
        // The provider is the assembly that defines PowerPointNativeBinding. It must be loaded
        // from a file, and the candidate's module id must not be empty.
        var provider = typeof(PowerPointNativeBinding).Assembly;
        Need(!provider.IsDynamic && !string.IsNullOrWhiteSpace(provider.Location)
            && modules[0].ModuleVersionId != Guid.Empty, "OFFICE_RUNTIME_ABI_PROVIDER");
        // The proof carries the candidate module id, the transcript and its hash, the challenge
        // hash, and the provider's name, path and manifest module id.
        var descriptorSha = OfficeWorkerRuntimeAdmission.Hash(Encoding.UTF8.GetBytes(transcript));
        return new OfficeRuntimePowerPointProof(Kind, modules[0].ModuleVersionId, true, transcript,
            descriptorSha, true, ChallengeSha(ticket, sequence, phase, modules[0].ModuleVersionId,
            provider.ManifestModule.ModuleVersionId, descriptorSha), provider.FullName, provider.Location, provider.ManifestModule.ModuleVersionId);
    }
    /// <summary>
    /// Checks one interface type in stages: type flags, GUID and dual interface kind, then no other
    /// members, only the allowed COM attributes, the method set, the optional gap, the method
    /// signature and each parameter. It throws at the first mismatch.
    /// </summary>
    private static void VerifyType(Type type, string name, string iid, string methodName, int dispId,
        Type result, Type[] parameters, bool getter, int gap)
    {
        Need(type.FullName == name && type.Attributes == (TypeAttributes.Public | TypeAttributes.ClassSemanticsMask | TypeAttributes.Abstract | TypeAttributes.Import)
            && type.GUID == Guid.Parse(iid)
            && type.GetCustomAttribute<InterfaceTypeAttribute>()?.Value == ComInterfaceType.InterfaceIsDual
            && type.GetInterfaces().Length == 0 && type.GetFields(System.Reflection.BindingFlags.DeclaredOnly
                | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Instance).Length == 0
            && type.GetProperties(System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Public
                | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Instance).Length == 0
            && type.GetEvents(System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Public
                | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Instance).Length == 0
            && type.GetNestedTypes(System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Public
                | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Instance).Length == 0
            && type.GetConstructors(System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Instance).Length == 0
            && !type.IsGenericType, "OFFICE_RUNTIME_ABI_TYPE_SHAPE");
        // Guid and InterfaceType must each appear exactly once and ComImport at most once; any
        // other attribute type fails.
        var typeAttributes = type.GetCustomAttributesData().Select(a => a.AttributeType).ToArray();
        Need(typeAttributes.Count(a => a == typeof(GuidAttribute)) == 1
            && typeAttributes.Count(a => a == typeof(InterfaceTypeAttribute)) == 1
            && typeAttributes.All(a => a == typeof(GuidAttribute) || a == typeof(InterfaceTypeAttribute)
                || a == typeof(ComImportAttribute))
            && typeAttributes.Count(a => a == typeof(ComImportAttribute)) <= 1, "OFFICE_RUNTIME_ABI_TYPE_ATTRIBUTES");
        var members = type.GetMethods(System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Instance);
        var gapName = "_VtblGap1_" + gap;
        // Allows one or two methods: the named method exactly once, plus at most the gap method.
        // Any other name fails.
        Need(members.Length is >= 1 and <= 2 && members.All(m => m.Name == methodName || m.Name == gapName)
            && members.Count(m => m.Name == methodName) == 1, "OFFICE_RUNTIME_ABI_METHOD_SET");
        // Runs zero times or once, so a type without a gap method passes this step.
        foreach (var empty in members.Where(m => m.Name == gapName))
            Need(empty.Attributes == (MethodAttributes.FamANDAssem | MethodAttributes.Family | MethodAttributes.SpecialName | MethodAttributes.RTSpecialName)
                && empty.MethodImplementationFlags == MethodImplAttributes.CodeTypeMask && empty.ReturnType == typeof(void)
                && empty.GetParameters().Length == 0, "OFFICE_RUNTIME_ABI_GAP");
        var method = members.Single(m => m.Name == methodName);
        var attributes = MethodAttributes.FamANDAssem | MethodAttributes.Family | MethodAttributes.Virtual
            | MethodAttributes.HideBySig | MethodAttributes.NewSlot | MethodAttributes.Abstract;
        if (getter) attributes |= MethodAttributes.SpecialName;
        // The only custom attribute allowed on the method is DispId with the expected value, and
        // the return parameter must carry no attributes.
        Need(method.Attributes == attributes && method.MethodImplementationFlags == (MethodImplAttributes.Runtime | MethodImplAttributes.InternalCall)
            && method.ReturnType == result && !method.IsGenericMethod
            && method.CallingConvention == (CallingConventions.HasThis | CallingConventions.Standard)
            && method.ReturnParameter.Attributes == ParameterAttributes.None
            && method.ReturnParameter.GetCustomAttributesData().Count == 0
            && method.GetCustomAttributesData().Count == 1
            && method.GetCustomAttribute<DispIdAttribute>()?.Value == dispId, "OFFICE_RUNTIME_ABI_METHOD_SHAPE");
        var actual = method.GetParameters();
        Need(actual.Length == parameters.Length, "OFFICE_RUNTIME_ABI_PARAMETERS");
        for (var i = 0; i < actual.Length; i++)
        {
            // Expected flags add HasFieldMarshal only where MarshalFor gives a value. For example,
            // index 0 expects In|HasFieldMarshal with BStr, while index 1 expects In alone and no
            // MarshalAs.
            var marshal = getter ? null : MarshalFor(i);
            var expected = ParameterAttributes.In | (marshal.HasValue ? ParameterAttributes.HasFieldMarshal : 0);
            Need(actual[i].ParameterType == parameters[i] && actual[i].Name == "arg" + i
                && actual[i].Attributes == expected && actual[i].GetCustomAttribute<MarshalAsAttribute>()?.Value == marshal
                && !actual[i].HasDefaultValue && actual[i].GetCustomAttributesData()
                .All(a => a.AttributeType == typeof(MarshalAsAttribute) || a.AttributeType == typeof(InAttribute)),
                "OFFICE_RUNTIME_ABI_PARAMETER_SHAPE");
        }
    }
    /// <summary>
    /// Shared failure path: the code string becomes the exception message.
    /// </summary>
    private static void Need(bool condition, string code)
    { if (!condition) throw new InvalidDataException(code); }
}
