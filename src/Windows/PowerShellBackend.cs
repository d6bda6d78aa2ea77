/*
 * Runs printer operations in a hidden Windows PowerShell process and turns its JSON reply into a
 * typed result or an InstallerException. The script, assembled from embedded resources, travels
 * with the serialized request as one JSON envelope on standard input, which a small encoded
 * bootstrap command reads and executes. A reply whose Ok is false is mapped to an error code
 * before any typed parsing.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Minetra.Core;
namespace Minetra.Windows;
public static class PowerShellBackend
{
 private static readonly JsonSerializerOptions Options=new(){PropertyNameCaseInsensitive=true,Converters={new JsonStringEnumConverter()}};
 public static async Task<T> RunAsync<T>(object input,CancellationToken token)
 {
  using var source=Assembly.GetExecutingAssembly().GetManifestResourceStream("Minetra.Windows.Scripts.PrinterBackend.ps1")!;
  using var reader=new StreamReader(source);var code=await reader.ReadToEndAsync(token);
  using var removalSource=Assembly.GetExecutingAssembly().GetManifestResourceStream("Minetra.Windows.Scripts.RemovalBackend.ps1")!;
  // Each later piece is prepended, so the final order is locks source, known-files catalogue,
  // SelectiveRemoval, RemovalBackend, then PrinterBackend last.
  using var removalReader=new StreamReader(removalSource);code=await removalReader.ReadToEndAsync(token)+Environment.NewLine+code;
  using var selectiveSource=Assembly.GetExecutingAssembly().GetManifestResourceStream("Minetra.Windows.Scripts.SelectiveRemoval.ps1")!;
  using var selectiveReader=new StreamReader(selectiveSource);code=await selectiveReader.ReadToEndAsync(token)+Environment.NewLine+code;
  using var knownSource=Assembly.GetExecutingAssembly().GetManifestResourceStream("Minetra.Windows.Driver.KnownSpoolFiles.json")!;
  // Doubling single quotes keeps the JSON intact inside a PowerShell single-quoted literal, which
  // the script parses once into a script-scope variable.
  using var knownReader=new StreamReader(knownSource);var knownCatalogue=await knownReader.ReadToEndAsync(token);code="$script:MinetraKnownDriverFiles = '"+knownCatalogue.Replace("'","''")+"' | ConvertFrom-Json\n"+code;
  using var locksSource=Assembly.GetExecutingAssembly().GetManifestResourceStream("Minetra.Windows.Scripts.DriverLocks.cs.txt")!;
  using var locksReader=new StreamReader(locksSource);var locks=await locksReader.ReadToEndAsync(token);code="$script:MinetraDriverLocksSource = '"+locks.Replace("'","''")+"'\n"+code;
  var powerShell=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),"System32","WindowsPowerShell","v1.0","powershell.exe");
  var startInfo=new ProcessStartInfo(powerShell){UseShellExecute=false,CreateNoWindow=true,RedirectStandardInput=true,RedirectStandardOutput=true,RedirectStandardError=true,StandardInputEncoding=new UTF8Encoding(false),StandardOutputEncoding=Encoding.UTF8};
  // -EncodedCommand expects Base64 of UTF-16LE text, hence Encoding.Unicode; the command stays
  // small because the large script arrives on standard input instead.
  foreach(var argument in new[]{"-NoLogo","-NoProfile","-NonInteractive","-EncodedCommand",Convert.ToBase64String(Encoding.Unicode.GetBytes("[Console]::InputEncoding=[Text.UTF8Encoding]::new($false); $envelope=[Console]::In.ReadToEnd()|ConvertFrom-Json; & ([ScriptBlock]::Create([string]$envelope.Code)) ([string]$envelope.Request)"))}) startInfo.ArgumentList.Add(argument);
  using var process=Process.Start(startInfo)??throw new InstallerException(ErrorCode.PrinterOperationFailed);
  // Both pipes are drained before waiting for exit, since a child blocked writing to a full,
  // unread pipe would never exit.
  var readOutputTask=process.StandardOutput.ReadToEndAsync(token);
  var readErrorTask=process.StandardError.ReadToEndAsync(token);
  // The request is serialized twice, so the script receives it as a JSON string; closing stdin
  // lets ReadToEnd in the bootstrap finish.
  await process.StandardInput.WriteAsync(JsonSerializer.Serialize(new{Code=code,Request=JsonSerializer.Serialize(input)}));process.StandardInput.Close();
  // On cancellation the whole process tree is killed before the exception propagates.
  try{await process.WaitForExitAsync(token);}catch(OperationCanceledException){process.Kill(true);throw;}
  var output=await readOutputTask;await readErrorTask;
  if(output.Length>MachineElevation.Limit)throw new InstallerException(ErrorCode.InvalidHelperPayload);
  try{using var document=JsonDocument.Parse(output);
   // A top-level Ok of false takes precedence over the exit code: a caller asking for MachineReply
   // gets the reply back, and any other type throws with the reply's code, or
   // PrinterOperationFailed when it has none.
   if(document.RootElement.ValueKind==JsonValueKind.Object&&document.RootElement.TryGetProperty("Ok",out var ok)&&ok.ValueKind==JsonValueKind.False){
    var reply=JsonSerializer.Deserialize<MachineReply>(output,Options);
    if(typeof(T)==typeof(MachineReply)&&reply is not null)return(T)(object)reply;
    throw new InstallerException(reply?.Code??ErrorCode.PrinterOperationFailed);
   }
   // Success needs exit code 0 and non-null JSON of type T; malformed JSON anywhere in this block
   // becomes PrinterOperationFailed.
   return process.ExitCode==0?(JsonSerializer.Deserialize<T>(output,Options)??throw new InstallerException(ErrorCode.InvalidHelperPayload)):throw new InstallerException(ErrorCode.PrinterOperationFailed);
  }catch(JsonException){throw new InstallerException(ErrorCode.PrinterOperationFailed);}
 }
}
