/*
 * Reports whether a queue's global or per-user DEVMODE selects monochrome, and returns null when
 * the DEVMODE cannot be read or is too short.
 */
using System;
using System.IO;
using Minetra.KxSentinel;

namespace Minetra.Windows;

internal static class NativeColor
{
    private const int FieldsOffset = 72;
    private const int ColorOffset = 92;
    private const uint DmColor = 0x800;
    private const short Monochrome = 1;

    /// <summary>Level 8 is the queue's global DEVMODE, level 9 the current user's one.</summary>
    internal static bool? Read(string queue, uint level)
    {
        if (level is not (8 or 9)) throw new ArgumentOutOfRangeException(nameof(level));
        byte[]? devMode = null;
        try
        {
            using var printer = PrinterStore.Open(queue, 8);
            using var buffer = PrinterStore.Get(printer, level);
            devMode = buffer.DevMode();
            // dmSize must reach past the two-byte dmColor at offset 92, so it must be at least 94.
            if (BitConverter.ToUInt16(devMode, 68) < ColorOffset + 2) return null;
            // Without the DM_COLOR bit in dmFields the colour field is unset, and the result
            // counts as not monochrome.
            if ((BitConverter.ToUInt32(devMode, FieldsOffset) & DmColor) == 0) return false;
            return BitConverter.ToInt16(devMode, ColorOffset) == Monochrome;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            // Read failures become null rather than an error.
            return null;
        }
        finally
        {
            if (devMode != null) Array.Clear(devMode);
        }
    }
}
