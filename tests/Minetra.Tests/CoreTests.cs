using Minetra.Core;
using Xunit;

namespace Minetra.Tests;

public class CoreTests
{
    /// <summary>
    /// The port name has to agree with the IP so that port checks here and the backend tests find
    /// the matching port.
    /// </summary>
    internal static readonly PrinterSettings Settings = PrinterSettings.Default() with { IpAddress = "127.0.0.1", PortName = "IP_127.0.0.1" };
    internal static PrinterPort Port(string host = "127.0.0.1", bool snmp = true) => new("IP_127.0.0.1", host, 9100, 1, snmp, "public", 1);
    /// <summary>
    /// Null arguments become empty arrays; Windows support and x64 are always true, and only the
    /// spooler flag can be turned off.
    /// </summary>
    internal static SystemState State(PrinterQueue[]? queues = null, PrinterPort[]? ports = null, PrinterDriver[]? drivers = null, bool spooler = true)
        => new(true, true, spooler, queues ?? [], ports ?? [], drivers ?? []);
    static readonly PrinterDriver Driver = new("Kyocera TASKalfa 3554ci KX", "8.5.2405.0");
    static readonly PrinterQueue Queue = new("MINETRA Kyocera TASKalfa 3554ci", "Kyocera TASKalfa 3554ci KX", "IP_127.0.0.1", false);

    [Fact]
    public void InputRulesTrimTheNameAndAcceptOneToFourAsciiDigits()
    {
        Assert.Equal("Anna Bianchi", InputRules.Name("  Anna Bianchi "));
        // Rejected names: empty, whitespace only, 33 characters long, and one containing a tab.
        foreach (var bad in new[] { "", "   ", new string('a', 33), "Anna\tB" })
            Assert.Equal(ErrorCode.Input, Assert.Throws<InstallerException>(() => InputRules.Name(bad)).Code);
        InputRules.Account("7");
        InputRules.Account("0123");
        // Arabic-Indic digits are rejected, so an account must use ASCII 0-9, at most four of
        // them.
        foreach (var bad in new[] { "", "12345", "12a4", "١٢٣٤" })
            Assert.Equal(ErrorCode.Input, Assert.Throws<InstallerException>(() => InputRules.Account(bad)).Code);
    }

    [Fact]
    public void SettingsParseStrictlyAndFingerprintFollowsEveryValue()
    {
        const string json = """{"PrinterName":"MINETRA","DriverName":"Kyocera TASKalfa 3554ci KX","DriverVersion":"8.7.0917.0","IpAddress":"127.0.0.1","PortName":"IP_127.0.0.1","PortNumber":9100,"SnmpCommunity":"public","SnmpIndex":1,"MaximumProbeTimeoutSeconds":5}""";
        var parsed = PrinterSettings.Parse(json);
        Assert.Equal(("MINETRA", "8.7.0917.0", 9100), (parsed.PrinterName, parsed.DriverVersion, parsed.PortNumber));
        Assert.NotEqual(parsed.PlanFingerprint, (parsed with { SnmpIndex = 2 }).PlanFingerprint);
        // Each variant breaks one rule: a missing field, an unknown field, a port number given as
        // a string, an unsupported driver version, port 70000, a backslash in the port name, a
        // JSON array and truncated JSON; all must fail as Format.
        foreach (var bad in new[] { json.Replace(",\"SnmpIndex\":1", ""), json.Replace("}", ",\"Extra\":1}"), json.Replace("9100", "\"9100\""),
                     json.Replace("8.7.0917.0", "8.6.0.0"), json.Replace("9100", "70000"), json.Replace("IP_127.0.0.1", "a\\\\b"), "[]", "{" })
            Assert.Equal(ErrorCode.Format, Assert.Throws<InstallerException>(() => PrinterSettings.Parse(bad)).Code);
    }

    [Fact]
    public void DriverProfilesSelectOnlyTheTwoVersions()
    {
        Assert.Equal("8.7.0917.0", DriverProfiles.Select(Settings, "8.7.0917.0").DriverVersion);
        Assert.Equal(ErrorCode.Driver, Assert.Throws<InstallerException>(() => DriverProfiles.Select(Settings, "8.6.0.0")).Code);
    }

    [Fact]
    public void PlannerAddsWhatIsMissingRepairsAndBlocksAnotherDriverVersion()
    {
        // An empty machine plans three additions, while a machine already holding the matching
        // queue, port and driver plans nothing.
        Assert.Equal(new InstallationPlan(Settings.PrinterName, true, true, true, false), Planner.Plan(Settings, State()));
        Assert.Equal(new InstallationPlan(Settings.PrinterName, false, false, false, false), Planner.Plan(Settings, State([Queue], [Port()], [Driver])));
        Assert.True(Planner.Plan(Settings, State([Queue with { Shared = true }], [Port()], [Driver])).RepairQueue);
        Assert.True(Planner.Plan(Settings, State([Queue with { DriverName = "Generic" }], [Port()], [Driver])).RepairQueue);
        // A driver with the same name but another version blocks the plan instead of being
        // replaced.
        Assert.Equal(ErrorCode.DriverVersionConflict, Assert.Throws<InstallerException>(() => Planner.Plan(Settings, State(drivers: [Driver with { Version = "8.7.0917.0" }]))).Code);
        // A port with SNMP off is an error rather than something the planner repairs.
        Assert.Equal(ErrorCode.Port, Assert.Throws<InstallerException>(() => Planner.Plan(Settings, State(ports: [Port(snmp: false)]))).Code);
        Assert.False(Planner.CorrectPort(Settings, Port() with { Protocol = 2 }));
        Assert.False(Planner.IsTarget(Settings, "127.0.0.2"));
    }

    [Fact]
    public void PreflightNeedsTheQueueWithTheDriverAndACorrectPort()
    {
        VerificationPreflight.Validate(Settings, State([Queue], [Port()], [Driver]));
        // A missing queue fails as Verification, a wrong driver version as Driver, and a port
        // aimed at another host as Port.
        Assert.Equal(ErrorCode.Verification, Assert.Throws<InstallerException>(() => VerificationPreflight.Validate(Settings, State(null, [Port()], [Driver]))).Code);
        Assert.Equal(ErrorCode.Driver, Assert.Throws<InstallerException>(() => VerificationPreflight.Validate(Settings, State([Queue], [Port()], [Driver with { Version = "8.7.0917.0" }]))).Code);
        Assert.Equal(ErrorCode.Port, Assert.Throws<InstallerException>(() => VerificationPreflight.Validate(Settings, State([Queue], [Port("10.0.0.9")], [Driver]))).Code);
    }
}
