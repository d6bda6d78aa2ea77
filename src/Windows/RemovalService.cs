/*
 * Previews and performs full removal of the configured printer. PreviewAsync asks the PowerShell
 * backend for a removal plan. RemoveAsync accepts only an approved plan that allows full removal.
 * It passes the plan's fingerprint to the elevated removal and then, once the queue is gone,
 * clears per-user print preferences in the current user's registry hive. The user identity is
 * captured before elevation and checked again afterwards, so preferences are deleted in the hive
 * of the same user who started the removal.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Minetra.Core;

namespace Minetra.Windows;

internal static class RemovalService
{
    internal static Task<RemovalPlan> PreviewAsync(Minetra.Core.PrinterSettings settings, bool forceRemoval = false)
    {
        // Called before every plan request.
        RemovalStorage.Validate();
        return PowerShellBackend.RunAsync<RemovalPlan>(
            new { Operation = "PlanRemoval", Settings = settings, ForceRemoval = forceRemoval },
            CancellationToken.None);
    }

    internal static async Task<RemovalResult> RemoveAsync(Minetra.Core.PrinterSettings settings,
        RemovalPlan approved, bool allowSpoolerRestart = false)
    {
        // Rejects plans that are blocked or only partial; the dialog's button is disabled under
        // the same conditions.
        if (!approved.CanProceed || !approved.FullRemoval)
            throw new InstallerException(ErrorCode.RemovalNotApproved);

        var originalSid = WindowsIdentity.GetCurrent().User!.Value;
        var result = await MachineElevation.RemoveAsync(settings, approved.Fingerprint, true,
            allowSpoolerRestart, approved.ForceRemoval);
        var preferencesCleared = false;
        if (result.QueueAbsent)
        {
            // Per-user preferences must be cleared in the original user's hive.
            if (WindowsIdentity.GetCurrent().User!.Value != originalSid)
                throw new InstallerException(ErrorCode.UserIdentityChanged);

            var state = await new WindowsMachine(settings).InspectAsync(CancellationToken.None);
            // Falls back to the configured printer name when the plan lists no preference queues.
            string[] names = approved.PreferenceQueues ?? [settings.PrinterName];
            // Refuses to touch preferences while any named queue still exists, matched
            // case-insensitively.
            if (state.Queues.Any(q => names.Contains(q.Name, StringComparer.OrdinalIgnoreCase)))
                throw new InstallerException(ErrorCode.VerifyAfterRemove);

            // Starts out true; a surviving value name or a registry access or IO failure sets it
            // back to false.
            preferencesCleared = true;
            try
            {
                foreach (var path in new[] { @"Printers\DevModePerUser", @"Printers\DevModes2" })
                {
                    // A missing key yields null and is skipped; DeleteValue with false ignores
                    // values that are absent.
                    using var key = Registry.CurrentUser.OpenSubKey(path, true);
                    foreach (var name in names)
                        key?.DeleteValue(name, false);
                    // Rechecks the key after deleting, so a value that survived leaves
                    // preferencesCleared false.
                    if (key != null &&
                        key.GetValueNames().Any(n => names.Contains(n, StringComparer.OrdinalIgnoreCase)))
                        preferencesCleared = false;
                }
            }
            catch (UnauthorizedAccessException)
            {
                preferencesCleared = false;
            }
            catch (IOException)
            {
                preferencesCleared = false;
            }
        }
        // If the queue is still present, this stays false, so Complete is false even when every
        // other step succeeded.
        return result with { UserPreferencesCleared = preferencesCleared };
    }
}
