/*
 * Lazily enumerates files under a local directory tree, or a single file, as FileEntry objects.
 * EnumerateFiles walks directories with an explicit stack, BuildEntry applies the hidden, system
 * and reparse-point filters from ScanOptions, and NormalisePath prefixes long roots. An error on
 * one file or directory skips only that item.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DupeCat.Core;

namespace DupeCat.Filesystem
{
    public class NativeProvider : IFileSystemProvider
    {
        public string ProviderName { get { return "Native OS"; } }

        /// <summary>
        /// Device paths starting with \\.\ are refused so DiscUtilsProvider can take them; any
        /// other non-empty string is accepted.
        /// </summary>
        public bool CanHandle(string root)
        {
            if (string.IsNullOrEmpty(root)) return false;
            if (root.StartsWith(@"\\.\", StringComparison.OrdinalIgnoreCase)) return false;
            return true;
        }

        public IEnumerable<FileEntry> EnumerateFiles(string root, ScanOptions options)
        {
            var stack = new Stack<string>();
            root = NormalisePath(root);
            // A root that is neither a directory nor a file yields nothing.
            if (!Directory.Exists(root) && !File.Exists(root)) yield break;

            if (File.Exists(root))
            {
                var entry = BuildEntry(root, options);
                if (entry != null) yield return entry;
                yield break;
            }

            // An explicit stack avoids recursion; a directory's files are all yielded before its
            // subdirectories, which are visited in reverse listing order.
            stack.Push(root);

            while (stack.Count > 0)
            {
                string dir = stack.Pop();

                IEnumerator<string> fileEnum = null;
                // MoveNext is called by hand inside try because C# forbids yield return in a try
                // block that has a catch; an error mid-listing ends only that directory's files.
                try { fileEnum = Directory.EnumerateFiles(dir).GetEnumerator(); }
                catch { }

                if (fileEnum != null)
                {
                    // finally releases the listing also when the caller stops early or throws.
                    try
                    {
                        while (true)
                        {
                            bool next;
                            try { next = fileEnum.MoveNext(); } catch { break; }
                            if (!next) break;
                            var entry = BuildEntry(fileEnum.Current, options);
                            if (entry != null) yield return entry;
                        }
                    }
                    finally { fileEnum.Dispose(); }
                }

                IEnumerator<string> dirEnum = null;
                try { dirEnum = Directory.EnumerateDirectories(dir).GetEnumerator(); }
                catch { }

                if (dirEnum != null)
                {
                    while (true)
                    {
                        bool next;
                        try { next = dirEnum.MoveNext(); } catch { break; }
                        if (!next) break;

                        string child = dirEnum.Current;
                        if (!options.FollowReparsePoints)
                        {
                            try
                            {
                                var di = new DirectoryInfo(child);
                                // Reparse-point directories are not descended unless
                                // FollowReparsePoints is set, and a directory whose attributes
                                // cannot be read is also skipped.
                                if ((di.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                            }
                            catch { continue; }
                        }
                        stack.Push(child);
                    }
                    dirEnum.Dispose();
                }
            }
        }

        /// <summary>
        /// Returns null for a file that vanished, is filtered out by the options or throws while
        /// being read, so the caller omits it.
        /// </summary>
        private FileEntry BuildEntry(string path, ScanOptions options)
        {
            try
            {
                var fi = new FileInfo(path);
                if (!fi.Exists) return null;
                if (options.SkipHidden && IsHidden(fi.Attributes)) return null;
                if (options.SkipSystem && IsSystem(fi.Attributes)) return null;
                if ((fi.Attributes & FileAttributes.ReparsePoint) != 0 &&
                    !options.FollowReparsePoints) return null;

                return new FileEntry
                {
                    FullPath = fi.FullName,
                    Size = fi.Length,
                    LastModified = fi.LastWriteTimeUtc,
                    ProviderName = ProviderName
                };
            }
            catch { return null; }
        }

        private static bool IsHidden(FileAttributes attr) { return (attr & FileAttributes.Hidden) != 0; }
        private static bool IsSystem(FileAttributes attr) { return (attr & FileAttributes.System) != 0; }

        private static string NormalisePath(string path)
        {
            // Paths under 260 characters are returned unchanged; longer ones get the \\?\ prefix,
            // and \\server\share\... becomes \\?\UNC\server\share\...
            if (path.Length < 260) return path;
            if (path.StartsWith(@"\\?\")) return path;
            if (path.StartsWith(@"\\"))
                return @"\\?\UNC\" + path.Substring(2);
            return @"\\?\" + path;
        }
    }
}
