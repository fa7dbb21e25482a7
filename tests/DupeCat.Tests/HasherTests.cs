/*
 * Hashing a file's first bytes or all of it with Hasher, checked against SHA-256 of the bytes.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using DupeCat.Core;

namespace DupeCat.Tests
{
    public class HasherTests
    {
        [Fact]
        public void HashesTheWholeFileOrItsFirstBytes()
        {
            using var dir = new TempDir();
            // These are 200000 bytes counting 0 to 255 over and over, so any slip in offset or
            // length changes the hash.
            byte[] bytes = Enumerable.Range(0, 200000).Select(i => (byte)i).ToArray();
            string path = Path.Combine(dir.Path, "data.bin");
            File.WriteAllBytes(path, bytes);

            // Both hashes are lower-case hex SHA-256, and the partial hash with length 4 covers
            // only the first four bytes.
            Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(bytes)), Hasher.ComputeFullHash(path, CancellationToken.None));
            Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(bytes.AsSpan(0, 4))), Hasher.ComputePartialHash(path, 4));
        }

        [Fact]
        public void AMissingFileGivesNullAndCancellationThrows()
        {
            using var dir = new TempDir();
            string path = dir.Write("data.txt", "content");

            // A missing file gives null instead of an exception, but an already cancelled token
            // throws.
            Assert.Null(Hasher.ComputeFullHash(Path.Combine(dir.Path, "missing"), CancellationToken.None));
            Assert.Throws<OperationCanceledException>(() => Hasher.ComputeFullHash(path, new CancellationToken(true)));
        }
    }
}
