/*
 * Builds, once per process, a run-only dynamic assembly holding two imported dual COM interfaces:
 * one for the application object and one for the presentation object. It then compiles delegates
 * that read the application window handle and export a presentation to PDF through those
 * interfaces. The first call through either entry point triggers the lazy build, and the same
 * cached types and delegates serve every later call. Query helpers let other code check, without
 * forcing the build, whether a given dynamic assembly is the one created here. A transcript of
 * every emitted interface, method and parameter is kept for that observation.
 */
using System.Reflection;
using System.Reflection.Emit;
using System.Linq.Expressions;
using System.Runtime.InteropServices;

namespace PrintSplitter.Rendering;

internal static class PowerPointNativeBinding
{
    internal static Type ApplicationInterface => Instance.Value.Application;
    internal static Type PresentationInterface => Instance.Value.Presentation;
    /// <summary>
    /// Anything that isn't a runtime COM wrapper is rejected before the lazy binding is touched.
    /// The first accepted call here or in ExportPdf builds the dynamic assembly.
    /// </summary>
    internal static int GetWindowHandle(object application)
    {
        if (!Marshal.IsComObject(application)) throw new ArgumentException("COM object required");
        return Instance.Value.ReadHandle(application);
    }

    internal static void ExportPdf(object presentation, string path, bool includeHidden)
    {
        if (!Marshal.IsComObject(presentation)) throw new ArgumentException("COM object required");
        Instance.Value.Export(presentation, path, includeHidden);
    }
    /// <summary>
    /// Reports whether the binding has been built, without building it.
    /// </summary>
    internal static bool AbiInstanceCreated => Instance.IsValueCreated;
    /// <summary>
    /// The check short-circuits on IsValueCreated, so this query never triggers the build. It is
    /// true only when both types are the cached ones and both come from candidate.
    /// </summary>
    internal static bool OwnsExistingAbi(
        Assembly candidate, Type application, Type presentation) =>
        Instance.IsValueCreated && Instance.Value.Application == application &&
        Instance.Value.Presentation == presentation &&
        application.Assembly == candidate && presentation.Assembly == candidate;

    internal static OfficeRuntimePowerPointProof? ObserveExistingAbi(
        Assembly candidate, OfficeRuntimeTicket ticket, int sequence, string phase)
    {
        // Unless the ticket is probe-only, observation happens only in the CONVERTED and CLEANUP
        // phases; every other phase gets null.
        if (!ticket.ProbeOnly && phase != "CONVERTED" && phase != "CLEANUP")
            return null;
        // The result is also null for a static assembly or an unbuilt binding, so the binding is
        // never created just to be observed.
        if (!candidate.IsDynamic || !Instance.IsValueCreated) return null;
        var binding = Instance.Value;
        return candidate != binding.Application.Assembly || candidate != binding.Presentation.Assembly ? null :
            OfficeRuntimePowerPointAbi.ObserveOwned(candidate,
                binding.Application, binding.Presentation, binding.EmissionDescriptor,
                ticket, sequence, phase);
    }

    /// <summary>
    /// Builds a custom attribute from T's single-argument constructor taking argumentType; the
    /// null-forgiving operator assumes that constructor exists.
    /// </summary>
    private static CustomAttributeBuilder Attribute<T>(Type argumentType, object value) where T : Attribute =>
        new(typeof(T).GetConstructor([argumentType])!, [value]);
    /// <summary>
    /// Defines an imported dual COM interface with the given GUID, placing a gap method first so
    /// that declared methods land after precedingSlots reserved vtable slots.
    /// </summary>
    private static TypeBuilder Interface(ModuleBuilder module, string name, string iid, int precedingSlots,
        System.Text.StringBuilder? transcript = null)
    {
        OfficeRuntimePowerPointAbi.RecordInterface(transcript, name, iid, precedingSlots);
        var type = module.DefineType(name,
            TypeAttributes.Interface | TypeAttributes.Public | TypeAttributes.Abstract | TypeAttributes.Import);
        type.SetCustomAttribute(Attribute<GuidAttribute>(typeof(string), iid));
        type.SetCustomAttribute(Attribute<InterfaceTypeAttribute>(
            typeof(ComInterfaceType), ComInterfaceType.InterfaceIsDual));
        // The runtime treats a special-name _VtblGap method as a run of empty vtable slots, with
        // the count after the last underscore. Changing the count moves every later call to a
        // different slot. FamANDAssem together with Family equals the Public access value, and
        // CodeTypeMask equals Runtime.
        type.DefineMethod($"_VtblGap1_{precedingSlots}",
            MethodAttributes.FamANDAssem | MethodAttributes.Family |
            MethodAttributes.SpecialName | MethodAttributes.RTSpecialName,
            typeof(void), Type.EmptyTypes).SetImplementationFlags(MethodImplAttributes.CodeTypeMask);
        return type;
    }

    /// <summary>
    /// Declares an abstract, runtime-implemented interface method tagged with its dispatch id.
    /// getter adds SpecialName, as accessor methods carry.
    /// </summary>
    private static MethodBuilder Method(TypeBuilder type, string name, int dispId, Type result,
        Type[] parameters, bool getter = false, System.Text.StringBuilder? transcript = null)
    {
        var attributes = MethodAttributes.FamANDAssem | MethodAttributes.Family |
            MethodAttributes.Virtual | MethodAttributes.HideBySig | MethodAttributes.NewSlot | MethodAttributes.Abstract;
        if (getter) attributes |= MethodAttributes.SpecialName;
        OfficeRuntimePowerPointAbi.RecordMethod(transcript, name, dispId, result, parameters, getter);
        var method = type.DefineMethod(name, attributes, result, parameters);
        method.SetImplementationFlags(MethodImplAttributes.InternalCall | MethodImplAttributes.Runtime);
        method.SetCustomAttribute(Attribute<DispIdAttribute>(typeof(int), dispId));
        return method;
    }

    /// <summary>
    /// Emits the same two interfaces into a caller-supplied module without a transcript. The module
    /// must not already define these type names, or DefineType throws.
    /// </summary>
    internal static Type[] DefineInterfaces(ModuleBuilder module) =>
        DefineRecordedInterfaces(module, null);

    private static Type[] DefineRecordedInterfaces(ModuleBuilder module, System.Text.StringBuilder? transcript)
    {
        // Each interface is finished with CreateType before the next one is defined. The
        // application interface declares only the window-handle getter after its reserved slots.
        var application = Interface(module, "PowerPointApplication",
            "91493442-5A91-11CF-8700-00AA0060263B", 38, transcript);
        Method(application, "get_HWND", 2031, typeof(int), Type.EmptyTypes, getter: true, transcript: transcript);
        var application_type = application.CreateType();

        var presentation = Interface(module, "PowerPointPresentation",
            "9149349D-5A91-11CF-8700-00AA0060263B", 108, transcript);
        // Sixteen parameter types in export order. The argument list in Create and the marshaling
        // indices below must match this order one for one.
        var parameters = new[]
        {
            typeof(string), typeof(int), typeof(int), typeof(int), typeof(int), typeof(int), typeof(int),
            typeof(object), typeof(int), typeof(string), typeof(bool), typeof(bool), typeof(bool),
            typeof(bool), typeof(bool), typeof(object)
        };
        var export = Method(presentation, "ExportAsFixedFormat", 2096, typeof(void), parameters, false, transcript);
        for (var index = 0; index < parameters.Length; index++)
        {
            var parameter = export.DefineParameter(index + 1, ParameterAttributes.In, $"arg{index}");
            // Indexes 0 and 9 go as BSTR, 7 as an interface pointer, 10 to 14 as VARIANT_BOOL and
            // 15 as a VARIANT. The integer parameters keep default marshaling.
            var marshal_value = index switch
            {
                0 or 9 => UnmanagedType.BStr,
                7 => UnmanagedType.Interface,
                10 or 11 or 12 or 13 or 14 => UnmanagedType.VariantBool,
                15 => UnmanagedType.Struct,
                _ => (UnmanagedType?)null
            };
            OfficeRuntimePowerPointAbi.RecordParameter(transcript, index, parameters[index], marshal_value);
            if (marshal_value is { } value)
            {
                parameter.SetCustomAttribute(Attribute<MarshalAsAttribute>(typeof(UnmanagedType), value));
            }
        }
        var presentation_type = presentation.CreateType();
        return [application_type, presentation_type];
    }

    /// <summary>
    /// Emits the interfaces with a transcript that starts with the module line, then compiles both
    /// delegates. A run-only builder assembly stays loaded for the life of the process.
    /// </summary>
    private static Bindings Create()
    {
        var assembly = AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("PrintSplitter.PowerPointNativeAbi"), AssemblyBuilderAccess.Run);
        var module = assembly.DefineDynamicModule("Interop");
        var transcript = new System.Text.StringBuilder("Module|Interop\n");
        var interfaces = DefineRecordedInterfaces(module, transcript);
        var application_type = interfaces[0];
        var presentation_type = interfaces[1];
        var instance = Expression.Parameter(typeof(object), "instance");
        var path = Expression.Parameter(typeof(string), "path");
        var hidden = Expression.Parameter(typeof(bool), "hidden");
        // includeHidden true passes -1 in the seventh export argument, and false passes 0.
        var hideNonPrinting = Expression.Condition(hidden, Expression.Constant(-1), Expression.Constant(0));
        // The cast to the emitted interface is resolved by the runtime against the COM object. An
        // object that doesn't implement that interface makes the call throw InvalidCastException.
        var read_handle = Expression.Lambda<Func<object, int>>(
            Expression.Call(Expression.Convert(instance, application_type), application_type.GetMethod("get_HWND")!),
            instance).Compile();
        // Apart from path and the hidden flag, every argument is fixed. The final Type.Missing
        // leaves the last optional VARIANT unspecified.
        var call = Expression.Lambda<Action<object, string, bool>>(
            Expression.Call(
                Expression.Convert(instance, presentation_type),
                presentation_type.GetMethod("ExportAsFixedFormat")!,
                path,
                Expression.Constant(2),
                Expression.Constant(2),
                Expression.Constant(0),
                Expression.Constant(1),
                Expression.Constant(1),
                hideNonPrinting,
                Expression.Constant(null, typeof(object)),
                Expression.Constant(1),
                Expression.Constant(""),
                Expression.Constant(false),
                Expression.Constant(true),
                Expression.Constant(true),
                Expression.Constant(true),
                Expression.Constant(false),
                Expression.Constant(Type.Missing, typeof(object))),
            instance, path, hidden).Compile();
        return new Bindings(application_type, presentation_type, read_handle, call, transcript.ToString());
    }

    /// <summary>
    /// Lazy in its default thread-safe mode runs Create once, even under concurrent first calls. An
    /// exception from Create is cached and rethrown on every later access.
    /// </summary>
    private static readonly Lazy<Bindings> Instance = new(Create);
    /// <summary>
    /// EmissionDescriptor carries the transcript text passed to the observation helper.
    /// </summary>
    private sealed record Bindings(Type Application, Type Presentation,
        Func<object, int> ReadHandle, Action<object, string, bool> Export,
        string EmissionDescriptor);
}
