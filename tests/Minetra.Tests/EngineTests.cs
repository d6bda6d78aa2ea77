/*
 * Drives InstallerEngine with recording implementations of the machine, the preferences and the
 * event sink to check the order of its steps. Machine and Preferences append to the same list, so
 * one assertion covers the sequence across both. Events keeps only the stages the engine reports,
 * ignoring any error code.
 */
using Minetra.Core;
using Xunit;

namespace Minetra.Tests;

public class EngineTests
{
    /// <summary>
    /// Returns the given state and a reachable endpoint built from the settings; EnsureAsync does
    /// nothing beyond recording the call.
    /// </summary>
    sealed class Machine(SystemState state) : IWindowsMachine
    {
        public List<string> Calls { get; } = [];
        public Task<SystemState> InspectAsync(CancellationToken token) { Calls.Add("inspect"); return Task.FromResult(state); }
        public Task<Endpoint> ResolveAndProbeAsync(PrinterSettings s, CancellationToken token)
        { Calls.Add("probe"); return Task.FromResult(new Endpoint(s.IpAddress, s.PortNumber, s.PortName, true, s.PlanFingerprint)); }
        public Task EnsureAsync(PrinterSettings s, Endpoint endpoint, InstallationPlan plan, CancellationToken token) { Calls.Add("ensure"); return Task.CompletedTask; }
    }

    /// <summary>
    /// allChecks becomes the eighth PreferenceChecks value; passing false makes verification report
    /// a failed check.
    /// </summary>
    sealed class Preferences(List<string> calls, bool allChecks) : IKxPreferences
    {
        public PreferenceSupport Support(PrinterSettings settings) => new(true, true, true);
        public void ValidateInputs(string name, ReadOnlySpan<char> account) => InputRules.Account(account);
        public Task ApplyForCurrentUserAsync(string queue, string userName, ReadOnlyMemory<char> account, CancellationToken token) { calls.Add("apply " + queue); return Task.CompletedTask; }
        public Task<PreferenceChecks> VerifyForCurrentUserAsync(string queue, string userName, ReadOnlyMemory<char> account, CancellationToken token)
        { calls.Add("verify"); return Task.FromResult(new PreferenceChecks(true, true, true, true, true, true, true, allChecks, true)); }
        public Task CompleteForCurrentUserAsync(string queue, string userName, ReadOnlyMemory<char> account, CancellationToken token) { calls.Add("complete"); return Task.CompletedTask; }
    }

    sealed class Events : IEventSink
    {
        public List<Stage> Stages { get; } = [];
        public void Record(Stage stage, ErrorCode? error = null) => Stages.Add(stage);
    }

    /// <summary>
    /// The install task is returned without awaiting, so a test can either await it or assert the
    /// exception it throws.
    /// </summary>
    static (Machine, Events, Task<InstallResult>) Run(SystemState state, bool allChecks = true)
    {
        var machine = new Machine(state);
        var events = new Events();
        var engine = new InstallerEngine(machine, new Preferences(machine.Calls, allChecks), events);
        return (machine, events, engine.InstallAsync(CoreTests.Settings, "Anna", "1234".ToCharArray()));
    }

    [Fact]
    public async Task InstallRunsEveryStageInJourneyOrderAndCompletesAfterTheChecks()
    {
        var (machine, events, run) = Run(CoreTests.State());
        var result = await run;
        Assert.Equal((InstallKind.New, true), (result.Kind, result.ConfigurationVerified));
        // ConfigurazioneDefault does not appear in the expected sequence for this run.
        Assert.Equal([Stage.Controlli, Stage.Connessione, Stage.PreparazionePrinter, Stage.Preferenze, Stage.VerificaFinale, Stage.Completato], events.Stages);
        // Ensure runs before preferences are applied, and completion comes only after
        // verification.
        Assert.Equal(["inspect", "probe", "ensure", "apply " + CoreTests.Settings.PrinterName, "verify", "complete"], machine.Calls);
    }

    [Fact]
    public async Task FailedChecksAreReportedWithoutCompleting()
    {
        var (machine, events, run) = Run(CoreTests.State(), allChecks: false);
        var result = await run;
        Assert.False(result.ConfigurationVerified);
        Assert.DoesNotContain("complete", machine.Calls);
        Assert.DoesNotContain(Stage.Completato, events.Stages);
    }

    [Fact]
    public async Task ChecksStopTheJourneyBeforeTheNetwork()
    {
        var (machine, events, run) = Run(CoreTests.State(spooler: false));
        Assert.Equal(ErrorCode.SpoolerStopped, (await Assert.ThrowsAsync<InstallerException>(() => run)).Code);
        // A stopped spooler ends the run after inspection, before any probe reaches the network.
        Assert.Equal(["inspect"], machine.Calls);
        Assert.Equal([Stage.Controlli], events.Stages);
        // An otherwise good state with X64 false must fail as UnsupportedWindows.
        var (_, _, unsupported) = Run(CoreTests.State() with { X64 = false });
        Assert.Equal(ErrorCode.UnsupportedWindows, (await Assert.ThrowsAsync<InstallerException>(() => unsupported)).Code);
    }
}
