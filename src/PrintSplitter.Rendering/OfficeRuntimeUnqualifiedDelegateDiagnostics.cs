/*
 * Produces an anonymous snapshot of a dynamic assembly named Snippets: per-type flags, base type,
 * interfaces, members and method signatures. It also records the SHA-256 of the loaded
 * System.Linq.Expressions file when that assembly is present. Strict limits on counts and text
 * length bound the output. Exceeding any limit, or any other exception, yields a short failure
 * object instead. Every result reports admission, release approval and oracle use as false.
 */
using System.IO;
using System.Reflection;
using System.Runtime.Loader;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace PrintSplitter.Rendering;

/// <summary>
/// Bounded, metadata-only witness of a dynamic candidate assembly's types and methods.
/// It loads no new assembly and invokes nothing.
/// </summary>
internal static class OfficeRuntimeUnqualifiedDelegateDiagnostics
{
    internal static object Capture(Assembly candidate)
    {
        // A shared budget of 32,768 characters covers every string in the snapshot. The local Text
        // function charges it and rejects any single string over 4,096 characters.
        var remainingCharacters = 32 * 1024;
        string? Text(string? value)
        {
            // Null strings pass through without using any budget.
            if (value is null) return null;
            if (value.Length > 4096 || value.Length > remainingCharacters) throw new InvalidDataException("DIAGNOSTIC_TEXT_BUDGET");
            remainingCharacters -= value.Length;
            return value;
        }
        try
        {
            // Only a dynamic assembly with exactly this full name is measured; anything else
            // reaches the catch and becomes a failure object.
            if (!candidate.IsDynamic || candidate.FullName != "Snippets, Version=0.0.0.0, Culture=neutral, PublicKeyToken=null")
                throw new InvalidDataException("DIAGNOSTIC_CANDIDATE_UNMEASURED");
            var modules = candidate.GetModules();
            var types = candidate.GetTypes();
            // Requires one module and 1 to 32 types, so an empty assembly is rejected.
            if (modules.Length != 1 || types.Length is < 1 or > 32) throw new InvalidDataException("DIAGNOSTIC_TYPE_BUDGET");
            var typeRows = new List<object>();
            // The parameter budget spans all methods of all types: 32 per method and 256 overall.
            // Eight 32-parameter methods use it up, after which any method with a parameter fails,
            // while parameterless methods still pass.
            var parameterBudget = 256;
            foreach (var type in types)
            {
                var membersForBudget = type.GetMembers(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Static
                    | BindingFlags.Public | BindingFlags.NonPublic);
                var interfacesForBudget = type.GetInterfaces();
                // Members are counted before any text is taken, capping each type at 16 declared
                // members and 16 interfaces.
                if (membersForBudget.Length > 16 || interfacesForBudget.Length > 16)
                    throw new InvalidDataException("DIAGNOSTIC_MEMBER_BUDGET");
                var methods = new List<object>();
                // Constructors are included through MethodBase. Their Return field stays null
                // because only MethodInfo has a return type.
                foreach (var method in membersForBudget.OfType<MethodBase>())
                {
                    var parameters = method.GetParameters();
                    if (parameters.Length > 32 || parameters.Length > parameterBudget)
                        throw new InvalidDataException("DIAGNOSTIC_PARAMETER_BUDGET");
                    parameterBudget -= parameters.Length;
                    methods.Add(new
                    {
                        Name = Text(method.Name), Attributes = (int)method.Attributes, ImplementationFlags = (int)method.GetMethodImplementationFlags(),
                        CallingConvention = (int)method.CallingConvention, Return = (method as MethodInfo) is { } m ? Text(m.ReturnType.AssemblyQualifiedName) : null!,
                        HasBody = method.GetMethodBody() is not null, CustomAttributes = method.GetCustomAttributesData().Count,
                        Parameters = parameters.Select(p => new
                        {
                            Type = Text(p.ParameterType.AssemblyQualifiedName), Attributes = (int)p.Attributes,
                            IsPointer = p.ParameterType.IsPointer,
                            IsByRef = p.ParameterType.IsByRef,
                            IsFunctionPointer = p.ParameterType.IsFunctionPointer,
                            CanonicalVoidPointer = p.ParameterType == typeof(void).MakePointerType(),
                            CanonicalIntPtrPointer = p.ParameterType == typeof(nint).MakePointerType()
                        }).ToArray()
                    });
                }
                // Every Select ends in ToArray, so text charging and budget failures happen inside
                // the try rather than later at serialization.
                typeRows.Add(new
                {
                    Name = Text(type.FullName), Attributes = (int)type.Attributes, Base = Text(type.BaseType?.AssemblyQualifiedName), ModuleVersionId = type.Module.ModuleVersionId,
                    IsGenericType = type.IsGenericType, ContainsGenericParameters = type.ContainsGenericParameters, IsNested = type.IsNested,
                    Interfaces = interfacesForBudget.Select(t => Text(t.AssemblyQualifiedName)).ToArray(),
                    Members = membersForBudget.Select(m => new { Name = Text(m.Name), Kind = m.MemberType.ToString() }).ToArray(),
                    Methods = methods
                });
            }
            // SingleOrDefault throws when more than one non-dynamic assembly has this name, and
            // the catch turns that into a failure object.
            var wanted = AppDomain.CurrentDomain.GetAssemblies().SingleOrDefault(a => !a.IsDynamic && a.GetName().Name == "System.Linq.Expressions");
            string? sha = null;
            if (wanted is not null)
            {
                OfficeWorkerRuntimeAdmission.Plain(wanted.Location);
                using var stream = new FileStream(wanted.Location, FileMode.Open, FileAccess.Read, FileShare.Read);
                // A file over 8 MiB (8,388,608 bytes) is not hashed and fails the whole capture.
                if (stream.Length > 8L * 1024 * 1024) throw new InvalidDataException("DIAGNOSTIC_PROVIDER_BUDGET");
                sha = Convert.ToHexString(SHA256.HashData(stream));
            }
            // Reads modules and types again after the walk and compares them by reference, so
            // TypeSetUnchanged shows whether the metadata stayed the same during capture.
            var copiedModules = candidate.GetModules();
            var copiedMetadata = copiedModules.Length == 1 && ReferenceEquals(modules[0], copiedModules[0])
                && new HashSet<Type>(types, ReferenceEqualityComparer.Instance).SetEquals(candidate.GetTypes());
            // Complete is true only when the type set is unchanged and the provider was found.
            return new
            {
                Scope = "UnqualifiedWorkerMetadataOnly", Candidate = Text(candidate.FullName), ModuleVersionId = modules[0].ModuleVersionId,
                TypeCount = types.Length, Types = typeRows, TypeSetUnchanged = copiedMetadata,
                Provider = wanted is null ? null : new
                {
                    Name = Text(wanted.FullName), Location = Text(wanted.Location), ModuleVersionId = wanted.ManifestModule.ModuleVersionId,
                    Sha256 = sha
                },
                OracleConsulted = false, Complete = copiedMetadata && wanted is not null, AdmissionGranted = false,
                ReleaseApproved = false
            };
        }
        catch (Exception ex)
        {
            // Keeps only the exception type name, not its message or stack.
            return new { Scope = "UnqualifiedWorkerMetadataOnly", Complete = false, CaptureError = ex.GetType().Name,
                OracleConsulted = false, AdmissionGranted = false, ReleaseApproved = false };
        }
    }
}
