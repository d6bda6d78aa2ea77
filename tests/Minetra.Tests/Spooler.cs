/*
 * Prepares a per-test machine state for the backend in a temporary folder holding spooler.json.
 * The current directory is set to the repository's stubs/windows folder, and the state,
 * ProgramData and SystemRoot variables are pointed into the temporary folder. State reads and
 * writes the JSON file on each access, and DriverPackage adds driver files under the redirected
 * ProgramData. Dispose restores the directory and deletes the folder.
 */
using System.Text.Json.Nodes;

namespace Minetra.Tests;

/// <summary>Points the backend at the print-management stand-in (stubs/windows) with a machine state in a temp folder.</summary>
sealed class Spooler : IDisposable
{
    readonly string previous = Environment.CurrentDirectory;
    public string Folder { get; } = Directory.CreateTempSubdirectory("minetra-").FullName;
    string StateFile => Path.Combine(Folder, "spooler.json");

    public Spooler(string printers = "[]", string ports = "[]", string drivers = "[]", string packages = "[]")
    {
        var root = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(root, ".ci")) && !Directory.Exists(Path.Combine(root, "src"))) root = Path.GetDirectoryName(root.TrimEnd('/'))!;
        Environment.CurrentDirectory = Path.Combine(root, "stubs", "windows");
        Environment.SetEnvironmentVariable("MINETRA_SPOOLER_STATE", StateFile);
        Environment.SetEnvironmentVariable("ProgramData", Path.Combine(Folder, "ProgramData"));
        Environment.SetEnvironmentVariable("SystemRoot", Path.Combine(Folder, "Windows"));
        // Every state starts with a 64-bit Windows OS block and a running spooler; the four arrays
        // are the arguments inserted as raw JSON.
        State = JsonNode.Parse($$"""{"Os":{"Version":"10.0.22631","BuildNumber":"22631","OSArchitecture":"64-bit"},"Spooler":"Running","Printers":{{printers}},"Ports":{{ports}},"Drivers":{{drivers}},"Packages":{{packages}}}""")!.AsObject();
    }

    public JsonObject State
    {
        // Each get parses the file again, so the returned object is a snapshot; edits to it
        // persist only when assigned back through set.
        get => JsonNode.Parse(File.ReadAllText(StateFile))!.AsObject();
        set => File.WriteAllText(StateFile, value.ToJsonString());
    }

    /// <summary>The KX 8.5 driver package in its protected folder, as the installer downloads it.</summary>
    public void DriverPackage()
    {
        // Ensure in BackendTests installs from these files, written under the redirected
        // ProgramData.
        var folder = Directory.CreateDirectory(Path.Combine(Folder, "ProgramData", "BRILETIA-MINETRA", "driver-kx85-cache")).FullName;
        File.WriteAllText(Path.Combine(folder, "OEMSETUP.INF"), "[Version]\nClass=Printer\nDriverVer=05/24/2024,8.5.2405.0\n" +
            "[Kyocera.NTamd64]\n\"Kyocera TASKalfa 3554ci KX\" = KX3554\n[KX3554]\nDriverFile = KXPSDrv.dll\nConfigFile = KXPSUI.dll\n");
        // Each DLL's content is just its own name.
        foreach (var name in new[] { "KXPSDrv.dll", "KXPSUI.dll", "KXPSRes.dll" }) File.WriteAllText(Path.Combine(folder, name), name);
    }

    public void Dispose()
    {
        Environment.CurrentDirectory = previous;
        Directory.Delete(Folder, true);
    }
}
