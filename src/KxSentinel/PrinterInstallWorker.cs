/*
 * Applies a per-user printer setup: private print storage, a specific accounting ID and
 * black-and-white output, stored in both the queue's global default ticket and the current user's
 * ticket. Run reads a JSON request, authorizes it into a target queue and records a before
 * snapshot. It merges a generated delta ticket into both tickets, commits them, then reopens the
 * queue and compares the stored state. Each step advances a shared Stage value, so a failure is
 * reported as that stage plus "Failed". The result is printed as one JSON line.
 */
using System;
using System.Printing;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;
using Minetra.ConfigExtractor;
using Minetra.Core;
using Minetra.Windows;

namespace Minetra.KxSentinel;

/// <summary>
/// Require is called on the opened printer right after opening and again just before commit.
/// </summary>
internal sealed record NativeTarget(string Name, Action<PrinterStore.SafePrinter> Require);

internal sealed record WorkerRequest(string Token, string UserName, string AccountId);
/// <summary>
/// Accepted treats every null nullable check as false, so a result is accepted only after a full
/// readback has filled in every field.
/// </summary>
internal sealed record WorkerResult(bool Opened,bool NameAccepted,bool AccountAccepted,bool StorageAccepted,bool SaveReturnedSuccess,string Reason,string Stage="Unknown",uint? StorageModeBeforeSave=null,bool? PasswordPromptBeforeSave=null,uint? StorageModeAfterReopen=null,bool? PasswordPromptAfterReopen=null,bool? DevModeValidated=null,bool? GlobalDefaultsCommitted=null,bool? UserDefaultsCommitted=null,bool? ColorAccepted=null,uint? ColorModeBefore=null,uint? ColorModeAfterReopen=null) { internal bool Accepted=>Reason=="NativeCallsCompleted"&&Opened&&NameAccepted&&AccountAccepted&&StorageAccepted&&SaveReturnedSuccess&&(DevModeValidated??false)&&(GlobalDefaultsCommitted??false)&&(UserDefaultsCommitted??false)&&(ColorAccepted??false);}

static class PrinterInstallWorker
{
 const string Psf="http://schemas.microsoft.com/windows/2003/08/printing/printschemaframework",Psk="http://schemas.microsoft.com/windows/2003/08/printing/printschemakeywords",Kx="http://schemas.kyocera.com/printers/KxDriver/v_1_0_";
 /// <summary>WorkerResult codes, not DEVMODE values: storage 3 = private print, 0 = any other mode; colour 2 = black and white, 1 = colour.</summary>
 internal const uint PrivatePrint=3,OtherStorage=0,BlackAndWhite=2,Colour=1;

 /// <summary>
 /// Returns 0 only when Reason stays "NativeCallsCompleted"; a readback mismatch or any exception
 /// returns 2.
 /// </summary>
 internal static int Run(PrinterSettings settings)
 {
  var r=new WorkerResult(false,false,false,false,false,"",Stage:"Request");
  try{
   // Input decoding throws on invalid UTF-8, and output is written without a byte-order mark.
   Console.InputEncoding=new UTF8Encoding(false,true);Console.OutputEncoding=new UTF8Encoding(false);
   // AccountId is used both as the accounting ID and as the private-print access code.
   var input=Request();string code=input.AccountId;r=r with{Stage="Authorize"};var target=Kx85Preferences.Authorize(settings,input);
   r=r with{Stage="Open"};using var printer=PrinterStore.Open(target.Name,131072|8|4);target.Require(printer);r=r with{Opened=true,Stage="Before"};
   // The user ticket falls back to the default ticket when no user ticket exists; this snapshot
   // only fills the Before fields.
   using(var server=new LocalPrintServer())using(var before=new PrintQueue(server,target.Name)){var b=Check(before.UserPrintTicket??before.DefaultPrintTicket,code);r=r with{StorageModeBeforeSave=b.Mode,PasswordPromptBeforeSave=b.Prompt,ColorModeBefore=Color(NativeColor.Read(target.Name,9))};}

   r=r with{Stage="Merge"};
   using var owner=new LocalPrintServer();using var queue=new PrintQueue(owner,target.Name,PrintSystemDesiredAccess.AdministratePrinter);
   using var xml=new MemoryStream(Encoding.UTF8.GetBytes(Delta(input.UserName,code)));var delta=new PrintTicket(xml);
   // The same delta is merged into the global default ticket and, below, into the user ticket (or
   // the default ticket when there is none).
   var global=queue.MergeAndValidatePrintTicket(queue.DefaultPrintTicket,delta,PrintTicketScope.JobScope).ValidatedPrintTicket;
   var user=queue.MergeAndValidatePrintTicket(queue.UserPrintTicket??queue.DefaultPrintTicket,delta,PrintTicketScope.JobScope).ValidatedPrintTicket;
   // Both merged tickets must show the account, storage and monochrome settings, otherwise the run
   // stops with "MergeFailed".
   r=r with{DevModeValidated=Holds(Check(global,code))&&Holds(Check(user,code))};if(r.DevModeValidated!=true)throw new InvalidDataException();

   // SaveReturnedSuccess is set only once Commit has returned without throwing.
   r=r with{Stage="Commit"};target.Require(printer);queue.DefaultPrintTicket=global;queue.UserPrintTicket=user;queue.Commit();r=r with{SaveReturnedSuccess=true,Stage="Reopen"};
   // A new server and queue are opened to read back the state that was stored.
   using var reader=new LocalPrintServer();using var again=new PrintQueue(reader,target.Name);
   var g=Check(again.DefaultPrintTicket,code);var u=Check(again.UserPrintTicket,code);bool gm=NativeColor.Read(target.Name,8)==true;var um=NativeColor.Read(target.Name,9);
   r=r with{NameAccepted=Kx85NativeReadback.Read(target.Name,input.UserName,code).NameMatchesUtf8==true,AccountAccepted=g.Account&&u.Account,StorageAccepted=g.Storage&&u.Storage,ColorAccepted=g.Mono&&u.Mono&&gm&&um==true,
    GlobalDefaultsCommitted=Holds(g)&&gm,UserDefaultsCommitted=Holds(u)&&um==true,StorageModeAfterReopen=u.Mode,PasswordPromptAfterReopen=u.Prompt,ColorModeAfterReopen=Color(um),Reason="NativeCallsCompleted"};
   // An accepted readback is still rejected unless the user ticket shows private print, a disabled
   // prompt and black-and-white.
   if(!r.Accepted||r.StorageModeAfterReopen!=PrivatePrint||r.PasswordPromptAfterReopen!=false||r.ColorModeAfterReopen!=BlackAndWhite)r=r with{Reason="ReadbackMismatch"};
  }
  catch(Exception){r=r with{Reason=r.Stage+"Failed"};}
  Console.WriteLine(JsonSerializer.Serialize(r));return r.Reason=="NativeCallsCompleted"?0:2;
 }

 static WorkerRequest Request()
 {
  string json=Kx85Preferences.ReadRequest();using var document=JsonDocument.Parse(json);var fields=document.RootElement.EnumerateObject().ToArray();
  // Exactly three distinct string properties named Token, UserName and AccountId are allowed;
  // duplicate, extra, missing or non-string fields are rejected.
  if(fields.Length!=3||fields.Select(f=>f.Name).Distinct().Count()!=3||fields.Any(f=>f.Name is not ("Token" or "UserName" or "AccountId")||f.Value.ValueKind!=JsonValueKind.String))throw new InvalidDataException();
  return JsonSerializer.Deserialize<WorkerRequest>(json)??throw new InvalidDataException();
 }

 static (bool Account,bool Storage,uint Mode,bool? Prompt,bool Mono) Check(PrintTicket ticket,string code)
 {
  // The stream is rewound because the first read consumes it.
  using var xml=ticket.GetXmlStream();var row=PersonalReadbackReader.Read(xml,"Worker");xml.Position=0;var requested=PersonalReadbackReader.CompareRequestedCode(xml,"Worker",code);
  bool? prompt=!Kx85NativeReadback.PromptDisabled(row.UseAccessCodeState);uint mode=row.StorageMode=="PrivatePrint"?PrivatePrint:OtherStorage;
  // Storage passes only for private print with the matching code and the prompt seen as disabled
  // (prompt == false); a null prompt fails.
  return (row.AccountingMode=="UseSpecificID"&&requested.AccountMatchesRequested==true,mode==PrivatePrint&&requested.PrivateMatchesRequested==true&&prompt==false,mode,prompt,ticket.OutputColor==OutputColor.Monochrome);
 }
 static bool Holds((bool Account,bool Storage,uint Mode,bool? Prompt,bool Mono) seen)=>seen.Account&&seen.Storage&&seen.Mono;
 /// <summary>
 /// true maps to 2, false to 1, and null stays null.
 /// </summary>
 static uint? Color(bool? monochrome)=>monochrome is bool mono?mono?BlackAndWhite:Colour:null;

 /// <summary>
 /// Builds a compact XML delta ticket holding three features and four parameter values, with the
 /// access code written into both the accounting and storage parameters.
 /// </summary>
 internal static string Delta(string name,string code)
 {
  XNamespace f=Psf,i="http://www.w3.org/2001/XMLSchema-instance";
  XElement Feature(string feature,string option)=>new(f+"Feature",new XAttribute("name",feature),new XElement(f+"Option",new XAttribute("name",option)));
  XElement Init(string parameter,string value)=>new(f+"ParameterInit",new XAttribute("name","kx:"+parameter),new XElement(f+"Value",new XAttribute(i+"type","xsd:string"),value));
  return new XElement(f+"PrintTicket",new XAttribute("version","1"),new XAttribute(XNamespace.Xmlns+"psf",Psf),new XAttribute(XNamespace.Xmlns+"psk",Psk),new XAttribute(XNamespace.Xmlns+"xsi",i.NamespaceName),new XAttribute(XNamespace.Xmlns+"xsd","http://www.w3.org/2001/XMLSchema"),new XAttribute(XNamespace.Xmlns+"kx",Kx),
   Feature("kx:JobAccounting","kx:UseSpecificID"),Init("JobAccountID",code),Feature("kx:JobStorage","kx:PrivatePrint"),Init("JobStorageAccessCode",code),Init("JobStorageUseAccessCode","On"),Init("JobStorageUserName",name),Feature("psk:PageOutputColor","psk:Monochrome")).ToString(SaveOptions.DisableFormatting);
 }
}
