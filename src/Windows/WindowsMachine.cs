/*
 * Implements IWindowsMachine by inspecting state through the PowerShell backend and probing the
 * printer over TCP. It calls MachineElevation only when the installation plan, or a pending queue,
 * still requires changes.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Security.Principal;
using Minetra.Core;
using Minetra.KxSentinel;
using System.Net.Sockets;
namespace Minetra.Windows;public sealed class WindowsMachine(PrinterSettings settings):IWindowsMachine{
 public Task<SystemState> InspectAsync(CancellationToken token)=>PowerShellBackend.RunAsync<SystemState>(new{Operation="Inspect",Settings=settings},token);
 /// <summary>
 /// The overall timeout bounds only the DNS lookup. Each resolved address gets its own timeout tied
 /// to the caller's token, so a slow host is skipped rather than ending the loop, while caller
 /// cancellation still propagates. The returned endpoint keeps the configured address text, not the
 /// resolved address.
 /// </summary>
 public async Task<Endpoint> ResolveAndProbeAsync(PrinterSettings s,CancellationToken token){using var cts=CancellationTokenSource.CreateLinkedTokenSource(token);cts.CancelAfter(TimeSpan.FromSeconds(s.MaximumProbeTimeoutSeconds));var hosts=await System.Net.Dns.GetHostAddressesAsync(s.IpAddress,cts.Token);foreach(var host in hosts){using TcpClient client=new();using var attempt=CancellationTokenSource.CreateLinkedTokenSource(token);attempt.CancelAfter(TimeSpan.FromSeconds(s.MaximumProbeTimeoutSeconds));try{await client.ConnectAsync(host,s.PortNumber,attempt.Token);}catch(SocketException){continue;}catch(OperationCanceledException)when(!token.IsCancellationRequested){continue;}if(client.Connected)return new Endpoint(s.IpAddress,s.PortNumber,s.PortName,true,s.PlanFingerprint);}throw new InstallerException(ErrorCode.PortUnreachable);}
 public Task EnsureAsync(PrinterSettings s,Endpoint endpoint,InstallationPlan plan,CancellationToken token){
  var pendingQueue=false;
  // An existing queue whose comment equals the current user's marker plus " pending" still needs
  // elevated work. The exception is when opening it with the wider access mask passes
  // RequireOwned; any InstallerException there leaves it pending.
  if(!plan.AddQueue){using var printer=PrinterStore.Open(plan.QueueName,8u);pendingQueue=PrinterStore.Info(printer).Comment==Kx85Preferences.UserMarker(WindowsIdentity.GetCurrent().User!.Value)+" pending";
   if(pendingQueue){try{using var owned=PrinterStore.Open(plan.QueueName,0x20008u);Kx85Preferences.RequireOwned(s,plan.QueueName,owned);pendingQueue=false;}catch(InstallerException){}}}
  return plan.AddDriver||plan.AddPort||plan.AddQueue||plan.RepairQueue||pendingQueue?MachineElevation.RunAsync(s,endpoint,token):Task.CompletedTask;
 }
}
public sealed record MachineReply(bool Ok,ErrorCode? Code,MachineStep Step=MachineStep.None,string? NativeCode=null,RemovalResult? Removal=null,SelectiveQueueResult[]? SelectiveRemoval=null);
public sealed record MachineRequest(string ConfigFingerprint,string Endpoint,string OwnerSid,string Operation="Ensure",string? PlanFingerprint=null,bool RemoveDriver=false,string? DriverVersion=null,bool AllowSpoolerRestart=false,bool ForceRemoval=false,string[]? QueueIds=null);
