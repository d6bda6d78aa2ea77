/*
 * Defines the installer's failure codes, an exception that carries one, and the mapping from each
 * code to user-facing Italian text. Code that detects a failure throws InstallerException with a
 * code, and the sentence is looked up by that code.
 */
namespace Minetra.Core;

/// <summary>Every failure the installer can report; the window maps each to one Italian sentence.</summary>
public enum ErrorCode
{
    /// <summary>
    /// Members take implicit values from 0 in declaration order, so inserting one renumbers every
    /// member after it.
    /// </summary>
    SecurityControlFailed,
    /// <summary>
    /// Thrown by InputRules for a name or account outside its rules.
    /// </summary>
    Input,
    Ownership,
    /// <summary>
    /// Planner and VerificationPreflight throw this when the port differs from the settings.
    /// </summary>
    Port,
    /// <summary>
    /// Used for an unsupported driver version and for a queue whose driver does not match.
    /// </summary>
    Driver,
    Verification,
    WorkerStart,
    /// <summary>
    /// Thrown by PrinterSettings.Parse for any shape or value it rejects, including malformed JSON.
    /// </summary>
    Format,
    PreferenceWriteFailed,
    ServiceOperationFailed,
    PrinterManagementFailed,
    InternalError,
    PostVerificationFailed,
    UninstallFailed,
    UninstallIncomplete,
    RemovalNotApproved,
    UserIdentityChanged,
    VerifyAfterRemove,
    ComponentNotAllowed,
    QueueRemovalIncomplete,
    PrinterOperationFailed,
    InvalidHelperPayload,
    PortUnreachable,
    /// <summary>
    /// InstallAsync throws this when Windows is unsupported or is not 64-bit.
    /// </summary>
    UnsupportedWindows,
    SpoolerStopped,
    PreferencesUnsupported,
    /// <summary>
    /// Planner throws this when a driver with the configured name is installed in a version other
    /// than the configured one.
    /// </summary>
    DriverVersionConflict,
    ElevationCancelled,
    PrintJobsPending
}

public sealed class InstallerException : Exception
{
    /// <summary>
    /// The message is only the code's name, so it holds none of the user's input.
    /// </summary>
    public InstallerException(ErrorCode code) : base(code.ToString())
    {
        Code = code;
    }

    public ErrorCode Code { get; }
}

public static class Messages
{
    /// <summary>
    /// The discard arm covers values outside the declared members, such as an integer cast to
    /// ErrorCode, and gives the same text as InternalError.
    /// </summary>
    public static string For(ErrorCode code) => code switch
    {
        ErrorCode.SecurityControlFailed => "La configurazione protetta non ha superato i controlli di sicurezza.",
        ErrorCode.Input => "Controlla Nome e Account ID: il nome non può essere vuoto e l'Account ID deve avere 4 cifre.",
        ErrorCode.Ownership => "La coda di stampa non risulta creata da questo programma per il tuo utente.",
        ErrorCode.Port => "La porta della stampante non corrisponde alla configurazione prevista.",
        ErrorCode.Driver => "Il driver della coda non corrisponde alla versione selezionata.",
        ErrorCode.Verification => "Le impostazioni salvate non coincidono con quelle richieste.",
        ErrorCode.WorkerStart => "Impossibile avviare il componente che salva le preferenze.",
        ErrorCode.Format => "I dati ricevuti o la configurazione non hanno un formato valido.",
        ErrorCode.PreferenceWriteFailed => "Impossibile aprire la coda per salvare le preferenze.",
        ErrorCode.ServiceOperationFailed => "Un servizio di Windows non ha completato l'operazione richiesta.",
        ErrorCode.PrinterManagementFailed => "Windows non ha consentito l'operazione sulla stampante.",
        ErrorCode.InternalError => "Si è verificato un errore imprevisto.",
        ErrorCode.PostVerificationFailed => "La verifica finale non è riuscita: alcuni controlli non sono conformi.",
        ErrorCode.UninstallFailed => "La rimozione non è riuscita.",
        ErrorCode.UninstallIncomplete => "La rimozione non è completa: alcuni elementi sono ancora presenti.",
        ErrorCode.RemovalNotApproved => "La rimozione non è stata confermata.",
        ErrorCode.UserIdentityChanged => "L'utente di Windows è cambiato durante la rimozione.",
        ErrorCode.VerifyAfterRemove => "Dopo la rimozione la coda risulta ancora presente.",
        ErrorCode.ComponentNotAllowed => "Un elemento da rimuovere non è tra quelli consentiti.",
        ErrorCode.QueueRemovalIncomplete => "Non tutte le code selezionate hanno un esito di rimozione.",
        ErrorCode.PrinterOperationFailed => "L'operazione sulla stampante non è riuscita.",
        ErrorCode.InvalidHelperPayload => "La risposta del componente amministrativo non è valida.",
        ErrorCode.PortUnreachable => "La stampante non risponde sulla rete: controlla che sia accesa e collegata.",
        ErrorCode.UnsupportedWindows => "Serve Windows 10 o 11 a 64 bit.",
        ErrorCode.SpoolerStopped => "Il servizio di stampa di Windows non è in esecuzione.",
        ErrorCode.PreferencesUnsupported => "Il driver selezionato non consente di salvare Job Accounting e stampa privata.",
        ErrorCode.DriverVersionConflict => "È installata un'altra versione del driver: usa prima Rimuovi completamente, le risorse condivise sono protette.",
        ErrorCode.ElevationCancelled => "L'autorizzazione amministrativa non è stata concessa.",
        ErrorCode.PrintJobsPending => "Ci sono lavori di stampa in coda: attendi che terminino o annullali, poi riprova.",
        _ => "Si è verificato un errore imprevisto."
    };
}
