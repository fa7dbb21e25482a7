/*
 * Filters applied while listing files: whether hidden and system files are skipped and whether
 * reparse points such as symbolic links are followed.
 */
namespace DupeCat.Core
{
    public class ScanOptions
    {
        public bool SkipHidden { get; set; }
        public bool SkipSystem { get; set; }
        public bool FollowReparsePoints { get; set; }
    }
}
