/*
 * Plain data holder for Windows player build options, with no logic.
 */
namespace WinPlayerBuildProgram.Data
{
    public class WinPlayerBuildConfig
    {
        public string VariationFolder;
        public bool CopyPdbFiles;
        public bool ServerPlayer;
    }
}
