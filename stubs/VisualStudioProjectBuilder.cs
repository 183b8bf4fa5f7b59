// Stand-in for the Unity Editor's VisualStudioProjectBuilder: the plainest MSBuild XML that holds what it is given.
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Bee.Core;
using NiceIO;
using Unity.IL2CPP.Api;

namespace PlayerBuildProgramLibrary
{
    public static class VisualStudioProjectBuilder
    {
        static readonly XNamespace k_MSBuild = "http://schemas.microsoft.com/developer/msbuild/2003";

        static XElement Element(string name, params object[] content) => new XElement(k_MSBuild + name, content);
        static string Project(params object[] content) => Element("Project", content).ToString();
        static string WindowsPath(NPath path) => path.ToString().Replace('/', '\\');
        static string ItemType(NPath file) => file.Extension == "h" ? "ClInclude" : file.Extension is "c" or "cpp" ? "ClCompile" : "None";
        static XElement Item(NPath file, params object[] content) => Element(ItemType(file), new XAttribute("Include", WindowsPath(file)), content);

        public static NPath SetupUnityCommonPropsFile(NPath directory, Dictionary<string, string> properties) =>
            TextFile.Setup($"{directory}/UnityCommon.props", Project(Element("PropertyGroup", properties.Select(p => Element(p.Key, p.Value)))));

        public static XElement[] MakeProjectItems(IEnumerable<NPath> files, NPath projectDirectory, bool ignoreExtraCompileItems = false) =>
            files.Where(file => !ignoreExtraCompileItems || ItemType(file) != "None").Select(file => Item(file.RelativeTo(projectDirectory))).ToArray();

        public static NPath SetupProjectFiltersFileContents(NPath projectFile, IEnumerable<NPath> files, NPath projectDirectory) =>
            TextFile.Setup($"{projectFile}.filters", Project(Element("ItemGroup",
                files.Select(file => file.RelativeTo(projectDirectory)).Select(file => Item(file, Element("Filter", WindowsPath(file.Parent)))))));

        public static string GetIl2CppProjectFileContent(Architecture[] architectures, XElement[] items, string[] defines, string[] il2CppArguments, string outputDirectory, string toolset) =>
            Project(Element("PropertyGroup",
                    Element("Platforms", string.Join(";", architectures.Select(a => a == Architecture.x86 ? "Win32" : "x64"))),
                    Element("PreprocessorDefinitions", string.Join(";", defines)),
                    Element("Il2CppArguments", string.Join(" ", il2CppArguments)),
                    Element("OutDir", outputDirectory),
                    Element("PlatformToolset", toolset)),
                Element("ItemGroup", items));
    }
}
