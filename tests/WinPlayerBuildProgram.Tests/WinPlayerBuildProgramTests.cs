/*
 * Runs the Windows player build program end to end on the example input and a temporary output
 * folder, then checks the files written, the printed output and the exit code. Build edits chosen
 * fields of example/inputdata.json, always including DestinationPath, saves the result to a temp
 * file and calls Program.Main with the stub library folder and that file. xUnit makes a new
 * instance for each test, so each test writes into its own output folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using WinPlayerBuildProgram;
using Xunit;

public class WinPlayerBuildProgramTests
{
    /// <summary>
    /// This is already a JSON string literal, quotes included, because Build parses each new value
    /// as raw JSON.
    /// </summary>
    const string k_Il2CppVariation = "\"example/PlayerPackage/Variations/win64_player_nondevelopment_il2cpp\"";
    static readonly string s_Root = FindRoot(AppContext.BaseDirectory);
    /// <summary>
    /// These are the built stub libraries, handed to Program.Main as its first argument, from which
    /// the program loads its editor libraries.
    /// </summary>
    static readonly string s_Stubs = $"{s_Root}/stubs/bin/Debug/net10.0";
    readonly string m_Output = Directory.CreateTempSubdirectory().FullName;

    /// <summary>
    /// Climbs from the test binaries' folder through its parents to the first one that contains a
    /// stubs folder.
    /// </summary>
    static string FindRoot(string dir) => Directory.Exists($"{dir}/stubs") ? dir : FindRoot(Path.GetDirectoryName(dir));

    // Starts the program as the Editor does, on example/inputdata.json with the given fields changed.
    (int ExitCode, string Output) Build(string destination, params (string Field, string Json)[] changes)
    {
        // Makes example/inputdata.json and the relative variation folders resolve against the root
        // found above.
        Environment.CurrentDirectory = s_Root;
        var input = JsonNode.Parse(File.ReadAllText("example/inputdata.json")).AsObject();
        // DestinationPath is applied last, so it overrides any change to it; each field is set in
        // the first top-level section that has it, and First throws if no section does.
        foreach (var (field, json) in changes.Append(("DestinationPath", $"\"{m_Output}/{destination}\"")))
            input.Select(c => c.Value.AsObject()).First(c => c.ContainsKey(field))[field] = JsonNode.Parse(json);
        var inputFile = Path.GetTempFileName();
        File.WriteAllText(inputFile, input.ToJsonString());

        var output = new StringWriter();
        Console.SetOut(output);
        return (Program.Main(new[] {s_Stubs, inputFile}), output.ToString());
    }

    /// <summary>
    /// Gives paths relative to the output folder or one of its subfolders, sorted ordinally so they
    /// can be compared with a fixed, ordered list.
    /// </summary>
    string[] Files(string dir = "") => Directory.GetFiles($"{m_Output}/{dir}", "*", SearchOption.AllDirectories)
        .Select(f => Path.GetRelativePath($"{m_Output}/{dir}", f)).Order(StringComparer.Ordinal).ToArray();

    [Fact]
    public void StartLoadsTheEditorLibrariesFromTheFirstArgumentAndPrintsAnError()
    {
        Assert.False(File.Exists($"{AppContext.BaseDirectory}/EditorBuildLibraries.dll"));
        var output = new StringWriter();
        Console.SetOut(output);
        // A missing input file gives exit code 1, and the printed error names that path.
        Assert.Equal(1, Program.Main(new[] {s_Stubs, $"{m_Output}/missing.json"}));
        Assert.Contains($"{m_Output}/missing.json", output.ToString());
    }

    [Fact]
    public void PlayerBuildLaysOutTheMonoPlayer()
    {
        var (exitCode, output) = Build("Example.exe");
        Assert.Equal(0, exitCode);
        Assert.Contains($"{m_Output}/Example.exe", output);
        Assert.Equal(new[]
        {
            "Example.exe", "Example_Data/Managed/Assembly-CSharp.dll", "Example_Data/Plugins/x86_64/lib_burst_generated.dll",
            "Example_Data/Resources/unity default resources", "Example_Data/app.info", "Example_Data/globalgamemanagers",
            "MonoBleedingEdge/EmbedRuntime/mono-2.0-bdwgc.dll", "UnityPlayer.dll"
        }, Files());
    }

    [Fact]
    public void NativeBinariesKeepPdbsWhenAskedAndNvidiaPluginsWithTheModule()
    {
        // The Packages value replaces the whole array, so the nvidia module is the only package
        // listed.
        Assert.Equal(0, Build("Example.exe", ("CopyPdbFiles", "true"), ("Packages", "[{\"Name\": \"com.unity.modules.nvidia\"}]")).ExitCode);
        // This looks only at top-level entries, files and folders alike, whose names do not start
        // with Example.
        Assert.Equal(new[] {"MonoBleedingEdge", "NVUnityPlugin.dll", "UnityPlayer.dll", "UnityPlayer.pdb", "WindowsPlayer.pdb"},
            Directory.EnumerateFileSystemEntries(m_Output).Select(Path.GetFileName).Where(f => !f.StartsWith("Example")).Order());
    }

    [Fact]
    public void Il2CppAndCoreClrPlayerGetsGameAssemblyItsPdbAndTheRuntime()
    {
        Assert.Equal(0, Build("Example.exe", ("UseIl2Cpp", "true"), ("UseCoreCLR", "true"), ("CopyPdbFiles", "true"),
            ("VariationFolder", k_Il2CppVariation)).ExitCode);
        // Superset only requires these paths to be among the output files; other files may also be
        // present.
        Assert.Superset(new[]
        {
            "CoreCLR/coreclr.dll", "GameAssembly.dll", "GameAssembly.pdb", "Example_BackUpThisFolder_ButDontShipItWithYourGame/GameAssembly.pdb",
            "Example_Data/il2cpp_data/Metadata/global-metadata.dat"
        }.ToHashSet(), Files().ToHashSet());
    }

    [Fact]
    public void InstallIntoBuildsFolderPutsTheDataIntoTheVariationAndNoExe()
    {
        // The variation folder is the output folder itself, so the data lands under DataSource
        // there and nothing is written under out.
        Assert.Equal(0, Build("out/Example.exe", ("InstallIntoBuildsFolder", "true"), ("VariationFolder", $"\"{m_Output}\"")).ExitCode);
        Assert.Equal(new[]
        {
            "DataSource/Managed/Assembly-CSharp.dll", "DataSource/Plugins/x86_64/lib_burst_generated.dll", "DataSource/app.info",
            "DataSource/globalgamemanagers"
        }, Files());
    }

    [Fact]
    public void VisualStudioSolutionLaysOutTheProjectsForMonoAndIl2Cpp()
    {
        Assert.Equal(0, Build("mono/Example.exe", ("GenerateIdeProject", "true")).ExitCode);
        Assert.Superset(new[]
        {
            "Example.sln", "Example/Example.vcxproj", "Example/WindowsPlayer.ico", "UnityCommon.props", "UnityPlayerStub/UnityPlayerStub.vcxproj",
            "build/bin/Example_Data/Resources/unity default resources", "build/bin/x64/Master/UnityPlayer.dll"
        }.ToHashSet(), Files("mono").ToHashSet());
        Assert.DoesNotContain("Il2CppOutputProject", File.ReadAllText($"{m_Output}/mono/Example.sln"));

        Assert.Equal(0, Build("il2cpp/Example.exe", ("GenerateIdeProject", "true"), ("UseIl2Cpp", "true"),
            ("VariationFolder", k_Il2CppVariation)).ExitCode);
        Assert.Superset(new[]
        {
            "Example/Managed/Assembly-CSharp.dll", "Il2CppOutputProject/IL2CPP/il2cpp_root", "Il2CppOutputProject/IL2CPP/libil2cpp/il2cpp-api.h",
            "Il2CppOutputProject/Source/Assembly-CSharp.cpp", "Il2CppOutputProject/Il2CppOutputProject.vcxproj.filters",
            "build/bin/Example_Data/il2cpp_data/Metadata/global-metadata.dat", "build/bin/x64/MasterWithLTCG/baselib.dll.lib"
        }.ToHashSet(), Files("il2cpp").ToHashSet());
        var project = File.ReadAllText($"{m_Output}/il2cpp/Il2CppOutputProject/Il2CppOutputProject.vcxproj");
        Assert.Contains("<ClCompile Include=\"Source\\Assembly-CSharp.cpp\" />", project);
        Assert.Contains("--dont-deploy-baselib", project);
    }

    [Fact]
    public void RefusesASolutionOverAPlayerAndAPlayerOverASolution()
    {
        // Building the same kind of output twice into one folder is allowed; only switching
        // between player and solution is refused.
        Assert.Equal(0, Build("player/Example.exe").ExitCode);
        Assert.Equal(0, Build("player/Example.exe").ExitCode);
        var (exitCode, output) = Build("player/Example.exe", ("GenerateIdeProject", "true"));
        Assert.Equal(1, exitCode);
        // The printed message starts with error: and two spaces, then names the executable's
        // parent folder.
        Assert.StartsWith($"error:  {m_Output}/player holds a Windows player built without a Visual Studio solution", output);

        Assert.Equal(0, Build("solution/Example.exe", ("GenerateIdeProject", "true")).ExitCode);
        Assert.Equal(0, Build("solution/Example.exe", ("GenerateIdeProject", "true")).ExitCode);
        (exitCode, output) = Build("solution/Example.exe");
        Assert.Equal(1, exitCode);
        Assert.StartsWith($"error:  {m_Output}/solution holds a generated Visual Studio solution", output);
    }

    [Fact]
    public void AVariationThatWasNotBuiltStopsTheBuild()
    {
        // This variation was not built, so the build stops with exit code 1 and a hint.
        var (exitCode, output) = Build("Example.exe", ("VariationFolder", "\"example/PlayerPackage/Variations/win64_player_development_mono\""));
        Assert.Equal(1, exitCode);
        Assert.Contains("Did you build this variation?", output);
    }

    [Fact]
    public void SolutionMapsIl2CppConfigurationsAndServerPlayersMainProject()
    {
        // Calls the generator directly with both IL2CPP and server player on; no files are
        // written.
        var solution = WinPlayerVisualStudioProject.GetSolutionFileContents("Game", true, true);
        Assert.StartsWith("Microsoft Visual Studio Solution File, Format Version 12.00\r\n", solution);
        Assert.Contains("\"Il2CppOutputProject\\Il2CppOutputProject.vcxproj\"", solution);
        Assert.Contains("\t\tMasterWithLTCG|x86 = MasterWithLTCG|x86\r\n", solution);
        // With serverPlayer, the main project's solution configuration maps to its Server variant
        // under the project platform name Win32.
        Assert.Contains(".MasterWithLTCG|x86.ActiveCfg = MasterWithLTCGServer|Win32\r\n", solution);
        Assert.Contains(".Debug|x64.Build.0 = Debug|x64\r\n", solution);
        // 16 is the main project's 4 build types × 2 platforms × 2 steps; the other projects keep
        // plain configuration names.
        Assert.Equal(16, solution.Split("Server|").Length - 1);
    }
}
