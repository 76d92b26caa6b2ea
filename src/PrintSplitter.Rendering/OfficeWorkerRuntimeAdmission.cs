/*
 * Admits this worker process only when a JSON ticket named by two environment variables matches
 * its SHA-256, its request, and the identities of this process and its parent. At each phase it
 * writes a snapshot of loaded assemblies and native modules, waits for a matching decision file
 * from the parent, and records that the decision was consumed. FromEnvironment builds the gate,
 * and CheckpointAsync is then called once per phase with a rising sequence number; the "CLEANUP"
 * phase also writes a terminal record. Every evidence file read or written stays open read-only in
 * _originals and is re-hashed and re-identified before each commit. The static Validate methods
 * check the same bindings from the reader's side.
 */
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using System.Security.Principal;
using System.Text; using System.Text.Json; using Microsoft.CSharp.RuntimeBinder; using System.Runtime.CompilerServices; using System.Linq.Expressions;
using System.Text.Json.Serialization;
using PrintSplitter.Application; using PrintSplitter.Domain;

namespace PrintSplitter.Rendering;
sealed class OfficeWorkerRuntimeAdmission:IDisposable
{
 /// <summary>
 /// Environment variable names and the scope string that the ticket, snapshots and terminal record
 /// must all carry.
 /// </summary>
 internal const string PathVariable="PRINTSPLITTER_VISIBLE_RUNTIME_TICKET";internal const string ShaVariable="PRINTSPLITTER_VISIBLE_RUNTIME_SHA256";internal const string Scope="DevelopmentVisibleWorkerRuntime";
 internal static readonly string[] RequiredRoles=["coreclr.dll","hostfxr.dll","hostpolicy.dll","clrjit.dll"];
 /// <summary>
 /// Entries are only ever added, under a lock, so a retained gate and its open handles stay
 /// reachable for the rest of the process.
 /// </summary>
 private static readonly List<OfficeWorkerRuntimeAdmission> ProcessLifetimeGates=[];
 /// <summary>
 /// _sequence starts at zero and is incremented once per checkpoint; _fileIdentity is captured from
 /// the held ticket handle at construction and compared on every Reverify.
 /// </summary>
 private readonly string _root,_path,_sha;private readonly FileStream _ticketFile;private readonly string _fileIdentity;private int _sequence;
 /// <summary>
 /// Sequential layout passed to NtQueryInformationProcess; ParentPid reads only Pid and Parent from
 /// it.
 /// </summary>
 [StructLayout(LayoutKind.Sequential)] private struct BasicInformation{public nint Exit;public nint Peb;public nint Affinity;public nint Priority;public nint Pid;public nint Parent;}
 /// <summary>
 /// Filled by GetFileInformationByHandle; FileIdentity uses the volume, index, size, write-time,
 /// link and attribute fields.
 /// </summary>
 [StructLayout(LayoutKind.Sequential)] private struct FileInformation{public uint Attributes,CreatedLow,CreatedHigh,AccessedLow,AccessedHigh,WrittenLow,WrittenHigh,Volume,SizeHigh,SizeLow,Links,IndexHigh,IndexLow;}
 [DllImport("ntdll.dll")] private static extern int NtQueryInformationProcess(SafeProcessHandle process,int infoClass,out BasicInformation info,int size,out int returned);
 [DllImport("advapi32.dll",SetLastError=true)] private static extern bool OpenProcessToken(SafeProcessHandle process,uint access,out SafeAccessTokenHandle token);
 [DllImport("kernel32.dll",SetLastError=true)] private static extern bool GetFileInformationByHandle(SafeFileHandle file,out FileInformation info);
 [DllImport("kernel32.dll",EntryPoint="QueryFullProcessImageNameW",CharSet=CharSet.Unicode,SetLastError=true)] private static extern bool QueryFullProcessImageName(SafeProcessHandle process,int flags,StringBuilder path,ref int length);
 /// <summary>
 /// Each entry pairs a name and hash record with its identity string and the still-open stream; the
 /// order of additions is the order ValidateTerminal expects.
 /// </summary>
 internal OfficeRuntimeTicket Ticket{get;}private readonly List<(OfficeRuntimeOriginal Original,string Identity,FileStream Held)> _originals=[];

 /// <summary>
 /// The ticket must sit at exactly root\runtime-admission.json and is opened with FileShare.Read,
 /// so other handles can only read it while this one is held.
 /// </summary>
 private OfficeWorkerRuntimeAdmission(string root,string path,string sha)
 {
  Need(path==Path.Combine(root,"runtime-admission.json"),"OFFICE_RUNTIME_TICKET_PATH");Plain(path);_root=root;_path=path;_sha=sha;
  _ticketFile=new(path,FileMode.Open,FileAccess.Read,FileShare.Read);
  try{
   _fileIdentity=FileIdentity(_ticketFile);var bytes=ReadHeld(_ticketFile);
   // The expected hash must be 64 uppercase hex characters, because Hash produces uppercase output
   // and the comparison is ordinal.
   Need(Digest(sha)&&Hash(bytes)==sha,"OFFICE_RUNTIME_TICKET_CHANGED");
   Ticket=OfficeNativeActivityLease.ReadStrict<OfficeRuntimeTicket>(bytes);
   // Reverify reopens the path at once, so a file swapped after the first open fails here rather
   // than at the first checkpoint.
   ValidateTicket(Ticket,root);Reverify();
  }catch{_ticketFile.Dispose();throw;}
 }
 /// <summary>
 /// Returns null only when both variables are absent; exactly one being set, or either being blank,
 /// throws.
 /// </summary>
 internal static OfficeWorkerRuntimeAdmission? FromEnvironment(string root,string requestSha)
 {
  var path=Environment.GetEnvironmentVariable(PathVariable);var sha=Environment.GetEnvironmentVariable(ShaVariable);
  if(path is null&&sha is null)return null;Need(!string.IsNullOrWhiteSpace(path)&&!string.IsNullOrWhiteSpace(sha),"OFFICE_RUNTIME_ENVIRONMENT_INCOMPLETE");
  var gate=new OfficeWorkerRuntimeAdmission(root,path!,sha!);
  try{
   Need(gate.Ticket.RequestSha256==requestSha,"OFFICE_RUNTIME_REQUEST_CHANGED");
   using var self=Process.GetCurrentProcess();var identity=ReadIdentity(self);
   // The worker must run the ticket's executable under the parent's SID and session; session 0 is
   // accepted only for probe-only tickets.
   Need(identity.ExecutablePath==gate.Ticket.WorkerExecutable&&identity.UserSid==gate.Ticket.Parent.UserSid&&identity.SessionId==gate.Ticket.Parent.SessionId&&(gate.Ticket.ProbeOnly||identity.SessionId>0),"OFFICE_RUNTIME_CHILD_IDENTITY");
   // The parent id comes from the kernel's record for this process, and the full parent identity,
   // including its start-time ticks, must then match the ticket.
   Need(ParentPid(self)==gate.Ticket.Parent.ProcessId,"OFFICE_RUNTIME_PARENT_PID");using var parent=Process.GetProcessById(gate.Ticket.Parent.ProcessId);
   Need(ReadIdentity(parent)==gate.Ticket.Parent,"OFFICE_RUNTIME_PARENT_IDENTITY");return gate;
  }catch{gate.Dispose();throw;}
 }
 internal static void ValidateTicket(OfficeRuntimeTicket t,string root)
 {
  // The root's last segment must be the request id in "N" form (32 hex digits, no hyphens), and
  // the root must begin with the fixed prefix using an ordinal, case-sensitive comparison.
  Need(t.Schema==1&&t.Scope==Scope&&t.Nonce!=Guid.Empty&&t.RequestId!=Guid.Empty&&Path.GetFileName(root)==t.RequestId.ToString("N")&&root.StartsWith(@"C:\PrintSplitterAcceptance\Development\",StringComparison.Ordinal),"OFFICE_RUNTIME_SCOPE");
  Need(Digest(t.RequestSha256)&&Digest(t.PlanSha256)&&t.Computer==Environment.MachineName&&t.Parent.ProcessId>0&&t.Parent.StartTimeUtcTicks>0&&t.Parent.SessionId>=0&&!string.IsNullOrWhiteSpace(t.Parent.UserSid)&&Path.IsPathFullyQualified(t.Parent.ExecutablePath)&&Path.IsPathFullyQualified(t.WorkerExecutable),"OFFICE_RUNTIME_TICKET_IDENTITY");
  // Both timestamps must carry a zero offset, and the window may be at most ten minutes: created
  // 12:00 with NotAfter 12:10 passes while the clock is inside it, but NotAfter 12:11 fails.
  Need(t.CreatedUtc.Offset==TimeSpan.Zero&&t.NotAfterUtc.Offset==TimeSpan.Zero&&t.CreatedUtc<=DateTimeOffset.UtcNow&&t.NotAfterUtc>DateTimeOffset.UtcNow&&t.NotAfterUtc-t.CreatedUtc<=TimeSpan.FromMinutes(10),"OFFICE_RUNTIME_DEADLINE");
  Need(t.ProbeOnly||t.Parent.SessionId>0,"OFFICE_RUNTIME_OFFICE_SESSION_REQUIRED");
 }
 /// <summary>
 /// Compares a freshly opened handle and the held one by identity and hash, then checks the
 /// deadline and that request.json still hashes to the ticket's value.
 /// </summary>
 internal void Reverify()
 {
  Plain(_path);using var current=new FileStream(_path,FileMode.Open,FileAccess.Read,FileShare.Read);
  Need(FileIdentity(current)==_fileIdentity&&FileIdentity(_ticketFile)==_fileIdentity&&Hash(ReadHeld(_ticketFile))==_sha&&Hash(ReadHeld(current))==_sha,"OFFICE_RUNTIME_TICKET_CHANGED");
  Need(DateTimeOffset.UtcNow<Ticket.NotAfterUtc,"OFFICE_RUNTIME_DEADLINE");Need(OfficeWorkerEvidence.Hash(Path.Combine(_root,"request.json"))==Ticket.RequestSha256,"OFFICE_RUNTIME_REQUEST_CHANGED");
 }
 internal async Task CheckpointAsync(string phase)
 {
  Reverify();using var self=Process.GetCurrentProcess();using var parent=Process.GetProcessById(Ticket.Parent.ProcessId);
  Need(ReadIdentity(parent)==Ticket.Parent&&ParentPid(self)==Ticket.Parent.ProcessId,"OFFICE_RUNTIME_PARENT_IDENTITY");
  // checked makes an overflow throw; the first checkpoint gets sequence 1, which names
  // runtime-observation-0001.json.
  var identity=ReadIdentity(self);int sequence=checked(++_sequence);
  // Keyed by reference, so two assemblies that compare equal by value still get separate proofs.
  var proofs=new Dictionary<Assembly,OfficeRuntimeAnonymousProof>(ReferenceEqualityComparer.Instance);
  var abiProofs=new Dictionary<Assembly,OfficeRuntimePowerPointProof>(ReferenceEqualityComparer.Instance);
  var delegateProofs=new Dictionary<Assembly,OfficeRuntimeGeneratedDelegateProof>(ReferenceEqualityComparer.Instance);
  // The request is re-read and its hash checked before parsing, so the engine settings used below
  // are the ones the ticket names.
  var requestBytes=OfficeNativeActivityLease.ReadStable(Path.Combine(_root,"request.json"));
  Need(Hash(requestBytes)==Ticket.RequestSha256,"OFFICE_RUNTIME_REQUEST_CHANGED");
  var request=OfficeNativeActivityLease.ReadStrict<OfficeWorkerRequest>(requestBytes);
  Need(request.RequestId==Ticket.RequestId,"OFFICE_RUNTIME_REQUEST_CHANGED");
  var delegateScope=OfficeRuntimeGeneratedDelegates.RequestScope(request.Engine,Ticket.ProbeOnly);
  // Two passes over dynamic assemblies: one loaded while the first pass runs is observed in the
  // second, and later proofs overwrite earlier ones for the same assembly. An observer returning
  // null leaves no entry.
  for(int attempt=0;attempt<2;attempt++)foreach(var anonymous in AppDomain.CurrentDomain.GetAssemblies().Where(a=>a.IsDynamic))
  {var proof=OfficeRuntimeAnonymousMethods.Observe(anonymous,Ticket,sequence,phase);if(proof is not null)proofs[anonymous]=proof;
   var abi=PowerPointNativeBinding.ObserveExistingAbi(anonymous,Ticket,sequence,phase);if(abi is not null)abiProofs[anonymous]=abi;
   var delegateProof=OfficeRuntimeGeneratedDelegates.Observe(anonymous,Ticket,sequence,phase,delegateScope);
   if(delegateProof is not null)delegateProofs[anonymous]=delegateProof;}
  // Only non-probe Microsoft Office presentation or spreadsheet conversions at CONVERTED or CLEANUP
  // write diagnostics, covering at most two dynamic assemblies with that exact full name and no
  // delegate proof.
  if(!Ticket.ProbeOnly&&request.Engine.Family==OfficeEngineFamily.MicrosoftOffice
   &&request.Engine.Kind is OfficeDocumentKind.Pptx or OfficeDocumentKind.Xlsx
   &&phase is "CONVERTED" or "CLEANUP")
  {var unqualified=AppDomain.CurrentDomain.GetAssemblies().Where(a=>a.IsDynamic&&a.FullName=="Snippets, Version=0.0.0.0, Culture=neutral, PublicKeyToken=null"&&!delegateProofs.ContainsKey(a)).Take(2).ToArray();
   for(int index=0;index<unqualified.Length;index++)
    try{
     // Both grant flags are fixed at false in every diagnostic payload.
     var payload=JsonSerializer.SerializeToUtf8Bytes(new{Schema=1,Scope="UnqualifiedWorkerMetadataOnly",RequestId=Ticket.RequestId,RequestSha256=Ticket.RequestSha256,TicketSha256=_sha,PlanSha256=Ticket.PlanSha256,Worker=identity,Sequence=sequence,Phase=phase,EngineKind=request.Engine.Kind,Metadata=OfficeRuntimeUnqualifiedDelegateDiagnostics.Capture(unqualified[index]),AdmissionGranted=false,ReleaseApproved=false});
     Need(payload.Length<=65536,"OFFICE_RUNTIME_DIAGNOSTIC_SIZE");
     // Each diagnostic is named by sequence and index, for example
     // worker-unqualified-delegate-0003-01.json, and any failure is swallowed, so diagnostics
     // never stop a checkpoint.
     AtomicWrite(_root,$"worker-unqualified-delegate-{sequence:D4}-{index:D2}.json",payload,()=>Reverify());
    }catch{}}
  var loaded=AppDomain.CurrentDomain.GetAssemblies();
  var assemblies=loaded.Select(a=>new OfficeRuntimeAssembly(a.FullName??"",a.IsDynamic?"":a.Location,a.IsDynamic,proofs.TryGetValue(a,out var p)?p:null,abiProofs.TryGetValue(a,out var nativeAbi)?nativeAbi:null,delegateProofs.TryGetValue(a,out var generatedDelegate)?generatedDelegate:null)).ToArray();
  // Refresh is needed because the process object caches its module list; roots holds the native
  // module file paths.
  self.Refresh();var roots=self.Modules.Cast<ProcessModule>().Select(m=>m.FileName).ToArray();
  // The assembly list is taken again after module enumeration, and any load in between fails the
  // checkpoint so the snapshot lists a consistent set.
  Need(new HashSet<Assembly>(loaded,ReferenceEqualityComparer.Instance).SetEquals(AppDomain.CurrentDomain.GetAssemblies()),"OFFICE_RUNTIME_ASSEMBLY_SET_CHANGED");
  Need(ReadIdentity(self)==identity,"OFFICE_RUNTIME_CHILD_CHANGED");
  var snapshot=new OfficeRuntimeSnapshot(1,Scope,Ticket.Nonce,Ticket.RequestId,Ticket.RequestSha256,_sha,Ticket.PlanSha256,Ticket.Parent,identity,sequence,phase,DateTimeOffset.UtcNow,roots,assemblies);
  // The 65536-byte cap matches ReadHeld's cap, so every written snapshot can be read back.
  var bytes=JsonSerializer.SerializeToUtf8Bytes(snapshot);Need(bytes.Length<=65536,"OFFICE_RUNTIME_SNAPSHOT_SIZE");
  // Holding the file with the expected hash proves the bytes on disk are exactly the bytes
  // serialized.
  AtomicWrite(_root,$"runtime-observation-{sequence:D4}.json",bytes,()=>Reverify());HoldOriginal($"runtime-observation-{sequence:D4}.json",Hash(bytes));
  var clock=Stopwatch.StartNew();
  var decisionPath=Path.Combine(_root,$"runtime-decision-{sequence:D4}.json");
  // Polls every 20 ms, reverifying the ticket each turn, and fails once 30 seconds have passed
  // without the decision file.
  while(!File.Exists(decisionPath))
  {Reverify();Need(clock.Elapsed<TimeSpan.FromSeconds(30),"OFFICE_RUNTIME_DECISION_TIMEOUT");await Task.Delay(20).ConfigureAwait(false);}
  var decisionBytes=HoldOriginal(Path.GetFileName(decisionPath));
  var decision=OfficeNativeActivityLease.ReadStrict<OfficeRuntimeDecision>(decisionBytes);
  // Binds the decision to this ticket, worker, sequence and snapshot hash before its Approved flag
  // is used.
  ValidateDecision(Ticket,_sha,snapshot,Hash(bytes),decision);
  ConfirmIdentity();
  var consumptionBytes=JsonSerializer.SerializeToUtf8Bytes(new OfficeRuntimeConsumption(1,Ticket.Nonce,Ticket.RequestId,Ticket.RequestSha256,_sha,Ticket.PlanSha256,Ticket.Parent,identity,sequence,phase,Hash(bytes),Hash(decisionBytes),decision.Approved,DateTimeOffset.UtcNow));
  // The consumption record is written whether or not the decision approved, so a refusal still
  // leaves a record before the throw below.
  AtomicWrite(_root,$"runtime-consumed-{sequence:D4}.json",consumptionBytes,ConfirmIdentity);HoldOriginal($"runtime-consumed-{sequence:D4}.json",Hash(consumptionBytes));
  // A refusal stops the worker, except that a probe-only ticket may finish its CLEANUP phase.
  Need(decision.Approved||(Ticket.ProbeOnly&&phase=="CLEANUP"),"OFFICE_RUNTIME_REFUSED: "+decision.Reason);
  // The terminal record lists the originals held before it, three per checkpoint: observation,
  // decision and consumption.
  if(phase=="CLEANUP")
  {ConfirmIdentity();var terminalBytes=JsonSerializer.SerializeToUtf8Bytes(new OfficeRuntimeTerminal(1,Scope,Ticket.Nonce,Ticket.RequestId,Ticket.RequestSha256,_sha,Ticket.PlanSha256,Ticket.Parent,identity,sequence,phase,DateTimeOffset.UtcNow,_originals.Select(o=>o.Original).ToArray()));
   AtomicWrite(_root,"runtime-terminal.json",terminalBytes,ConfirmIdentity);HoldOriginal("runtime-terminal.json",Hash(terminalBytes));}
  // Run before each commit: the ticket, every held original, and both process identities must be
  // unchanged.
  void ConfirmIdentity(){Reverify();ReverifyOriginals();Need(ReadIdentity(self)==identity&&ReadIdentity(parent)==Ticket.Parent&&ParentPid(self)==Ticket.Parent.ProcessId,"OFFICE_RUNTIME_CHILD_CHANGED");}
 }
 /// <summary>
 /// Keeps this gate alive, with all its handles open, until the process exits.
 /// </summary>
 internal void RetainUntilProcessExit()
 {lock(ProcessLifetimeGates)ProcessLifetimeGates.Add(this);}
 /// <summary>
 /// Opens and keeps a read-only handle on the named file; expectedSha is null only for the parent's
 /// decision file, whose content is checked by ValidateDecision instead.
 /// </summary>
 private byte[] HoldOriginal(string name,string? expectedSha=null)
 {
  var path=Path.Combine(_root,name);Plain(path);var f=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read);
  try{var identity=FileIdentity(f);var bytes=ReadHeld(f);var sha=Hash(bytes);
   Need(expectedSha is null||sha==expectedSha,"OFFICE_RUNTIME_ORIGINAL_CHANGED");
   _originals.Add((new(name,sha),identity,f));return bytes;}catch{f.Dispose();throw;}
 }
 /// <summary>
 /// For each held file, a fresh open and the held handle must share one identity and both must hash
 /// to the recorded value.
 /// </summary>
 private void ReverifyOriginals()
 {foreach(var original in _originals){var path=Path.Combine(_root,original.Original.Name);Plain(path);using var current=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read);
  Need(FileIdentity(current)==original.Identity&&FileIdentity(original.Held)==original.Identity&&Hash(ReadHeld(original.Held))==original.Original.Sha256&&Hash(ReadHeld(current))==original.Original.Sha256,"OFFICE_RUNTIME_ORIGINAL_CHANGED");}
 }
 /// <summary>
 /// An approval must have no reason and a refusal must have one; the decision time must fall
 /// between the snapshot time and the ticket deadline and not in the future.
 /// </summary>
 internal static void ValidateDecision(OfficeRuntimeTicket t,string ticketSha,OfficeRuntimeSnapshot s,string snapshotSha,OfficeRuntimeDecision d)
 {Need(d.Schema==1&&d.Nonce==t.Nonce&&d.RequestId==t.RequestId&&d.RequestSha256==t.RequestSha256&&d.TicketSha256==ticketSha&&d.PlanSha256==t.PlanSha256&&d.Parent==t.Parent&&d.Worker==s.Worker&&d.Sequence==s.Sequence&&d.SnapshotSha256==snapshotSha&&d.RecordedUtc>=s.ObservedUtc&&d.RecordedUtc.Offset==TimeSpan.Zero&&d.RecordedUtc<t.NotAfterUtc&&d.RecordedUtc<=DateTimeOffset.UtcNow&&(d.Approved?d.Reason is null:!string.IsNullOrWhiteSpace(d.Reason)),"OFFICE_RUNTIME_DECISION_BINDING");}
 /// <summary>
 /// Adds the phase, decision hash and Approved flag to the decision's bindings, and requires
 /// consumption no earlier than the decision.
 /// </summary>
 internal static void ValidateConsumption(OfficeRuntimeTicket t,string ticketSha,OfficeRuntimeSnapshot s,string snapshotSha,OfficeRuntimeDecision d,string decisionSha,OfficeRuntimeConsumption c)
 {Need(c.Schema==1&&c.Nonce==t.Nonce&&c.RequestId==t.RequestId&&c.RequestSha256==t.RequestSha256&&c.TicketSha256==ticketSha&&c.PlanSha256==t.PlanSha256&&c.Parent==t.Parent&&c.Worker==s.Worker&&c.Sequence==s.Sequence&&c.Phase==s.Phase&&c.SnapshotSha256==snapshotSha&&c.DecisionSha256==decisionSha&&c.Approved==d.Approved&&c.ConsumedUtc>=d.RecordedUtc&&c.ConsumedUtc.Offset==TimeSpan.Zero&&c.ConsumedUtc<t.NotAfterUtc&&c.ConsumedUtc<=DateTimeOffset.UtcNow,"OFFICE_RUNTIME_CONSUMPTION_BINDING");}
 internal static void ValidateTerminal(OfficeRuntimeTicket t,string ticketSha,OfficeWorkerIdentity worker,OfficeRuntimeTerminal terminal,IReadOnlyList<OfficeRuntimeOriginal> originals,DateTimeOffset lastConsumedUtc)
 {
  // Cleanup is checkpoint 2 for probe-only tickets and 4 otherwise, so exactly 6 or 12 originals
  // are expected, with names unique regardless of case.
  int terminalSequence=t.ProbeOnly?2:4;Need(terminal.Schema==1&&terminal.Scope==Scope
   &&terminal.Nonce==t.Nonce&&terminal.RequestId==t.RequestId&&terminal.RequestSha256==t.RequestSha256&&terminal.TicketSha256==ticketSha
   &&terminal.PlanSha256==t.PlanSha256&&terminal.Parent==t.Parent&&terminal.Worker==worker
   &&terminal.Sequence==terminalSequence&&terminal.Phase=="CLEANUP"
   &&terminal.CompletedUtc>=lastConsumedUtc&&terminal.CompletedUtc.Offset==TimeSpan.Zero
   &&terminal.CompletedUtc<t.NotAfterUtc&&terminal.CompletedUtc<=DateTimeOffset.UtcNow,"OFFICE_RUNTIME_TERMINAL_BINDING");
  Need(originals.Count==terminalSequence*3&&terminal.Originals.SequenceEqual(originals)&&originals.Select(o=>o.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count()==originals.Count&&originals.All(o=>Digest(o.Sha256)),"OFFICE_RUNTIME_TERMINAL_ORIGINALS");
 }
 /// <summary>
 /// Start time is read before and after the token and image queries, so an exit or change of
 /// process in between fails.
 /// </summary>
 internal static OfficeWorkerIdentity ReadIdentity(Process p)
 {Need(!p.HasExited,"OFFICE_RUNTIME_PROCESS_EXITED");long start=p.StartTime.ToUniversalTime().Ticks;
  if(!OpenProcessToken(p.SafeHandle,8,out var token))throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
  using(token){using var id=new WindowsIdentity(token.DangerousGetHandle());Need(id.User is not null,"OFFICE_RUNTIME_PROCESS_SID_UNOBSERVED");var sid=id.User!.Value;
   // length goes in as the buffer capacity and comes back as the characters written; a full buffer
   // is treated as truncation.
   var path=new StringBuilder(32768);int length=path.Capacity;
   if(!QueryFullProcessImageName(p.SafeHandle,0,path,ref length))throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error(),"OFFICE_RUNTIME_PROCESS_IMAGE_UNOBSERVED");
   var image=path.ToString();Need(length>0&&length<path.Capacity&&image.Length==length&&Path.IsPathFullyQualified(image),"OFFICE_RUNTIME_PROCESS_IMAGE_UNOBSERVED");
   var result=new OfficeWorkerIdentity(p.Id,start,image,sid,p.SessionId);Need(!p.HasExited&&p.StartTime.ToUniversalTime().Ticks==start,"OFFICE_RUNTIME_PROCESS_CHANGED");return result;}
 }
 /// <summary>
 /// The returned size must equal the structure size, the reported id must be this process, and the
 /// parent id must fit in an int.
 /// </summary>
 private static int ParentPid(Process p)
 {int size=Marshal.SizeOf<BasicInformation>();Need(NtQueryInformationProcess(p.SafeHandle,0,out var info,size,out var returned)==0&&returned==size&&info.Pid.ToInt64()==p.Id&&info.Parent.ToInt64() is >0 and <=int.MaxValue,"OFFICE_RUNTIME_PARENT_UNOBSERVED");return checked((int)info.Parent.ToInt64());}
 /// <summary>
 /// Writes to a unique pending name, runs beforeCommit, then renames without overwrite, so an
 /// existing target name or a failed check stops the commit.
 /// </summary>
 internal static void AtomicWrite(string root,string name,byte[] bytes,Action beforeCommit)
 {Plain(root);Need(Path.GetFileName(name)==name,"OFFICE_RUNTIME_OUTPUT_PATH");var path=Path.Combine(root,name);var temp=path+".pending-"+Guid.NewGuid().ToString("N");OfficeWorkerEvidence.WriteNew(root,Path.GetFileName(temp),bytes);
  beforeCommit();File.Move(temp,path,false);}
 /// <summary>
 /// A link count other than 1 or the flagged attribute bit fails; size and write-time fields are
 /// part of the identity, so a write to the file changes it.
 /// </summary>
 internal static string FileIdentity(FileStream f){Need(GetFileInformationByHandle(f.SafeFileHandle,out var i)&&i.Links==1&&(i.Attributes&0x400)==0,"OFFICE_RUNTIME_FILE_IDENTITY");return $"{i.Volume}:{i.IndexHigh}:{i.IndexLow}:{i.SizeHigh}:{i.SizeLow}:{i.WrittenHigh}:{i.WrittenLow}";}
 /// <summary>
 /// Accepts 1 to 65536 bytes and rewinds before and after reading, so repeated hashing of a held
 /// stream always starts at the beginning.
 /// </summary>
 internal static byte[] ReadHeld(FileStream f){var length=f.Length;Need(length>0&&length<=65536,"OFFICE_RUNTIME_FILE_SIZE");f.Position=0;var bytes=new byte[checked((int)f.Length)];f.ReadExactly(bytes);f.Position=0;return bytes;}
 /// <summary>
 /// Digest accepts only 64 uppercase hex characters, the form Hash returns.
 /// </summary>
 internal static string Hash(byte[] b)=>Convert.ToHexString(SHA256.HashData(b));internal static bool Digest(string? s)=>s is not null&&s.Length==64&&s.All(c=>c is >='0' and <='9' or >='A' and <='F');
 /// <summary>
 /// Rejects paths that aren't already canonical, any colon past the drive prefix (C:\a\b:s fails),
 /// and any existing ancestor carrying the reparse-point attribute.
 /// </summary>
 internal static void Plain(string path){Need(Path.IsPathFullyQualified(path)&&Path.GetFullPath(path)==path&&!path[3..].Contains(':'),"OFFICE_RUNTIME_PATH_ALIAS");for(string? current=path;current is not null;current=Path.GetDirectoryName(current))if(File.Exists(current)||Directory.Exists(current))Need((File.GetAttributes(current)&FileAttributes.ReparsePoint)==0,"OFFICE_RUNTIME_REPARSE");}
 internal static void Need(bool b,string code){if(!b)throw new InvalidDataException(code);}
 /// <summary>
 /// Releases every held original and then the ticket; a retained gate is never disposed by the code
 /// here.
 /// </summary>
 public void Dispose(){foreach(var original in _originals)original.Held.Dispose();_ticketFile.Dispose();}
}
