namespace Minetra.Core;

/// <summary>The journey's stages; the English names are the window's aliases of the same stages.</summary>
public enum Stage
{
    Controlli,
    Connessione,
    PreparazionePrinter,
    ConfigurazioneDefault,
    Preferenze,
    VerificaFinale,
    Completato,
    Accertamento,
    Rimozione,
    TerminatoRimozione,
    Annullato,
    Verifying = VerificaFinale,
    Complete = Completato,
    CheckingUninstallConfirmation = Accertamento,
    Uninstalling = Rimozione,
    UninstallComplete = TerminatoRimozione,
    UninstallCancelled = Annullato
}

/// <summary>The elevated side's steps, reported when one of them fails.</summary>
public enum MachineStep
{
    None,
    Configuration,
    Driver,
    Port,
    Queue,
    Security,
    Removal
}
