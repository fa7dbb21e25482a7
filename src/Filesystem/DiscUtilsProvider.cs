/*
 * Lists files inside disk images and physical drives using DiscUtils. EnumerateFiles gathers them
 * into a list through CollectFiles. CollectFiles opens the container with OpenDisk and reads a
 * valid MBR partition table if there is one. It then passes each partition stream to
 * TryOpenFilesystem, or the whole disk when there is no table, or the plain file when no container
 * opens. TryOpenFilesystem probes the stream as ext, walks it with CollectDiscPaths and turns each
 * path into a FileEntry tagged with its source.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DiscUtils;
using DiscUtils.Ext;
using DiscUtils.Partitions;
using DiscUtils.Raw;
using DiscUtils.Streams;
using DupeCat.Core;

namespace DupeCat.Filesystem
{
    public class DiscUtilsProvider : IFileSystemProvider
    {
        public string ProviderName { get { return "DiscUtils (EXT/FAT/ISO/VDisk)"; } }

        /// <summary>
        /// Accepts raw physical-drive paths and a fixed set of image extensions, matched
        /// case-insensitively; null or empty roots are refused.
        /// </summary>
        public bool CanHandle(string root)
        {
            if (string.IsNullOrEmpty(root)) return false;
            if (root.StartsWith(@"\\.\PhysicalDrive", StringComparison.OrdinalIgnoreCase)) return true;
            string ext = Path.GetExtension(root).ToLowerInvariant();
            return ext == ".img" || ext == ".vhd" || ext == ".vhdx" ||
                   ext == ".vmdk" || ext == ".vdi" || ext == ".iso" ||
                   ext == ".dmg" || ext == ".raw";
        }

        /// <summary>
        /// Exceptions are printed and swallowed, so the caller gets whatever entries were added
        /// before the failure.
        /// </summary>
        public IEnumerable<FileEntry> EnumerateFiles(string root, ScanOptions options)
        {
            var files = new List<FileEntry>();
            try
            {
                CollectFiles(root, options, files);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[DiscUtilsProvider] Error on {root}: {ex.Message}");
            }
            return files;
        }

        private void CollectFiles(string root, ScanOptions options, List<FileEntry> sink)
        {
            // Null means OpenDisk does not open this extension as a container, such as .iso or
            // .vdi, or that opening failed; the file is then probed directly.
            VirtualDisk disk = OpenDisk(root);
            if (disk == null)
            {
                TryAsRawFilesystem(root, options, sink);
                return;
            }

            using (disk)
            {
                // MBR partition table
                BiosPartitionTable table = null;
                try { if (BiosPartitionTable.IsValid(disk.Content)) table = new BiosPartitionTable(disk); }
                catch { }

                // A missing, invalid or empty table means the whole disk is probed as one
                // filesystem.
                if (table == null || table.Count == 0)
                {
                    TryOpenFilesystem(disk.Content, root, options, sink);
                    return;
                }

                // A trailing :N selects one partition and -1 means all; for \\.\PhysicalDrive1:2
                // only index 2 is read.
                int selectedPartition = ParsePartitionIndex(root);
                for (int i = 0; i < table.Count; i++)
                {
                    if (selectedPartition >= 0 && i != selectedPartition) continue;
                    PartitionInfo part = null;
                    // Partitions that cannot be read or opened are skipped without stopping the
                    // loop.
                    try { part = table[i]; } catch { continue; }

                    Stream partStream = null;
                    try { partStream = part.Open(); } catch { continue; }

                    // Each partition gets its own tag, for example disk.vhd:p0 for the first one.
                    try { TryOpenFilesystem(partStream, root + ":p" + i.ToString(), options, sink); }
                    finally { try { partStream.Dispose(); } catch { } }
                }
            }
        }

        private static VirtualDisk OpenDisk(string root)
        {
            try
            {
                string ext = Path.GetExtension(root).ToLowerInvariant();
                if (root.StartsWith(@"\\.\", StringComparison.OrdinalIgnoreCase))
                {
                    // The partition suffix is stripped before opening, so \\.\PhysicalDrive1:2
                    // opens \\.\PhysicalDrive1; Ownership.Dispose ties the stream's lifetime to
                    // the Disk.
                    var stream = new FileStream(ParsePartitionIndex(root) >= 0 ? root.Substring(0, root.LastIndexOf(':')) : root, FileMode.Open, FileAccess.Read, FileShare.Read, 4096);
                    return new Disk(stream, Ownership.Dispose);
                }
                switch (ext)
                {
                    case ".img": case ".raw": return new Disk(root, FileAccess.Read);
                    case ".vhd": return VirtualDisk.OpenDisk(root, FileAccess.Read);
                    case ".vhdx": return VirtualDisk.OpenDisk(root, FileAccess.Read);
                    case ".vmdk": return VirtualDisk.OpenDisk(root, FileAccess.Read);
                    default: return null;
                }
            }
            catch { return null; }
        }

        private void TryAsRawFilesystem(string path, ScanOptions options, List<FileEntry> sink)
        {
            try
            {
                using (var stream = File.OpenRead(path))
                    TryOpenFilesystem(stream, path, options, sink);
            }
            catch { }
        }

        /// <summary>
        /// Only ext is tried; a stream that does not parse as ext adds no entries.
        /// </summary>
        private void TryOpenFilesystem(Stream stream, string sourceTag, ScanOptions options, List<FileEntry> sink)
        {
            DiscFileSystem fs = null;
            try
            {
                stream.Seek(0, SeekOrigin.Begin);
                fs = new ExtFileSystem(stream);
            }
            catch { fs = null; }

            if (fs == null) return;

            using (fs)
            {
                var discPaths = new List<string>();
                try { CollectDiscPaths(fs, "\\", discPaths); } catch { }

                foreach (string discPath in discPaths)
                {
                    try
                    {
                        DiscFileInfo dfi = fs.GetFileInfo(discPath);
                        // FullPath joins the source tag and the in-image path with ::, and an
                        // entry whose info cannot be read is dropped on its own.
                        FileEntry entry = new FileEntry
                        {
                            FullPath = sourceTag + "::" + discPath,
                            Size = dfi.Length,
                            LastModified = dfi.LastWriteTimeUtc,
                            ProviderName = ProviderName
                        };
                        sink.Add(entry);
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Recursive depth-first walk; a directory whose listing fails contributes nothing, but the
        /// walk continues elsewhere.
        /// </summary>
        private static void CollectDiscPaths(DiscFileSystem fs, string dir, List<string> sink)
        {
            string[] files = null;
            string[] dirs = null;
            try { files = fs.GetFiles(dir); } catch { }
            try { dirs = fs.GetDirectories(dir); } catch { }
            if (files != null) sink.AddRange(files);
            if (dirs != null)
                foreach (string d in dirs) CollectDiscPaths(fs, d, sink);
        }

        /// <summary>
        /// Returns the integer after the last colon, or -1. A colon at index 0 or 1 is ignored, so
        /// C:\x.img gives -1, as does a suffix that is not a number.
        /// </summary>
        private static int ParsePartitionIndex(string root)
        {
            int colon = root.LastIndexOf(':');
            if (colon <= 1) return -1;
            int idx;
            if (!int.TryParse(root.Substring(colon + 1), out idx)) return -1;
            return idx;
        }
    }
}
