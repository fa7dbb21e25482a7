/*
 * Describes one scanned file: its path, size, timestamp, cached hashes and whether it is the copy
 * to keep, plus display helpers excluded from JSON.
 */
using System;
using System.IO;
using Newtonsoft.Json;

namespace DupeCat.Core
{
    [Serializable]
    public class FileEntry
    {
        public string FullPath { get; set; }
        public long Size { get; set; }
        public DateTime LastModified { get; set; }
        public string PartialHash { get; set; }
        public string FullHash { get; set; }
        
        [JsonIgnore]
        public bool HashedWithCuda { get; set; }

        public string ProviderName { get; set; }
        public bool IsCanonical { get; set; }

        [JsonIgnore]
        public string FileName { get { return Path.GetFileName(FullPath); } }
        [JsonIgnore]
        public string Directory { get { return Path.GetDirectoryName(FullPath); } }
        /// <summary>
        /// Includes the dot and is upper-cased, so photo.jpg gives .JPG.
        /// </summary>
        [JsonIgnore]
        public string Extension { get { return Path.GetExtension(FullPath).ToUpperInvariant(); } }
        [JsonIgnore]
        public string SizeFormatted { get { return FormatSize(Size); } }

        /// <summary>
        /// Uses binary units, with one decimal up to MB and two from GB: 1536 gives 1.5 KB and
        /// 1073741824 gives 1.00 GB. The decimal separator follows the current culture.
        /// </summary>
        public static string FormatSize(long bytes)
        {
            if (bytes < 1024) return bytes + " B";
            if (bytes < 1048576) return (bytes / 1024.0).ToString("F1") + " KB";
            if (bytes < 1073741824) return (bytes / 1048576.0).ToString("F1") + " MB";
            if (bytes < 1099511627776L) return (bytes / 1073741824.0).ToString("F2") + " GB";
            return (bytes / 1099511627776.0).ToString("F2") + " TB";
        }

        public override string ToString()
        {
            return string.Format("{0} [{1}]", FileName, SizeFormatted);
        }
    }
}
