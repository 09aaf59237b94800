// Stand-in for the editor's path library: only the members that the build program calls, on System.IO.
using System;
using System.IO;
using System.Linq;

namespace NiceIO
{
    public enum SlashMode
    {
        Forward,
        Native
    }

    public class NPath
    {
        readonly string m_Path;

        public NPath(string path)
        {
            // Only backslashes become forward slashes here; NiceIO's own NPath also splits the
            // path into parts, dropping "." parts and resolving ".." against the part before it.
            m_Path = path.Replace('\\', '/');
        }

        public static implicit operator NPath(string path) => path == null ? null : new NPath(path);
        public static implicit operator string(NPath path) => path?.m_Path;
        public override string ToString() => m_Path;

        public string FileName => Path.GetFileName(m_Path.TrimEnd('/'));
        public string FileNameWithoutExtension => Path.GetFileNameWithoutExtension(FileName);
        public string Extension => Path.GetExtension(FileName).TrimStart('.');
        public NPath Parent => Path.GetDirectoryName(m_Path.TrimEnd('/'));
        public bool IsRelative => !Path.IsPathRooted(m_Path);
        public bool IsChildOf(NPath parent) => m_Path.StartsWith(parent.m_Path.TrimEnd('/') + "/");
        public bool Exists() => File.Exists(m_Path) || Directory.Exists(m_Path);
        public byte[] ReadAllBytes() => File.ReadAllBytes(m_Path);
        public NPath RelativeTo(NPath basePath) => Path.GetRelativePath(basePath, m_Path);
        public NPath MakeAbsolute() => Path.GetFullPath(m_Path);
        public string InQuotes(SlashMode slashMode = SlashMode.Forward) => m_Path.InQuotes(slashMode);

        public NPath[] Files(bool recurse = false) => Find("*", recurse ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly);
        public NPath[] FilesIfExists(string pattern) => Directory.Exists(m_Path) ? Find(pattern, SearchOption.TopDirectoryOnly) : Array.Empty<NPath>();

        NPath[] Find(string pattern, SearchOption searchOption) => Directory.GetFiles(m_Path, pattern, searchOption).OrderBy(file => file, StringComparer.Ordinal).Select(file => new NPath(file)).ToArray();
    }

    public static class NPathExtensions
    {
        public static NPath ToNPath(this string path) => new NPath(path);

        public static string InQuotes(this string path, SlashMode slashMode = SlashMode.Forward) => "\"" + (slashMode == SlashMode.Native ? path.Replace('/', Path.DirectorySeparatorChar) : path) + "\"";
    }
}
