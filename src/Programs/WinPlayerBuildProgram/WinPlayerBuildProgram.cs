/*
 * Implements the Windows desktop player build. It derives output folders from the build
 * configuration and registers the file copies and generated files that make up the player. The
 * constructor reads the Windows-specific config, aborts if the project overwrite check fails, and
 * makes the build backend compare .exe files by hash. SetupPlayerBuild combines the base setup
 * with app info, resources, the runnable player and an IDE solution. The runnable player is staged
 * only when neither an IDE project nor an install into the builds folder is requested, while the
 * solution is produced only for an IDE project. SetupVariationNativeBinaries is shared by both
 * paths to copy a prebuilt variation's binaries, filtered by file type and settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Bee.Core;
using NiceIO;
using Unity.IL2CPP.Api;
using Unity.IL2CPP.Bee.BuildLogic;
using Unity.IL2CPP.Bee.BuildLogic.WindowsDesktop;
using Bee.Tools;
using PlayerBuildProgramLibrary;
using WinPlayerBuildProgram.Data;
using static PlayerBuildProgramLibrary.FilesHelper;

namespace WinPlayerBuildProgram
{
    public class WinPlayerBuildProgram : PlayerBuildProgramBase
    {
        /// <summary>
        /// Installing into the builds folder takes precedence over IDE generation. An IDE project
        /// puts data under build/bin/&lt;ProductName&gt;_Data. Otherwise the data folder sits
        /// beside the executable: C:/Out/Game.exe gives C:/Out/Game_Data.
        /// </summary>
        protected override NPath PlayerDataDir => PlayerBuildConfig.InstallIntoBuildsFolder ? $"{VariationDir}/DataSource" :
            PlayerBuildConfig.GenerateIdeProject ? $"{IdeProjectRootDirectory}/build/bin/{PlayerBuildConfig.ProductName}_Data" :
            $"{DestinationPath.Parent}/{DestinationPath.FileNameWithoutExtension}_Data";

        protected override NPath PlayerPluginsDir => $"{PlayerDataDir}/Plugins";

        protected override NPath GeneratedCodeLibraryExtension { get; } = ".dll";

        protected override NPath BurstPluginSourcePath => PlayerBuildConfig.StagingArea + "/Data/Plugins";

        /// <summary>
        /// Native libraries go beside the player executable, not inside the data folder.
        /// </summary>
        protected override NPath PlayerLibDir => DestinationPath.Parent;

        protected override NPath BaseLibDir => VariationDir;

        protected override string Il2CppPlatformName => "WindowsDesktop";

        /// <summary>
        /// Valid only when an IDE project is generated and throws otherwise. Callers must check
        /// GenerateIdeProject first, as PlayerDataDir and SetupVisualStudioProject do.
        /// </summary>
        private NPath IdeProjectRootDirectory
        {
            get
            {
                if (!PlayerBuildConfig.GenerateIdeProject)
                    throw new InvalidOperationException("Not generating an IDE project");

                return DestinationPath.Parent;
            }
        }

        protected override PlatformBuildLogic MakePlatformBuildLogic(EnvironmentData data) => new WindowsDesktopBuildLogic(data);

        private WinPlayerBuildConfig WinPlayerBuildConfig { get; }
        private NPath VariationDir => WinPlayerBuildConfig.VariationFolder;

        public WinPlayerBuildProgram(string[] args) : base(args)
        {
            // VariationDir and the pdb and server flags all come from this config.
            WinPlayerBuildConfig = m_Context.InputData.Get<WinPlayerBuildConfig>();
            try
            {
                // The message is printed with an error prefix and the exception is rethrown, so
                // construction still stops.
                WinPlayerPrerequisiteChecks.CheckSafeProjectOverwrite(PlayerBuildConfig);
            }
            catch (Exception e)
            {
                Console.WriteLine("error:  " + e.Message);
                throw;
            }

            // Up-to-date checks on .exe files compare content rather than modification time.
            m_Context.Backend.AddExtensionToBeScannedByHashInsteadOfTimeStamp(new []{".exe"});
        }

        public override IEnumerable<NPath> SetupPlayerBuild()
        {
            var setup = new List<NPath>();
            setup.Add(base.SetupPlayerBuild());
            setup.Add(SetupAppInfo());
            setup.Add(SetupResources());
            setup.Add(SetupPlayer());
            setup.Add(SetupVisualStudioProject());
            return setup;
        }

        IEnumerable<NPath> SetupResources()
        {
            // Copies the variation's prebuilt Data/Resources into the player data folder.
            return FilesHelper.SetupCopyOfExistingFilesInDirectory($"{PlayerDataDir}/Resources", $"{VariationDir}/Data/Resources");
        }

        /// <summary>
        /// Is used to build the fully-fledged player that can be played. The user cannot change it.
        /// </summary>
        IEnumerable<NPath> SetupPlayer()
        {
            // IDE projects and builds-folder installs place binaries elsewhere, so the runnable
            // player is skipped entirely.
            if (PlayerBuildConfig.GenerateIdeProject || PlayerBuildConfig.InstallIntoBuildsFolder)
                return Array.Empty<NPath>();

            var files = new List<NPath>();
            // The staged WindowsPlayer.exe is copied to the destination path, which names the
            // final executable.
            files.Add(SetupCopyFile(DestinationPath, $"{PlayerBuildConfig.StagingArea}/WindowsPlayer.exe"));
            files.Add(SetupVariationNativeBinaries(PlayerLibDir, VariationDir));

            if (PlayerBuildConfig.UseCoreCLR)
            {
                // Runtime files come from the shared folder for the configured architecture, such
                // as <shared>/x64/CoreCLR, and go into a CoreCLR folder beside the executable.
                files.Add(FilesHelper.SetupCopyOfExistingFilesInDirectory(PlayerLibDir.Combine("CoreCLR"), CoreCLRSharedFolder.Combine($"{PlayerBuildConfig.Architecture}/CoreCLR")));
            }

            if (PlayerBuildConfig.UseIl2Cpp)
            {
                // The GameAssembly symbols always go to the backup directory. They also go beside
                // the player when pdb copying is enabled.
                files.Add(SetupCopyFileTo(PlayerBackupDir, $"{Il2CppOutput}/build/GameAssembly.pdb"));
                if (WinPlayerBuildConfig.CopyPdbFiles)
                    files.Add(SetupCopyFileTo(PlayerLibDir, $"{Il2CppOutput}/build/GameAssembly.pdb"));
            }

            return files;
        }

        IEnumerable<NPath> SetupVisualStudioProject()
        {
            if (!PlayerBuildConfig.GenerateIdeProject)
                return Array.Empty<NPath>();

            // Each solution output folder maps to a prebuilt variation. Debug and Release both use
            // the development variation, and Master uses the non-development one. For example,
            // IL2CPP with a server player maps x64/Master to win64_server_nondevelopment_il2cpp.
            var variationsDir = $"{PlayerBuildConfig.PlayerPackage}/Variations";
            var backend = PlayerBuildConfig.UseIl2Cpp ? "il2cpp" : "mono";
            var player = WinPlayerBuildConfig.ServerPlayer ? "server" : "player";
            var variationDirectoryMapping = new List<(NPath, NPath)>
            {
                //Debug
                ("x86/Debug", $"{variationsDir}/win32_{player}_development_{backend}"),
                //Release
                ("x86/Release", $"{variationsDir}/win32_{player}_development_{backend}"),
                //Master
                ("x86/Master", $"{variationsDir}/win32_{player}_nondevelopment_{backend}"),
                //Debug
                ("x64/Debug", $"{variationsDir}/win64_{player}_development_{backend}"),
                //Release
                ("x64/Release", $"{variationsDir}/win64_{player}_development_{backend}"),
                //Master
                ("x64/Master", $"{variationsDir}/win64_{player}_nondevelopment_{backend}"),
            };

            // LTCG configurations exist only for IL2CPP and reuse the non-development variations.
            if (PlayerBuildConfig.UseIl2Cpp)
            {
                variationDirectoryMapping.Add(("x86/MasterWithLTCG", $"{variationsDir}/win32_{player}_nondevelopment_{backend}"));
                variationDirectoryMapping.Add(("x64/MasterWithLTCG", $"{variationsDir}/win64_{player}_nondevelopment_{backend}"));
            }

            var sourceFolder = $"{PlayerBuildConfig.PlayerPackage}/Source/WindowsPlayer";

            // Variations whose folders do not exist are skipped, so SetupVariationNativeBinaries
            // never throws for unbuilt variations here.
            var generatedFileCopies = variationDirectoryMapping.Where(e => e.Item2.DirectoryExists())
                .SelectMany(v => SetupVariationNativeBinaries($"{IdeProjectRootDirectory}/build/bin/{v.Item1}", v.Item2));

            var setup = new List<NPath>();
            setup.Add(TextFile.Setup(IdeProjectRootDirectory + $"/{PlayerBuildConfig.ProductName}.sln",
                WinPlayerVisualStudioProject.GetSolutionFileContents(PlayerBuildConfig.ProductName, PlayerBuildConfig.UseIl2Cpp, WinPlayerBuildConfig.ServerPlayer)));

            setup.Add(VisualStudioProjectBuilder.SetupUnityCommonPropsFile(IdeProjectRootDirectory,
                new Dictionary<string, string>()
                {
                    {"ProjectName", PlayerBuildConfig.ProductName},
                    {"ScriptingBackend", PlayerBuildConfig.UseIl2Cpp.ToString()},
                })
            );
            setup.Add(SetupCopyOfExistingFilesInDirectory(IdeProjectRootDirectory + "/UnityPlayerStub",
                $"{sourceFolder}/UnityPlayerStub"));
            // The project file and icon are excluded here and copied separately: the project is
            // renamed after the product, and the icon is taken from the staging area.
            setup.Add(SetupCopyOfExistingFilesInDirectory(IdeProjectRootDirectory + $"/{PlayerBuildConfig.ProductName}",
                $"{sourceFolder}/WindowsPlayer", (file) => file.FileName != "WindowsPlayer.vcxproj" && file.FileName != "WindowsPlayer.ico"));
            setup.Add(SetupCopyFile(IdeProjectRootDirectory + $"/{PlayerBuildConfig.ProductName}/{PlayerBuildConfig.ProductName}.vcxproj",
                $"{sourceFolder}/WindowsPlayer/WindowsPlayer.vcxproj"));
            setup.Add(SetupCopyFile(IdeProjectRootDirectory + $"/{PlayerBuildConfig.ProductName}/WindowsPlayer.ico",
                PlayerBuildConfig.StagingArea + "/WindowsPlayer.ico"));

            setup.Add(generatedFileCopies);
            if (PlayerBuildConfig.UseIl2Cpp)
            {
                // Only the generated sources are used from the IL2CPP setup; its extra compiler
                // arguments are reused in the project file below.
                var il2CppOutputfiles = SetupIl2CppIdeCommandLine(out var extraIl2CppCompilerArguments).GeneratedCode.Sources.ForAny();
                var il2CppProjectDir = $"{IdeProjectRootDirectory}/Il2CppOutputProject";

                var il2CppAdditionFiles = SetupCopyIl2CppContentsForIDEProject(il2CppProjectDir + "/", "build", "external", "libil2cpp", "libmono");

                // Rebases a generated file from <Il2CppOutput>/cpp into the project's Source
                // folder. For example, cpp/Foo.cpp becomes Il2CppOutputProject/Source/Foo.cpp.
                var mapPathToProject = new Func<NPath, NPath>(p => $"{il2CppProjectDir}/Source/{p.RelativeTo($"{Il2CppOutput}/cpp")}");
                var copiedIl2CppOutputFiles = il2CppOutputfiles.Select(p => CopyTool.Instance().Setup(mapPathToProject(p), p)).ToArray();
                var il2CppDataFiles = SetupCopyOfGeneratedFilesInDirectory($"{PlayerDataDir}/{PlayerIl2CppDataDir}", $"{Il2CppOutput}/data")
                    .ToArray();
                setup.Add(il2CppDataFiles);

                var alsoCopyNativeFiles = new List<NPath>();
                alsoCopyNativeFiles.Add(copiedIl2CppOutputFiles);
                // Of the copied IL2CPP contents, only .cpp, .c and .h files become project items.
                // The rest are still registered as copies below but are not listed in the project.
                alsoCopyNativeFiles.Add(il2CppAdditionFiles.Where(file => new[] {"cpp", "c", "h"}.Contains(file.Extension)));

                NPath vcxprojFile = $"{IdeProjectRootDirectory}/Il2CppOutputProject/Il2CppOutputProject.vcxproj";
                var nativeProjectFiles = VisualStudioProjectBuilder.MakeProjectItems(alsoCopyNativeFiles, vcxprojFile.Parent, ignoreExtraCompileItems: true);

                setup.Add(il2CppAdditionFiles);
                setup.Add(copiedIl2CppOutputFiles);
                setup.Add(SetupCopyFileTo(il2CppProjectDir + "/IL2CPP", EditorConfig.Il2CppDir + "/il2cpp_root"));
                setup.Add(SetupCopyOfGeneratedFilesInDirectory($"{IdeProjectRootDirectory}/{PlayerBuildConfig.ProductName}/Managed", LinkerOutput));

                setup.Add(VisualStudioProjectBuilder.SetupProjectFiltersFileContents(vcxprojFile, alsoCopyNativeFiles, il2CppProjectDir));
                // The project targets x86 and x64 and outputs into the same build/bin folders the
                // variation binaries were copied to. --dont-deploy-baselib is appended to the
                // extra arguments; the baselib import library is copied by
                // SetupVariationNativeBinaries instead.
                setup.Add(TextFile.Setup(vcxprojFile,
                    VisualStudioProjectBuilder.GetIl2CppProjectFileContent(new[]{Architecture.x86, Architecture.x64},
                        nativeProjectFiles, Il2CppConfig.IDEProjectDefines, extraIl2CppCompilerArguments.Append("--dont-deploy-baselib").ToArray(), @"$(SolutionDir)\build\bin\$(PlatformShortName)\$(Configuration)",
                        "v140")));
            }

            return setup;
        }

        IEnumerable<NPath> SetupVariationNativeBinaries(NPath targetBinDir, NPath sourceVariationDir)
        {
            // Fails instead of producing an incomplete player when the variation has not been
            // built.
            if (!sourceVariationDir.DirectoryExists())
                throw new DirectoryNotFoundException($"Could not find {sourceVariationDir} for building Windows Standalone player. Did you build this variation?");

            // The two vendor plugin binaries are shipped only when this module package is in the
            // project.
            var nvidiaModuleEnabled = EditorConfig.Packages.Any(x => x.Name == "com.unity.modules.nvidia");

            // Files directly in the variation folder pass only if none of the exclusions match.
            // Files under MonoBleedingEdge are kept without those checks. The exclusions are:
            // WindowsPlayer executables (the player exe is copied separately); lib, exp and ilk
            // files; every pdb when pdb copying is off; and the two plugin files when the module
            // is absent. Because && binds tighter than ||, WindowsPlayer pdbs are also dropped,
            // but only in IDE mode. So WindowsPlayer.pdb with pdb copying on is kept for a normal
            // build and dropped for an IDE project.
            var files = new List<NPath>(SetupCopyOfExistingFilesInDirectory(targetBinDir, sourceVariationDir, fileCopyFilterFunc: file =>
                file.Parent == sourceVariationDir &&
                !(
                    (file.HasExtension("exe") && file.FileName.StartsWith("WindowsPlayer")) ||
                    (
                        file.HasExtension("pdb") && file.FileName.StartsWith("WindowsPlayer") &&
                        PlayerBuildConfig.GenerateIdeProject ||
                        file.HasExtension("lib") ||
                        file.HasExtension("exp") ||
                        file.HasExtension("ilk") ||
                        (file.HasExtension("pdb") && !WinPlayerBuildConfig.CopyPdbFiles) ||
                        (!nvidiaModuleEnabled && (file.FileNameWithoutExtension == "NVUnityPlugin" || file.FileNameWithoutExtension == "nvngx_dlss"))
                    )
                ) ||
                file.IsChildOf($"{sourceVariationDir}/MonoBleedingEdge")
            ));

            // Copied explicitly because the filter above drops every .lib file.
            if (PlayerBuildConfig.GenerateIdeProject && PlayerBuildConfig.UseIl2Cpp)
                files.Add(SetupCopyFileTo(targetBinDir, $"{sourceVariationDir}/baselib.dll.lib"));

            return files;
        }
    }
}
