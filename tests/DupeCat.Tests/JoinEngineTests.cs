/*
 * Getting rid of duplicates through JoinEngine.Execute on temp files, with the stand-ins from
 * stubs/win32 loaded for the recycle and hard-link calls.
 */
using System;
using System.IO;
using System.Linq;
using DupeCat.Core;

namespace DupeCat.Tests
{
    public class JoinEngineTests
    {
        /// <summary>
        /// No file is flagged, so the first path is the one kept.
        /// </summary>
        private static DuplicateGroup Group(params string[] paths)
        {
            return new DuplicateGroup { Files = paths.Select(p => new FileEntry { FullPath = p }).ToList() };
        }

        private static JoinEngine.JoinOperation[] Run(JoinMode mode, string destination, params string[] paths)
        {
            // Runs for real (dry run false) with no log callback.
            return JoinEngine.Execute(new[] { Group(paths) }, mode, destination, false, null).ToArray();
        }

        [Fact]
        public void NuclearDeletesAReadOnlyDuplicateAndKeepsTheCanonical()
        {
            using var dir = new TempDir();
            string keep = dir.Write("keep.txt", "same"), dup = dir.Write("dup.txt", "same");
            // Read-only is set, so the delete must get past it; one operation comes back, for the
            // one duplicate.
            File.SetAttributes(dup, FileAttributes.ReadOnly);

            Assert.True(Run(JoinMode.Nuclear, null, keep, dup).Single().Success);
            Assert.True(File.Exists(keep));
            Assert.False(File.Exists(dup));
        }

        [Fact]
        public void SafeRecycleBinMovesTheDuplicateToTheTrash()
        {
            using var dir = new TempDir();
            // A unique name keeps the trashed file from clashing with others already in the trash.
            string name = "dupecat-" + Guid.NewGuid() + ".txt";
            string keep = dir.Write("keep.txt", "same"), dup = dir.Write(name, "same");
            // The trashed copy is looked for under $XDG_DATA_HOME/Trash/files, or under
            // ~/.local/share/Trash/files when that variable is unset or empty.
            string dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            if (string.IsNullOrEmpty(dataHome))
                dataHome = Path.Combine(Environment.GetEnvironmentVariable("HOME"), ".local", "share");
            string trashed = Path.Combine(dataHome, "Trash", "files", name);
            // The trashed copy is deleted afterwards even if an assertion fails.
            try
            {
                Assert.True(Run(JoinMode.SafeRecycleBin, null, keep, dup).Single().Success);
                Assert.False(File.Exists(dup));
                Assert.Equal("same", File.ReadAllText(trashed));
            }
            finally { File.Delete(trashed); }
        }

        [Fact]
        public void InPlaceHardlinkOrMoveAndHardlinkWithNoDestinationLinksTheDuplicateToTheCanonical()
        {
            // MoveAndHardlink with a null or empty destination is expected to link in place, as
            // InPlaceHardlink does.
            foreach (var (mode, destination) in new[] { (JoinMode.InPlaceHardlink, (string)null), (JoinMode.MoveAndHardlink, null), (JoinMode.MoveAndHardlink, "") })
            {
                using var dir = new TempDir();
                string keep = dir.Write("keep.txt", "same"), dup = dir.Write("a/dup.txt", "same");

                Assert.True(Run(mode, destination, keep, dup).Single().Success, mode + " to '" + destination + "'");
                // Writing through the duplicate's path changes the canonical's text, which only a
                // hard link to the same file would do.
                File.WriteAllText(dup, "changed");
                Assert.Equal("changed", File.ReadAllText(keep));
            }
        }

        [Fact]
        public void MoveAndHardlinkMovesTheCanonicalUnderAFreeNameAndLinksTheDuplicates()
        {
            using var dir = new TempDir();
            string keep = dir.Write("src/report.pdf", "same"), dup1 = dir.Write("a/dup.pdf", "same"), dup2 = dir.Write("b/dup.pdf", "same");
            // dest/report.pdf is already taken, so the moved canonical must land at report_1.pdf
            // and leave the other file alone.
            string taken = dir.Write("dest/report.pdf", "other");
            string moved = Path.Combine(dir.Path, "dest", "report_1.pdf");

            var ops = Run(JoinMode.MoveAndHardlink, Path.Combine(dir.Path, "dest"), keep, dup1, dup2);

            Assert.All(ops, op => Assert.True(op.Success, op.ErrorMessage));
            // Three operations, the move and the two links, all report the moved path as DestPath.
            Assert.Equal(new[] { moved, moved, moved }, ops.Select(op => op.DestPath));
            Assert.False(File.Exists(keep));
            Assert.Equal("other", File.ReadAllText(taken));
            // Writing the moved file shows up through both old duplicate paths, so each was linked
            // to it.
            File.WriteAllText(moved, "changed");
            Assert.Equal("changed", File.ReadAllText(dup1));
            Assert.Equal("changed", File.ReadAllText(dup2));
        }

        [Fact]
        public void ADryRunPlansEverythingAndTouchesNothing()
        {
            using var dir = new TempDir();
            string keep = dir.Write("keep.txt", "same"), dup = dir.Write("dup.txt", "same");
            string dest = Path.Combine(dir.Path, "dest");

            var ops = JoinEngine.Execute(new[] { Group(keep, dup) }, JoinMode.MoveAndHardlink, dest, true, null);

            // A dry run still yields the planned MOVE then HARDLINK, each with Success false, and
            // creates no destination folder.
            Assert.Equal(new[] { "MOVE", "HARDLINK" }, ops.Select(op => op.OperationTag));
            Assert.All(ops, op => Assert.False(op.Success));
            Assert.True(File.Exists(keep) && File.Exists(dup));
            Assert.False(Directory.Exists(dest));
        }

        [Fact]
        public void AFailedOperationIsRecordedAndTheRestStillRun()
        {
            using var dir = new TempDir();
            string keep = dir.Write("keep.txt", "same"), gone = dir.Write("gone.txt", "same"), dup = dir.Write("dup.txt", "same");
            // gone.txt is deleted before the run, so its operation fails while the one for dup.txt
            // still succeeds; keep.txt, the canonical, gets no operation.
            File.Delete(gone);

            var ops = Run(JoinMode.Nuclear, null, keep, gone, dup);

            Assert.False(ops[0].Success);
            Assert.NotNull(ops[0].ErrorMessage);
            Assert.True(ops[1].Success);
            Assert.False(File.Exists(dup));

            // A link to a canonical that is missing fails after the duplicate is removed, and a
            // note naming the target takes its place.
            string other = dir.Write("other.txt", "same");
            Assert.False(Run(JoinMode.InPlaceHardlink, null, keep + ".missing", other).Single().Success);
            // The note is written at the duplicate's path plus ".dupecat.link" and holds the
            // missing target's path.
            Assert.Equal("Original moved to: " + keep + ".missing", File.ReadAllText(other + ".dupecat.link"));
        }
    }
}
