// Stand-in for NiceIO, the Unity Editor's path library: only the members that WinPlayerBuildProgram calls.
using System.IO;
using System.Text.RegularExpressions;

namespace NiceIO
{
    public sealed record NPath
    {
        readonly string m_Path;

        NPath(string path) => m_Path = Regex.Replace(path.Replace('\\', '/'), "/(?=/)|(?<=.)/$", "");

        public static implicit operator NPath(string path) => new NPath(path);

        public override string ToString() => m_Path;

        public NPath Parent => Path.GetDirectoryName(m_Path);
        public string FileName => Path.GetFileName(m_Path);
        public string FileNameWithoutExtension => Path.GetFileNameWithoutExtension(m_Path);
        public string Extension => Path.GetExtension(m_Path).TrimStart('.');

        public bool HasExtension(string extension) => Extension == extension;
        public bool DirectoryExists() => Directory.Exists(m_Path);
        public bool IsChildOf(NPath parent) => m_Path.StartsWith($"{parent}/");
        public NPath RelativeTo(NPath basePath) => Path.GetRelativePath(basePath.m_Path, m_Path);
        public NPath Combine(string append) => $"{m_Path}/{append}";
    }
}
