/*
 * Builds a read-only snapshot of the printer setup from a machine inspection and the given
 * settings, and renders it as an Italian status report. RunAsync reduces the inspected queues,
 * ports and drivers to one record, and ToItalian formats it. Yes turns each nullable check into a
 * label, so a check left null reads as not verifiable rather than as failed.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Minetra.Windows;

public sealed record ReadOnlyVerification(
    bool SupportedWindows, bool X64, bool SpoolerRunning,
    int TargetQueueCount, bool DriverPresent, bool DriverVersionMatches,
    bool? PortCorrect, bool? NotShared, bool? GlobalMonochrome,
    bool? UserMonochrome, string ProprietaryStatus,
    string? WindowsBuild = null,
    string? InstalledDriverVersion = null,
    string? PortHost = null,
    int? RawPort = null,
    bool? SnmpEnabled = null)
{
    public static async Task<ReadOnlyVerification> RunAsync(
        Minetra.Core.PrinterSettings settings)
    {
        var state = await new WindowsMachine(settings).InspectAsync(CancellationToken.None);
        // A queue counts only if its driver name matches and its port is listed in the inspection
        // with a host that Planner.IsTarget accepts; a queue whose port is missing is dropped.
        var targeted = state.Queues.Where(q => q.DriverName == settings.DriverName &&
            state.Ports.Any(p => p.Name == q.PortName && Minetra.Core.Planner.IsTarget(settings, p.Host)))
            .ToArray();
        // Exactly one match is required: with zero or two targeted queues, queue and port stay
        // null, so the port, sharing and monochrome checks all become null.
        var queue = targeted.Length == 1 ? targeted[0] : null;
        var port = queue is null ? null : state.Ports.FirstOrDefault(p => p.Name == queue.PortName);
        // A version match needs exactly one driver of that name, so duplicate entries report the
        // driver as present but not matching.
        var drivers = state.Drivers.Where(d => d.Name == settings.DriverName).ToArray();
        return new(
            state.SupportedWindows, state.X64, state.SpoolerRunning,
            targeted.Length, drivers.Length != 0,
            drivers.Length == 1 && drivers[0].Version == settings.DriverVersion,
            port is null ? null : Minetra.Core.Planner.CorrectPort(settings, port),
            queue is null ? null : !queue.Shared,
            queue is null ? null : NativeColor.Read(queue.Name, 8),
            queue is null ? null : NativeColor.Read(queue.Name, 9),
            "Non verificabile senza confronto locale con Nome e Account ID inseriti dall'utente.",
            Environment.OSVersion.Version.ToString(),
            drivers.Length == 1 ? drivers[0].Version : null,
            port?.Host, port?.PortNumber, port?.SnmpEnabled);
    }

    /// <summary>
    /// The Windows line passes only when both SupportedWindows and X64 hold, and the driver line
    /// only when the driver is present and its version matches.
    /// </summary>
    public string ToItalian() =>
        $"Windows 10/11 x64: {Yes(SupportedWindows && X64)} — build {WindowsBuild ?? "non rilevata"}\n" +
        $"Servizio di stampa: {Yes(SpoolerRunning)}\n" +
        $"Code MINETRA identificate: {TargetQueueCount}\n" +
        $"Driver KX previsto: {Yes(DriverPresent && DriverVersionMatches)}\n" +
        $"Versione pacchetto installato: {InstalledDriverVersion ?? "non rilevata"}\n" +
        $"Host: {PortHost ?? "non rilevato"}\nPorta: {RawPort?.ToString() ?? "non rilevata"}\nSNMP attivo: {Yes(SnmpEnabled)}\n" +
        $"Porta RAW 9100 e SNMP conformi: {Yes(PortCorrect)}\n" +
        $"Condivisione disabilitata: {Yes(NotShared)}\n" +
        $"Bianco e nero globale: {Yes(GlobalMonochrome)}\nBianco e nero utente: {Yes(UserMonochrome)}\n\n" +
        "Nome utente e codici: usare il confronto con gli input nella scheda Installazione.\n" +
        "IN ATTESA DI VALIDAZIONE REALE: pannello della stampante, rilascio privato e persistenza dopo riavvio.\n" +
        "Per completare la verifica rivolgiti ad Luca Verdi.";

    internal static string Yes(bool? value) => value is null ? "non verificabile" : value.Value ? "verificato" : "non conforme";
}
