/*
 * Holds the single printer configuration, parses it from JSON under strict rules and fingerprints
 * it; it also checks driver versions and the user's name and account input. Parse accepts exactly
 * the nine expected properties, checks each value's type and range, then cross-checks the driver
 * version, the host and the names.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Minetra.Core;

/// <summary>The one printer this installer configures, as the protected settings file describes it.</summary>
public sealed record PrinterSettings(
    string PrinterName,
    string DriverName,
    string DriverVersion,
    string IpAddress,
    string PortName,
    int PortNumber,
    string SnmpCommunity,
    int SnmpIndex,
    int MaximumProbeTimeoutSeconds)
{
    /// <summary>SHA-256 of every setting, so the elevated helper acts only on the same configuration.</summary>
    public string PlanFingerprint => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("\n",
        PrinterName, DriverName, DriverVersion, IpAddress, PortName, PortNumber, SnmpCommunity, SnmpIndex,
        MaximumProbeTimeoutSeconds))));

    /// <summary>
    /// Built-in configuration; its DriverVersion equals the Kx85 profile.
    /// </summary>
    public static PrinterSettings Default() => new(
        "MINETRA Kyocera TASKalfa 3554ci", "Kyocera TASKalfa 3554ci KX", "8.5.2405.0",
        "192.168.1.50", "IP_192.168.1.50", 9100, "public", 1, 5);

    public static PrinterSettings Parse(string json)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object) throw new InstallerException(ErrorCode.Format);
            var fields = root.EnumerateObject().ToArray();
            string[] names = ["PrinterName", "DriverName", "DriverVersion", "IpAddress", "PortName", "PortNumber",
                "SnmpCommunity", "SnmpIndex", "MaximumProbeTimeoutSeconds"];
            // Exactly nine distinct known names are required. JsonDocument keeps duplicate names,
            // so PrinterName given twice plus seven others makes nine fields but only eight
            // distinct names, and is rejected.
            if (fields.Length != names.Length || fields.Select(f => f.Name).Distinct(StringComparer.Ordinal).Count() != names.Length
                || fields.Any(f => !names.Contains(f.Name, StringComparer.Ordinal)))
                throw new InstallerException(ErrorCode.Format);
            // Rejects empty text, text over the limit, surrounding whitespace and any control
            // character, rather than trimming.
            string Text(string name, int maximum)
            {
                var value = root.GetProperty(name);
                if (value.ValueKind != JsonValueKind.String) throw new InstallerException(ErrorCode.Format);
                var text = value.GetString()!;
                if (text.Length is 0 || text.Length > maximum || text.Trim() != text || text.Any(char.IsControl))
                    throw new InstallerException(ErrorCode.Format);
                return text;
            }
            int Number(string name, int minimum, int maximum)
            {
                var value = root.GetProperty(name);
                // TryGetInt32 fails for fractions such as 5.5 and for values outside Int32, and
                // both are reported as Format.
                if (value.ValueKind != JsonValueKind.Number || !value.TryGetInt32(out var number) || number < minimum || number > maximum)
                    throw new InstallerException(ErrorCode.Format);
                return number;
            }
            var settings = new PrinterSettings(Text("PrinterName", 200), Text("DriverName", 200), Text("DriverVersion", 32),
                Text("IpAddress", 253), Text("PortName", 64), Number("PortNumber", 1, 65535), Text("SnmpCommunity", 32),
                Number("SnmpIndex", 1, 255), Number("MaximumProbeTimeoutSeconds", 1, 60));
            // CheckHostName also accepts DNS names, so IpAddress may hold a host name; path and
            // list separators are barred from the port and printer names.
            if (!DriverProfiles.Supported(settings.DriverVersion) || Uri.CheckHostName(settings.IpAddress) == UriHostNameType.Unknown
                || settings.PortName.IndexOfAny(['\\', '/', ',']) >= 0 || settings.PrinterName.IndexOfAny(['\\', '/', ',']) >= 0)
                throw new InstallerException(ErrorCode.Format);
            return settings;
        }
        catch (JsonException)
        {
            throw new InstallerException(ErrorCode.Format);
        }
    }
}

/// <summary>The two supported versions of the KX driver.</summary>
public static class DriverProfiles
{
    /// <summary>
    /// Component returns the same file name for both versions.
    /// </summary>
    public const string Kx85 = "8.5.2405.0", Kx87 = "8.7.0917.0";

    /// <summary>
    /// The match is exact and case-sensitive; null is unsupported.
    /// </summary>
    public static bool Supported(string? version) => version is Kx85 or Kx87;

    /// <summary>File name of the driver's main component, compared with the queue's driver path.</summary>
    public static string Component(string version) => Supported(version)
        ? "KXPSDrv.dll"
        : throw new InstallerException(ErrorCode.Driver);

    /// <summary>
    /// Returns a copy with only DriverVersion replaced.
    /// </summary>
    public static PrinterSettings Select(PrinterSettings settings, string version) => Supported(version)
        ? settings with { DriverVersion = version }
        : throw new InstallerException(ErrorCode.Driver);
}

public static class InputRules
{
    public const int MaximumNameLength = 32;

    public static string Name(string? name)
    {
        // The name is trimmed before the length check, so a whitespace-only name is rejected, and
        // a 34-character input with one space at each end is accepted as 32 characters.
        var trimmed = (name ?? "").Trim();
        if (trimmed.Length is 0 or > MaximumNameLength || trimmed.Any(char.IsControl))
            throw new InstallerException(ErrorCode.Input);
        return trimmed;
    }

    /// <summary>From 1 to 4 ASCII digits, as the window's help text and paste rule say.</summary>
    public static void Account(ReadOnlySpan<char> account)
    {
        // The character range check rejects non-ASCII digits and signs; for example, "0042"
        // passes, while "12345" and "" throw.
        if (account.Length is < 1 or > 4) throw new InstallerException(ErrorCode.Input);
        foreach (var c in account)
            if (c is < '0' or > '9') throw new InstallerException(ErrorCode.Input);
    }
}
