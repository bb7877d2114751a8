/*
 * Unit tests that run without the game harness: shortcut text parses back to what ToString wrote,
 * ReplayWriter refuses malformed input, and ReplayLibrary keeps its bundle and trash rules in a
 * temp folder of its own per test.
 */
using RepoReplay;
using UnityEngine;
using Xunit;

namespace RepoReplay.Tests;

public class ShortcutRuleTests
{
    [Fact]
    public void TryParseReadsBackWhatToStringStores()
    {
        // Modifier names are read regardless of case, and ToString then TryParse gives the same
        // text again.
        Assert.True(ReplayShortcut.TryParse("ctrl+Shift+F9", out var shortcut));
        Assert.Equal(KeyCode.F9, shortcut.Key);
        Assert.Equal(ReplayModifiers.Control | ReplayModifiers.Shift, shortcut.Modifiers);
        Assert.True(ReplayShortcut.TryParse(shortcut.ToString(), out var again));
        Assert.Equal(shortcut.ToString(), again.ToString());
        // A modifier that is also the key itself is dropped: Shift+LeftShift parses with no
        // modifiers.
        Assert.True(ReplayShortcut.TryParse("Shift+LeftShift", out var modifierKey));
        Assert.Equal(ReplayModifiers.None, modifierKey.Modifiers);
    }

    /// <summary>
    /// Refused: empty text, the reserved Escape, None, a repeated modifier, the unknown Meta and a
    /// bare number.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("Escape")]
    [InlineData("None")]
    [InlineData("Ctrl+Ctrl+F1")]
    [InlineData("Meta+F1")]
    [InlineData("99999")]
    public void TryParseRefuses(string text) => Assert.False(ReplayShortcut.TryParse(text, out _));
}

public class ReplayFileRuleTests
{
    /// <summary>
    /// Two nodes, the root path "" and child "0"; Frame below gives entity 7 a matching pair of
    /// node states.
    /// </summary>
    static EntityDefinition Entity(int id) => new EntityDefinition
    {
        Id = id, Kind = EntityKind.Enemy, Name = "Enemy",
        Nodes = { new NodeDefinition { Path = "" }, new NodeDefinition { Path = "0" } },
    };

    static ReplayFrame Frame(float time, float x) => new ReplayFrame
    {
        Time = time,
        States = { new EntityState { Id = 7, Active = true, Nodes = { new NodeState { Position = new Vec3(x, 1, 2) }, new NodeState() } } },
    };

    [Fact]
    public void WriterRefusesBadInput()
    {
        string dir = Directory.CreateTempSubdirectory().FullName, path = Path.Combine(dir, "replay_b.repo_rep");
        using var writer = new ReplayWriter(path, new ReplayHeader());
        // Complete before any entity or frame is refused, as are an undefined kind 5, a repeated
        // id 7 and a frame at 0.5 s after one at 1 s.
        Assert.Throws<InvalidDataException>(() => writer.Complete());
        Assert.Throws<InvalidDataException>(() => writer.AddEntity(new EntityDefinition { Id = 3, Kind = (EntityKind)5, Nodes = { new NodeDefinition() } }));
        writer.AddEntity(Entity(7));
        Assert.Throws<InvalidDataException>(() => writer.AddEntity(Entity(7)));
        writer.WriteFrame(Frame(1f, 0f));
        Assert.Throws<InvalidDataException>(() => writer.WriteFrame(Frame(0.5f, 0f)));
    }
}

public class LibraryRuleTests
{
    readonly string root = Directory.CreateTempSubdirectory().FullName;

    /// <summary>
    /// The main file plus one file per suffix, each holding its suffix as content.
    /// </summary>
    string Recording(string name, params string[] sidecars)
    {
        string path = Path.Combine(root, name);
        File.WriteAllText(path, "rep");
        foreach (string suffix in sidecars) File.WriteAllText(path + suffix, suffix);
        return path;
    }

    [Fact]
    public void BundleTakesOnlyItsSidecarsAndRestoreRefusesAClash()
    {
        // .v001.wav and .s0001.wav count as sidecars and .v01.wav does not, so FileCount is the
        // main file plus three.
        string path = Recording("replay_1.repo_rep", ".targets", ".v001.wav", ".s0001.wav");
        File.WriteAllText(Path.Combine(root, "replay_1.repo_rep.v01.wav"), "not a sidecar");
        var bundle = ReplayLibrary.Inspect(root, path);
        Assert.Equal(4, bundle.FileCount);
        var entry = ReplayLibrary.MoveToTrash(root, bundle);
        // A new file at a trashed file's old path makes Restore refuse rather than overwrite it.
        File.WriteAllText(path + ".targets", "clash");
        var clash = Assert.Throws<IOException>(() => ReplayLibrary.Restore(root, entry));
        Assert.StartsWith("Restore would overwrite an existing recording file: ", clash.Message);

        // A trash folder that cannot be removed (its parent made immutable) fails the restore's last
        // step: the files and the manifest go back, so the entry lists and restores once it is free.
        File.Delete(path + ".targets");
        string trash = Path.Combine(root, ".ReplayTrash");
        // Runs the Linux chattr tool on the trash folder and requires it to succeed; +i makes the
        // folder immutable, so nothing inside it can be removed.
        void Chattr(string flag) { using var chattr = System.Diagnostics.Process.Start("chattr", new[] { flag, trash }); chattr.WaitForExit(); Assert.Equal(0, chattr.ExitCode); }
        Chattr("+i");
        // finally clears the flag even when the assertion fails, so the next restore and the temp
        // folder are not left blocked.
        try { Assert.ThrowsAny<Exception>(() => ReplayLibrary.Restore(root, entry)); }
        finally { Chattr("-i"); }
        // The failed restore rolled back: the main file is not at its old path.
        Assert.False(File.Exists(path));
        // The rolled-back entry is listed once again and now restores in full.
        ReplayLibrary.Restore(root, Assert.Single(ReplayLibrary.Trash(root)));
        Assert.Equal(4, ReplayLibrary.Inspect(root, path).FileCount);
    }

    [Fact]
    public void ChecksRefuseChangedUnfinishedAndLooseFiles()
    {
        string path = Recording("replay_2.repo_rep", ".targets");
        var bundle = ReplayLibrary.Inspect(root, path);
        // Growing a file after Inspect makes the bundle stale, so MoveToTrash refuses it.
        File.AppendAllText(path + ".targets", "more");
        Assert.Equal("Recording files changed. Review the deletion again.",
            Assert.Throws<IOException>(() => ReplayLibrary.MoveToTrash(root, bundle)).Message);

        // A .partial sidecar marks a recording still being written, and Inspect refuses it.
        File.WriteAllText(path + ".effects.partial", "");
        Assert.Equal("Recording still has unfinished sidecars; wait for it to finish.",
            Assert.Throws<IOException>(() => ReplayLibrary.Inspect(root, path)).Message);
        File.Delete(path + ".effects.partial");

        ReplayLibrary.MoveToTrash(root, ReplayLibrary.Inspect(root, path));
        // Any file at the trash's top level that is not an entry folder makes the listing refuse.
        File.WriteAllText(Path.Combine(root, ".ReplayTrash", "loose.txt"), "x");
        Assert.Equal("Unexpected files in replay trash; inspect the folder before emptying it.",
            Assert.Throws<IOException>(() => ReplayLibrary.Trash(root)).Message);
        // A recording outside the root folder is refused.
        Assert.Throws<IOException>(() => ReplayLibrary.Inspect(root, Path.Combine(Path.GetTempPath(), "x.repo_rep")));
    }
}
