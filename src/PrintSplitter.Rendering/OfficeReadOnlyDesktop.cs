/*
 * Reads which terminal sessions exist and which window station, thread desktop and input desktop
 * the process sees, and packs them into an OfficeDesktopFacts. ReadSessions gathers sessions only,
 * while Capture also adds the three object names. Both turn any failure into ReadError and
 * NativeError instead of throwing, and always return the sessions read so far.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
namespace PrintSplitter.Rendering;

internal static class OfficeReadOnlyDesktop
{
 private const int uoiName=2;
 private const uint desktopReadObjects=1;
 [DllImport("wtsapi32", EntryPoint="WTSEnumerateSessionsW", SetLastError=true)] private static extern bool Enumerate(IntPtr server,int reserved,int version,out IntPtr sessions,out int count);
 [DllImport("wtsapi32", EntryPoint="WTSQuerySessionInformationW", SetLastError=true)] private static extern bool Query(IntPtr server,int session,int info,out IntPtr buffer,out int bytes);
 [DllImport("wtsapi32")] private static extern void WTSFreeMemory(IntPtr buffer);
 [DllImport("user32", SetLastError=true)] private static extern IntPtr GetProcessWindowStation();
 [DllImport("user32", SetLastError=true)] private static extern IntPtr GetThreadDesktop(uint thread);
 [DllImport("kernel32")] private static extern uint GetCurrentThreadId();
 [DllImport("user32", SetLastError=true)] private static extern IntPtr OpenInputDesktop(uint flags,bool inherit,uint access);
 [DllImport("user32", SetLastError=true)] private static extern bool CloseDesktop(IntPtr desktop);
 [DllImport("user32", EntryPoint="GetUserObjectInformationW", CharSet=CharSet.Unicode, SetLastError=true)] private static extern bool ObjectName(IntPtr handle,int info,StringBuilder buffer,int bytes,out int needed);
 /// <summary>
 /// A zero handle means the get or open call just before failed, so that call's last error is
 /// reported. The buffer holds 512 UTF-16 characters, which is why 1024 bytes is passed as its
 /// size.
 /// </summary>
 private static string Name(IntPtr handle) { if(handle==IntPtr.Zero) throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()); var b=new StringBuilder(512); if(!ObjectName(handle,uoiName,b,b.Capacity*2,out _)) throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()); return b.ToString(); }
 /// <summary>
 /// Frees the WTS buffer even when it throws. The byte count must be even and at least 2. For
 /// example, 10 bytes are read as 5 characters and the trailing NUL is trimmed.
 /// </summary>
 private static string SessionText(int session,int info){IntPtr raw=IntPtr.Zero;try{if(!Query(IntPtr.Zero,session,info,out raw,out int bytes))throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());if(raw==IntPtr.Zero||bytes<2||bytes%2!=0)throw new InvalidOperationException("DESKTOP_WTS_QUERY_INVALID");return Marshal.PtrToStringUni(raw,bytes/2)?.TrimEnd('\0') ?? "";}finally{if(raw!=IntPtr.Zero)WTSFreeMemory(raw);}}

 /// <summary>
 /// Only a failed close writes anything, so a later success never clears an earlier cleanup error.
 /// </summary>
 public static void RecordCleanup(OfficeDesktopFacts result,bool succeeded,int error)
 {
  if(!succeeded)
  {
   result.CleanupError="DESKTOP_CLOSE_FAILED";
   result.CleanupNativeError=error;
  }
 }

 public static OfficeDesktopFacts ReadSessions()
 {
  var result=new OfficeDesktopFacts();var sessions=new List<OfficeDesktopSession>();IntPtr list=IntPtr.Zero;
  try
  {
   if(!Enumerate(IntPtr.Zero,0,1,out list,out int count))throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
   // Rejects counts outside 0 to 1024, and a null list when sessions are claimed, before any
   // memory is walked.
   if(count<0||count>1024||(count>0&&list==IntPtr.Zero))throw new InvalidOperationException("DESKTOP_WTS_ENUM_INVALID");
   // Entries are read at a stride of SessionInfo's marshalled size. Info classes 5 and 7 fill User
   // and Domain.
   int size=Marshal.SizeOf(typeof(SessionInfo));for(int i=0;i<count;i++){var raw=(SessionInfo)Marshal.PtrToStructure(IntPtr.Add(list,i*size),typeof(SessionInfo))!;sessions.Add(new OfficeDesktopSession{Id=raw.Id,State=raw.State,User=SessionText(raw.Id,5),Domain=SessionText(raw.Id,7)});}
   // Complete is set only after every session was read. On failure, Sessions still holds the
   // entries read before the error.
   result.Complete=true;
  }
  catch(Exception e){result.ReadError=e.Message;result.NativeError=e is System.ComponentModel.Win32Exception w?w.NativeErrorCode:0;}
  finally{if(list!=IntPtr.Zero)WTSFreeMemory(list);result.Sessions=sessions.ToArray();}
  return result;
 }

 public static OfficeDesktopFacts Capture()
 {
  var result=new OfficeDesktopFacts();var sessions=new List<OfficeDesktopSession>();IntPtr list=IntPtr.Zero,input=IntPtr.Zero;
  try
  {
   if(!Enumerate(IntPtr.Zero,0,1,out list,out int count))throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
   if(count<0||count>1024||(count>0&&list==IntPtr.Zero))throw new InvalidOperationException("DESKTOP_WTS_ENUM_INVALID");
   int size=Marshal.SizeOf(typeof(SessionInfo));
   for(int i=0;i<count;i++){var raw=(SessionInfo)Marshal.PtrToStructure(IntPtr.Add(list,i*size),typeof(SessionInfo))!;sessions.Add(new OfficeDesktopSession{Id=raw.Id,State=raw.State,User=SessionText(raw.Id,5),Domain=SessionText(raw.Id,7)});}
   result.WindowStation=Name(GetProcessWindowStation());result.ThreadDesktop=Name(GetThreadDesktop(GetCurrentThreadId()));
   // Opens the input desktop for reading objects only, not inheritable. A zero handle makes Name
   // throw with its error.
   input=OpenInputDesktop(0,false,desktopReadObjects);result.InputDesktop=Name(input);result.Complete=true;
  }
  catch(Exception e){result.ReadError=e.Message;result.NativeError=e is System.ComponentModel.Win32Exception w?w.NativeErrorCode:0;}
  finally
  {
   if(input!=IntPtr.Zero)
   {
    bool closed=CloseDesktop(input);
    // The last error is taken right after CloseDesktop, before any other call can replace it. It
    // is kept apart from ReadError, so a full read can still report a failed close.
    RecordCleanup(result,closed,closed?0:Marshal.GetLastWin32Error());
   }
   if(list!=IntPtr.Zero)WTSFreeMemory(list);
   result.Sessions=sessions.ToArray();
  }
  return result;
 }
 /// <summary>
 /// Its layout sets the stride for walking the native list, so field order and types matter.
 /// Station is not read here.
 /// </summary>
 private struct SessionInfo { public int Id; public IntPtr Station; public int State; }
}
