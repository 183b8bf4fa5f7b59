/// <summary>
/// Builds the Windows player from the arguments, then disposes the build program.
/// </summary>
public static class PlayerBuildProgramTypeWrapper
{
    public static void Run(string[] args)
    {
        using var program = new WinPlayerBuildProgram.WinPlayerBuildProgram(args);
        program.RunBuildProgram();
    }
}
