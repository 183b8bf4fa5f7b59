/*
 * Refuses a build whose target folder already holds the other kind of output, either a player when
 * a solution is asked for or a solution when a player is. It does so by throwing an
 * InvalidOperationException that names the folder.
 */
using System;
using System.IO;
using NiceIO;
using PlayerBuildProgramLibrary;

namespace WinPlayerBuildProgram
{
    public static class WinPlayerPrerequisiteChecks
    {
        public static void CheckSafeProjectOverwrite(PlayerBuildConfig config)
        {
            // The folder tested is the executable's parent, so out/Example.exe checks out.
            var buildFolder = ((NPath) config.DestinationPath).Parent;
            if (config.GenerateIdeProject && File.Exists($"{buildFolder}/UnityPlayer.dll"))
                throw new InvalidOperationException($"{buildFolder} holds a Windows player built without a Visual Studio solution; generating a solution would overwrite it. Please choose another build path.");

            if (!config.GenerateIdeProject && Directory.Exists($"{buildFolder}/UnityPlayerStub"))
                throw new InvalidOperationException($"{buildFolder} holds a generated Visual Studio solution; building a player would overwrite it. Please choose another build path.");
        }
    }
}
