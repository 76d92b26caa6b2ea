/*
 * Confirms that a dynamic assembly is the runtime's shared host for anonymously hosted dynamic
 * methods, and returns a proof record tied to a ticket challenge. Observe creates an anonymous
 * dynamic method and compares its assembly with the candidate. It then checks that the provider is
 * the core library, and emits and runs IL that must return the challenge text.
 */
using System;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
namespace PrintSplitter.Rendering;

internal sealed record OfficeRuntimeAnonymousProof(string Kind,Guid ModuleVersionId,bool OracleReferenceEquals,string ChallengeSha256,bool OracleResultMatches,string ProviderName,string ProviderLocation,Guid ProviderModuleVersionId);
internal static class OfficeRuntimeAnonymousMethods
{
 internal const string Kind="ClrAnonymousDynamicMethodReferenceV1";internal const string Name="Anonymously Hosted DynamicMethods Assembly, Version=0.0.0.0, Culture=neutral, PublicKeyToken=null";
 private static Assembly? _anonymous;
 /// <summary>
 /// Joins kind, nonce, request id, sequence and phase with bars. The Guids are written in N format,
 /// as 32 digits without hyphens.
 /// </summary>
 internal static string Challenge(OfficeRuntimeTicket ticket,int sequence,string phase)=>$"{Kind}|{ticket.Nonce:N}|{ticket.RequestId:N}|{sequence}|{phase}";
 internal static string ChallengeSha(OfficeRuntimeTicket ticket,int sequence,string phase)=>OfficeWorkerRuntimeAdmission.Hash(Encoding.UTF8.GetBytes(Challenge(ticket,sequence,phase)));
 internal static OfficeRuntimeAnonymousProof? Observe(Assembly candidate,OfficeRuntimeTicket ticket,int sequence,string phase)
 {
  if(!candidate.IsDynamic)return null;
  var method=new DynamicMethod("PrintSplitterAnonymousObservation",typeof(string),Type.EmptyTypes,false);
  var actual=method.Module.Assembly;
  if(!ReferenceEquals(candidate,actual))return null;
  // The first matching host is remembered for the process, and a different one later throws
  // instead of being accepted.
  if(_anonymous is not null&&!ReferenceEquals(_anonymous,actual))throw new InvalidDataException("OFFICE_RUNTIME_ANONYMOUS_CONTAINER_CHANGED");
  _anonymous=actual;
  var provider=typeof(DynamicMethod).Assembly;
  if(!ReferenceEquals(provider,typeof(object).Assembly)||provider.IsDynamic||string.IsNullOrWhiteSpace(provider.Location))throw new InvalidDataException("OFFICE_RUNTIME_ANONYMOUS_PROVIDER");
  var expected=Challenge(ticket,sequence,phase);var il=method.GetILGenerator();il.Emit(OpCodes.Ldstr,expected);il.Emit(OpCodes.Ret);
  // The emitted method must hand back exactly the challenge string it was built with.
  if(((Func<string>)method.CreateDelegate(typeof(Func<string>)))()!=expected)throw new InvalidDataException("OFFICE_RUNTIME_ANONYMOUS_ORACLE_RESULT");
  return new(Kind,actual.ManifestModule.ModuleVersionId,true,ChallengeSha(ticket,sequence,phase),true,provider.FullName!,provider.Location,provider.ManifestModule.ModuleVersionId);
 }
}

internal sealed record OfficeRuntimeDelegateType(string Name,string[] Signature,string Descriptor,bool OracleReferenceEquals);
