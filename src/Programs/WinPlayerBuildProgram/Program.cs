/*
 * Entry point for the player build. When arguments are given, the first is split on the path
 * separator into directories that are searched for assemblies that fail to load. The build then
 * runs, and any exception is unwrapped from reflection wrappers, printed, and turned into exit
 * code 1.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;

public class Program
{
    private static string[] s_AssemblySearchDirs;

    private static Assembly MyResolveEventHandler(object sender, ResolveEventArgs args)
    {
        // Assemblies already loaded are matched by exact full name before any directory is probed.
        var result = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.FullName == args.Name);
        if (result != null)
            return result;

        foreach (var searchDir in s_AssemblySearchDirs)
        {
            // Only the simple name before the first comma is used. For example, 'Foo, Version=1.0'
            // probes Foo.dll and then Foo.exe in each directory, in order; returning null lets the
            // load fail.
            var tryPath = $"{searchDir}/{args.Name.Split(',')[0]}";
            var tryPathDll = $"{tryPath}.dll";
            if (File.Exists(tryPathDll))
                return Assembly.LoadFrom(tryPathDll);

            var tryPathExe = $"{tryPath}.exe";
            if (File.Exists(tryPathExe))
                return Assembly.LoadFrom(tryPathExe);
        }

        return null;
    }

    internal static int Main(string[] args)
    {
        try
        {
            if (args.Length != 0)
            {
                var assemblySearchPaths = args[0];
                s_AssemblySearchDirs = assemblySearchPaths.Split(Path.PathSeparator);
                AppDomain.CurrentDomain.AssemblyResolve += MyResolveEventHandler;
            }

            // The full argument array, including the search-path argument, is passed on to the
            // build.
            PlayerBuildProgramTypeWrapper.Run(args);
        }
        catch (Exception e)
        {
            return HandleException(e);
        }

        return 0;
    }

    private static int HandleException(Exception e)
    {
        // Recursion strips nested reflection wrappers so the printed exception is the underlying
        // cause.
        if (e is TargetInvocationException targetInvocationException)
            return HandleException(targetInvocationException.InnerException);

        Console.WriteLine(e);
        return 1;
    }
}
