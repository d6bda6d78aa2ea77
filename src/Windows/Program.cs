/*
 * Chooses the process role from its arguments: a preference worker, the elevated machine helper,
 * or the window when there are no arguments.
 */
using System.Windows;
using Minetra.Core;
using Minetra.KxSentinel;

namespace Minetra.Windows;

/// <summary>The start: the window, the preference workers and the elevated helper.</summary>
public static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        try
        {
            // Worker modes load the admin configuration with the given driver version; an
            // unsupported version throws, and the process exits with 2.
            if (args is ["--kx-apply" or "--kx-verify" or "--kx-finish", var version])
            {
                var settings = DriverProfiles.Select(AdminConfiguration.Load(), version);
                return args[0] switch
                {
                    "--kx-apply" => PrinterInstallWorker.Run(settings),
                    "--kx-verify" => Kx85Preferences.VerifyWorker(false, settings),
                    _ => Kx85Preferences.VerifyWorker(true, settings)
                };
            }
            if (args is ["--machine", var pipe, var machineVersion])
                return MachineElevation.ServeAsync(pipe, machineVersion).GetAwaiter().GetResult();
        }
        catch (InstallerException)
        {
            return 2;
        }
        // Arguments that match no mode also exit with 2 instead of opening the window.
        if (args.Length != 0) return 2;
        return new Application().Run(new MainWindow());
    }
}
