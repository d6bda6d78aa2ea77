/*
 * Drives one installation: it validates input, inspects the machine, plans changes, probes the
 * printer, has the machine side apply the plan, then writes, verifies and completes the user's
 * printer preferences. A stage is recorded before each step. Failures surface as
 * InstallerException, while failed read-back checks come back in the result rather than as an
 * exception.
 */
namespace Minetra.Core;

public interface IWindowsMachine
{
    Task<SystemState> InspectAsync(CancellationToken token);
    Task<Endpoint> ResolveAndProbeAsync(PrinterSettings settings, CancellationToken token);
    Task EnsureAsync(PrinterSettings settings, Endpoint endpoint, InstallationPlan plan, CancellationToken token);
}

public interface IKxPreferences
{
    PreferenceSupport Support(PrinterSettings settings);
    void ValidateInputs(string name, ReadOnlySpan<char> account);
    Task ApplyForCurrentUserAsync(string queue, string userName, ReadOnlyMemory<char> account, CancellationToken token);
    Task<PreferenceChecks> VerifyForCurrentUserAsync(string queue, string userName, ReadOnlyMemory<char> account, CancellationToken token);
    Task CompleteForCurrentUserAsync(string queue, string userName, ReadOnlyMemory<char> account, CancellationToken token);
}

public interface IEventSink
{
    void Record(Stage stage, ErrorCode? error = null);
}

public sealed record PreferenceSupport(bool JobAccounting, bool PrivatePrint, bool Monochrome)
{
    public bool All => JobAccounting && PrivatePrint && Monochrome;
}

/// <summary>The nine read-back checks, in the order the window lists them.</summary>
public sealed record PreferenceChecks(
    bool UserNameMatches,
    bool JobAccountingEnabled,
    bool AccountMatches,
    bool JobAccountingInPreferences,
    bool PrivatePrint,
    bool PasswordPromptDisabled,
    bool PrivatePasswordMatches,
    bool Monochrome,
    bool PersistedAfterReopen)
{
    /// <summary>
    /// Every check must hold; one false member marks the whole configuration as unverified.
    /// </summary>
    public bool All => UserNameMatches && JobAccountingEnabled && AccountMatches && JobAccountingInPreferences
        && PrivatePrint && PasswordPromptDisabled && PrivatePasswordMatches && Monochrome && PersistedAfterReopen;
}

public enum InstallKind
{
    New,
    Update
}

public sealed record InstallResult(InstallKind Kind, bool ConfigurationVerified, PreferenceChecks Checks);

/// <summary>Runs the installation journey and records each stage in order.</summary>
public sealed class InstallerEngine(IWindowsMachine machine, IKxPreferences preferences, IEventSink events)
{
    public async Task<InstallResult> InstallAsync(PrinterSettings settings, string name, ReadOnlyMemory<char> secret)
    {
        // No cancellation is ever requested, so each awaited step either runs to completion or
        // fails.
        var token = CancellationToken.None;
        events.Record(Stage.Controlli);
        // Input is validated before anything on the machine is inspected or changed.
        preferences.ValidateInputs(name, secret.Span);
        var state = await machine.InspectAsync(token);
        if (!state.SupportedWindows || !state.X64) throw new InstallerException(ErrorCode.UnsupportedWindows);
        if (!state.SpoolerRunning) throw new InstallerException(ErrorCode.SpoolerStopped);
        if (!preferences.Support(settings).All) throw new InstallerException(ErrorCode.PreferencesUnsupported);
        // Planning can throw for a conflicting driver version or a mismatched existing port,
        // before any network probe.
        var plan = Planner.Plan(settings, state);

        events.Record(Stage.Connessione);
        var endpoint = await machine.ResolveAndProbeAsync(settings, token);

        // For example, when the driver, the port and a correct unshared queue are already present,
        // all four flags are false and ConfigurazioneDefault is recorded.
        events.Record(plan.AddDriver || plan.AddPort || plan.AddQueue || plan.RepairQueue
            ? Stage.PreparazionePrinter
            : Stage.ConfigurazioneDefault);
        await machine.EnsureAsync(settings, endpoint, plan, token);

        events.Record(Stage.Preferenze);
        // Preferences are written for plan.QueueName, which is the configured printer name.
        await preferences.ApplyForCurrentUserAsync(plan.QueueName, name, secret, token);

        events.Record(Stage.VerificaFinale);
        var checks = await preferences.VerifyForCurrentUserAsync(plan.QueueName, name, secret, token);
        // Update covers any run where the queue already existed, whether or not it was repaired.
        var kind = plan.AddQueue ? InstallKind.New : InstallKind.Update;
        // When the checks fail, the completion step and the Completato stage are both skipped.
        if (!checks.All) return new InstallResult(kind, false, checks);
        await preferences.CompleteForCurrentUserAsync(plan.QueueName, name, secret, token);
        events.Record(Stage.Completato);
        return new InstallResult(kind, true, checks);
    }
}
