/*
 * Models what the machine inspection reports and decides from it what the installation must add or
 * repair. Planner compares the installed drivers, ports and queues with the settings and returns
 * flags for the machine step, throwing when an existing driver or port conflicts.
 * VerificationPreflight applies the same port rule when it checks an installed queue.
 */
namespace Minetra.Core;

/// <summary>What the backend's Inspect operation reads from Windows and the print spooler.</summary>
public sealed record SystemState(
    bool SupportedWindows,
    bool X64,
    bool SpoolerRunning,
    PrinterQueue[] Queues,
    PrinterPort[] Ports,
    PrinterDriver[] Drivers);

public sealed record PrinterQueue(string Name, string DriverName, string PortName, bool Shared);

/// <summary>A TCP/IP port; Protocol 1 is RAW.</summary>
public sealed record PrinterPort(
    string Name, string Host, int PortNumber, int Protocol, bool SnmpEnabled, string? SnmpCommunity, int SnmpIndex);

public sealed record PrinterDriver(string Name, string Version);

/// <summary>The printer as it answered on the network.</summary>
public sealed record Endpoint(string Host, int Port, string PortName, bool Reachable, string Fingerprint);

public sealed record InstallationPlan(string QueueName, bool AddDriver, bool AddPort, bool AddQueue, bool RepairQueue);

public static class Planner
{
    public const int RawProtocol = 1;

    /// <summary>
    /// The host is trimmed and compared case-insensitively; a null host never matches.
    /// </summary>
    public static bool IsTarget(PrinterSettings settings, string? host)
        => string.Equals(host?.Trim(), settings.IpAddress, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Every property must match, and the SNMP community is compared case-sensitively.
    /// </summary>
    public static bool CorrectPort(PrinterSettings settings, PrinterPort port)
        => IsTarget(settings, port.Host) && port.Protocol == RawProtocol && port.PortNumber == settings.PortNumber
           && port.SnmpEnabled && port.SnmpCommunity == settings.SnmpCommunity && port.SnmpIndex == settings.SnmpIndex;

    /// <summary>What Ensure must add or repair; another installed version of the driver blocks.</summary>
    public static InstallationPlan Plan(PrinterSettings settings, SystemState state)
    {
        // Driver names are compared case-sensitively; any other version conflicts even when the
        // configured version is also installed.
        var drivers = state.Drivers.Where(d => d.Name == settings.DriverName).ToArray();
        if (drivers.Any(d => d.Version != settings.DriverVersion))
            throw new InstallerException(ErrorCode.DriverVersionConflict);
        var port = state.Ports.FirstOrDefault(p => string.Equals(p.Name, settings.PortName, StringComparison.OrdinalIgnoreCase));
        // An existing wrong port is reported, never repaired; a missing one is added.
        if (port is not null && !CorrectPort(settings, port))
            throw new InstallerException(ErrorCode.Port);
        var queue = state.Queues.FirstOrDefault(q => string.Equals(q.Name, settings.PrinterName, StringComparison.OrdinalIgnoreCase));
        // RepairQueue needs an existing queue with a different driver, a different port name or
        // sharing turned on. For example, the right driver and port with Shared true gives
        // AddQueue false and RepairQueue true.
        return new InstallationPlan(settings.PrinterName, drivers.Length == 0, port is null, queue is null,
            queue is not null && (queue.DriverName != settings.DriverName
                || !string.Equals(queue.PortName, settings.PortName, StringComparison.OrdinalIgnoreCase) || queue.Shared));
    }
}

public static class VerificationPreflight
{
    /// <summary>Throws unless the queue is there with the configured driver and a correct port.</summary>
    public static void Validate(PrinterSettings settings, SystemState state)
    {
        // A missing queue is a Verification failure, while a driver or port mismatch gets its own
        // code.
        var queue = state.Queues.FirstOrDefault(q => string.Equals(q.Name, settings.PrinterName, StringComparison.OrdinalIgnoreCase))
            ?? throw new InstallerException(ErrorCode.Verification);
        if (queue.DriverName != settings.DriverName
            || !state.Drivers.Any(d => d.Name == settings.DriverName && d.Version == settings.DriverVersion))
            throw new InstallerException(ErrorCode.Driver);
        // Looks up the queue's own port name, not settings.PortName.
        var port = state.Ports.FirstOrDefault(p => string.Equals(p.Name, queue.PortName, StringComparison.OrdinalIgnoreCase));
        if (port is null || !Planner.CorrectPort(settings, port))
            throw new InstallerException(ErrorCode.Port);
    }
}
