/*
 * Holds one set of files judged identical by hash and derives the size, the wasted space and which
 * copy to keep from its file list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace DupeCat.Core
{
    [Serializable]
    public class DuplicateGroup
    {
        public string Hash { get; set; }
        [JsonIgnore]
        public bool HashedWithCuda { get; set; }

        public List<FileEntry> Files { get; set; } = new List<FileEntry>();

        /// <summary>
        /// Taken from the first file only; 0 when the list is null or empty.
        /// </summary>
        public long FileSize
        {
            get
            {
                if (Files == null || Files.Count == 0) return 0;
                return Files[0].Size;
            }
        }

        public int Count
        {
            get
            {
                if (Files == null) return 0;
                return Files.Count;
            }
        }

        public long WastedBytes
        {
            get
            {
                // Every copy beyond one is waste: three 1,000-byte files give 1000 * 2 = 2,000,
                // and Max keeps an empty group at 0.
                return FileSize * Math.Max(0, Count - 1);
            }
        }

        public string WastedFormatted
        {
            get
            {
                return FileEntry.FormatSize(WastedBytes);
            }
        }

        /// <summary>
        /// The first file flagged IsCanonical wins; if none is flagged, the first file in the list
        /// is kept.
        /// </summary>
        public FileEntry Canonical
        {
            get
            {
                if (Files == null || Files.Count == 0) return null;
                FileEntry first = Files.FirstOrDefault(f => f.IsCanonical);
                return first ?? Files[0];
            }
        }

        public IEnumerable<FileEntry> Duplicates
        {
            get
            {
                // Compared by reference, so exactly the canonical instance is excluded, even if
                // another entry has the same path.
                FileEntry canon = Canonical;
                return Files.Where(f => f != canon);
            }
        }

        /// <summary>
        /// Set to the UTC construction time; deserialization can overwrite it with a stored value.
        /// </summary>
        public DateTime ScannedAt { get; set; }

        public DuplicateGroup()
        {
            ScannedAt = DateTime.UtcNow;
        }

        public override string ToString()
        {
            return string.Format("Group [{0}…] × {1} files, {2} wasted",
                Hash != null && Hash.Length >= 8 ? Hash.Substring(0, 8) : "?",
                Count,
                WastedFormatted);
        }
    }
}
