// Stand-in for AlphaFS (Alphaleonis.Win32.Filesystem), which wraps the Windows file API and fails under mono on Linux:
// the members WelraVex calls, handed on to System.IO.
using System.Collections.Generic;
using System.IO;

namespace Alphaleonis.Win32.Filesystem
{
    [System.Flags]
    public enum DirectoryEnumerationOptions
    {
        None = 0,
        Files = 1,
        Folders = 2,
        FilesAndFolders = 3,
        Recursive = 8,
    }

    public static class Directory
    {
        public static bool Exists(string path) => System.IO.Directory.Exists(path);
        public static DirectoryInfo CreateDirectory(string path) => System.IO.Directory.CreateDirectory(path);
        public static void Delete(string path) => System.IO.Directory.Delete(path);
        public static void Delete(string path, bool recursive) => System.IO.Directory.Delete(path, recursive);

        public static IEnumerable<string> EnumerateFiles(string path) => System.IO.Directory.EnumerateFiles(path);

        public static IEnumerable<string> EnumerateFiles(string path, DirectoryEnumerationOptions options) =>
            System.IO.Directory.EnumerateFiles(path, "*",
                (options & DirectoryEnumerationOptions.Recursive) != 0 ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly);
    }

    public static class File
    {
        public static bool Exists(string path) => System.IO.File.Exists(path);
        public static void Delete(string path) => System.IO.File.Delete(path);
        public static FileStream Create(string path, int bufferSize, FileOptions options) => System.IO.File.Create(path, bufferSize, options);
        public static FileStream Open(string path, FileMode mode, FileAccess access, FileShare share, int bufferSize, FileOptions options) =>
            new FileStream(path, mode, access, share, bufferSize, options);
    }

    public static class Path
    {
        public static readonly char DirectorySeparatorChar = System.IO.Path.DirectorySeparatorChar;
        public static readonly char AltDirectorySeparatorChar = System.IO.Path.AltDirectorySeparatorChar;
        public static string Combine(params string[] paths) => System.IO.Path.Combine(paths);
        public static string GetRandomFileName() => System.IO.Path.GetRandomFileName();
    }
}
