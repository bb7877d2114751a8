/*
 * Plain data records for a recording with its sidecar files and for one replay trash folder.
 * FileCount and TotalBytes are recomputed from Files on every read, so Files must be set before
 * either is used.
 */
#nullable disable
using System.Linq;
using UnityEngine;

namespace RepoReplay
{
    internal sealed class ReplayBundle { internal string FullPath, Name; internal ReplayBundleFile[] Files; internal int FileCount { get { return Files.Length; } } internal long TotalBytes { get { return Files.Sum(x => x.Length); } } }
    internal sealed class ReplayBundleFile { internal string Name, FullPath; internal long Length, Modified; }
    internal sealed class ReplayTrashEntry { internal string DirectoryPath, Name; internal ReplayBundleFile[] Files; internal int FileCount { get { return Files.Length; } } internal long TotalBytes { get { return Files.Sum(x => x.Length); } } }
}
