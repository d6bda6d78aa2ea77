/*
 * Reads the current user's saved print settings for a queue and checks them against the requested
 * name and code. It copies the raw DEVMODE, searches its driver-private bytes and parses the
 * driver's PrintTicket XML, then zeroes the copy.
 */
using System;
using System.IO;
using System.Printing;
using System.Printing.Interop;
using System.Text;
using Minetra.KxSentinel;

namespace Minetra.ConfigExtractor;

/// <summary>
/// A null member means the value could not be determined; if the queue cannot be opened or read,
/// every member is null.
/// </summary>
internal sealed record NativeReadback(
    bool? NameMatchesUtf8,
    bool? AccountingEnabled,
    bool? AccountMatches,
    bool? PasswordPromptDisabled,
    bool? PrivateCodeCandidateMatches);

internal static class Kx85NativeReadback
{
    /// <summary>A saved access code that the driver uses means the job asks for no password.</summary>
    internal static bool? PromptDisabled(string useAccessCodeState) => useAccessCodeState switch
    {
        "On" or "true" or "1" => true,
        "Off" or "false" or "0" => false,
        _ => null
    };

    /// <summary>Reads the current user's DEVMODE (level 9) through the driver's own PrintTicket conversion.</summary>
    internal static NativeReadback Read(string queue, string name, string code)
    {
        byte[] devMode;
        try
        {
            using var printer = PrinterStore.Open(queue, 8);
            using var buffer = PrinterStore.Get(printer, 9);
            devMode = buffer.DevMode();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return new NativeReadback(null, null, null, null, null);
        }
        try
        {
            // dmSize at offset 68 marks where the driver-private bytes begin, and only those bytes
            // are searched for the UTF-8 name; an empty name gives null.
            int size = BitConverter.ToUInt16(devMode, 68);
            var name8 = Encoding.UTF8.GetBytes(name);
            bool? nameMatches = name8.Length == 0 ? null : devMode.AsSpan(size).IndexOf(name8) >= 0;
            using var converter = new PrintTicketConverter(queue, PrintTicketConverter.MaxPrintSchemaVersion);
            using var stream = converter.ConvertDevModeToPrintTicket(devMode, PrintTicketScope.JobScope).GetXmlStream();
            var row = PersonalReadbackReader.Read(stream, "User");
            // Rewound because the first reader consumed the stream.
            stream.Position = 0;
            var requested = PersonalReadbackReader.CompareRequestedCode(stream, "User", code);
            // A null account comparison counts as false here, while the private-code result keeps
            // its null.
            return new NativeReadback(nameMatches, row.AccountingMode == "UseSpecificID",
                requested.AccountMatchesRequested == true, PromptDisabled(row.UseAccessCodeState), requested.PrivateMatchesRequested);
        }
        finally
        {
            Array.Clear(devMode);
        }
    }
}
