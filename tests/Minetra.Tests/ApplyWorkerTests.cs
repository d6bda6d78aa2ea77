/*
 * Checks that the ticket PrinterInstallWorker.Delta builds from a name and an access code reads
 * back through PersonalReadbackReader with the expected accounting, private-print and code values.
 * It also checks that XML-special characters in the name are escaped and that the ticket selects
 * monochrome output.
 */
using System.Text;
using Minetra.ConfigExtractor;
using Minetra.KxSentinel;
using Xunit;

namespace Minetra.Tests;

public class ApplyWorkerTests
{
    [Fact]
    public void DeltaTicketCarriesTheValuesTheReadbackReaderReads()
    {
        var xml = PrinterInstallWorker.Delta("Anna & <Bianchi>", "0123");
        using var stream = new MemoryStream(Encoding.UTF8.GetBytes(xml));
        var row = PersonalReadbackReader.Read(stream, "Local");
        Assert.Equal(("UseSpecificID", "PrivatePrint", "Presente non vuoto", "Presente non vuoto", "On", true, true),
            (row.AccountingMode, row.StorageMode, row.AccountValueState, row.PrivateCodeValueState, row.UseAccessCodeState,
             row.AccountAndPrivateCodeEqual, row.BothCodesAsciiDigits));
        stream.Position = 0;
        Assert.True(PersonalReadbackReader.CompareRequestedCode(stream, "Local", "0123").BothLiteralValuesMatch);
        stream.Position = 0;
        // Codes compare as literal text, so "123" matches neither value written as "0123".
        var other = PersonalReadbackReader.CompareRequestedCode(stream, "Local", "123");
        Assert.Equal((false, false), (other.AccountMatchesRequested, other.PrivateMatchesRequested));
        Assert.Contains(">Anna &amp; &lt;Bianchi&gt;<", xml);
        Assert.Contains("name=\"psk:PageOutputColor\"><psf:Option name=\"psk:Monochrome\"", xml);
    }
}
