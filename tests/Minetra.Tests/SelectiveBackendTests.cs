/*
 * Checks the selective removal path from start to end. InventoryAsync lists queues with their
 * protection and reasons, and PreviewAsync turns chosen queue ids into a plan with a fingerprint.
 * The RemoveSelected backend operation then applies that plan. Machine sets up five queues sharing
 * ports and drivers in different ways, so both what is removed and what is retained can be
 * checked.
 */
using Minetra.Core;
using Minetra.Windows;
using Xunit;

namespace Minetra.Tests;

/// <summary>
/// Shares the collection with BackendTests because both rely on Spooler's process-wide settings.
/// </summary>
[Collection("Spooler")]
public class SelectiveBackendTests
{
    static readonly PrinterSettings Settings = CoreTests.Settings;

    static string Queue(string name, string driver, string port, bool shared = false) =>
        $$"""{"Name":"{{name}}","DriverName":"{{driver}}","PortName":"{{port}}","Shared":{{(shared ? "true" : "false")}},"Type":"Local","Comment":"","JobCount":0}""";

    static string Port(string name, string host) =>
        $$"""{"Name":"{{name}}","PrinterHostAddress":"{{host}}","PortNumber":9100,"Protocol":1}""";

    static string Driver(string name) =>
        $$"""{"Name":"{{name}}","DriverVersion":2251821446135808,"PrinterEnvironment":"Windows x64","InfPath":null}""";

    /// <summary>
    /// The queues are the target, a copy on the same driver and port, an older queue on its own
    /// driver and port, a shared queue on the target's port, and a system PDF queue.
    /// </summary>
    static Spooler Machine() => new(
        "[" + string.Join(",", Queue(Settings.PrinterName, Settings.DriverName, Settings.PortName),
            Queue("Copia Kyocera", Settings.DriverName, Settings.PortName), Queue("Vecchia", "Kyocera Classic", "IP_vecchia"),
            Queue("Ufficio condivisa", Settings.DriverName, Settings.PortName, true),
            Queue("Microsoft Print to PDF", "Microsoft Print To PDF", "PORTPROMPT:")) + "]",
        "[" + string.Join(",", Port(Settings.PortName, Settings.IpAddress), Port("IP_vecchia", Settings.IpAddress), Port("PORTPROMPT:", "")) + "]",
        "[" + Driver(Settings.DriverName) + "," + Driver("Kyocera Classic") + "]");

    [Fact]
    public async Task InventoryAndPreviewOfferOnlyUnprotectedQueues()
    {
        using var spooler = Machine();
        var queues = (await SelectiveRemovalService.InventoryAsync(Settings)).ToDictionary(q => q.Name);

        Assert.True(queues[Settings.PrinterName].Associated);
        Assert.True(queues["Copia Kyocera"].CanSelect);
        Assert.Contains("Stessa porta di MINETRA", queues["Copia Kyocera"].Reasons!);
        Assert.Equal("Condivisa", queues["Ufficio condivisa"].Protection);
        Assert.False(queues["Microsoft Print to PDF"].CanSelect);
        Assert.Equal("Di sistema", queues["Microsoft Print to PDF"].Protection);

        // Removing only the copy leaves its port and driver in use by the target and the shared
        // queue, so the plan removes neither and retains two items.
        var plan = await SelectiveRemovalService.PreviewAsync(Settings, [queues["Copia Kyocera"].QueueId]);
        Assert.Equal("Copia Kyocera", Assert.Single(plan.Queues).Name);
        Assert.Empty(plan.Ports);
        Assert.Empty(plan.Drivers);
        Assert.Equal(2, plan.Retained.Length);
        // The fingerprint is expected as 64 uppercase hexadecimal characters.
        Assert.Matches("^[0-9A-F]{64}$", plan.Fingerprint);

        var refused = await Assert.ThrowsAsync<InstallerException>(() =>
            SelectiveRemovalService.PreviewAsync(Settings, [queues["Microsoft Print to PDF"].QueueId]));
        Assert.Equal(ErrorCode.ComponentNotAllowed, refused.Code);
    }

    [Fact]
    public async Task RemoveSelectedKeepsAPortAnotherQueueUses()
    {
        using var spooler = Machine();
        var queues = await SelectiveRemovalService.InventoryAsync(Settings);
        // The copy and the older queue are chosen; IP_vecchia serves only the older queue, so it
        // is the one port to go.
        string[] ids = queues.Where(q => q.Name is "Copia Kyocera" or "Vecchia").Select(q => q.QueueId).ToArray();
        var plan = await SelectiveRemovalService.PreviewAsync(Settings, ids);
        Assert.Equal("IP_vecchia", Assert.Single(plan.Ports).Name);

        Task<MachineReply> Run(string fingerprint) => PowerShellBackend.RunAsync<MachineReply>(new
        {
            Operation = "RemoveSelected", Settings,
            Request = new MachineRequest(Settings.PlanFingerprint, "", "", "RemoveSelected", fingerprint, DriverVersion: Settings.DriverVersion, QueueIds: ids)
        }, CancellationToken.None);

        // Sixty-four zeros form a well-shaped fingerprint that matches no plan, so the request is
        // refused; the next call's success shows the state was left intact.
        Assert.Equal(ErrorCode.RemovalNotApproved, (await Run(new string('0', 64))).Code);
        var reply = await Run(plan.Fingerprint);

        Assert.True(reply.Ok);
        Assert.Equal(MachineStep.Removal, reply.Step);
        Assert.All(reply.SelectiveRemoval!, r => Assert.True(r.Complete, r.Description));
        // The target's port is reported as retained because other queues still use it.
        Assert.Contains(reply.SelectiveRemoval!, r => r.Retained.Any(t => t.Contains(Settings.PortName)));
        var state = spooler.State;
        Assert.Equal([Settings.PrinterName, "Ufficio condivisa", "Microsoft Print to PDF"],
            state["Printers"]!.AsArray().Select(p => (string)p!["Name"]!));
        Assert.Equal([Settings.PortName, "PORTPROMPT:"], state["Ports"]!.AsArray().Select(p => (string)p!["Name"]!));
        // The older queue's driver is gone as well, since no remaining queue uses it.
        Assert.Equal([Settings.DriverName], state["Drivers"]!.AsArray().Select(d => (string)d!["Name"]!));
    }
}
