/*
 * Wraps winspool calls that open a queue and read its info, its per-user or global DEVMODE, its
 * driver path and its string data, plus one write that completes a pending queue. Variable-size
 * results go through Read, which sizes a native buffer by retrying, and NativeBuffer.Offset bounds
 * every pointer read from that buffer. Native buffers are zeroed before they are freed.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace Minetra.KxSentinel;

internal sealed record QueueInfo(string Name,string Driver,string Comment,uint Jobs,uint Attributes,string Port);

/// <summary>Accesso winspool in sola lettura e per il solo completamento della coda posseduta.</summary>
static class PrinterStore
{
 internal sealed class SafePrinter:SafeHandleZeroOrMinusOneIsInvalid{public SafePrinter():base(true){} protected override bool ReleaseHandle()=>ClosePrinter(handle);}

 internal sealed class NativeBuffer:IDisposable
 {
  readonly uint level;internal IntPtr Pointer{get;private set;}internal int Length{get;}
  /// <summary>
  /// A zero length allocates nothing, which is how Read makes its first size query.
  /// </summary>
  internal NativeBuffer(uint level,int length){this.level=level;Length=length;Pointer=length==0?IntPtr.Zero:Marshal.AllocHGlobal(length);}
  /// <summary>
  /// Checks that a pointer and a byte span lie inside the buffer; for example, Length 100 with a
  /// span of 16 bytes starting 90 bytes in ends at 106 and throws.
  /// </summary>
  internal int Offset(IntPtr ptr,int length)
  {
   long start=(long)ptr-(long)Pointer;
   if(Pointer==IntPtr.Zero||length<0||start<0||start+length>Length)throw new IOException("NativeRangeOutsideBuffer");
   return (int)start;
  }
  internal byte[] DevMode()
  {
   if(level is not (8 or 9))throw new InvalidOperationException();
   // Levels 8 and 9 hold one DEVMODE pointer. The structure must cover its first 72 bytes before
   // dmSize (offset 68) and dmDriverExtra (offset 70) are read.
   Offset(Pointer,IntPtr.Size);var dm=Marshal.ReadIntPtr(Pointer);Offset(dm,72);
   int size=(ushort)Marshal.ReadInt16(dm,68),extra=(ushort)Marshal.ReadInt16(dm,70);if(size<72)throw new IOException("DevModeTooShort");
   Offset(dm,size+extra);var bytes=new byte[size+extra];Marshal.Copy(dm,bytes,0,bytes.Length);return bytes;
  }
  public void Dispose(){if(Pointer==IntPtr.Zero)return;Marshal.Copy(new byte[Length],0,Pointer,Length);Marshal.FreeHGlobal(Pointer);Pointer=IntPtr.Zero;}
 }

 [StructLayout(LayoutKind.Sequential)] struct Defaults{public IntPtr Datatype,DevMode;public uint Access;}
 delegate bool Query(IntPtr buffer,uint size,out uint needed);

 [DllImport("winspool.drv",EntryPoint="OpenPrinterW",CharSet=CharSet.Unicode,SetLastError=true)] static extern bool OpenPrinter(string name,out SafePrinter printer,ref Defaults defaults);
 [DllImport("winspool.drv",SetLastError=true)] static extern bool ClosePrinter(IntPtr printer);
 [DllImport("winspool.drv",EntryPoint="GetPrinterW",SetLastError=true)] static extern bool GetPrinter(SafePrinter printer,uint level,IntPtr buffer,uint size,out uint needed);
 [DllImport("winspool.drv",EntryPoint="SetPrinterW",SetLastError=true)] static extern bool SetPrinter(SafePrinter printer,uint level,IntPtr info,uint command);
 [DllImport("winspool.drv",EntryPoint="GetPrinterDriverW",CharSet=CharSet.Unicode,SetLastError=true)] static extern bool GetPrinterDriver(SafePrinter printer,string? environment,uint level,IntPtr buffer,uint size,out uint needed);
 [DllImport("winspool.drv",EntryPoint="GetPrinterDataW",CharSet=CharSet.Unicode)] static extern uint GetPrinterData(SafePrinter printer,string name,out uint type,byte[]? data,uint size,out uint needed);
 [DllImport("winspool.drv",EntryPoint="SetPrinterDataW",CharSet=CharSet.Unicode)] static extern uint SetPrinterData(SafePrinter printer,string name,uint type,byte[] data,uint size);

 /// <summary>
 /// Error 5 (access denied) becomes UnauthorizedAccessException, and every other error becomes
 /// IOException.
 /// </summary>
 static Exception Fail(int error){var w=new Win32Exception(error);return error==5?new UnauthorizedAccessException(w.Message,w):new IOException(w.Message,w);}
 static string Text(IntPtr buffer,int index)=>Marshal.PtrToStringUni(Marshal.ReadIntPtr(buffer,index*IntPtr.Size))??"";

 internal static SafePrinter Open(string name,uint access)
 {
  // Names with commas or backslashes are refused before the native call.
  if(string.IsNullOrEmpty(name)||name.IndexOfAny([',','\\'])>=0)throw new IOException("InvalidQueueName");
  var defaults=new Defaults{Access=access};
  if(OpenPrinter(name,out var printer,ref defaults))return printer;
  int error=Marshal.GetLastPInvokeError();printer.Dispose();throw Fail(error);
 }

 static NativeBuffer Read(uint level,Query query)
 {
  // Starts with a zero-size query. Only error 122 with a larger need, up to 16 MiB, retries, at
  // most four times; for example, 0 bytes and then 1480 bytes.
  uint size=0;
  for(int attempt=0;attempt<4;attempt++){
   var buffer=new NativeBuffer(level,checked((int)size));
   if(query(buffer.Pointer,size,out uint needed))return buffer;
   int error=Marshal.GetLastPInvokeError();buffer.Dispose();
   // A failure that sets no error is reported as error 13.
   if(error!=122||needed<=size||needed>16777216)throw Fail(error==0?13:error);size=needed;
  }
  throw new IOException("NativeBufferUnstable");
 }

 internal static NativeBuffer Get(SafePrinter printer,uint level)=>Read(level,(IntPtr b,uint s,out uint n)=>GetPrinter(printer,level,b,s,out n));

 internal static QueueInfo Info(SafePrinter printer)
 {
  // PRINTER_INFO_2 has 13 pointers followed by eight 32-bit fields; Attributes is at the start of
  // that tail and cJobs is 24 bytes in.
  using var b=Get(printer,2);int tail=13*IntPtr.Size;b.Offset(b.Pointer,tail+32);
  return new(Text(b.Pointer,1),Text(b.Pointer,4),Text(b.Pointer,5),(uint)Marshal.ReadInt32(b.Pointer,tail+24),(uint)Marshal.ReadInt32(b.Pointer,tail),Text(b.Pointer,3));
 }

 internal static string? StringValue(SafePrinter printer,string name)
 {
  // A size query answers 234 (more data) or 0, while 2 means the value is absent.
  uint error=GetPrinterData(printer,name,out _,null,0,out uint needed);
  if(error==2)return null;if(error!=234&&error!=0)throw Fail((int)error);
  var data=new byte[needed];error=GetPrinterData(printer,name,out uint type,data,needed,out needed);
  // Only type 1 (REG_SZ) is returned; the length is rounded down to whole UTF-16 units and
  // trailing nulls are dropped.
  if(error==2)return null;if(error!=0)throw Fail((int)error);if(type!=1)return null;
  return Encoding.Unicode.GetString(data,0,(int)Math.Min(needed,(uint)data.Length)&~1).TrimEnd('\0');
 }

 internal static string Component(SafePrinter printer)
 {
  // Slot 3 of DRIVER_INFO_2 is the driver file path.
  using var b=Read(2,(IntPtr p,uint s,out uint n)=>GetPrinterDriver(printer,null,2,p,s,out n));b.Offset(b.Pointer,4*IntPtr.Size);
  return Text(b.Pointer,3);
 }

 internal static bool CompletePending(SafePrinter printer,NativeTarget target,string pendingComment,string owner,string ownerValueName,string authorComment)
 {
  // Returns false without writing when the queue's comment is not the pending one.
  if(Info(printer).Comment!=pendingComment)return false;
  target.Require(printer);
  // The owner value is written first, so it stays set if the comment update fails later.
  var data=Encoding.Unicode.GetBytes(owner+"\0");uint error=SetPrinterData(printer,ownerValueName,1,data,(uint)data.Length);if(error!=0)throw Fail((int)error);
  using(var b=Get(printer,2)){
   // The comment is checked again on the fresh read before slot 5 is replaced; the DEVMODE and
   // security descriptor slots are set to null.
   b.Offset(b.Pointer,13*IntPtr.Size+32);if(Text(b.Pointer,5)!=pendingComment)return false;
   var comment=Marshal.StringToHGlobalUni(authorComment);
   try{Marshal.WriteIntPtr(b.Pointer,5*IntPtr.Size,comment);Marshal.WriteIntPtr(b.Pointer,7*IntPtr.Size,IntPtr.Zero);Marshal.WriteIntPtr(b.Pointer,12*IntPtr.Size,IntPtr.Zero);if(!SetPrinter(printer,2,b.Pointer,0))throw Fail(Marshal.GetLastPInvokeError());}
   finally{Marshal.FreeHGlobal(comment);}
  }
  // True only when both the new comment and the owner value read back.
  return Info(printer).Comment==authorComment&&StringValue(printer,ownerValueName)==owner;
 }
}
