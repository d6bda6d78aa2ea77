/*
 * Decides, from already enumerated port and monitor lists, whether a single "FILE:" print port can
 * be treated as backed by the Windows local port monitor. Evaluate runs its checks in a fixed
 * order: exactly one FILE: port, then its type bits, then a unique monitor match by name (with an
 * alias fallback), then the monitor's DLL. A failing check returns early with a reason code, so
 * later nullable fields stay null. Every report has ReadOnly set to true.
 */
using System;
using System.IO;
using System.Linq;

namespace Minetra.KxSentinel;

sealed record PortDescriptor(string Name, string Monitor, uint Type);
sealed record MonitorDescriptor(string Name, string Dll);

/// <summary>Report auditabile valutato prima di qualsiasi scrittura su spooler.</summary>
sealed record FilePortReport(bool ReadOnly,bool PortEnumerationSucceeded,bool MonitorEnumerationSucceeded,bool? FilePortPresent,bool? FilePortUnique,bool? LocalPortTypeVerified,bool? MonitorResolvedUniquely,bool? WindowsLocalMonitorRecognized,bool? BuiltinMonitorAliasUsed,bool SafeFilePortAvailable,string Reason,int? Win32Error=null);

static class FilePortPolicy
{
 /// <summary>
 /// Used when enumeration itself failed: both enumeration flags are false, every check is null, and
 /// an optional Win32 error code is carried.
 /// </summary>
 internal static FilePortReport Unavailable(string reason,int? error=null)=>new(true,false,false,null,null,null,null,null,null,false,reason,error);

 internal static FilePortReport Evaluate(PortDescriptor[] ports,MonitorDescriptor[] monitors)
 {
  var files=ports.Where(p=>p.Name.Equals("FILE:",System.StringComparison.OrdinalIgnoreCase)).ToArray();
  // The starting report says "FilePortNotPresent" and unsafe, and each later step overwrites only
  // its own field, so a returned report shows how far evaluation got.
  var r=new FilePortReport(true,true,true,files.Length>0,files.Length==1,null,null,null,null,false,"FilePortNotPresent");
  if(files.Length==0)return r; if(files.Length!=1)return r with{Reason="FilePortAmbiguous"};var p=files[0];
  // The port counts as local only with bit 0x1 set and bits 0x4 and 0x8 clear; for example, Type
  // 0x3 passes and 0x5 fails.
  bool local=(p.Type&0x1u)!=0&&(p.Type&0xCu)==0;r=r with{LocalPortTypeVerified=local}; if(!local)return r with{Reason="FilePortNotLocal"};

  var matches=monitors.Where(m=>m.Name.Equals(p.Monitor,System.StringComparison.OrdinalIgnoreCase)).ToArray();
  bool alias=false;
  // Windows can retain the previously supported builtin alias "Local Monitor" while
  // enumerating its localized canonical string as "Local Port".
  if(matches.Length==0&&p.Monitor.Equals("Local Monitor",System.StringComparison.OrdinalIgnoreCase)){
   matches=monitors.Where(m=>m.Name.Equals("Local Port",System.StringComparison.OrdinalIgnoreCase)).ToArray();
   alias=true;
  }
  // Zero matches and duplicate matches both fail here.
  r=r with{MonitorResolvedUniquely=matches.Length==1,BuiltinMonitorAliasUsed=alias}; if(matches.Length!=1)return r with{Reason="FileMonitorNotResolved"};
  bool local_monitor=LocalDll(matches[0].Dll);r=r with{WindowsLocalMonitorRecognized=local_monitor};
  return r with{SafeFilePortAvailable=local_monitor,Reason=local_monitor?"FilePortVerified":"FileMonitorNotWindowsLocal"};
 }
 /// <summary>
 /// Accepts the bare name, or a fully qualified path that normalizes to localspl.dll in the system
 /// directory. A relative path such as "x\localspl.dll" is rejected, and any exception from the
 /// path APIs yields false.
 /// </summary>
 static bool LocalDll(string dll)
 {
  if(dll.Equals("localspl.dll",System.StringComparison.OrdinalIgnoreCase))return true;
  try{return Path.IsPathFullyQualified(dll)&&Path.GetFullPath(dll).Equals(Path.Combine(Environment.SystemDirectory,"localspl.dll"),System.StringComparison.OrdinalIgnoreCase);}
  catch{return false;}
 }
}
