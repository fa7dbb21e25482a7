/*
 * Listing a folder or one file through NativeProvider, with ScanOptions' filters.
 */
using System.IO;
using System.Linq;
using DupeCat.Core;
using DupeCat.Filesystem;

namespace DupeCat.Tests
{
    public class NativeProviderTests
    {
        private readonly NativeProvider _provider = new NativeProvider();

        [Fact]
        public void ListsEveryFileBelowAFolder()
        {
            using var dir = new TempDir();
            string[] paths = { dir.Write("a.txt", "1"), dir.Write("sub/b.txt", "22"), dir.Write("sub/deeper/c.txt", "333") };

            // Contents "1", "22" and "333" give sizes 1, 2 and 3, so sorting by size puts the
            // entries in the order the paths were written, whatever order the enumeration yields.
            var entries = _provider.EnumerateFiles(dir.Path, new ScanOptions()).OrderBy(e => e.Size).ToList();

            Assert.Equal(paths, entries.Select(e => e.FullPath));
            Assert.Equal(new long[] { 1, 2, 3 }, entries.Select(e => e.Size));
            Assert.All(entries, e => Assert.Equal("Native OS", e.ProviderName));
        }

        [Fact]
        public void ASingleFileRootGivesThatFileAndAMissingRootNothing()
        {
            using var dir = new TempDir();
            string file = dir.Write("only.bin", "data");

            // A root that is a file gives exactly that one file, and a root that does not exist
            // gives an empty sequence rather than an exception.
            Assert.Equal(file, Assert.Single(_provider.EnumerateFiles(file, new ScanOptions())).FullPath);
            Assert.Empty(_provider.EnumerateFiles(Path.Combine(dir.Path, "missing"), new ScanOptions()));
        }

        [Fact]
        public void SkipHiddenDropsDotFiles()
        {
            using var dir = new TempDir();
            // A name beginning with a dot counts as hidden: without SkipHidden both files are
            // listed, and with it only "shown" is.
            dir.Write(".hidden", "h");
            string shown = dir.Write("shown", "s");

            Assert.Equal(2, _provider.EnumerateFiles(dir.Path, new ScanOptions()).Count());
            Assert.Equal(shown, Assert.Single(_provider.EnumerateFiles(dir.Path, new ScanOptions { SkipHidden = true })).FullPath);
        }

        [Fact]
        public void ALinkedFolderIsDescendedOnlyWhenFollowingReparsePoints()
        {
            using var target = new TempDir();
            using var dir = new TempDir();
            target.Write("inside.txt", "x");
            Directory.CreateSymbolicLink(Path.Combine(dir.Path, "link"), target.Path);

            // The link is the folder's only entry, so leaving it undescended leaves nothing to
            // list.
            Assert.Empty(_provider.EnumerateFiles(dir.Path, new ScanOptions()));
            // When the link is followed, the file is reported under the link's path, not under the
            // target folder's path.
            Assert.Equal(Path.Combine(dir.Path, "link", "inside.txt"),
                Assert.Single(_provider.EnumerateFiles(dir.Path, new ScanOptions { FollowReparsePoints = true })).FullPath);
        }

        [Fact]
        public void CanHandleRefusesDevicePathsAndNull()
        {
            // A path in the \\.\ device form is refused even though it is a non-empty string.
            Assert.False(_provider.CanHandle(@"\\.\PhysicalDrive0"));
            Assert.False(_provider.CanHandle(null));
            Assert.True(_provider.CanHandle("/tmp"));
        }
    }
}
