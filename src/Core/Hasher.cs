/*
 * Computes lowercase hex SHA-256 digests of either a file's first N bytes or the whole file,
 * reading in 64 KiB chunks through one shared routine.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace DupeCat.Core
{
    public static class Hasher
    {
        private const int ChunkSize = 65536;

        public static string ComputePartialHash(string path, int byteLimit)
        {
            return ComputeHash(path, byteLimit);
        }

        public static string ComputeFullHash(string path, CancellationToken cancel)
        {
            return ComputeHash(path, long.MaxValue, cancel);
        }

        /// <summary>
        /// Feeds up to maxBytes into the hash chunk by chunk and stops early at end of file. A
        /// byteLimit of 4096 reads at most 4096 bytes; zero or less reads nothing and returns the
        /// digest of empty input. Access and I/O errors return null, while cancellation throws
        /// OperationCanceledException to the caller.
        /// </summary>
        private static string ComputeHash(string path, long maxBytes, CancellationToken cancel = default(CancellationToken))
        {
            try
            {
                using (var sha = new SHA256Managed())
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read,
                                                  ChunkSize, FileOptions.SequentialScan))
                {
                    var buf = new byte[ChunkSize];
                    long remaining = maxBytes;
                    int readCount = 0;
                    while (remaining > 0)
                    {
                        cancel.ThrowIfCancellationRequested();

                        int chunk = (int)Math.Min(buf.Length, remaining);
                        int read = stream.Read(buf, 0, chunk);
                        if (read == 0) break;
                        sha.TransformBlock(buf, 0, read, buf, 0);
                        remaining -= read;

                        readCount++;
                        // Every 64 chunks, about 4 MiB, the thread gives up the rest of its time
                        // slice.
                        if (readCount % 64 == 0)
                        {
                            Thread.Sleep(0);
                        }
                    }
                    // Finishing with zero extra bytes completes the digest of everything already
                    // transformed.
                    sha.TransformFinalBlock(buf, 0, 0);
                    return BytesToHex(sha.Hash);
                }
            }
            catch (UnauthorizedAccessException)
            {
                return null;
            }
            catch (IOException)
            {
                return null;
            }
        }

        private static string BytesToHex(byte[] bytes)
        {
            var sb = new StringBuilder(bytes.Length * 2);
            foreach (byte b in bytes)
                sb.Append(b.ToString("x2"));
            return sb.ToString();
        }
    }
}
