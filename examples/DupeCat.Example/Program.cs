/*
 * The library's example: lists each root through the first provider that takes it, groups the
 * files by size, partial hash and full hash through one HashCache, prints the duplicate groups as
 * JSON and hands them to JoinEngine, as a dry run unless --apply is given.
 * Usage: [--mode MODE] [--dest DIR] [--apply] ROOT...
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using DupeCat.Core;
using DupeCat.Filesystem;
using Newtonsoft.Json;

var mode = JoinMode.SafeRecycleBin;
string destination = null;
bool apply = false;
var roots = new List<string>();
for (int i = 0; i < args.Length; i++)
{
    switch (args[i])
    {
        case "--mode": mode = Enum.Parse<JoinMode>(args[++i]); break;
        case "--dest": destination = args[++i]; break;
        case "--apply": apply = true; break;
        default: roots.Add(args[i]); break;
    }
}

var providers = new IFileSystemProvider[] { new DiscUtilsProvider(), new NativeProvider() };
var files = new List<FileEntry>();
foreach (string root in roots)
{
    IFileSystemProvider provider = providers.First(p => p.CanHandle(root));
    List<FileEntry> listed = provider.EnumerateFiles(root, new ScanOptions()).ToList();
    Console.WriteLine($"{root}: {provider.ProviderName}, {listed.Count} files");
    files.AddRange(listed);
}

using var cache = new HashCache();

// A cached hash is used while the file's size and time still match; a partial-only entry stores
// no full hash, which the cache gives back as an empty string. New hashes are stored.
string Hash(FileEntry file, bool full)
{
    cache.TryGetHashes(file.FullPath, file.Size, file.LastModified, out string partial, out string whole);
    string cached = full ? whole : partial;
    if (!string.IsNullOrEmpty(cached)) return cached;
    if (string.IsNullOrEmpty(partial)) partial = Hasher.ComputePartialHash(file.FullPath, 4096);
    if (full) whole = Hasher.ComputeFullHash(file.FullPath, CancellationToken.None);
    if (partial != null) cache.AddOrUpdate(file.FullPath, file.Size, file.LastModified, partial, whole);
    return full ? whole : partial;
}

IEnumerable<IGrouping<string, FileEntry>> Alike(IEnumerable<FileEntry> set, Func<FileEntry, string> key) =>
    set.GroupBy(key).Where(g => g.Key != null && g.Count() > 1);

List<DuplicateGroup> groups = Alike(files, f => f.Size.ToString())
    .SelectMany(g => Alike(g, f => f.PartialHash = Hash(f, false)))
    .SelectMany(g => Alike(g, f => f.FullHash = Hash(f, true)))
    .Select(g => new DuplicateGroup { Hash = g.Key, Files = g.ToList() })
    .ToList();
Console.WriteLine(JsonConvert.SerializeObject(groups, Formatting.Indented));

foreach (var op in JoinEngine.Execute(groups, mode, destination, !apply, Console.WriteLine))
{
    if (op.ErrorMessage != null) Console.WriteLine("FAILED " + op.SourcePath + ": " + op.ErrorMessage);
}
