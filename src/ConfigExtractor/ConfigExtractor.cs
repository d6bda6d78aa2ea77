/*
 * Parses print-ticket and print-capabilities XML streams into small records that report whether
 * accounting and job-storage settings are exposed and in what form, without returning the account
 * or access-code values. Read and CompareRequestedCode each load a PrintTicket and check its root.
 * They then look up JobAccountID and JobStorageAccessCode through Parameter, which turns each into
 * a state label plus its raw text, and they compare only non-empty values. ReadRules instead loads
 * a PrintCapabilities document and collects length and type properties for three named parameters.
 * Each call loads its own document from the stream it is given, so no state is shared between
 * calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;

namespace Minetra.ConfigExtractor;

public sealed record PersonalReadback(
    string Scope,
    string AccountingMode,
    string StorageMode,
    string AccountValueState,
    string PrivateCodeValueState,
    string UseAccessCodeState,
    bool? AccountAndPrivateCodeEqual,
    bool? BothCodesAsciiDigits,
    string UserNameMapping);

public sealed record ParameterRule(string Parameter, string Property, string Value);

public sealed record RequestedCodeReadback(
    string Scope,
    string AccountValueState,
    bool? AccountMatchesRequested,
    string PrivateCodeValueState,
    bool? PrivateMatchesRequested,
    bool BothLiteralValuesMatch);

public static class PersonalReadbackReader
{
    private const string Framework = "http://schemas.microsoft.com/windows/2003/08/printing/printschemaframework";
    private const string Kx = "http://schemas.kyocera.com/printers/KxDriver/v_1_0_";
    private const string Keywords = "http://schemas.microsoft.com/windows/2003/08/printing/printschemakeywords";

    /// <summary>
    /// DTDs and external resolution are turned off and input is capped at 2097152 characters, so an
    /// oversized or DTD-bearing document throws instead of loading; CloseInput = false leaves the
    /// stream open for the caller.
    /// </summary>
    private static XmlDocument Load(Stream stream)
    {
        var document = new XmlDocument { XmlResolver = null };
        using var reader = XmlReader.Create(stream, new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
            MaxCharactersInDocument = 2097152,
            CloseInput = false
        });
        document.Load(reader);
        return document;
    }

    /// <summary>
    /// Matches a name attribute of the form prefix:local by resolving the prefix against the
    /// element's in-scope namespaces, so name="ns1:JobStorage" matches only when ns1 is bound to
    /// ns. A missing attribute, a missing colon or a leading colon makes the index -1 or 0, and
    /// none of these match.
    /// </summary>
    private static bool Named(XmlElement element, string local, string ns)
    {
        var value = element.GetAttribute("name");
        var index = value.IndexOf(':');
        return index > 0 && value[(index + 1)..] == local && element.GetNamespaceOfPrefix(value[..index]) == ns;
    }

    private static IEnumerable<XmlElement> Nodes(XmlDocument document, string kind) => document.GetElementsByTagName(kind, Framework).OfType<XmlElement>();

    private static XmlElement? Child(XmlElement element, string kind) => element.ChildNodes.OfType<XmlElement>().FirstOrDefault(n => n.LocalName == kind && n.NamespaceURI == Framework);

    /// <summary>
    /// Only ParameterInit elements directly under the root count. No match gives "Non esposto" and
    /// two or more give "Ambiguo". Anything other than exactly one Value child without element
    /// children gives "Valore non semplice". Otherwise the Value text is returned with an empty or
    /// non-empty label; in every other state the text is null.
    /// </summary>
    private static (string State, string? Value) Parameter(XmlDocument doc, string name)
    {
        var values = Nodes(doc, "ParameterInit")
            .Where(n => ReferenceEquals(n.ParentNode, doc.DocumentElement) && Named(n, name, Kx))
            .ToArray();
        if (values.Length == 0) return ("Non esposto", null);
        if (values.Length != 1) return ("Ambiguo", null);
        var value = values[0].ChildNodes.OfType<XmlElement>()
            .Where(n => n.LocalName == "Value" && n.NamespaceURI == Framework)
            .ToArray();
        if (value.Length != 1 || value[0].ChildNodes.OfType<XmlElement>().Any()) return ("Valore non semplice", null);
        var real = value[0].InnerText;
        return (real.Length == 0 ? "Presente ma vuoto" : "Presente non vuoto", real);
    }

    /// <summary>
    /// Reports the single Option of a root-level Feature when its name is one of the allowed values
    /// in the driver namespace. JobStorage alone also accepts None from the keywords namespace.
    /// Zero or several options give "Non decodificato".
    /// </summary>
    private static string Mode(XmlDocument doc, string name, string[] allowed)
    {
        var features = Nodes(doc, "Feature").Where(n => ReferenceEquals(n.ParentNode, doc.DocumentElement) && Named(n, name, Kx)).ToArray();
        if (features.Length == 0) return "Non esposto";
        if (features.Length != 1) return "Ambiguo";
        var options = features[0].ChildNodes.OfType<XmlElement>().Where(n => n.LocalName == "Option" && n.NamespaceURI == Framework).ToArray();
        if (options.Length != 1) return "Non decodificato";
        if (name == "JobStorage" && Named(options[0], "None", Keywords)) return "None";
        return allowed.FirstOrDefault(option => Named(options[0], option, Kx)) ?? "Non decodificato";
    }

    public static PersonalReadback Read(Stream stream, string scope)
    {
        var document = Load(stream);
        // A root other than PrintTicket in the framework namespace throws; the null-conditional
        // also catches a document with no root.
        if (document.DocumentElement?.LocalName != "PrintTicket" || document.DocumentElement.NamespaceURI != Framework)
            throw new XmlException("UnexpectedRoot");
        var account = Parameter(document, "JobAccountID");
        var code = Parameter(document, "JobStorageAccessCode");
        var useCode = Parameter(document, "JobStorageUseAccessCode");
        // Equality and the digit check are computed only when both values are non-empty; otherwise
        // they stay null, so null means not comparable rather than false.
        var bothPresent = account.State == "Presente non vuoto" && code.State == "Presente non vuoto";
        bool? equal = bothPresent ? string.Equals(account.Value, code.Value, StringComparison.Ordinal) : null;
        bool? digits = bothPresent ? AsciiDigits(account.Value!) && AsciiDigits(code.Value!) : null;
        // A recognized use-code value such as "On" is passed through verbatim; anything else,
        // "yes" for example, is replaced by its state label.
        var recognized = useCode.Value is "On" or "Off" or "true" or "false" or "0" or "1";
        var use = recognized ? useCode.Value! : useCode.State;
        return new PersonalReadback(scope,
            Mode(document, "JobAccounting", ["UseSpecificID", "Off", "None", "Prompt", "PromptForAccountID", "PromptForAccountIDAndValidate", "DisplayAccountIDList"]),
            Mode(document, "JobStorage", ["PrivatePrint", "None", "Off", "QuickCopy", "ProofHold", "StoredJob", "JobStorage"]),
            account.State, code.State, use, equal, digits, "Non verificata: distinto da User login e nome lavoro");
    }

    /// <summary>
    /// Accepts 1 to 8 characters, each '0' to '9': "00123" passes, while "123456789" and "12a" do
    /// not.
    /// </summary>
    private static bool AsciiDigits(string value) => value is { Length: >= 1 and <= 8 } && value.All(c => c is >= '0' and <= '9');

    /// <summary>
    /// The requested code must pass the same 1 to 8 digit check before the stream is read. Each
    /// match is null unless its parameter holds a non-empty value, and BothLiteralValuesMatch is
    /// true only when both matches are true.
    /// </summary>
    public static RequestedCodeReadback CompareRequestedCode(Stream stream, string scope, string requestedCode)
    {
        if (string.IsNullOrEmpty(requestedCode) || !AsciiDigits(requestedCode))
            throw new ArgumentException("ExpectedAsciiCodeRequired");
        var document = Load(stream);
        if (document.DocumentElement?.LocalName != "PrintTicket" || document.DocumentElement.NamespaceURI != Framework)
            throw new XmlException("UnexpectedRoot");
        var account = Parameter(document, "JobAccountID");
        var code = Parameter(document, "JobStorageAccessCode");
        bool? accountMatch = account.State == "Presente non vuoto" ? string.Equals(account.Value, requestedCode, StringComparison.Ordinal) : null;
        bool? codeMatch = code.State == "Presente non vuoto" ? string.Equals(code.Value, requestedCode, StringComparison.Ordinal) : null;
        return new RequestedCodeReadback(scope, account.State, accountMatch, code.State, codeMatch,
            accountMatch == true && codeMatch == true);
    }

    /// <summary>
    /// Unlike Parameter, this takes ParameterDef elements from anywhere in the document, so each
    /// matching definition adds its own rules. Rules are ordered by parameter name, then
    /// definition, then property, then expected name.
    /// </summary>
    public static ParameterRule[] ReadRules(Stream stream)
    {
        var document = Load(stream);
        var rules = new List<ParameterRule>();
        if (document.DocumentElement?.LocalName != "PrintCapabilities" || document.DocumentElement.NamespaceURI != Framework)
            throw new XmlException("UnexpectedRoot");
        foreach (var name in new[] { "JobAccountID", "JobStorageAccessCode", "JobStorageUseAccessCode" })
        foreach (var definition in Nodes(document, "ParameterDef").Where(n => Named(n, name, Kx)))
        foreach (var property in definition.ChildNodes.OfType<XmlElement>().Where(n => n.LocalName == "Property" && n.NamespaceURI == Framework))
        foreach (var expected in new[] { "MinLength", "MaxLength", "DataType" })
        {
            // The property name may be in either the framework or the keywords namespace.
            if (!Named(property, expected, Framework) && !Named(property, expected, Keywords)) continue;
            var value = Child(property, "Value")?.InnerText;
            // DataType is kept only when it is one of six listed literals, with or without the
            // xsd: prefix. MinLength and MaxLength must parse as plain digits in 0 to 4096, since
            // NumberStyles.None allows no sign or spaces, and they are stored re-formatted, so
            // "0128" becomes "128".
            if (expected == "DataType")
            {
                if (value is { } text && text is "xsd:string" or "xsd:integer" or "xsd:boolean" or "string" or "integer" or "boolean")
                    rules.Add(new ParameterRule(name, expected, text));
            }
            else if (int.TryParse(value, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var number)
                     && number is >= 0 and <= 4096)
                rules.Add(new ParameterRule(name, expected, number.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        }
        return rules.ToArray();
    }
}
