/*
 * Stands in for the DiscUtils.Ext package, which no registry here serves. ExtFileSystem reads
 * ext2, ext3 and ext4 from a stream for the calls DiscUtilsProvider makes: folder listings, file
 * lengths and modification times. The superblock gives the block and inode geometry, the group
 * descriptors give each group's inode table, and an inode's data is gathered from its extent tree
 * (ext4) or its direct and indirect block maps (ext2, ext3). Directories are read linearly.
 * Paths are backslash-separated from the root "\". Members that the provider does not call are
 * left unsupported.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DiscUtils;
using DiscUtils.Streams;

namespace DiscUtils.Ext
{
    public class ExtFileSystem : ReadOnlyDiscFileSystem
    {
        private const ushort SuperblockMagic = 0xEF53;
        private const ushort ExtentMagic = 0xF30A;
        private const uint ExtentsFlag = 0x80000;
        private const uint Incompat64Bit = 0x80;
        private const int TypeMask = 0xF000;
        private const int RegularFileType = 0x8000;
        private const int DirectoryType = 0x4000;
        private const uint RootInode = 2;

        private readonly Stream _stream;
        private readonly int _blockSize;
        private readonly uint _inodesPerGroup;
        private readonly int _inodeSize;
        private readonly long[] _inodeTables;
        private readonly Dictionary<uint, Dictionary<string, uint>> _directories = new Dictionary<uint, Dictionary<string, uint>>();

        /// <summary>
        /// Throws InvalidDataException when the superblock at byte 1024 lacks the ext magic.
        /// </summary>
        public ExtFileSystem(Stream stream)
        {
            _stream = stream;
            byte[] sb = Read(1024, 1024);
            if (BitConverter.ToUInt16(sb, 0x38) != SuperblockMagic)
                throw new InvalidDataException("No ext superblock");

            _blockSize = 1024 << BitConverter.ToInt32(sb, 0x18);
            _inodesPerGroup = BitConverter.ToUInt32(sb, 0x28);
            _inodeSize = BitConverter.ToUInt32(sb, 0x4C) == 0 ? 128 : BitConverter.ToUInt16(sb, 0x58);
            bool is64Bit = (BitConverter.ToUInt32(sb, 0x60) & Incompat64Bit) != 0;
            int descSize = is64Bit ? BitConverter.ToUInt16(sb, 0xFE) : 32;

            // The descriptors start in the block after the superblock's.
            long groups = (BitConverter.ToUInt32(sb, 0x0) + _inodesPerGroup - 1) / _inodesPerGroup;
            byte[] descs = Read((BitConverter.ToUInt32(sb, 0x14) + 1L) * _blockSize, (int)groups * descSize);
            _inodeTables = new long[groups];
            for (int g = 0; g < groups; g++)
            {
                int at = g * descSize;
                long hi = descSize >= 64 ? BitConverter.ToUInt32(descs, at + 0x28) : 0;
                _inodeTables[g] = ((hi << 32) | BitConverter.ToUInt32(descs, at + 0x8)) * _blockSize;
            }
        }

        public override string FriendlyName { get { return "ext"; } }

        public override string[] GetFiles(string path, string searchPattern, SearchOption searchOption)
        {
            return ListChildren(path, RegularFileType);
        }

        public override string[] GetDirectories(string path, string searchPattern, SearchOption searchOption)
        {
            return ListChildren(path, DirectoryType);
        }

        public override long GetFileLength(string path)
        {
            return Length(ReadInode(Resolve(path)));
        }

        public override DateTime GetLastWriteTimeUtc(string path)
        {
            return DateTimeOffset.FromUnixTimeSeconds(BitConverter.ToInt32(ReadInode(Resolve(path)), 0x10)).UtcDateTime;
        }

        public override bool DirectoryExists(string path) { throw new NotSupportedException(); }
        public override bool FileExists(string path) { throw new NotSupportedException(); }
        public override string[] GetFileSystemEntries(string path) { throw new NotSupportedException(); }
        public override string[] GetFileSystemEntries(string path, string searchPattern) { throw new NotSupportedException(); }
        public override SparseStream OpenFile(string path, FileMode mode, FileAccess access) { throw new NotSupportedException(); }
        public override FileAttributes GetAttributes(string path) { throw new NotSupportedException(); }
        public override DateTime GetCreationTimeUtc(string path) { throw new NotSupportedException(); }
        public override DateTime GetLastAccessTimeUtc(string path) { throw new NotSupportedException(); }
        public override long Size { get { throw new NotSupportedException(); } }
        public override long UsedSpace { get { throw new NotSupportedException(); } }
        public override long AvailableSpace { get { throw new NotSupportedException(); } }

        /// <summary>
        /// Full paths of the direct children of the folder at path whose inode type is the one
        /// given.
        /// </summary>
        private string[] ListChildren(string path, int type)
        {
            string prefix = path.TrimEnd('\\') + "\\";
            return ReadDirectory(Resolve(path))
                .Where(child => (BitConverter.ToUInt16(ReadInode(child.Value), 0) & TypeMask) == type)
                .Select(child => prefix + child.Key)
                .ToArray();
        }

        private uint Resolve(string path)
        {
            uint inode = RootInode;
            foreach (string name in path.Split('\\', StringSplitOptions.RemoveEmptyEntries))
            {
                if (!ReadDirectory(inode).TryGetValue(name, out inode))
                    throw new FileNotFoundException("No such file or folder", path);
            }
            return inode;
        }

        /// <summary>
        /// Names and inode numbers of a folder's entries, read linearly once and kept, since every
        /// path lookup passes through its folders; entries with inode 0, such as hashed-index
        /// nodes and checksum tails, and "." and ".." are left out.
        /// </summary>
        private Dictionary<string, uint> ReadDirectory(uint inode)
        {
            Dictionary<string, uint> entries;
            if (_directories.TryGetValue(inode, out entries)) return entries;
            byte[] data = ReadContent(ReadInode(inode));
            entries = new Dictionary<string, uint>();
            int recordLength;
            for (int at = 0; at + 8 <= data.Length; at += recordLength)
            {
                uint child = BitConverter.ToUInt32(data, at);
                recordLength = BitConverter.ToUInt16(data, at + 4);
                if (recordLength == 0) break;
                string name = System.Text.Encoding.UTF8.GetString(data, at + 8, data[at + 6]);
                if (child != 0 && name != "." && name != "..") entries[name] = child;
            }
            _directories[inode] = entries;
            return entries;
        }

        private byte[] ReadInode(uint inode)
        {
            long group = (inode - 1) / _inodesPerGroup, index = (inode - 1) % _inodesPerGroup;
            return Read(_inodeTables[group] + index * _inodeSize, 128);
        }

        private static long Length(byte[] inode)
        {
            return BitConverter.ToUInt32(inode, 0x4) | ((long)BitConverter.ToUInt32(inode, 0x6C) << 32);
        }

        /// <summary>
        /// The inode's whole content; holes and uninitialised extents read as zeros.
        /// </summary>
        private byte[] ReadContent(byte[] inode)
        {
            var data = new byte[Length(inode)];
            if ((BitConverter.ToUInt32(inode, 0x20) & ExtentsFlag) != 0)
            {
                ReadExtents(inode, 0x28, data);
            }
            else
            {
                long logical = 0;
                for (int i = 0; i < 15; i++)
                    logical = ReadMappedBlocks(BitConverter.ToUInt32(inode, 0x28 + i * 4), Math.Max(0, i - 11), logical, data);
            }
            return data;
        }

        /// <summary>
        /// Walks the extent node at node[at..]: index entries lead to child nodes at any depth,
        /// leaf entries map a run of logical blocks to physical ones.
        /// </summary>
        private void ReadExtents(byte[] node, int at, byte[] data)
        {
            if (BitConverter.ToUInt16(node, at) != ExtentMagic)
                throw new InvalidDataException("Bad extent header");
            int count = BitConverter.ToUInt16(node, at + 2);
            bool leaf = BitConverter.ToUInt16(node, at + 6) == 0;
            for (int i = 0; i < count; i++)
            {
                int e = at + 12 + i * 12;
                if (!leaf)
                {
                    long child = BitConverter.ToUInt32(node, e + 4) | ((long)BitConverter.ToUInt16(node, e + 8) << 32);
                    ReadExtents(Read(child * _blockSize, _blockSize), 0, data);
                    continue;
                }
                // A length above 32768 marks an uninitialised extent, which reads as zeros.
                int length = BitConverter.ToUInt16(node, e + 4);
                if (length > 32768) continue;
                long start = BitConverter.ToUInt32(node, e + 8) | ((long)BitConverter.ToUInt16(node, e + 6) << 32);
                CopyBlocks(BitConverter.ToUInt32(node, e), start, length, data);
            }
        }

        /// <summary>
        /// Copies a block (depth 0), or the blocks that an indirect block of the given depth maps,
        /// to the logical block given and on; returns the logical block that follows them.
        /// </summary>
        private long ReadMappedBlocks(uint block, int depth, long logical, byte[] data)
        {
            int perBlock = _blockSize / 4;
            long span = 1;
            for (int d = 0; d < depth; d++) span *= perBlock;
            if (block == 0 || logical * _blockSize >= data.Length) return logical + span;
            if (depth == 0)
            {
                CopyBlocks(logical, block, 1, data);
                return logical + 1;
            }
            byte[] table = Read((long)block * _blockSize, _blockSize);
            for (int i = 0; i < perBlock; i++)
                logical = ReadMappedBlocks(BitConverter.ToUInt32(table, i * 4), depth - 1, logical, data);
            return logical;
        }

        private void CopyBlocks(long logical, long physical, int count, byte[] data)
        {
            long offset = logical * _blockSize;
            if (offset >= data.Length) return;
            int length = (int)Math.Min((long)count * _blockSize, data.Length - offset);
            _stream.Position = physical * _blockSize;
            _stream.ReadExactly(data, (int)offset, length);
        }

        private byte[] Read(long position, int length)
        {
            var buffer = new byte[length];
            _stream.Position = position;
            _stream.ReadExactly(buffer, 0, length);
            return buffer;
        }
    }
}
