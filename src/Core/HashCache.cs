/*
 * Remembers partial and full hashes per file path so unchanged files need not be rehashed across
 * runs. Entries sit in a case-insensitive dictionary under a reader-writer lock. They are
 * persisted to DupeCat.cache in the working directory, one pipe-separated line per update. The
 * constructor loads and compacts that file, then starts a background thread that appends queued
 * updates. AddOrUpdate feeds both the dictionary and the queue, and Dispose stops the thread once
 * the queue is drained.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace DupeCat.Core
{
    public class HashCache : IDisposable
    {
        private class CacheEntry
        {
            public string Path;
            public long Size;
            public long Ticks;
            public string PartialHash;
            public string FullHash;
        }

        // Thread-safe read lock on the dictionary
        private readonly Dictionary<string, CacheEntry> _cache;
        private readonly ReaderWriterLockSlim _dictLock = new ReaderWriterLockSlim();

        private readonly string _cachePath;
        private readonly Thread _writerThread;
        private readonly Queue<CacheEntry> _writeQueue;
        private readonly object _queueLock = new object();
        private bool _isDisposed = false;

        /// <summary>
        /// Loading must finish first, because compaction replaces the file that the writer then
        /// opens for append.
        /// </summary>
        public HashCache()
        {
            _cache = new Dictionary<string, CacheEntry>(StringComparer.OrdinalIgnoreCase);
            _cachePath = Path.Combine(Environment.CurrentDirectory, "DupeCat.cache");
            _writeQueue = new Queue<CacheEntry>();

            LoadAndCompact();
            _writerThread = new Thread(WriterLoop) { IsBackground = true, Name = "DatabaseWriterThread" };
            _writerThread.Start();
        }

        private void LoadAndCompact()
        {
            string bakPath = _cachePath + ".bak";
            // If the main file is missing but a backup exists, the backup is restored; this covers
            // a stop between the delete and the move at the end of compaction.
            if (!File.Exists(_cachePath))
            {
                if (File.Exists(bakPath))
                {
                    try { File.Copy(bakPath, _cachePath); } catch { }
                }
                else return;
            }

            try
            {
                // Read sequentially. Strip off broken tails.
                using (var reader = new StreamReader(new FileStream(_cachePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        string[] parts = line.Split('|');
                        // Only lines with six fields ending in EOR are kept, so a path containing
                        // | is dropped; a later line for the same path replaces an earlier one.
                        if (parts.Length == 6 && parts[5] == "EOR")
                        {
                            // A size or tick that fails to parse throws to the outer catch, which
                            // keeps the entries read so far and skips compaction.
                            CacheEntry entry = new CacheEntry
                            {
                                Path = parts[0],
                                Size = long.Parse(parts[1]),
                                Ticks = long.Parse(parts[2]),
                                PartialHash = parts[3],
                                FullHash = parts[4]
                            };
                            _cache[parts[0]] = entry;
                        }
                    }
                }

                // Compaction
                string tmpPath = _cachePath + ".tmp";
                // Writes one line per surviving path to a temporary file, collapsing repeated
                // updates.
                using (var writer = new StreamWriter(new FileStream(tmpPath, FileMode.Create, FileAccess.Write, FileShare.None)))
                {
                    foreach (var kvp in _cache)
                    {
                        writer.WriteLine($"{kvp.Key}|{kvp.Value.Size}|{kvp.Value.Ticks}|{kvp.Value.PartialHash}|{kvp.Value.FullHash}|EOR");
                    }
                }

                // The old file is kept as .bak before the compacted copy takes its place.
                if (File.Exists(_cachePath)) File.Copy(_cachePath, bakPath, true);
                File.Delete(_cachePath);
                File.Move(tmpPath, _cachePath);
            }
            catch { }
        }

        private void WriterLoop()
        {
            StreamWriter writer = null;
            try
            {
                // AutoFlush sends each line to the file as it is written; if opening fails, queued
                // entries are still dequeued but not written.
                writer = new StreamWriter(new FileStream(_cachePath, FileMode.Append, FileAccess.Write, FileShare.Read));
                writer.AutoFlush = true;
            }
            catch { }

            while (true)
            {
                CacheEntry entry = null;
                lock (_queueLock)
                {
                    while (_writeQueue.Count == 0 && !_isDisposed)
                    {
                        Monitor.Wait(_queueLock);
                    }
                    // After Dispose the loop keeps dequeuing until the queue is empty, so earlier
                    // updates are still written.
                    if (_isDisposed && _writeQueue.Count == 0) break;
                    entry = _writeQueue.Dequeue();
                }

                if (writer != null && entry != null)
                {
                    try
                    {
                        // If system crashes mid-write, this line lacks "EOR" and will be easily flagged on next start
                        writer.WriteLine($"{entry.Path}|{entry.Size}|{entry.Ticks}|{entry.PartialHash}|{entry.FullHash}|EOR");
                    }
                    catch { }
                }
            }

            if (writer != null) writer.Dispose();
        }

        public bool TryGetHashes(string path, long size, DateTime lastModified, out string partialHash, out string fullHash)
        {
            partialHash = null;
            fullHash = null;

            _dictLock.EnterReadLock();
            try
            {
                CacheEntry entry;
                if (_cache.TryGetValue(path, out entry))
                {
                    // Only an exact match of both size and tick count is a hit; any change to
                    // either returns false.
                    if (entry.Size == size && entry.Ticks == lastModified.Ticks)
                    {
                        partialHash = entry.PartialHash;
                        fullHash = entry.FullHash;
                        return true;
                    }
                }
            }
            finally
            {
                _dictLock.ExitReadLock();
            }
            return false;
        }

        public void AddOrUpdate(string path, long size, DateTime lastModified, string partialHash, string fullHash)
        {
            var entry = new CacheEntry
            {
                Path = path,
                Size = size,
                Ticks = lastModified.Ticks,
                PartialHash = partialHash,
                FullHash = fullHash
            };

            // The dictionary is updated first so lookups see the new hashes at once; Pulse then
            // wakes the writer.
            _dictLock.EnterWriteLock();
            try { _cache[path] = entry; }
            finally { _dictLock.ExitWriteLock(); }

            lock (_queueLock)
            {
                _writeQueue.Enqueue(entry);
                Monitor.Pulse(_queueLock);
            }
        }

        public void Dispose()
        {
            lock (_queueLock)
            {
                _isDisposed = true;
                Monitor.PulseAll(_queueLock);
            }
            // Waits at most two seconds for the writer; the lock is disposed afterwards, so no
            // lookups may follow Dispose.
            _writerThread.Join(2000);
            _dictLock.Dispose();
        }
    }
}
