/*
 * Unit tests that fix the Windows-side rules: how an installation journey turns observed stages
 * into step states, when a removal plan has work or needs confirmation, what counts as a finished
 * removal, and which queue comment identifies the current user. Each test builds its values
 * directly and checks only computed properties.
 */
using Minetra.Core;
using Minetra.Windows;
using Xunit;

namespace Minetra.Tests;

public class WindowsRulesTests
{
    [Fact]
    public void JourneyMarksEarlierStepsDoneAndFailsTheCurrentOne()
    {
        var journey = new InstallationJourney();
        journey.Begin(false);
        // Observing the third of five stages marks both earlier steps Completed, leaves this one
        // Active and the later ones Pending.
        journey.Observe(Stage.ConfigurazioneDefault, null);
        Assert.Equal([JourneyStepState.Completed, JourneyStepState.Completed, JourneyStepState.Active, JourneyStepState.Pending, JourneyStepState.Pending],
            journey.Steps.Select(s => s.State));
        // An error code on an observed stage turns that step Failed and gives it the "!" symbol.
        journey.Observe(Stage.Preferenze, ErrorCode.Verification);
        Assert.Equal(JourneyStepState.Failed, journey.Steps[3].State);
        Assert.Equal("!", journey.Steps[3].Symbol);
    }

    [Fact]
    public void VerificationOnlyJourneyCompletesOnlyTheLastStep()
    {
        var journey = new InstallationJourney();
        // Passing true starts at VerificaFinale, so the four earlier steps stay NotRun and
        // reaching Complete finishes only the last one.
        journey.Begin(true);
        Assert.Equal(Stage.VerificaFinale, journey.CurrentStage);
        journey.Observe(Stage.Complete, null);
        Assert.Equal([JourneyStepState.NotRun, JourneyStepState.NotRun, JourneyStepState.NotRun, JourneyStepState.NotRun, JourneyStepState.Completed],
            journey.Steps.Select(s => s.State));
    }

    /// <summary>
    /// Varies only the queue, driver presence (two flags), proceed flag and blocking code; every
    /// other plan field stays fixed.
    /// </summary>
    static RemovalPlan Plan(bool driverPresent = false, string? queue = null, bool canProceed = true, ErrorCode? blocked = null)
        => new(queue, false, 0, false, "Kyocera TASKalfa 3554ci KX", null, driverPresent, driverPresent, [], canProceed, blocked, "F");

    [Fact]
    public void RemovalPlanAsksConfirmationOnlyForDriversAndSaysWhyItIsBlocked()
    {
        Assert.False(Plan().HasWork);
        Assert.True(Plan(queue: "MINETRA").HasWork);
        // A leftover queue alone is work but needs no confirmation, unlike a driver or a driver
        // package.
        Assert.False(Plan(queue: "MINETRA").RequiresConfirmation);
        Assert.True(Plan(driverPresent: true).RequiresConfirmation);
        Assert.True((Plan() with { Packages = [new RemovalPackage("oem7.inf", "00")] }).RequiresConfirmation);
        // A blocked plan's description ends with the user message for its blocking code.
        Assert.EndsWith(Messages.For(ErrorCode.ComponentNotAllowed), Plan(canProceed: false, blocked: ErrorCode.ComponentNotAllowed).Description);
    }

    [Fact]
    public void RemovalIsCompleteOnlyWhenEverythingIsGoneAndNoRestartIsPending()
    {
        var gone = new RemovalResult(true, true, false, true, UserPreferencesCleared: true, QueueAbsent: true, PackageRemoved: true,
            PortRemoved: true, StorageRemoved: true, DriverFilesRemoved: true);
        Assert.True(gone.Complete);
        // GlobalComplete is false while a restart is pending but ignores leftover storage, which
        // Complete does not.
        Assert.False((gone with { RestartRequired = true }).GlobalComplete);
        Assert.True((gone with { StorageRemoved = false }).GlobalComplete);
        Assert.False((gone with { StorageRemoved = false }).Complete);
        Assert.False((gone with { UserPreferencesCleared = false }).Complete);
    }

    [Fact]
    public void QueueIdentityIsTheUsersMarkerPendingOrTheAuthorCommentWithTheStoredOwner()
    {
        var marker = Kx85Preferences.UserMarker("S-1-5-21-1-2-3-1001");
        Assert.NotEqual(marker, Kx85Preferences.UserMarker("S-1-5-21-1-2-3-1002"));
        Assert.True(Kx85Preferences.RecognizedIdentity(marker, null, marker));
        // A marker is per user SID, and a " pending" suffix still matches; the author comment
        // matches only when the stored owner equals the marker.
        Assert.True(Kx85Preferences.RecognizedIdentity(marker + " pending", null, marker));
        Assert.True(Kx85Preferences.RecognizedIdentity(Kx85Preferences.AuthorComment, marker, marker));
        Assert.False(Kx85Preferences.RecognizedIdentity(Kx85Preferences.AuthorComment, null, marker));
        Assert.False(Kx85Preferences.RecognizedIdentity(Kx85Preferences.UserMarker("S-1-5-21-1-2-3-1002"), null, marker));
    }
}
