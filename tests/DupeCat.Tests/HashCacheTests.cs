/*
 * Remembering hashes across runs through HashCache and its DupeCat.cache file in the working
 * directory.
 */
using System;
using System.IO;
using DupeCat.Core;

namespace DupeCat.Tests
{
    [Collection("WorkingDirectory")]
    public class HashCacheTests
    {
        /// <summary>
        /// A fixed UTC time, so stored and looked-up timestamps match to the tick.
        /// </summary>
        private static readonly DateTime Time = new DateTime(2024, 5, 1, 12, 0, 0, DateTimeKind.Utc);

        [Fact]
        public void HashesSurviveANewInstance()
        {
            using var dir = new TempDir(asWorkingDirectory: true);
            // An entry stored by one instance, disposed here, must be found by a new instance in
            // the same working directory.
            using (var cache = new HashCache()) cache.AddOrUpdate("/data/a.bin", 10, Time, "partial", "full");

            using var reloaded = new HashCache();
            Assert.True(reloaded.TryGetHashes("/data/a.bin", 10, Time, out string partial, out string full));
            Assert.Equal(("partial", "full"), (partial, full));
        }

        [Fact]
        public void AChangedSizeOrTimestampMisses()
        {
            using var dir = new TempDir(asWorkingDirectory: true);
            using var cache = new HashCache();
            cache.AddOrUpdate("/data/a.bin", 10, Time, "partial", "full");

            // Size and timestamp must both match exactly: one byte more or one tick later is a
            // miss.
            Assert.False(cache.TryGetHashes("/data/a.bin", 11, Time, out _, out _));
            Assert.False(cache.TryGetHashes("/data/a.bin", 10, Time.AddTicks(1), out _, out _));
        }

        [Fact]
        public void ATornLineIsDroppedWhileTheOthersLoad()
        {
            using var dir = new TempDir(asWorkingDirectory: true);
            // Each line holds the path, size, ticks, partial hash and full hash, ending in EOR.
            // The line for /b stops before EOR, as a write cut short would, and only that line is
            // lost.
            File.WriteAllLines("DupeCat.cache", new[]
            {
                $"/a|1|{Time.Ticks}|pa|fa|EOR",
                $"/b|1|{Time.Ticks}|pb|f",
                $"/c|1|{Time.Ticks}|pc|fc|EOR",
            });

            using var cache = new HashCache();
            Assert.True(cache.TryGetHashes("/a", 1, Time, out _, out _));
            Assert.False(cache.TryGetHashes("/b", 1, Time, out _, out _));
            // Lines after the torn one still load with their hashes.
            Assert.True(cache.TryGetHashes("/c", 1, Time, out string partial, out _));
            Assert.Equal("pc", partial);
        }
    }
}
