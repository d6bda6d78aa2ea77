/*
 * Reports driver file cleanup: whether complete, files remaining, restart needed.
 */
namespace Minetra.Windows;

internal sealed record DriverFileRemovalResult(bool Complete, int Remaining, bool RestartRequired);
