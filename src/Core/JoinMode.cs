/*
 * How JoinEngine gets rid of duplicates: to the recycle bin, deleted outright, replaced by hard
 * links to the canonical copy moved to a destination, or replaced by hard links in place.
 */
namespace DupeCat.Core
{
    public enum JoinMode
    {
        SafeRecycleBin,
        Nuclear,
        MoveAndHardlink,
        InPlaceHardlink
    }
}
