/*
 * Exercises PowerShellBackend, WindowsMachine and the removal services against a machine state
 * kept in a JSON file by Spooler. Each test builds its starting state, runs one call, and checks
 * either the returned data or the state file afterwards. Elevated makes the same backend call that
 * ServeAsync makes, without the pipe or elevation, so Ensure and Remove can be driven directly.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Minetra.Core;
using Minetra.Windows;
using Xunit;

namespace Minetra.Tests;

/// <summary>
/// Tests in the "Spooler" collection run one at a time, because Spooler changes the process-wide
/// current directory and environment variables and parallel tests would overwrite each other's
/// state.
/// </summary>
[Collection("Spooler")]
public class BackendTests
{
    /// <summary>
    /// Fixed SID used as the queue owner; it appears in the queue comment and in the queue's SDDL.
    /// </summary>
    const string Sid = "S-1-5-21-1004336348-1177238915-682003330-1001";
    /// <summary>
    /// One port row whose host, port number and SNMP values agree with CoreTests.Settings, so the
    /// planner treats it as correct.
    /// </summary>
    const string Port = """[{"Name":"IP_127.0.0.1","PrinterHostAddress":"127.0.0.1","PortNumber":9100,"Protocol":1,"SNMPEnabled":true,"SNMPCommunity":"public","SNMPIndex":1}]""";
    const string Driver = """[{"Name":"Kyocera TASKalfa 3554ci KX","DriverVersion":2251821446135808,"PrinterEnvironment":"Windows x64","InfPath":"","DependentFiles":[]}]""";
    static readonly PrinterSettings Settings = CoreTests.Settings;

    /// <summary>
    /// Builds one printer row as JSON; the raw string uses two dollar signs so single braces stay
    /// literal and only double braces interpolate.
    /// </summary>
    static string Queue(string name, string comment) =>
        $$"""{"Name":"{{name}}","DriverName":"Kyocera TASKalfa 3554ci KX","PortName":"IP_127.0.0.1","Shared":false,"Type":"Local","Comment":"{{comment}}","JobCount":0,"Default":false}""";

    /// <summary>
    /// removeDriver is true only for "Remove", and allowSpoolerRestart is always true here.
    /// </summary>
    static Task<MachineReply> Elevated(string operation, string? fingerprint = null) => PowerShellBackend.RunAsync<MachineReply>(new
    {
        Operation = operation,
        Settings,
        Request = new MachineRequest(Settings.PlanFingerprint, "", Sid, operation, fingerprint, operation == "Remove", Settings.DriverVersion, true),
        Comment = Kx85Preferences.UserMarker(Sid) + " pending"
    }, CancellationToken.None);

    static Task<SystemState> Inspect() => new WindowsMachine(Settings).InspectAsync(CancellationToken.None);

    [Fact]
    public async Task InspectReadsQueuesPortsAndDriverVersions()
    {
        using var spooler = new Spooler("[" + Queue(Settings.PrinterName, "") + "]", Port, Driver);
        var state = await Inspect();
        // The state file's OS block and its "Running" spooler value satisfy all three checks.
        Assert.True(state.SupportedWindows && state.X64 && state.SpoolerRunning);
        Assert.Equal(new PrinterQueue(Settings.PrinterName, Settings.DriverName, Settings.PortName, false), Assert.Single(state.Queues));
        Assert.True(Planner.CorrectPort(Settings, Assert.Single(state.Ports)));
        // The numeric DriverVersion in the driver row is expected back as a dotted version string.
        Assert.Equal(new PrinterDriver(Settings.DriverName, "8.5.2405.0"), Assert.Single(state.Drivers));
    }

    [Fact]
    public async Task CaptureReadsThePublicStateAndTwoCapturesCompareEqual()
    {
        using var spooler = new Spooler(ports: Port, drivers: Driver);
        var first = await ReadOnlyVerification.RunAsync(Settings);
        // With no target queue present, PortCorrect is expected to be null rather than false.
        Assert.Equal((0, true, true, null), (first.TargetQueueCount, first.DriverPresent, first.DriverVersionMatches, first.PortCorrect));
        Assert.Contains("Driver KX previsto: verificato", first.ToItalian());
        // A second run returning an equal result shows that the verification only reads the state.
        Assert.Equal(first, await ReadOnlyVerification.RunAsync(Settings));
    }

    [Fact]
    public async Task PreviewRetainsADriverAnotherQueueUses()
    {
        // Only the target queue carries the author comment, and "Ufficio" shares its driver and
        // port, so the driver and port must both stay.
        using var spooler = new Spooler("[" + Queue(Settings.PrinterName, Kx85Preferences.AuthorComment) + "," + Queue("Ufficio", "") + "]", Port, Driver);
        var plan = await RemovalService.PreviewAsync(Settings);
        Assert.True(plan.CanProceed);
        Assert.Equal(Settings.PrinterName, Assert.Single(plan.QueuesToRemove!).Name);
        Assert.Equal(["Ufficio"], plan.DriverUsedBy);
        Assert.Equal(["Ufficio"], plan.PortUsedBy!);
        Assert.False(plan.DriverRemovable);
        Assert.Empty(plan.DriverRegistrations!);
        Assert.Empty(plan.PortsToRemove!);
    }

    [Fact]
    public async Task AFailureAnswerReachesTheCallerAsItsCode()
    {
        using var spooler = new Spooler();
        // "Format" is not an operation the backend handles; its failure answer arrives as an
        // InstallerException carrying that code.
        var error = await Assert.ThrowsAsync<InstallerException>(() => PowerShellBackend.RunAsync<SystemState>(new { Operation = "Format", Settings }, CancellationToken.None));
        Assert.Equal(ErrorCode.InvalidHelperPayload, error.Code);
    }

    [Fact]
    public async Task CancellingStopsAHelperThatHangs()
    {
        using var spooler = new Spooler();
        var stuck = Path.Combine(spooler.Folder, "stuck");
        // mkfifo creates a named FIFO that blocks a reader until a writer opens it, so a helper
        // reading the state file hangs until cancelled; this needs a Unix mkfifo.
        Process.Start("mkfifo", stuck)!.WaitForExit();
        Environment.SetEnvironmentVariable("MINETRA_SPOOLER_STATE", stuck);
        using var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(2));
        var run = PowerShellBackend.RunAsync<SystemState>(new { Operation = "Inspect", Settings }, cancel.Token);
        // The 30-second WaitAsync only stops a stuck test from hanging forever; the expected end
        // is the two-second cancellation.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => run.WaitAsync(TimeSpan.FromSeconds(30)));
    }

    [Fact]
    public async Task ProbeReachesTheHostAndATimeoutIsAnUnreachablePort()
    {
        using var listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        // Port 0 lets the system pick a free port; with a backlog of 0 and no Accept call, no
        // connection is ever taken off the queue.
        listener.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        listener.Listen(0);
        // A one-second probe timeout keeps the failing second probe short.
        var printer = Settings with { PortNumber = ((IPEndPoint)listener.LocalEndPoint!).Port, MaximumProbeTimeoutSeconds = 1 };
        var machine = new WindowsMachine(printer);
        Assert.True((await machine.ResolveAndProbeAsync(printer, CancellationToken.None)).Reachable);
        // The first connection fills the backlog, never accepted: the next probe gets no answer.
        var error = await Assert.ThrowsAsync<InstallerException>(() => machine.ResolveAndProbeAsync(printer, CancellationToken.None));
        Assert.Equal(ErrorCode.PortUnreachable, error.Code);
    }

    [Fact]
    public async Task EnsureAddsDriverPortAndAnOwnedQueue()
    {
        using var spooler = new Spooler();
        // Ensure installs the driver from the package files written under the redirected
        // ProgramData.
        spooler.DriverPackage();
        var reply = await Elevated("Ensure");
        Assert.True(reply.Ok);
        // A successful Ensure still reports Security, the last step it reached.
        Assert.Equal(MachineStep.Security, reply.Step);
        VerificationPreflight.Validate(Settings, await Inspect());
        var queue = spooler.State["Printers"]![0]!;
        Assert.Equal(Kx85Preferences.UserMarker(Sid) + " pending", (string?)queue["Comment"]);
        // The queue's SDDL must hold an access entry for the owner SID.
        Assert.Contains("(A;;0x000F000C;;;" + Sid + ")", (string?)queue["PermissionSDDL"]);
    }

    [Fact]
    public async Task RemoveAfterThePlanLeavesNothingBehind()
    {
        using var spooler = new Spooler();
        spooler.DriverPackage();
        await Elevated("Ensure");
        // The preview is taken after Ensure, so its fingerprint matches the machine that Remove
        // will see.
        var plan = await RemovalService.PreviewAsync(Settings);
        Assert.Single(plan.Packages!);
        Assert.NotEmpty(plan.DriverFiles!);
        var reply = await Elevated("Remove", plan.Fingerprint);
        Assert.True(reply.Removal!.GlobalComplete);
        var state = await Inspect();
        Assert.Empty(state.Queues);
        Assert.Empty(state.Ports);
        Assert.Empty(state.Drivers);
        Assert.Empty(spooler.State["Packages"]!.AsArray());
        // Every driver file listed in the plan must also be deleted from disk.
        Assert.All(plan.DriverFiles!, f => Assert.False(File.Exists(f.Path)));
    }

    [Fact]
    public async Task RemoveRefusesAPlanMadeBeforeTheMachineChanged()
    {
        using var spooler = new Spooler();
        spooler.DriverPackage();
        // This plan is made before Ensure changes the machine, so its fingerprint no longer
        // matches and Remove leaves the new queue in place.
        var stale = await RemovalService.PreviewAsync(Settings);
        await Elevated("Ensure");
        var reply = await Elevated("Remove", stale.Fingerprint);
        Assert.Equal(ErrorCode.RemovalNotApproved, reply.Code);
        Assert.Single((await Inspect()).Queues);
    }
}
