/*
 * The contract shared by NativeProvider and DiscUtilsProvider: a display name, whether a root is
 * theirs to list, and the listing itself as FileEntry objects filtered by ScanOptions.
 */
using System.Collections.Generic;
using DupeCat.Core;

namespace DupeCat.Filesystem
{
    public interface IFileSystemProvider
    {
        string ProviderName { get; }
        bool CanHandle(string root);
        IEnumerable<FileEntry> EnumerateFiles(string root, ScanOptions options);
    }
}
