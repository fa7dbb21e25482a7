/*
 * Listing the files inside disk images and drives through DiscUtilsProvider, on ext images that
 * mke2fs makes from a temp folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using DupeCat.Core;
using DupeCat.Filesystem;

namespace DupeCat.Tests
{
    /// <summary>
    /// xUnit runs the classes of one collection one after another; HashCacheTests shares this one,
    /// and tests here make a TempDir the working directory.
    /// </summary>
    [Collection("WorkingDirectory")]
    public class DiscUtilsProviderTests
    {
        private const int Sector = 512;
        private readonly DiscUtilsProvider _provider = new DiscUtilsProvider();

        /// <summary>
        /// Makes a 4 MiB ext image from the source folder with mke2fs, where -q and -F keep it
        /// quiet and unprompted and -d fills it; a non-zero exit fails the test.
        /// </summary>
        private static string MakeImage(TempDir dir, string name, string source, string options)
        {
            string image = Path.Combine(dir.Path, name);
            using var mke2fs = Process.Start("mke2fs", $"-q -F {options} -d {source} {image} 4M");
            mke2fs.WaitForExit();
            Assert.Equal(0, mke2fs.ExitCode);
            return image;
        }

        private FileEntry[] List(string root)
        {
            return _provider.EnumerateFiles(root, new ScanOptions()).OrderBy(e => e.FullPath).ToArray();
        }

        [Fact]
        public void ABareExt4ImageListsEveryFile()
        {
            using var dir = new TempDir();
            dir.Write("src/top.txt", "top");
            string inner = dir.Write("src/sub/inner.txt", "inner text");
            File.SetLastWriteTimeUtc(inner, new DateTime(2021, 3, 4, 5, 6, 7, DateTimeKind.Utc));
            string image = MakeImage(dir, "x.img", Path.Combine(dir.Path, "src"), "-t ext4");

            var entries = List(image);

            // Paths inside an image read as the image path, then "::", then the backslash path
            // from the image's root. "\sub" sorts before "\top", so entries[0] is inner.txt, which
            // is ten bytes long.
            Assert.Equal(new[] { image + @"::\sub\inner.txt", image + @"::\top.txt" }, entries.Select(e => e.FullPath));
            Assert.Equal(10, entries[0].Size);
            // ExtFileSystem reads modification times as whole seconds, so the time set above has
            // no fraction to lose.
            Assert.Equal(new DateTime(2021, 3, 4, 5, 6, 7, DateTimeKind.Utc), entries[0].LastModified);
            Assert.All(entries, e => Assert.Equal(_provider.ProviderName, e.ProviderName));
        }

        [Fact]
        public void AnExt2FolderPastTheDirectBlocksListsWhole()
        {
            using var dir = new TempDir();
            // Each name is 61 to 63 characters, which makes a 72-byte directory record, 14 to a
            // 1024-byte block. So the 250 names fill about 18 blocks, and the listing must follow
            // an indirect block past the 12 direct ones.
            string prefix = "src/sub/" + new string('n', 60);
            for (int i = 0; i < 250; i++) dir.Write(prefix + i, "x");
            string image = MakeImage(dir, "x.img", Path.Combine(dir.Path, "src"), "-t ext2 -b 1024");

            Assert.Equal(250, List(image).Length);
        }

        [Fact]
        public void PartitionsAreTaggedAndADriveSuffixSelectsOne()
        {
            using var dir = new TempDir(asWorkingDirectory: true);
            dir.Write("one/first.txt", "1");
            dir.Write("two/second.txt", "2");
            byte[][] partitions =
            {
                File.ReadAllBytes(MakeImage(dir, "p0.img", Path.Combine(dir.Path, "one"), "-t ext4")),
                File.ReadAllBytes(MakeImage(dir, "p1.img", Path.Combine(dir.Path, "two"), "-t ext2")),
            };
            // The images come after 2048 sectors left for the table, back to back.
            var disk = new byte[2048 * Sector + partitions.Sum(p => p.Length)];
            int lba = 2048;
            for (int i = 0; i < partitions.Length; i++)
            {
                // Entry i sits at 446 + 16i, with type 0x83, then the start sector at +8 and the
                // sector count at +12. A 4 MiB image is 8192 sectors, so p1 starts at 2048 + 8192
                // = 10240.
                int entry = 446 + i * 16;
                disk[entry + 4] = 0x83;
                BitConverter.GetBytes(lba).CopyTo(disk, entry + 8);
                BitConverter.GetBytes(partitions[i].Length / Sector).CopyTo(disk, entry + 12);
                partitions[i].CopyTo(disk, lba * Sector);
                lba += partitions[i].Length / Sector;
            }
            disk[510] = 0x55;
            disk[511] = 0xAA;
            string image = Path.Combine(dir.Path, "disk.img");
            File.WriteAllBytes(image, disk);
            File.WriteAllBytes(@"\\.\PhysicalDrive9", disk);

            // Files on a partitioned disk carry ":p" and the partition's index before "::". A ":1"
            // suffix on a drive root lists only partition 1.
            Assert.Equal(new[] { image + @":p0::\first.txt", image + @":p1::\second.txt" }, List(image).Select(e => e.FullPath));
            Assert.Equal(@"\\.\PhysicalDrive9:1:p1::\second.txt", Assert.Single(List(@"\\.\PhysicalDrive9:1")).FullPath);
        }

        [Fact]
        public void CanHandleTakesImagesAndDrivesAndJunkListsNothing()
        {
            foreach (string root in new[] { "a.IMG", "a.raw", "a.Vhd", "a.vhdx", "a.vmdk", "a.vdi", "a.iso", "a.dmg", @"\\.\PhysicalDrive0" })
                Assert.True(_provider.CanHandle(root), root);
            Assert.False(_provider.CanHandle(null));
            Assert.False(_provider.CanHandle(""));
            Assert.False(_provider.CanHandle("a.txt"));

            using var dir = new TempDir();
            // A megabyte of seeded random bytes holds no filesystem that the provider recognises,
            // and listing it gives an empty result rather than an exception.
            var junk = new byte[1 << 20];
            new Random(1).NextBytes(junk);
            string image = Path.Combine(dir.Path, "y.img");
            File.WriteAllBytes(image, junk);
            Assert.Empty(List(image));
        }
    }
}
