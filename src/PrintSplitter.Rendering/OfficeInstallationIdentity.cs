/*
 * Checks an Office installation against a recorded manifest and fails with a coded
 * InvalidDataException on any mismatch. ReadExpected validates the binding, reads the manifest
 * file twice and checks it against the binding's content hash and footprint hash. Capture builds
 * the same dictionary shape from the live registry and engine files, twice, and requires both to
 * fingerprint alike. Verify combines the two and compares the live fingerprint with the binding.
 * VerifyOwned then ties a running process to the manifest's engine entry. ReadSnapshot and
 * ValidateObservation must walk Mappings, hives and views in the same order, because entries are
 * matched by position.
 */
using System; using System.Collections; using System.Collections.Generic; using System.Diagnostics; using System.Globalization; using System.IO; using System.Linq; using System.Security.Cryptography; using System.Text; using System.Text.RegularExpressions; using System.Threading; using Microsoft.Win32;using PrintSplitter.Application; using PrintSplitterDevelopment;
namespace PrintSplitter.Rendering;
internal sealed class OfficeInstallationIdentity:IOfficeInstallationVerifier{
 internal static readonly OfficeInstallationIdentity Default=new();
 /// <summary>
 /// Order matters: index 0, 1 and 2 line up with the Engines array, and both registry loops walk
 /// this array in this order.
 /// </summary>
 private static readonly Mapping[] Mappings={
  new(OfficeDocumentKind.Docx,"Word.Application","{000209FF-0000-0000-C000-000000000046}","WINWORD.EXE","/Automation"),
  new(OfficeDocumentKind.Xlsx,"Excel.Application","{00024500-0000-0000-C000-000000000046}","EXCEL.EXE","/automation"),
  new(OfficeDocumentKind.Pptx,"PowerPoint.Application","{91493441-5A91-11CF-8700-00AA0060263B}","POWERPNT.EXE","/AUTOMATION")};
 /// <summary>
 /// Only these fields are hashed into the footprint, so ObservedUtc, Schema, Scope and the flags
 /// can differ between snapshots without changing the fingerprint.
 /// </summary>
 private static readonly string[] FootprintFields={"Computer","VersionToReport","ProductReleaseIds","Platform","InstallationPath","Engines","ComRegistration"};
 /// <summary>
 /// Accepts uppercase hex only, so a lowercase digest in a binding or manifest is rejected.
 /// </summary>
 private static readonly Regex DigestPattern=new("^[A-F0-9]{64}$",RegexOptions.CultureInvariant);
 private sealed record Mapping(OfficeDocumentKind Kind,string ProgId,string Clsid,string Name,string Argument);
 /// <summary>
 /// DoesNotReturnIf(false) lets nullable analysis treat the condition as true after the call, which
 /// is why later lines dereference values they just checked.
 /// </summary>
 private static void Require([System.Diagnostics.CodeAnalysis.DoesNotReturnIf(false)]bool condition,string code="OFFICE_INSTALLATION_IDENTITY_INVALID")=>
  _=condition?0:throw new InvalidDataException(code);
 [return:System.Diagnostics.CodeAnalysis.NotNull]
 private static IDictionary Object(object?value,params string[]fields){
  Require(value is IDictionary);var map=(IDictionary)value;
  Require(map.Keys.Cast<object>().All(key=>key is string)&&map.Count==fields.Length
   &&fields.All(map.Contains));return map;
 }
 [return:System.Diagnostics.CodeAnalysis.NotNull]
 private static string Text(object?value)=>
  value is string s&&s.Length>0&&s.Length<=4096&&s==s.Trim()
   &&!s.Any(c=>c<' '||char.IsSurrogate(c))?s:throw new InvalidDataException("OFFICE_INSTALLATION_IDENTITY_INVALID");
 /// <summary>
 /// The value must be a boxed long; a boxed int in range still fails, which is why ReadSnapshot
 /// stores Schema as 1L.
 /// </summary>
 private static long Number(object?value,long minimum,long maximum)=>
  value is long n&&n>=minimum&&n<=maximum?n:throw new InvalidDataException("OFFICE_INSTALLATION_IDENTITY_INVALID");
 [return:System.Diagnostics.CodeAnalysis.NotNull]
 private static object[] Array(object?value,int length){
  Require(value is object[]a&&a.Length==length);
  return(object[])value;
 }
 internal static void ValidateBinding(OfficeInstallationBinding binding){
  Require(binding!=null,"OFFICE_INSTALLATION_BINDING_REQUIRED");
  // The path must be fully qualified, must not start with a double backslash and must already be
  // in normalized form. A path such as C:\a\..\b fails because GetFullPath rewrites it.
  var path=Text(binding.Path);Require(Path.IsPathFullyQualified(path)&&!path.StartsWith(@"\\",System.StringComparison.Ordinal)
   &&string.Equals(path,Path.GetFullPath(path),System.StringComparison.OrdinalIgnoreCase)
   &&Path.GetFileName(path)=="expected-office-identity.json","OFFICE_INSTALLATION_BINDING_PATH_INVALID");
  Require(binding.Sha256!=null&&DigestPattern.IsMatch(binding.Sha256)
   &&binding.FootprintSha256!=null&&DigestPattern.IsMatch(binding.FootprintSha256),"OFFICE_INSTALLATION_BINDING_DIGEST_INVALID");
 }
 /// <summary>
 /// Returns the validated manifest only after its content matches the binding's Sha256 and its
 /// footprint matches FootprintSha256.
 /// </summary>
 internal static System.Collections.IDictionary ReadExpected(OfficeInstallationBinding binding,System.Threading.CancellationToken ct=default){
  ct.ThrowIfCancellationRequested();ValidateBinding(binding);OfficeIdentityData.CheckPlain(binding.Path);
  using System.IO.FileStream stream=new(binding.Path,FileMode.Open,System.IO.FileAccess.Read,System.IO.FileShare.Read);
  long initialLength=stream.Length;
  // Bounds the read to 1..1048576 bytes before allocating, so the int cast on the next line cannot
  // overflow.
  Require(initialLength>0&&initialLength<=1_048_576,"OFFICE_INSTALLATION_EXPECTED_SIZE_INVALID");
  var data=new byte[(int)stream.Length];stream.ReadExactly(data);
  // The second read, the length recheck and the second CheckPlain catch a file that changes while
  // it is being read.
  ct.ThrowIfCancellationRequested();stream.Position=0;var retry=new byte[data.Length];stream.ReadExactly(retry);
  OfficeIdentityData.CheckPlain(binding.Path);Require(stream.Length==data.Length && data.AsSpan().SequenceEqual(retry)
   &&OfficeIdentityData.Hash(data)==binding.Sha256,"OFFICE_INSTALLATION_EXPECTED_CHANGED");
  var observation=ValidateObservation(OfficeIdentityData.Parse(data));
  Require(Fingerprint(observation)==binding.FootprintSha256,"OFFICE_INSTALLATION_EXPECTED_FOOTPRINT_INVALID");return observation;
 }
 internal static IDictionary ValidateObservation(object value){
  // The root must hold the seven footprint fields plus six others, thirteen keys in all.
  var root=Object(value,FootprintFields.Concat(["Schema","Scope","ObservedUtc","OfficeInvoked","ActivationVerified","ReleaseApproved"]).ToArray());
  Number(root["Schema"],1,1);Require(Text(root["Scope"])=="READ_ONLY_NATIVE_OFFICE_IDENTITY","OFFICE_INSTALLATION_IDENTITY_INVALID");
  // All three flags must be present as booleans and false; a manifest claiming any of them true is
  // rejected.
  foreach(var field in new[]{"OfficeInvoked","ActivationVerified","ReleaseApproved"}){
   var boolean=root[field];Require(boolean is bool&&!(bool)boolean,"OFFICE_INSTALLATION_IDENTITY_INVALID");
  }
  // Uppercase letters, digits and hyphens, one to fifteen characters, starting with a letter or
  // digit.
  Require(Regex.IsMatch(Text(root["Computer"]),@"^[A-Z0-9][A-Z0-9-]{0,14}$",RegexOptions.CultureInvariant),"OFFICE_INSTALLATION_IDENTITY_INVALID");
  var version=Text(root["VersionToReport"]);Require(Regex.IsMatch(version,@"^16\.0\.[0-9]{1,5}\.[0-9]{1,5}$",RegexOptions.CultureInvariant)&&Text(root["Platform"])=="x64","OFFICE_INSTALLATION_IDENTITY_INVALID");
  // ProductReleaseIds is only checked as valid text; its content is not inspected.
  Text(root["ProductReleaseIds"]);var path=Text(root["InstallationPath"]);
  // Substring(3) skips the drive prefix such as C:\, then every segment must not be "." or "..",
  // nor end in a space or dot.
  Require(Regex.IsMatch(path,@"^[A-Z]:\\[^<>:""/|?*]+$",RegexOptions.CultureInvariant)&&path==Path.GetFullPath(path)
   &&!path.Substring(3).Split('\\').Any(part=>part=="."||part==".."||part.EndsWith(' ')||part.EndsWith('.')),"OFFICE_INSTALLATION_IDENTITY_INVALID");
  var observed=Text(root["ObservedUtc"]);
  // The seven-digit fraction allowance matches what the "o" format writes in ReadSnapshot, so a
  // live capture passes this same check.
  Require(Regex.IsMatch(observed,@"^\d{4}-\d{2}-\d{2}T\d{2}:\d{2}:\d{2}(\.\d{1,7})?(Z|[+-]\d{2}:\d{2})$",RegexOptions.CultureInvariant)
   &&DateTimeOffset.TryParse(observed,CultureInfo.InvariantCulture,DateTimeStyles.None,out var observedAt)
   &&observedAt.Year>=2020,"OFFICE_INSTALLATION_IDENTITY_INVALID");
  var engines=Array(root["Engines"],3);
  for(var index=0;index<3;index++){
   var engine=Object(engines[index],"Name","Path","Bytes","Sha256","FileVersion","ProductVersion","CompanyName","PeMachine");
   // Each engine entry must sit under InstallationPath\root\Office16 with the executable name of
   // its Mappings entry at the same index.
   Require(Text(engine["Name"])==Mappings[index].Name&&Text(engine["Path"])==path+@"\root\Office16\"+Mappings[index].Name,"OFFICE_INSTALLATION_IDENTITY_INVALID");
   // PeMachine must equal one fixed value, and Bytes must fall between 64 bytes and 256 MiB.
   Number(engine["Bytes"],64,256*1024*1024);Number(engine["PeMachine"],34404,34404);
   Require(DigestPattern.IsMatch(Text(engine["Sha256"]))&&Text(engine["FileVersion"])==version
    &&Text(engine["ProductVersion"])==version&&Text(engine["CompanyName"])=="Microsoft Corporation","OFFICE_INSTALLATION_IDENTITY_INVALID");
  }
  // 30 entries: per view, ClassesRoot and LocalMachine give two per mapping and CurrentUser gives
  // one. That is (2+2+1)×3 = 15, and two views make 30. The r counter walks them in ReadSnapshot's
  // order.
  var registrations=Array(root["ComRegistration"],30);var r=0;
  foreach(var view in new[]{RegistryView.Registry32,RegistryView.Registry64})foreach(var hive in new[]{RegistryHive.ClassesRoot,RegistryHive.LocalMachine,RegistryHive.CurrentUser}){
   // LocalMachine and CurrentUser are read under SOFTWARE\Classes, while ClassesRoot keys are used
   // as they are.
   var prefix=hive==RegistryHive.ClassesRoot?"" :@"SOFTWARE\Classes\";
   foreach(var mapping in Mappings){
    Registration(registrations[r++],hive,view,prefix+mapping.ProgId+@"\CLSID",mapping.Clsid);
    // LocalServer32 must hold the command line either unquoted or with the executable path quoted;
    // the comparison is ordinal, so case must match exactly.
    if(hive!=RegistryHive.CurrentUser)Registration(registrations[r++],hive,view,prefix+@"CLSID\"+mapping.Clsid+@"\LocalServer32",
     path+@"\Root\Office16\"+mapping.Name+" "+mapping.Argument,"\""+path+@"\Root\Office16\"+mapping.Name+"\" "+mapping.Argument);
   }
  }
  return root;
 }
 private static void Registration(object? value,RegistryHive hive,RegistryView view,string key,params string[] allowed){
  var registration=Object(value,"Hive","View","Key","Exists","ValueKind","Value");
  Require(Text(registration["Hive"])==hive.ToString()&&Text(registration["View"])==view.ToString()&&Text(registration["Key"])==key);
  // Per-user registrations must be absent, with null kind and value; only machine-wide and
  // merged-class entries are accepted.
  if(hive==RegistryHive.CurrentUser){
   var current=registration["Exists"];Require(current is bool&&!(bool)current&&registration["ValueKind"]==null&&registration["Value"]==null);return;
  }
  var exists=registration["Exists"];Require(exists is bool&&(bool)exists&&Text(registration["ValueKind"])=="String"
   &&allowed.Contains(Text(registration["Value"]),System.StringComparer.Ordinal));
 }
 /// <summary>
 /// Revalidates the observation, keeps only FootprintFields, canonicalizes them and hashes the
 /// result, so two observations agree exactly when their footprints agree.
 /// </summary>
 internal static string Fingerprint(IDictionary observation)
  =>OfficeIdentityData.Hash(OfficeIdentityData.Canonical(FootprintFields.ToDictionary(field=>field,field=>ValidateObservation(observation)[field],System.StringComparer.Ordinal)));
 internal static void RequireEngine(IDictionary expected,OfficeEngineDescriptor engine){
  // The descriptor must be a Microsoft engine with no block reason and the 64-bit architecture
  // string. Its ProgId, version and executable path must match the Mappings entry and manifest
  // engine found by Kind.
  ValidateObservation(expected);var match=System.Array.FindIndex(Mappings,m=>m.Kind==engine.Kind);Require(match>=0
   &&engine.Family==OfficeEngineFamily.MicrosoftOffice && engine.ConversionBlockReason==null
   && engine.ProgId==Mappings[match].ProgId && engine.Version==Text(expected["VersionToReport"])
   && engine.Architecture=="Amd64"
   && string.Equals(engine.ExecutablePath,Text(((IDictionary)Array(expected["Engines"],3)[match])["Path"]),System.StringComparison.OrdinalIgnoreCase),"OFFICE_INSTALLATION_ENGINE_MISMATCH");
 }
 public void Verify(OfficeInstallationBinding binding,OfficeEngineDescriptor engine,System.Threading.CancellationToken ct)
 {
  // Confirm the binding before capture so stale manifest inputs fail first.
  RequireEngine(ReadExpected(binding,ct),engine);
  // Capture takes two live snapshots; their shared fingerprint must equal the one bound at
  // recording time.
  Require(Fingerprint(Capture(ct))==binding.FootprintSha256,"OFFICE_INSTALLATION_CHANGED");
  // Rereading afterwards fails the call if the manifest changed during the capture; the returned
  // value is discarded.
  ReadExpected(binding, ct);
 }
 internal static System.Collections.IDictionary Capture(System.Threading.CancellationToken ct=default){
  // The second snapshot is returned only when both reads fingerprint alike, so state changing
  // mid-read fails instead of mixing.
  var first=ReadSnapshot(ct);var second=ReadSnapshot(ct);Require(Fingerprint(first)==Fingerprint(second),"OFFICE_INSTALLATION_CHANGED");return second;
 }
 private static IDictionary ReadSnapshot(System.Threading.CancellationToken ct)
 {
  ct.ThrowIfCancellationRequested();Require(System.Environment.Is64BitProcess,"OFFICE_INSTALLATION_READER_ARCHITECTURE_INVALID");
  using var hklm=RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,RegistryView.Registry64);
  // Reads the install configuration from the 64-bit HKLM view only; a missing key stops here.
  using var configuration=hklm.OpenSubKey(@"SOFTWARE\Microsoft\Office\ClickToRun\Configuration",false);Require(configuration!=null,"OFFICE_INSTALLATION_CONFIGURATION_MISSING");
  var root=new Dictionary<string,object?>{["Schema"]=1L,["Scope"]="READ_ONLY_NATIVE_OFFICE_IDENTITY",["Computer"]=System.Environment.MachineName,
   ["OfficeInvoked"]=false,["ActivationVerified"]=false,["ReleaseApproved"]=false};
  // Each value must be stored as a plain string; expandable strings are rejected, and values are
  // taken unexpanded.
  foreach(var value in new[]{"VersionToReport","ProductReleaseIds","Platform","InstallationPath"}){
   Require(configuration.GetValueKind(value)==RegistryValueKind.String,"OFFICE_INSTALLATION_CONFIGURATION_TYPE_INVALID");
   root[value]=Text(configuration.GetValue(value,null,RegistryValueOptions.DoNotExpandEnvironmentNames));
  }
  var root_path=Text(root["InstallationPath"]);var engines=new List<object?>();
  foreach(var mapping in Mappings){ct.ThrowIfCancellationRequested();engines.Add(OfficeIdentityData.ReadEngine(root_path+@"\root\Office16\"+mapping.Name));}
  root["Engines"]=engines.ToArray();var registrations=new List<object?>();
  // These loops must mirror ValidateObservation's nesting exactly, or the positional check of the
  // 30 registrations fails.
  foreach(var view in new[]{RegistryView.Registry32,RegistryView.Registry64})foreach(var hive in new[]{RegistryHive.ClassesRoot,RegistryHive.LocalMachine,RegistryHive.CurrentUser}){
   var prefix=hive==RegistryHive.ClassesRoot?"" : @"SOFTWARE\Classes\";
   foreach(var mapping in Mappings)
   {
    ct.ThrowIfCancellationRequested();registrations.Add(ReadRegistration(hive,view,prefix+mapping.ProgId+@"\CLSID"));
    if(hive!=RegistryHive.CurrentUser)registrations.Add(ReadRegistration(hive,view,prefix+@"CLSID\"+mapping.Clsid+@"\LocalServer32"));
   }
  }
  // Validating the live snapshot with the manifest rules means an installation that could never be
  // recorded also fails capture.
  root["ComRegistration"]=registrations.ToArray();
  // Preserve an unambiguous round trip into the exact manifest grammar.
  root["ObservedUtc"]=DateTimeOffset.UtcNow.ToString("o",CultureInfo.InvariantCulture);return ValidateObservation(root);
 }
 private static object? ReadRegistration(RegistryHive hive,RegistryView view,string path){
  using var baseKey=RegistryKey.OpenBaseKey(hive,view);using var subkey=baseKey.OpenSubKey(path,false);bool exists=subkey!=null;
  // An existing key must carry a default value; its kind is recorded by name, so anything other
  // than "String" later fails Registration.
  Require(!exists||subkey.GetValueNames().Contains("",System.StringComparer.Ordinal),"OFFICE_INSTALLATION_REGISTRY_DEFAULT_INVALID");
return new Dictionary<string,object?>{["Hive"]=hive.ToString(),["View"]=view.ToString(),["Key"]=path,
   ["Exists"]=exists,["ValueKind"]=exists?subkey.GetValueKind("").ToString() : null,
   ["Value"]=exists ? subkey.GetValue("",null,RegistryValueOptions.DoNotExpandEnvironmentNames) : null};
 }
 /// <summary>
 /// Runs the full Verify, then checks that the live process is running the manifest's engine image
 /// and stays the same process throughout.
 /// </summary>
 internal static void VerifyOwned(OfficeInstallationBinding binding,OfficeEngineDescriptor engine,Process native)
 {
  Default.Verify(binding,engine,CancellationToken.None);var expected=ReadExpected(binding);RequireEngine(expected,engine);
  // Start time is taken before the checks, so a process that exits and is replaced by another
  // under the same object is caught by the comparison after Refresh.
  long startedTicks=native.StartTime.ToUniversalTime().Ticks;Require(!native.HasExited,"OFFICE_INSTALLATION_NATIVE_CHANGED");
  var image=native.MainModule?.FileName;Require(string.Equals(image,engine.ExecutablePath,System.StringComparison.OrdinalIgnoreCase),"OFFICE_INSTALLATION_NATIVE_IMAGE_MISMATCH");
  // Reads the executable on disk and compares it field by field with the manifest entry.
  var observed=OfficeIdentityData.ReadEngine(image);RequireOwnedImage((IDictionary)Array(expected["Engines"],3)[(int)engine.Kind],observed,image);
  // Refresh discards cached process data, so start time and module path are read fresh for the
  // comparison.
  native.Refresh();Require(!native.HasExited&&native.StartTime.ToUniversalTime().Ticks==startedTicks&&string.Equals(native.MainModule?.FileName,image,System.StringComparison.OrdinalIgnoreCase),"OFFICE_INSTALLATION_NATIVE_CHANGED");
  // The final reread fails if the manifest changed while the process was being checked.
  ReadExpected(binding);
 }
 internal static void RequireOwnedImage(IDictionary expected,IDictionary observed,string actualPath){
  Require(string.Equals(actualPath,Text(expected["Path"]),System.StringComparison.OrdinalIgnoreCase),"OFFICE_INSTALLATION_NATIVE_IMAGE_MISMATCH");
  // Equals compares boxed longs and strings by value, so sizes, hashes, versions, company and
  // machine type must all match exactly.
  foreach(var field in new[]{"Name","Bytes","Sha256","FileVersion","ProductVersion","CompanyName","PeMachine"})
   Require(Equals(expected[field],observed[field]),"OFFICE_INSTALLATION_NATIVE_IMAGE_MISMATCH");
  Require(string.Equals(Text(observed["Path"]),actualPath,System.StringComparison.OrdinalIgnoreCase),"OFFICE_INSTALLATION_NATIVE_IMAGE_MISMATCH");
 }
}

/// <summary>Checks that an engine still belongs to the installation a binding recorded.</summary>
internal interface IOfficeInstallationVerifier
{
 void Verify(OfficeInstallationBinding binding,OfficeEngineDescriptor engine,System.Threading.CancellationToken ct);
}
