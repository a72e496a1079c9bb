/*
 * Each method routes its path through Native before calling System.IO, and the listing methods map
 * their results back through Plain. The existence checks return false instead of throwing. The
 * one-level directory listing leaves out reparse points, and the recursive delete resets
 * attributes before deleting. GetLeafName and GetParentPath work on the text alone without
 * touching the disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace WelleVik
{
    // Operazioni su file e cartelle con percorsi lunghi: i percorsi in ingresso e in uscita restano semplici,
    // il prefisso \\?\ viene aggiunto solo dove il separatore è '\' e il percorso supera il limite classico.
    internal static class LongPathSupport
    {
        private static string Native(string path)
        {
            // For example, a 300-character "C:\..." path becomes "\\?\C:\...". A 100-character
            // path, a path already starting with "\\?\", and any path on a system whose separator
            // is '/' are returned as they are.
            if (Path.DirectorySeparatorChar != '\\' || string.IsNullOrEmpty(path) || path.Length < 248 || path.StartsWith(@"\\?\")) return path;
            // A UNC path "\\server\share\..." becomes "\\?\UNC\server\share\...", dropping its own
            // two leading backslashes.
            return path.StartsWith(@"\\") ? @"\\?\UNC\" + path.Substring(2) : @"\\?\" + path;
        }

        private static string Plain(string path)
        {
            // Reverses Native: the eight-character "\\?\UNC\" becomes "\\", and the four-character
            // "\\?\" is cut off.
            if (path.StartsWith(@"\\?\UNC\")) return @"\\" + path.Substring(8);
            return path.StartsWith(@"\\?\") ? path.Substring(4) : path;
        }

        public static bool FileExists(string path)
        {
            // A null or empty path, or any exception, gives false.
            try { return !string.IsNullOrEmpty(path) && File.Exists(Native(path)); }
            catch { return false; }
        }

        public static bool DirectoryExists(string path)
        {
            try { return !string.IsNullOrEmpty(path) && Directory.Exists(Native(path)); }
            catch { return false; }
        }

        public static void CreateDirectory(string path)
        {
            Directory.CreateDirectory(Native(path));
        }

        public static FileStream OpenFile(string path, FileMode mode, FileAccess access, FileShare share, int bufferSize, FileOptions options)
        {
            return new FileStream(Native(path), mode, access, share, bufferSize, options);
        }

        public static void DeleteFile(string path)
        {
            File.Delete(Native(path));
        }

        public static void MoveFile(string source, string destination)
        {
            File.Move(Native(source), Native(destination));
        }

        public static long GetFileLength(string path)
        {
            return new FileInfo(Native(path)).Length;
        }

        public static DateTime GetLastWriteTimeUtc(string path)
        {
            return File.GetLastWriteTimeUtc(Native(path));
        }

        public static void SetLastWriteTimeUtc(string path, DateTime value)
        {
            File.SetLastWriteTimeUtc(Native(path), value);
        }

        public static string GetLeafName(string path)
        {
            // Trailing separators are dropped first, so "D:\dati\foto\" gives "foto"; a drive root
            // such as "C:\" trims to "C:" and yields an empty string.
            string trimmed = (path ?? string.Empty).TrimEnd('\\', '/');
            int index = trimmed.LastIndexOfAny(new[] { '\\', '/' });
            string leaf = index < 0 ? trimmed : trimmed.Substring(index + 1);
            return leaf.EndsWith(":") ? string.Empty : leaf;
        }

        public static string GetParentPath(string path)
        {
            string trimmed = (path ?? string.Empty).TrimEnd('\\', '/');
            // An empty path or one made only of separators gives null.
            return string.IsNullOrEmpty(trimmed) ? null : Path.GetDirectoryName(trimmed);
        }

        public static string[] GetFiles(string directory)
        {
            return Directory.GetFiles(Native(directory)).Select(Plain).ToArray();
        }

        public static string[] GetDirectories(string directory)
        {
            // Junctions and symbolic links are left out, so callers walking the tree level by
            // level do not follow them.
            return new DirectoryInfo(Native(directory)).GetDirectories()
                .Where(d => (d.Attributes & FileAttributes.ReparsePoint) == 0)
                .Select(d => Plain(d.FullName)).ToArray();
        }

        public static IEnumerable<string> GetFilesRecursive(string root)
        {
            // Enumeration is lazy, so access errors surface while the caller iterates rather than
            // here.
            return Directory.EnumerateFiles(Native(root), "*", SearchOption.AllDirectories).Select(Plain);
        }

        public static IEnumerable<string> GetDirectoriesRecursive(string root)
        {
            return Directory.EnumerateDirectories(Native(root), "*", SearchOption.AllDirectories).Select(Plain);
        }

        public static bool IsDirectoryEmpty(string path)
        {
            return !Directory.EnumerateFileSystemEntries(Native(path)).Any();
        }

        public static void DeleteDirectory(string path)
        {
            // Non-recursive, so it fails on a directory that still has entries; IsDirectoryEmpty
            // can be checked first.
            Directory.Delete(Native(path), false);
        }

        public static void DeleteDirectoryRecursive(string path)
        {
            var root = new DirectoryInfo(Native(path));
            if (!root.Exists) return;
            foreach (var info in root.EnumerateFileSystemInfos("*", SearchOption.AllDirectories))
            {
                // Resetting every entry to Normal clears the read-only flags that would otherwise
                // make the recursive delete fail.
                info.Attributes = FileAttributes.Normal;
            }
            root.Delete(true);
        }

        public static void TryUnlockForOverwrite(string path)
        {
            try
            {
                // Only the read-only, hidden and system bits are cleared, other attributes are
                // kept, and any error is ignored.
                File.SetAttributes(Native(path), File.GetAttributes(Native(path)) & ~(FileAttributes.ReadOnly | FileAttributes.Hidden | FileAttributes.System));
            }
            catch
            {
            }
        }
    }
}
