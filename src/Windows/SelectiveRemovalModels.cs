/*
 * Holds the queues chosen for selective removal and builds the Italian confirmation text the user
 * reads before removing them. SelectiveRemovalPlan's Description gathers each queue's details, its
 * warnings, and the ports, drivers, packages and files the plan deletes.
 */
using System.Linq;

namespace Minetra.Windows;
public sealed record SelectiveQueue(
    string QueueId, string Name, string DriverName, string PortName, string Address,
    string Status, string Association, bool Associated, string Protection,
    bool CanSelect, string Signature, bool IsDefault = false, string[]? Reasons = null)
{
    /// <summary>
    /// Joins the reasons with "; ", so ["IP", "driver"] gives "IP; driver"; a null array gives an
    /// empty string.
    /// </summary>
    public string SelectionReasons => string.Join("; ", Reasons ?? []);
}
public sealed record SelectiveRemovalPlan(
    SelectiveQueue[] Queues, RemovalPort[] Ports, RemovalDriver[] Drivers,
    RemovalPackage[] Packages, string[] Retained, string Fingerprint,
    RemovalDriverFile[]? Files = null, string[]? Unresolved = null)
{
    /// <summary>
    /// True when any selected queue is the Windows default; Description then adds a warning that no
    /// replacement default is set.
    /// </summary>
    public bool RemovesDefaultPrinter => Queues.Any(q => q.IsDefault);
    public bool RemovesUnverifiedQueues => Queues.Any(q => !q.Associated);
    /// <summary>
    /// The port, driver and package sections print "nessuna" or "nessuno" through DefaultIfEmpty
    /// when empty. Files appear only as a count, and the retained and unresolved sections are left
    /// out entirely when they hold nothing.
    /// </summary>
    public string Description => "Code selezionate (" + Queues.Length + "):\n\n"
        + string.Join("\n\n", Queues.Select(q => $"• {q.Name}\n  ID Windows: {q.QueueId}\n  Driver: {q.DriverName}\n  Porta: {q.PortName} — {q.Address}\n  Stato: {q.Status}\n  {q.Association}\n  Motivi: {q.SelectionReasons}\n  Predefinita Windows: {(q.IsDefault ? "sì" : "no")}"))
        + (RemovesDefaultPrinter ? "\n\nATTENZIONE: stai rimuovendo la stampante predefinita. Windows potrà scegliere un’altra predefinita. L’app non ne imposta una al suo posto." : "")
        + (RemovesUnverifiedQueues ? "\n\nATTENZIONE: la selezione include code la cui appartenenza a MINETRA non è verificata. Porta, IP, driver in comune o configurazione incompleta aiutano la scelta. Controlla ogni coda prima di confermare." : "")
        + "\n\nPorte dedicate da eliminare: " + string.Join(", ", Ports.Select(p => p.Name).DefaultIfEmpty("nessuna"))
        + "\nDriver inutilizzati da eliminare: " + string.Join(", ", Drivers.Select(d => d.Name).DefaultIfEmpty("nessuno"))
        + "\nPacchetti verificati da eliminare: " + string.Join(", ", Packages.Select(p => p.Name).DefaultIfEmpty("nessuno"))
        + "\nFile dedicati verificati da eliminare: " + (Files ?? []).Length
        + (Retained.Length == 0 ? "" : "\n\nRisorse conservate:\n• " + string.Join("\n• ", Retained))
        + ((Unresolved ?? []).Length == 0 ? "" : "\n\nResidui da verificare manualmente:\n• " + string.Join("\n• ", Unresolved))
        + "\n\nLe dipendenze vengono ricontrollate durante la rimozione. Una risorsa può essere conservata se diventa necessaria ad altre code.";
}
