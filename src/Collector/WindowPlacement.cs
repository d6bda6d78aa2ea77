/*
 * Sizes a WPF window to the requested dimensions, shrunk to fit the primary work area, centres it
 * there and can block maximising. Attach applies this at once and again when the native window is
 * created.
 */
using System.Windows;

namespace Minetra.Collector;

/// <summary>Fits a window into the screen's work area, keeps its minimum size and centres it.</summary>
internal sealed class WindowPlacement
{
    private readonly Window window;
    private readonly double width, height, minHeight, minWidth;
    private readonly bool allowMaximize;

    internal WindowPlacement(Window window, double width, double height, double minHeight, double minWidth, bool allowMaximize)
    {
        this.window = window;
        this.width = width;
        this.height = height;
        this.minHeight = minHeight;
        this.minWidth = minWidth;
        this.allowMaximize = allowMaximize;
    }

    internal void Attach()
    {
        Fit();
        window.SourceInitialized += (_, _) => Fit();
        window.StateChanged += (_, _) =>
        {
            // When maximising is not allowed, a maximise is reverted at once by setting the state
            // back to Normal.
            if (!allowMaximize && window.WindowState == WindowState.Maximized)
                window.WindowState = WindowState.Normal;
        };
    }

    private void Fit()
    {
        var area = SystemParameters.WorkArea;
        // Minimums are capped to the work area first, so Math.Clamp never gets a minimum above its
        // maximum. For example, width 1200, minimum 800 and an area 1000 wide give width 1000 and
        // Left equal to area.Left.
        window.MinWidth = Math.Min(minWidth, area.Width);
        window.MinHeight = Math.Min(minHeight, area.Height);
        window.Width = Math.Clamp(width, window.MinWidth, area.Width);
        window.Height = Math.Clamp(height, window.MinHeight, area.Height);
        window.WindowStartupLocation = WindowStartupLocation.Manual;
        window.Left = area.Left + (area.Width - window.Width) / 2;
        window.Top = area.Top + (area.Height - window.Height) / 2;
    }
}
