// Stand-in for the Unity Editor's PlayerBuildProgramLibrary: lays the files out at once, with no build graph.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Bee.Core;
using Bee.Tools;
using NiceIO;
using Unity.IL2CPP.Bee.BuildLogic;
using static PlayerBuildProgramLibrary.FilesHelper;

namespace PlayerBuildProgramLibrary
{
    public class PlayerBuildConfig
    {
        public string DestinationPath, StagingArea, CompanyName, ProductName, PlayerPackage, Architecture;
        public bool InstallIntoBuildsFolder, GenerateIdeProject, UseIl2Cpp, UseCoreCLR;
    }

    public class EditorConfig
    {
        public string Il2CppDir;
        public Package[] Packages = Array.Empty<Package>();
    }

    public record Package(string Name);

    public class Il2CppConfig
    {
        public string[] IDEProjectDefines = Array.Empty<string>();
    }

    public class InputData
    {
        readonly JsonElement m_Root;

        public InputData(string path) => m_Root = JsonDocument.Parse(File.ReadAllText(path)).RootElement;

        public T Get<T>() where T : new() =>
            m_Root.TryGetProperty(typeof(T).FullName, out var value) ? value.Deserialize<T>(new JsonSerializerOptions { IncludeFields = true }) : new T();
    }

    public class PlayerBuildContext
    {
        public InputData InputData { get; }
        public Backend Backend { get; } = new Backend();

        public PlayerBuildContext(string inputDataPath) => InputData = new InputData(inputDataPath);
    }

    public record GeneratedCode(NPath[] Sources);

    public record Il2CppIdeCommandLine(GeneratedCode GeneratedCode);

    public static class FilesHelper
    {
        public static NPath[] SetupCopyFile(NPath to, NPath from) => new[] { CopyTool.Instance().Setup(to, from) };

        public static NPath[] SetupCopyFileTo(NPath directory, NPath from) => SetupCopyFile($"{directory}/{from.FileName}", from);

        public static NPath[] SetupCopyOfExistingFilesInDirectory(NPath to, NPath from, Func<NPath, bool> fileCopyFilterFunc = null) =>
            FilesBelow(from).Where(file => fileCopyFilterFunc?.Invoke(file) ?? true)
                .SelectMany(file => SetupCopyFile($"{to}/{file.RelativeTo(from)}", file)).ToArray();

        public static NPath[] SetupCopyOfGeneratedFilesInDirectory(NPath to, NPath from) => SetupCopyOfExistingFilesInDirectory(to, from);

        internal static NPath[] FilesBelow(NPath directory) => directory.DirectoryExists()
            ? Directory.GetFiles(directory.ToString(), "*", SearchOption.AllDirectories).Select(file => (NPath) file).ToArray()
            : Array.Empty<NPath>();
    }

    public abstract class PlayerBuildProgramBase : IDisposable
    {
        protected readonly PlayerBuildContext m_Context;

        protected PlayerBuildConfig PlayerBuildConfig { get; }
        protected EditorConfig EditorConfig { get; }
        protected Il2CppConfig Il2CppConfig { get; }

        protected PlayerBuildProgramBase(string[] args)
        {
            m_Context = new PlayerBuildContext(args[1]);
            PlayerBuildConfig = m_Context.InputData.Get<PlayerBuildConfig>();
            EditorConfig = m_Context.InputData.Get<EditorConfig>();
            Il2CppConfig = m_Context.InputData.Get<Il2CppConfig>();
        }

        protected abstract NPath PlayerDataDir { get; }
        protected abstract NPath PlayerPluginsDir { get; }
        protected abstract NPath GeneratedCodeLibraryExtension { get; }
        protected abstract NPath BurstPluginSourcePath { get; }
        protected abstract NPath PlayerLibDir { get; }
        protected abstract NPath BaseLibDir { get; }
        protected abstract string Il2CppPlatformName { get; }
        protected abstract PlatformBuildLogic MakePlatformBuildLogic(EnvironmentData data);

        protected NPath DestinationPath => PlayerBuildConfig.DestinationPath;
        protected NPath Il2CppOutput => $"{PlayerBuildConfig.StagingArea}/il2cppOutput";
        protected NPath LinkerOutput => $"{PlayerBuildConfig.StagingArea}/ManagedStripped";
        protected NPath CoreCLRSharedFolder => $"{PlayerBuildConfig.PlayerPackage}/CoreCLR";
        protected NPath PlayerBackupDir => $"{DestinationPath.Parent}/{PlayerBuildConfig.ProductName}_BackUpThisFolder_ButDontShipItWithYourGame";
        protected string PlayerIl2CppDataDir => "il2cpp_data";

        public virtual IEnumerable<NPath> SetupPlayerBuild()
        {
            NPath stagingData = $"{PlayerBuildConfig.StagingArea}/Data";
            var files = new List<NPath>();
            files.Add(SetupCopyOfExistingFilesInDirectory(PlayerDataDir, stagingData, file => !file.IsChildOf(stagingData.Combine("Plugins"))));
            files.Add(SetupCopyOfExistingFilesInDirectory(PlayerPluginsDir, BurstPluginSourcePath));
            if (PlayerBuildConfig.UseIl2Cpp && !PlayerBuildConfig.GenerateIdeProject)
            {
                files.Add(SetupCopyFileTo(PlayerLibDir, $"{Il2CppOutput}/build/GameAssembly{GeneratedCodeLibraryExtension}"));
                files.Add(SetupCopyOfGeneratedFilesInDirectory($"{PlayerDataDir}/{PlayerIl2CppDataDir}", $"{Il2CppOutput}/data"));
            }

            return files;
        }

        protected NPath SetupAppInfo() => TextFile.Setup($"{PlayerDataDir}/app.info", $"{PlayerBuildConfig.CompanyName}\n{PlayerBuildConfig.ProductName}");

        protected Il2CppIdeCommandLine SetupIl2CppIdeCommandLine(out string[] extraCompilerArguments)
        {
            extraCompilerArguments = Array.Empty<string>();
            return new Il2CppIdeCommandLine(new GeneratedCode(FilesBelow($"{Il2CppOutput}/cpp")));
        }

        protected NPath[] SetupCopyIl2CppContentsForIDEProject(NPath to, params string[] folders) =>
            folders.SelectMany(folder => SetupCopyOfExistingFilesInDirectory($"{to}/IL2CPP/{folder}", $"{EditorConfig.Il2CppDir}/{folder}")).ToArray();

        public void RunBuildProgram()
        {
            foreach (var file in SetupPlayerBuild())
                Console.WriteLine(file);
        }

        public void Dispose()
        {
        }
    }
}
