/*
 * Records the outcome of each step of a printer removal and derives two completion flags from
 * them.
 */
namespace Minetra.Windows;

public sealed record RemovalResult
    (bool QueueRemoved,
     bool DriverRemoved,
     bool DriverRetained,
     bool RequestedDriverRemoval,
     bool UserPreferencesCleared = false,
     bool QueueAbsent = false,
     bool PackageRemoved = false,
     bool PortRemoved = false,
     bool StorageRemoved = false,
     bool RestartRequired = false,
     bool DriverFilesRemoved = false,
     int DriverFilesRemaining = 0,
     bool SpoolerRestarted = false,
     int IsolatedHostsClosed = 0,
     bool PackageRestartRequired = false)
{
    /// <summary>
    /// Machine-wide completion needs the queue gone, the driver, package, port and driver files
    /// removed, and no pending restart; the retained, requested and count fields do not affect it.
    /// </summary>
    public bool GlobalComplete => QueueAbsent && DriverRemoved && PackageRemoved && PortRemoved &&
        DriverFilesRemoved && !RestartRequired;
    /// <summary>
    /// Also requires storage removal and cleared preferences; UserPreferencesCleared defaults to
    /// false, so this stays false until it is set.
    /// </summary>
    public bool Complete => GlobalComplete && StorageRemoved && UserPreferencesCleared;
}
