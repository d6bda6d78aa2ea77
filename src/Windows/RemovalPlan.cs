/*
 * Describes what a printer-removal operation will delete: the main queue, any other queues, the
 * driver registrations, Driver Store packages, local driver files, ports and the tool's own data.
 * Its computed properties turn these fields into two decisions and an Italian summary for the
 * user. Every optional array may be null and is read as empty.
 */
using System.Linq;

namespace Minetra.Windows;

/// <summary>
/// The trailing parameters have defaults, so callers can pass only the core queue and driver
/// fields. DriverUsedBy has no default and is read without a null check in Description.
/// </summary>
public sealed record RemovalPlan(
    string? QueueName,
    bool ManualQueue,
    int Jobs,
    bool IsDefault,
    string DriverName,
    string? DriverVersion,
    bool DriverPresent,
    bool DriverRemovable,
    string[] DriverUsedBy,
    bool CanProceed,
    Minetra.Core.ErrorCode? BlockedCode,
    string? Fingerprint,
    string? PortName = null,
    string[]? PortUsedBy = null,
    RemovalPackage[]? Packages = null,
    string[]? PackageDriverNames = null,
    string[]? PreferenceQueues = null,
    bool DownloadCachePresent = false,
    bool SettingsFilePresent = false,
    bool UserPreferencesPresent = false,
    bool FullRemoval = true,
    RemovalDriver[]? DriverRegistrations = null,
    RemovalDriverFile[]? DriverFiles = null,
    bool ForceRemoval = false,
    RemovalQueue[]? QueuesToRemove = null,
    RemovalPort[]? PortsToRemove = null
)
{
    /// <summary>
    /// True if the driver is present, or if at least one driver registration or package is listed.
    /// For example, with DriverPresent false, Packages null and DriverRegistrations empty, the
    /// result is false.
    /// </summary>
    public bool RequiresConfirmation => DriverPresent ||
        (DriverRegistrations ?? []).Length != 0 ||
        (Packages ?? []).Length != 0;
    /// <summary>
    /// ManualQueue, IsDefault, Jobs, ForceRemoval, FullRemoval and PreferenceQueues do not affect
    /// this result. A plan whose only item is a port name still counts as having work.
    /// </summary>
    public bool HasWork =>
        QueueName is not null ||
        RequiresConfirmation ||
        (DriverFiles ?? []).Length != 0 ||
        (QueuesToRemove ?? []).Length != 0 ||
        PortName is not null || (PortsToRemove ?? []).Length != 0 || DownloadCachePresent || SettingsFilePresent ||
        UserPreferencesPresent;
    /// <summary>
    /// The model list uses the first of these that applies: DriverRegistrations if it is non-null
    /// (an empty array leaves a bare bullet), then PackageDriverNames, then DriverName if the
    /// driver is present, otherwise "già assenti". Each port shows its host, or its monitor if the
    /// host is empty, or else "porta locale". A BlockedCode message replaces the note that is
    /// otherwise added when CanProceed is false.
    /// </summary>
    public string Description =>
        "Coda principale MINETRA: " + (QueueName ?? "già assente") + "\n" +
        ((QueuesToRemove ?? []).Length != 0
            ? "Tutte le code da eliminare:\n• " + string.Join("\n• ", (QueuesToRemove ?? []).Select(q => q.Name + (q.Shared ? " [CONDIVISA]" : "") + (q.IsDefault ? " [PREDEFINITA]" : ""))) + "\n"
            : "") +
        (QueueName is null
            ? ""
            : "Verranno eliminate le impostazioni di questa coda, inclusi Nome, Job Accounting e codice privato salvati nel driver.\n") +
        (ManualQueue ? "Coda installata manualmente: la rimozione locale può interessare anche altri utenti di questo PC.\n" : "") +
        (IsDefault ? "Questa è la stampante predefinita: Windows potrà sceglierne un'altra dopo la rimozione.\n" : "") +
        $"\nDriver: {DriverName}\nVersione rilevata: {DriverVersion ?? "non installato"}\n" +
        "Modelli registrati da eliminare:\n• " + string.Join("\n• ", (DriverRegistrations?.Select(d => $"{d.Name} ({d.Environment})")) ?? PackageDriverNames ?? (DriverPresent ? new[] { DriverName } : new[] { "già assenti" })) +
        "\nPacchetti da eliminare dal Driver Store:\n• " + string.Join("\n• ", (Packages ?? []).Select(p => p.Name).DefaultIfEmpty("già assenti")) +
        $"\nCopie locali dei file driver da eliminare: {(DriverFiles ?? []).Length} (solo file inutilizzati e verificati).\n" +
        "Porte da eliminare:\n• " + string.Join("\n• ", (PortsToRemove ?? []).Select(p => p.Name + " — " + (p.Host.Length > 0 ? p.Host : p.Monitor ?? "porta locale")).DefaultIfEmpty(PortName ?? "già assenti")) +
        "\nPreferenze della coda nel tuo profilo: verranno cancellate.\n" +
        (DownloadCachePresent ? "Cache e dati temporanei del tool: verranno eliminati.\n" : "") +
        (SettingsFilePresent ? "Configurazione amministrativa del tool: verrà eliminata.\n" : "") +
        (DriverUsedBy.Length > 0
            ? "\nDriver/pacchetto usato da altre stampanti o dispositivi:\n• " + string.Join("\n• ", DriverUsedBy) + "\n"
            : "") +
        ((PortUsedBy ?? []).Length > 0
            ? "\nPorta usata da altre stampanti:\n• " + string.Join("\n• ", PortUsedBy!) + "\n"
            : "") +
        "\nIl ripristino è completo solo se tutti gli elementi elencati risultano rimossi. I lavori di stampa non vengono cancellati." +
        (BlockedCode is { } e ? "\n\nRimozione bloccata: " + Minetra.Core.Messages.For(e) : (CanProceed ? "" : "\n\nNon ci sono elementi rimovibili: il driver può essere ancora utilizzato da altre stampanti."));
}
