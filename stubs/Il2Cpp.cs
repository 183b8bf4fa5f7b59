// Stand-in for IL2CPP's build logic, which the Unity Editor ships: IL2CPP's C++ build is not rebuilt, only its names are here.
namespace Unity.IL2CPP.Api
{
    public enum Architecture
    {
        x86,
        x64
    }
}

namespace Unity.IL2CPP.Bee.BuildLogic
{
    public class EnvironmentData
    {
    }

    public class PlatformBuildLogic
    {
    }
}

namespace Unity.IL2CPP.Bee.BuildLogic.WindowsDesktop
{
    public class WindowsDesktopBuildLogic : PlatformBuildLogic
    {
        public WindowsDesktopBuildLogic(EnvironmentData data)
        {
        }
    }
}
