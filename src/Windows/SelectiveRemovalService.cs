/*
 * Removes selected printer queues in three steps: the PowerShell backend lists them and builds a
 * preview plan, then RemoveAsync sends the approved plan's fingerprint and queue ids to
 * MachineElevation and checks the results it gets back.
 */
using Minetra.Core;

namespace Minetra.Windows;

public sealed record SelectiveQueueResult(
    string QueueId, string Name, string Outcome,
    string[] Residuals, string[] Retained, string Details)
{
    /// <summary>
    /// True only for this exact text; any other wording counts as incomplete.
    /// </summary>
    public bool Complete => Outcome == "Rimossa completamente";

    /// <summary>
    /// Each extra section is appended only when non-empty, e.g. one residual gives "Name:
    /// Outcome\nResidui:\n• x".
    /// </summary>
    public string Description =>
        $"{Name}: {Outcome}" +
        (Details.Length > 0 ? "\n" + Details : "") +
        (Residuals.Length > 0 ? "\nResidui:\n• " + string.Join("\n• ", Residuals) : "") +
        (Retained.Length > 0 ? "\nRisorse conservate:\n• " + string.Join("\n• ", Retained) : "");
}

internal static class SelectiveRemovalService
{
    internal static Task<SelectiveQueue[]> InventoryAsync(PrinterSettings settings) =>
        PowerShellBackend.RunAsync<SelectiveQueue[]>(
            new { Operation = "SelectiveInventory", Settings = settings }, CancellationToken.None);

    internal static Task<SelectiveRemovalPlan> PreviewAsync(PrinterSettings settings, string[] queueIds) =>
        PowerShellBackend.RunAsync<SelectiveRemovalPlan>(
            new { Operation = "PlanSelectiveRemoval", Settings = settings, QueueIds = queueIds }, CancellationToken.None);

    internal static async Task<SelectiveQueueResult[]> RemoveAsync(
        PrinterSettings settings, SelectiveRemovalPlan approved)
    {
        SelectiveQueueResult[] completed = await MachineElevation.RemoveSelectedAsync(
            settings, approved.Fingerprint, approved.Queues.Select(q => q.QueueId).ToArray());
        // Both id lists are sorted ordinally, so order is ignored, but a missing, extra or
        // duplicate result raises QueueRemovalIncomplete.
        if (!completed.Select(r => r.QueueId).Order(StringComparer.Ordinal)
            .SequenceEqual(approved.Queues.Select(q => q.QueueId).Order(StringComparer.Ordinal)))
        {
            throw new InstallerException(ErrorCode.QueueRemovalIncomplete);
        }
        return completed;
    }
}
