using System;

namespace Minetra.KxSentinel;

internal sealed record NativeTarget(string Name, Action<PrinterStore.SafePrinter> Require);

internal sealed record WorkerRequest(string Token, string UserName, string AccountId);
internal sealed record WorkerResult(bool Opened,bool NameAccepted,bool AccountAccepted,bool StorageAccepted,bool SaveReturnedSuccess,string Reason,string Stage="Unknown",uint? StorageModeBeforeSave=null,bool? PasswordPromptBeforeSave=null,uint? StorageModeAfterReopen=null,bool? PasswordPromptAfterReopen=null,bool? DevModeValidated=null,bool? GlobalDefaultsCommitted=null,bool? UserDefaultsCommitted=null,bool? ColorAccepted=null,uint? ColorModeBefore=null,uint? ColorModeAfterReopen=null) { internal bool Accepted=>Reason=="NativeCallsCompleted"&&Opened&&NameAccepted&&AccountAccepted&&StorageAccepted&&SaveReturnedSuccess&&(DevModeValidated??false)&&(GlobalDefaultsCommitted??false)&&(UserDefaultsCommitted??false)&&(ColorAccepted??false);}
