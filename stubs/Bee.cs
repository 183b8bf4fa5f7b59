// Stand-in for the Unity Editor's Bee.Core and Bee.Tools: there is no build graph, each node is carried out at once.
using System.Collections.Generic;
using System.IO;
using NiceIO;

namespace Bee.Core
{
    public static class TextFile
    {
        public static NPath Setup(NPath path, string contents)
        {
            Directory.CreateDirectory(path.Parent.ToString());
            File.WriteAllText(path.ToString(), contents);
            return path;
        }
    }

    public static class EnumerableExtensions
    {
        public static void Add<T>(this List<T> list, IEnumerable<T> items) => list.AddRange(items);
        public static IEnumerable<T> ForAny<T>(this IEnumerable<T> items) => items;
    }

    public class Backend
    {
        public List<string> ExtensionsScannedByHash { get; } = new List<string>();

        public void AddExtensionToBeScannedByHashInsteadOfTimeStamp(IEnumerable<string> extensions) => ExtensionsScannedByHash.AddRange(extensions);
    }
}

namespace Bee.Tools
{
    public class CopyTool
    {
        public static CopyTool Instance() => new CopyTool();

        public NPath Setup(NPath to, NPath from)
        {
            Directory.CreateDirectory(to.Parent.ToString());
            File.Copy(from.ToString(), to.ToString(), true);
            return to;
        }
    }
}
