// Stand-in for the NiceIO library: the path type and quoting helpers that the build program calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace NiceIO
{
    public enum SlashMode { Native, Forward }

    public class NPath : IComparable<NPath>
    {
        private readonly string m_Path;

        public NPath(string path) => m_Path = path.Replace('\\', '/');

        public static implicit operator NPath(string path) => new NPath(path);

        public NPath Parent => new NPath(Path.GetDirectoryName(m_Path));
        public string FileName => Path.GetFileName(m_Path);
        public NPath Combine(string path) => new NPath(Path.Combine(m_Path, path));
        public NPath ChangeExtension(string extension) => new NPath(Path.ChangeExtension(m_Path, extension));
        public NPath MakeAbsolute() => new NPath(Path.GetFullPath(m_Path));
        public bool FileExists() => File.Exists(m_Path);
        public string ReadAllText() => File.ReadAllText(m_Path);
        public string InQuotes(SlashMode slashMode) => (slashMode == SlashMode.Native ? m_Path.Replace('/', Path.DirectorySeparatorChar) : m_Path).InQuotes();
        public int CompareTo(NPath other) => string.CompareOrdinal(m_Path, other.m_Path);
        public override string ToString() => m_Path;
    }

    public static class Extensions
    {
        public static string InQuotes(this string text) => "\"" + text + "\"";
        public static IEnumerable<string> InQuotes(this IEnumerable<NPath> paths, SlashMode slashMode) => paths.Select(p => p.InQuotes(slashMode));
    }
}
