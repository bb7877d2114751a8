/*
 * Each operation rebuilds its view from disk and compares it with a snapshot the caller already
 * reviewed, using file name, length and last write time. It refuses to act if anything differs.
 * Inspect snapshots a recording and its recognised sidecars. MoveToTrash moves them into a new
 * folder under .ReplayTrash together with a manifest. Trash lists those folders by reading their
 * manifests, and Restore and EmptyTrash act on entries from that list. Paths are confined to the
 * replay root and its trash, names are screened, links are refused, and a move that fails partway
 * is undone as far as possible before the exception is rethrown.
 */
using System.Text;

namespace RepoReplay;

/// <summary>Inspects a local recording with its sidecar files and moves it to, restores it from, or
/// empties a replay trash folder after checking that nothing changed since it was reviewed.</summary>
internal static class ReplayLibrary
{
    private const string TrashName = ".ReplayTrash";
    private const string Manifest = "bundle.info";
    private const string Magic = "REPO_REPLAY_TRASH_1";

    /// <summary>
    /// Paths compare case-insensitively where the directory separator is a backslash, and exactly
    /// otherwise.
    /// </summary>
    private static StringComparison Comparison =>
        Path.DirectorySeparatorChar == '\\' ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

    internal static ReplayBundle Inspect(string directory, string recordingPath)
    {
        string root = Root(directory), path = Path.GetFullPath(recordingPath);
        // The recording must sit directly in the root, have a screened name and end in .repo_rep.
        if (!string.Equals(Path.GetDirectoryName(path), root, Comparison) ||
            !SafeName(Path.GetFileName(path)) ||
            !path.EndsWith(".repo_rep", StringComparison.OrdinalIgnoreCase))
            throw new IOException("Choose a recording directly inside the replay folder.");
        CheckFile(path);

        string name = Path.GetFileName(path);
        var files = new List<ReplayBundleFile>();
        foreach (string candidate in Directory.EnumerateFiles(root))
        {
            string candidateName = Path.GetFileName(candidate);
            // Any sidecar still ending in .partial blocks the operation, for example
            // a.repo_rep.audio.wav.partial.
            if (candidateName.StartsWith(name + ".", Comparison) &&
                candidateName.EndsWith(".partial", StringComparison.OrdinalIgnoreCase))
                throw new IOException("Recording still has unfinished sidecars; wait for it to finish.");
            // Files in the root that are unrelated to the recording are ignored.
            if (string.Equals(candidateName, name, Comparison) || Associated(name, candidateName))
                files.Add(Snapshot(candidate));
        }
        if (File.Exists(path + ".partial")) throw new IOException("Recording is unfinished.");

        return new ReplayBundle
        {
            FullPath = path,
            Name = name,
            Files = files.OrderBy(x => x.Name, StringComparer.Ordinal).ToArray(),
        };
    }

    internal static ReplayTrashEntry MoveToTrash(string directory, ReplayBundle approved)
    {
        if (approved is null) throw new ArgumentNullException(nameof(approved));
        string root = Root(directory);
        // The approved snapshot is checked against a fresh inspection of the same path before
        // anything moves.
        ReplayBundle fresh = Inspect(root, approved.FullPath);
        if (!SameFiles(approved.Files, fresh.Files))
            throw new IOException("Recording files changed. Review the deletion again.");
        string trash = Path.Combine(root, TrashName);
        Directory.CreateDirectory(trash);
        CheckDirectory(trash);
        // A UTC timestamp with seven fractional digits plus a GUID gives each folder a unique name
        // that sorts chronologically under ordinal order.
        string folder = Path.Combine(trash,
            DateTime.UtcNow.ToString("yyyyMMdd_HHmmss_fffffff") + "_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        CheckDirectory(folder);
        var moved = new List<ReplayBundleFile>();
        try
        {
            // Sidecars sort first (key 0) and the recording file (key 1) moves last.
            foreach (ReplayBundleFile source in fresh.Files.OrderBy(x => x.Name == fresh.Name ? 1 : 0))
            {
                CheckFile(source.FullPath);
                File.Move(source.FullPath, Path.Combine(folder, source.Name));
                moved.Add(source);
            }
            // The manifest holds the magic line, the recording name, then every moved file name,
            // including the recording itself.
            var lines = new List<string> { Magic, fresh.Name };
            lines.AddRange(fresh.Files.Select(x => x.Name));
            File.WriteAllLines(Path.Combine(folder, Manifest), lines, new UTF8Encoding(false));
            return ReadTrash(root, folder);
        }
        catch
        {
            // Rollback runs newest move first and only returns a file whose original slot is still
            // empty; errors are ignored. The folder is removed only if nothing is left in it.
            foreach (ReplayBundleFile source in moved.AsEnumerable().Reverse())
            {
                string movedPath = Path.Combine(folder, source.Name);
                if (File.Exists(movedPath) && !File.Exists(source.FullPath))
                    try { File.Move(movedPath, source.FullPath); } catch { }
            }
            if (!Directory.EnumerateFileSystemEntries(folder).Any())
                Directory.Delete(folder);
            throw;
        }
    }

    internal static ReplayTrashEntry[] Trash(string directory)
    {
        string root = Root(directory), trash = Path.Combine(root, TrashName);
        if (!Directory.Exists(trash)) return [];
        CheckDirectory(trash);
        var items = new List<ReplayTrashEntry>();
        // Descending ordinal order lists the newest folders first. Any folder that fails
        // validation throws instead of being skipped.
        foreach (string folder in Directory.EnumerateDirectories(trash).OrderByDescending(x => x, StringComparer.Ordinal))
            items.Add(ReadTrash(root, folder));
        // Loose files directly in the trash folder are checked only after every entry has been
        // read.
        if (Directory.EnumerateFiles(trash).Any())
            throw new IOException("Unexpected files in replay trash; inspect the folder before emptying it.");
        return items.ToArray();
    }

    internal static void Restore(string directory, ReplayTrashEntry entry)
    {
        if (entry is null) throw new ArgumentNullException(nameof(entry));
        string root = Root(directory);
        ReplayTrashEntry fresh = ReadTrash(root, entry.DirectoryPath);
        if (!SameFiles(entry.Files, fresh.Files))
            throw new IOException("Trashed recording changed; refresh the archive.");
        // A file or directory already at a target name blocks the whole restore before anything
        // moves.
        foreach (ReplayBundleFile file in fresh.Files)
            if (File.Exists(Path.Combine(root, file.Name)) || Directory.Exists(Path.Combine(root, file.Name)))
                throw new IOException("Restore would overwrite an existing recording file: " + file.Name);

        var restored = new List<ReplayBundleFile>();
        string manifest = Path.Combine(fresh.DirectoryPath, Manifest);
        byte[] manifestBytes = null;
        try
        {
            // The same order as MoveToTrash: sidecars first, recording last.
            foreach (ReplayBundleFile file in fresh.Files.OrderBy(x => x.Name == fresh.Name ? 1 : 0))
            {
                CheckFile(file.FullPath);
                File.Move(file.FullPath, Path.Combine(root, file.Name));
                restored.Add(file);
            }
            // The manifest is deleted only after every file is back. Directory.Delete then throws
            // if anything else remains, and the catch returns the files and the manifest to the
            // trash folder.
            manifestBytes = File.ReadAllBytes(manifest);
            File.Delete(manifest);
            Directory.Delete(fresh.DirectoryPath);
        }
        catch
        {
            // Restored files are moved back newest first, only where the trash slot is still free.
            foreach (ReplayBundleFile file in restored.AsEnumerable().Reverse())
            {
                string current = Path.Combine(root, file.Name);
                if (File.Exists(current) && !File.Exists(file.FullPath))
                    try { File.Move(current, file.FullPath); } catch { }
            }
            if (manifestBytes != null && !File.Exists(manifest))
                try { File.WriteAllBytes(manifest, manifestBytes); } catch { }
            throw;
        }
    }

    internal static void EmptyTrash(string directory, ReplayTrashEntry[] approved)
    {
        if (approved is null) throw new ArgumentNullException(nameof(approved));
        ReplayTrashEntry[] fresh = Trash(Root(directory));
        // approved must be in the order Trash returns, because entries are compared by position,
        // path and file snapshot.
        if (fresh.Length != approved.Length)
            throw new IOException("Trash changed. Review the confirmation again.");
        for (int i = 0; i < fresh.Length; i++)
            if (!string.Equals(fresh[i].DirectoryPath, approved[i].DirectoryPath, Comparison) ||
                !SameFiles(fresh[i].Files, approved[i].Files))
                throw new IOException("Trash changed. Review the confirmation again.");
        foreach (ReplayTrashEntry item in fresh)
        {
            foreach (ReplayBundleFile file in item.Files)
            {
                // Each file is checked again just before it is deleted. If one fails, the entries
                // already processed stay deleted.
                CheckFile(file.FullPath);
                File.Delete(file.FullPath);
            }
            CheckFile(Path.Combine(item.DirectoryPath, Manifest));
            File.Delete(Path.Combine(item.DirectoryPath, Manifest));
            // The non-recursive delete throws if anything besides the listed files and the
            // manifest appeared in the folder.
            Directory.Delete(item.DirectoryPath);
        }
    }

    private static ReplayTrashEntry ReadTrash(string root, string folder)
    {
        string trash = Path.Combine(root, TrashName);
        folder = Path.GetFullPath(folder);
        // The folder must be a direct child of the trash folder under this root.
        if (!string.Equals(Path.GetDirectoryName(folder), trash, Comparison))
            throw new IOException("Trash entry is outside the replay trash.");
        CheckDirectory(trash);
        CheckDirectory(folder);
        string manifest = Path.Combine(folder, Manifest);
        CheckFile(manifest);
        // The manifest is limited to 1 MiB and between 3 and 8192 lines: magic, recording, then at
        // least one file.
        if (new FileInfo(manifest).Length > 1024 * 1024) throw new IOException("Trash manifest is too large.");
        string[] lines = File.ReadAllLines(manifest);
        if (lines.Length < 3 || lines.Length > 8192 || lines[0] != Magic ||
            !SafeName(lines[1]) || !lines[1].EndsWith(".repo_rep", StringComparison.OrdinalIgnoreCase))
            throw new IOException("Invalid replay trash manifest.");
        string recording = lines[1];
        // The set rejects duplicate names, using the platform's case rules.
        var names = new HashSet<string>(Path.DirectorySeparatorChar == '\\'
            ? StringComparer.OrdinalIgnoreCase
            : StringComparer.Ordinal);
        var files = new List<ReplayBundleFile>();
        for (int i = 2; i < lines.Length; i++)
        {
            string name = lines[i];
            if (!SafeName(name) || (!string.Equals(name, recording, Comparison) &&
                !Associated(recording, name)) || !names.Add(name))
                throw new IOException("Invalid file in replay trash manifest.");
            files.Add(Snapshot(Path.Combine(folder, name)));
        }
        if (!names.Contains(recording)) throw new IOException("Replay trash lacks its recording file.");
        // Any entry that is neither the manifest nor a listed file makes the whole entry invalid.
        foreach (string entry in Directory.EnumerateFileSystemEntries(folder))
            if (Path.GetFileName(entry) != Manifest && !names.Contains(Path.GetFileName(entry)))
                throw new IOException("Unexpected entry in replay trash; nothing was deleted: " +
                                      Path.GetFileName(entry));
        return new ReplayTrashEntry
        {
            DirectoryPath = folder,
            Name = recording,
            Files = files.OrderBy(x => x.Name, StringComparer.Ordinal).ToArray(),
        };
    }

    internal static bool Associated(string recording, string candidate)
    {
        if (!SafeName(recording) || !SafeName(candidate) ||
            !candidate.StartsWith(recording + ".", Comparison)) return false;
        // The suffix is everything after the recording name, for example .camera in
        // a.repo_rep.camera.
        string suffix = candidate[recording.Length..];
        // Accepts a fixed set of sidecar suffixes or numbered WAV files. For example, .v012.wav
        // passes Numbered(".v", 3): its length 9 meets 2 + 3 + 4, and 012 are all digits.
        return suffix is ".targets" or ".effects" or ".spatial" or ".repo_visuals" or
                   ".voices" or ".camera" or ".appearance" or ".audio.info" or ".mouth" or
                   ".audio.wav" or ".voice.wav" ||
               Numbered(suffix, ".v", 3) || Numbered(suffix, ".s", 4);
    }

    private static bool Numbered(string suffix, string prefix, int digits)
    {
        // Only a minimum digit count is enforced, so .v1234.wav also passes while .v12.wav (length
        // 8) fails.
        if (suffix.Length < prefix.Length + digits + 4 || !suffix.StartsWith(prefix, StringComparison.Ordinal) ||
            !suffix.EndsWith(".wav", StringComparison.Ordinal)) return false;
        for (int i = prefix.Length; i < suffix.Length - 4; i++)
            if (suffix[i] is < '0' or > '9') return false;
        return true;
    }

    /// <summary>
    /// Rejects empty names, . and .., names of 240 characters or more, and names containing
    /// separators, drive colons, wildcards, quotes, pipes, NUL or line breaks.
    /// </summary>
    private static bool SafeName(string name) =>
        !string.IsNullOrEmpty(name) && name is not "." and not ".." && name.Length < 240 &&
        name.IndexOfAny(['/', '\\', ':', '\0', '\r', '\n', '*', '?', '"', '<', '>', '|']) < 0;

    private static string Root(string directory)
    {
        // Trailing separators are trimmed so the root matches Path.GetDirectoryName results in the
        // containment checks.
        string root = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        CheckDirectory(root);
        return root;
    }

    private static void CheckDirectory(string path)
    {
        // Directories that are reparse points, such as symbolic links or junctions, are refused.
        if (!Directory.Exists(path) || (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("Replay directories must be real directories, not links.");
    }

    private static void CheckFile(string path)
    {
        // Fails for a missing path, a directory or a reparse point.
        if (!File.Exists(path) || (File.GetAttributes(path) & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
            throw new IOException("Replay file is unavailable or is a symbolic link: " + Path.GetFileName(path));
    }

    private static ReplayBundleFile Snapshot(string path)
    {
        CheckFile(path);
        var info = new FileInfo(path);
        return new ReplayBundleFile
        {
            Name = info.Name,
            FullPath = info.FullName,
            Length = info.Length,
            Modified = info.LastWriteTimeUtc.Ticks,
        };
    }

    /// <summary>
    /// Compares by position, so both arrays must be sorted the same way. Full paths are not
    /// compared, only name, length and write time.
    /// </summary>
    private static bool SameFiles(ReplayBundleFile[] a, ReplayBundleFile[] b)
    {
        if (a.Length != b.Length) return false;
        for (int i = 0; i < a.Length; i++)
            if (a[i].Name != b[i].Name || a[i].Length != b[i].Length || a[i].Modified != b[i].Modified)
                return false;
        return true;
    }
}
