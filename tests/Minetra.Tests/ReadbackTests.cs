/*
 * Feeds hand-built print tickets and capabilities documents to PersonalReadbackReader. It checks
 * the row the reader derives, the literal code comparison, and which parameter rules it keeps. Xml
 * wraps a body in a root element that declares the psf, psk and kx namespaces. Feature builds one
 * feature option and Init builds one parameter value.
 */
using System.Text;
using System.Xml;
using Minetra.ConfigExtractor;
using Xunit;

namespace Minetra.Tests;

public class ReadbackTests
{
    /// <summary>
    /// string.Format replaces {0} with the root element name.
    /// </summary>
    const string Head = """<psf:{0} xmlns:psf="http://schemas.microsoft.com/windows/2003/08/printing/printschemaframework" xmlns:psk="http://schemas.microsoft.com/windows/2003/08/printing/printschemakeywords" xmlns:kx="http://schemas.kyocera.com/printers/KxDriver/v_1_0_" version="1">""";

    static MemoryStream Xml(string body, string root = "PrintTicket")
        => new(Encoding.UTF8.GetBytes(string.Format(Head, root) + body + "</psf:" + root + ">"));

    static string Feature(string name, string option) => $"""<psf:Feature name="kx:{name}"><psf:Option name="{option}"/></psf:Feature>""";
    static string Init(string name, string value) => $"""<psf:ParameterInit name="kx:{name}"><psf:Value>{value}</psf:Value></psf:ParameterInit>""";

    [Fact]
    public void ReadDecodesAccountingPrivatePrintAndTheCodes()
    {
        var ticket = Feature("JobAccounting", "kx:UseSpecificID") + Feature("JobStorage", "kx:PrivatePrint")
            + Init("JobAccountID", "0420") + Init("JobStorageAccessCode", "0420") + Init("JobStorageUseAccessCode", "On");
        var row = PersonalReadbackReader.Read(Xml(ticket), "Local");
        Assert.Equal(("UseSpecificID", "PrivatePrint", "Presente non vuoto", "On", true, true),
            (row.AccountingMode, row.StorageMode, row.AccountValueState, row.UseAccessCodeState, row.AccountAndPrivateCodeEqual, row.BothCodesAsciiDigits));
        var none = PersonalReadbackReader.Read(Xml(Feature("JobStorage", "psk:None") + Init("JobAccountID", "")), "Local");
        // Absent accounting reads as "Non esposto", psk:None storage as "None", and an empty
        // account value as "Presente ma vuoto"; with no private code the equality is null.
        Assert.Equal(("Non esposto", "None", "Presente ma vuoto", null), (none.AccountingMode, none.StorageMode, none.AccountValueState, none.AccountAndPrivateCodeEqual));
    }

    [Fact]
    public void CompareRequestedCodeNeedsBothLiteralValues()
    {
        var ticket = Init("JobAccountID", "0420") + Init("JobStorageAccessCode", "0421");
        var result = PersonalReadbackReader.CompareRequestedCode(Xml(ticket), "Local", "0420");
        // The account matches but the private code differs by one digit, so the combined match is
        // false.
        Assert.Equal((true, false, false), (result.AccountMatchesRequested, result.PrivateMatchesRequested, result.BothLiteralValuesMatch));
        // A requested code containing a non-digit is rejected as an invalid argument.
        Assert.Throws<ArgumentException>(() => PersonalReadbackReader.CompareRequestedCode(Xml(ticket), "Local", "04a0"));
    }

    [Fact]
    public void AmbiguousParametersAndWrongRootsAreNotTrusted()
    {
        var twice = Init("JobAccountID", "1") + Init("JobAccountID", "1") + Init("JobStorageAccessCode", "1");
        var row = PersonalReadbackReader.Read(Xml(twice), "Local");
        // A repeated parameter reads as "Ambiguo" and is left out of the equality check.
        Assert.Equal(("Ambiguo", null), (row.AccountValueState, row.AccountAndPrivateCodeEqual));
        // Read demands a PrintTicket root and ReadRules a PrintCapabilities root; any other root
        // throws.
        Assert.Throws<XmlException>(() => PersonalReadbackReader.Read(Xml("", "PrintCapabilities"), "Local"));
        Assert.Throws<XmlException>(() => PersonalReadbackReader.ReadRules(Xml("")));
    }

    [Fact]
    public void ReadRulesKeepsOnlyBoundedLengthsAndKnownTypes()
    {
        var definition = """<psf:ParameterDef name="kx:JobAccountID"><psf:Property name="psf:MaxLength"><psf:Value>8</psf:Value></psf:Property><psf:Property name="psf:MinLength"><psf:Value>99999</psf:Value></psf:Property><psf:Property name="psk:DataType"><psf:Value>xsd:string</psf:Value></psf:Property><psf:Property name="psf:DataType"><psf:Value>xsd:date</psf:Value></psf:Property></psf:ParameterDef>""";
        // Only MaxLength 8 and the psk:DataType xsd:string are kept; the 99999 MinLength and the
        // psf:DataType xsd:date are dropped.
        Assert.Equal([new ParameterRule("JobAccountID", "MaxLength", "8"), new ParameterRule("JobAccountID", "DataType", "xsd:string")],
            PersonalReadbackReader.ReadRules(Xml(definition, "PrintCapabilities")));
    }
}
