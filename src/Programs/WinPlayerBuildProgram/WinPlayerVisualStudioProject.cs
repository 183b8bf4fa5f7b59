/*
 * Produces the text of a Visual Studio solution for the generated Windows player projects. The
 * first project, named for the product, gets a dependency on every other project, and each project
 * is mapped for every build type on both x86 and x64. IL2CPP adds a third project and a
 * MasterWithLTCG build type, while the server flag only renames the main project's configurations.
 */
using System.Collections.Generic;
using System.Linq;

namespace WinPlayerBuildProgram
{
    public static class WinPlayerVisualStudioProject
    {
        const string k_CppProjectTypeGuid = "{8BC9CEB8-8B4A-11D0-8D11-00A0C91BC942}";

        public static string GetSolutionFileContents(string productName, bool useIl2Cpp, bool serverPlayer)
        {
            // Fixed GUIDs give the same text for the same inputs; the product entry must stay
            // first, as mainProject is taken from index 0.
            var projects = new List<(string Name, string Guid)>
            {
                (productName, "{CB1F6F07-2D6E-4A6B-9B3C-4E0A1B6E1D01}"),
                ("UnityPlayerStub", "{CB1F6F07-2D6E-4A6B-9B3C-4E0A1B6E1D02}"),
            };
            if (useIl2Cpp)
                projects.Add(("Il2CppOutputProject", "{CB1F6F07-2D6E-4A6B-9B3C-4E0A1B6E1D03}"));

            var configurations = useIl2Cpp ? new[] {"Debug", "Release", "Master", "MasterWithLTCG"} : new[] {"Debug", "Release", "Master"};
            var platforms = new[] {(Solution: "x86", Project: "Win32"), (Solution: "x64", Project: "x64")};
            // Every build type is crossed with both platforms: 3 build types give 6 pairs, and the
            // 4 with IL2CPP give 8.
            var solutionConfigurations = configurations.SelectMany(c => platforms.Select(p => (Configuration: c, Platform: p))).ToArray();
            var mainProject = projects[0];

            var lines = new List<string> {"Microsoft Visual Studio Solution File, Format Version 12.00", "# Visual Studio 14"};
            foreach (var project in projects)
            {
                lines.Add($"Project(\"{k_CppProjectTypeGuid}\") = \"{project.Name}\", \"{project.Name}\\{project.Name}.vcxproj\", \"{project.Guid}\"");
                // Tuple == compares both name and GUID; as the GUIDs all differ, only the first
                // entry gets a section listing the others as dependencies.
                if (project == mainProject)
                {
                    lines.Add("\tProjectSection(ProjectDependencies) = postProject");
                    lines.AddRange(projects.Skip(1).Select(p => $"\t\t{p.Guid} = {p.Guid}"));
                    lines.Add("\tEndProjectSection");
                }
                lines.Add("EndProject");
            }

            lines.Add("Global");
            lines.Add("\tGlobalSection(SolutionConfigurationPlatforms) = preSolution");
            lines.AddRange(solutionConfigurations.Select(s => $"\t\t{s.Configuration}|{s.Platform.Solution} = {s.Configuration}|{s.Platform.Solution}"));
            lines.Add("\tEndGlobalSection");
            lines.Add("\tGlobalSection(ProjectConfigurationPlatforms) = postSolution");
            // This makes one line per project, solution configuration and step: with IL2CPP that
            // is 3 × 8 × 2 = 48 lines, and with serverPlayer the main project's Debug|x86 maps to
            // DebugServer|Win32.
            lines.AddRange(from project in projects
                from solutionConfiguration in solutionConfigurations
                from step in new[] {"ActiveCfg", "Build.0"}
                let projectConfiguration = serverPlayer && project == mainProject ? $"{solutionConfiguration.Configuration}Server" : solutionConfiguration.Configuration
                select $"\t\t{project.Guid}.{solutionConfiguration.Configuration}|{solutionConfiguration.Platform.Solution}.{step} = {projectConfiguration}|{solutionConfiguration.Platform.Project}");
            lines.Add("\tEndGlobalSection");
            lines.Add("EndGlobal");
            return string.Join("\r\n", lines) + "\r\n";
        }
    }
}
