/*
 * Describing a group of identical files with DuplicateGroup and FileEntry, and saving it as JSON.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DupeCat.Core;
using Newtonsoft.Json;

namespace DupeCat.Tests
{
    public class DuplicateGroupTests
    {
        private static DuplicateGroup Group(params FileEntry[] files)
        {
            // Any fixed hash will do, since these tests look only at the files.
            return new DuplicateGroup { Hash = "0123456789abcdef", Files = files.ToList() };
        }

        [Fact]
        public void SizeAndWasteComeFromTheFiles()
        {
            var group = Group(new FileEntry { Size = 1000 }, new FileEntry { Size = 1000 }, new FileEntry { Size = 1000 });

            // FileSize comes from the files, and WastedBytes counts every copy past the first:
            // 1000 × (3 − 1) = 2000, and 0 for an empty group.
            Assert.Equal(1000, group.FileSize);
            Assert.Equal(2000, group.WastedBytes);
            Assert.Equal(0, Group().WastedBytes);
        }

        [Fact]
        public void TheFlaggedFileIsKeptElseTheFirst()
        {
            var first = new FileEntry { FullPath = "/a" };
            var flagged = new FileEntry { FullPath = "/b", IsCanonical = true };
            var samePath = new FileEntry { FullPath = "/b" };

            var group = Group(first, flagged, samePath);
            // samePath shares the flagged file's path yet stays among the Duplicates, so the kept
            // copy is told apart by reference, not by path.
            Assert.Same(flagged, group.Canonical);
            Assert.Equal(new[] { first, samePath }, group.Duplicates);

            // Canonical is worked out on each read, so clearing the flag makes the first file
            // canonical.
            flagged.IsCanonical = false;
            Assert.Same(first, group.Canonical);
        }

        [Fact]
        public void JsonKeepsTheDataAndLeavesOutDisplayHelpers()
        {
            var group = Group(new FileEntry { FullPath = "/data/photo.jpg", Size = 5, HashedWithCuda = true });
            group.ScannedAt = new DateTime(2024, 5, 1, 0, 0, 0, DateTimeKind.Utc);

            string json = JsonConvert.SerializeObject(group);
            var back = JsonConvert.DeserializeObject<DuplicateGroup>(json);

            Assert.Equal(group.Hash, back.Hash);
            Assert.Equal(group.ScannedAt, back.ScannedAt);
            Assert.Equal("/data/photo.jpg", Assert.Single(back.Files).FullPath);
            // The round trip keeps the stored data, while FileName, SizeFormatted and
            // HashedWithCuda are not written at all, even with HashedWithCuda set to true.
            Assert.DoesNotContain("FileName", json);
            Assert.DoesNotContain("SizeFormatted", json);
            Assert.DoesNotContain("HashedWithCuda", json);
        }
    }
}
