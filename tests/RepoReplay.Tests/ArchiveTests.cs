/*
 * Drives the game harness through a recording and then the F8 archive's delete, trash, restore and
 * empty-trash buttons, checking both the on-screen labels and what is left in the replay folder on
 * disk. ArchiveRuleTests calls ReplayLibrary directly in a temp folder to show that a trash
 * listing or trashed entry that changed after it was read is refused.
 */
using Xunit;

namespace RepoReplay.Tests;

[Collection("game")]
public class ArchiveTests
{
    /// <summary>
    /// Each piece is the output after one screen command; Skip(1) drops the text before the first
    /// one, so screens[0] here is the first screen of the script just played.
    /// </summary>
    static string[] Screens(GameRun run) => run.Output.Split("> screen").Skip(1).ToArray();

    [Fact]
    public void RecordingIsDeletedRestoredAndTrashEmptiedFromTheArchive()
    {
        // Leaving for the menu ends the automatic recording, then F8 opens the archive with that
        // recording listed.
        var run = new GameRun().Play("mission\nrun 1.2\nmenu\nrun 1\npress F8\nrun 0.1\nscreen");
        string[] bundle = Directory.GetFiles(run.Replays);
        string name = Path.GetFileName(run.Bundle("").Single());
        // The list row is the file name without prefix and extension, underscores as spaces:
        // "replay_a_b.repo_rep" shows as "a b".
        string row = name.Replace("replay_", "").Replace(".repo_rep", "").Replace('_', ' ');
        // The main file plus at least one sidecar, so the row's file count is checked against a
        // real bundle.
        Assert.True(bundle.Length > 1);
        Assert.Contains("\"" + row + "\"", run.Output);
        Assert.Contains(" / " + bundle.Length + " files\"", run.Output);

        run.Play("press F8\nrun 0.1\nclick DELETE\nrun 0.1\nscreen\nclick MOVE TO TRASH\nrun 0.1\nscreen");
        string[] screens = Screens(run);
        Assert.Contains("\"DELETE THIS RECORDING?\"", screens[0]);
        Assert.Contains("\"" + bundle.Length + " files / ", screens[0]);
        Assert.Contains("\"NO RECORDINGS YET\"", screens[1]);
        Assert.Contains("\"TRASH: 1 / SPACE KEPT UNTIL EMPTIED\"", screens[1]);
        // The folder's top level is empty after trashing; the trash lives in a hidden subfolder,
        // so only files directly under Replays are counted.
        Assert.Empty(Directory.GetFiles(run.Replays));
        string trashed = Directory.GetDirectories(Path.Combine(run.Replays, ".ReplayTrash")).Single();
        string[] manifest = File.ReadAllLines(Path.Combine(trashed, "bundle.info"));
        // The manifest starts with its format tag and the main file name; the rest lists every
        // bundle file, and the folder holds those plus bundle.info, hence the extra file on the
        // next lines.
        Assert.Equal(new[] { "REPO_REPLAY_TRASH_1", name }, manifest.Take(2));
        Assert.Equal(bundle.Select(Path.GetFileName).Order(), manifest.Skip(2).Order());
        Assert.Equal(bundle.Length + 1, Directory.GetFiles(trashed).Length);

        // Restore, trash it again, then empty the trash and confirm the permanent delete.
        run.Play("press F8\nrun 0.1\nclick RESTORE LAST\nrun 0.1\nscreen\nclick DELETE\nclick MOVE TO TRASH\nclick EMPTY TRASH\nrun 0.1\nscreen\nclick DELETE PERMANENTLY\nrun 0.1\nscreen");
        screens = Screens(run);
        Assert.Contains("\"Recording restored from replay trash.\"", screens[0]);
        Assert.Contains("\"" + row + "\"", screens[0]);
        Assert.Contains("\"TRASH: 0 / SPACE KEPT UNTIL EMPTIED\"", screens[0]);
        Assert.Contains("\"EMPTY REPLAY TRASH?\"", screens[1]);
        Assert.Contains("\"1 recordings / " + bundle.Length + " files / ", screens[1]);
        Assert.Contains("\"Replay trash permanently emptied.\"", screens[2]);
        Assert.Contains("\"NO RECORDINGS YET\"", screens[2]);
        // AllDirectories makes sure no trash folder still holds a file.
        Assert.Empty(Directory.GetFiles(run.Replays, "*", SearchOption.AllDirectories));
    }
}

public class ArchiveRuleTests
{
    /// <summary>
    /// xUnit builds a new instance per test, so each test gets its own empty temp folder.
    /// </summary>
    readonly string root = Directory.CreateTempSubdirectory().FullName;

    /// <summary>
    /// Builds a two-file bundle (main file and .targets) and moves it to trash, returning the trash
    /// entry.
    /// </summary>
    ReplayTrashEntry Trashed(string name)
    {
        string path = Path.Combine(root, name);
        File.WriteAllText(path, "rep");
        File.WriteAllText(path + ".targets", "t");
        return ReplayLibrary.MoveToTrash(root, ReplayLibrary.Inspect(root, path));
    }

    [Fact]
    public void TrashChangedAfterReviewIsRefused()
    {
        var first = Trashed("replay_1.repo_rep");
        // This listing holds only the first entry; trashing a second afterwards makes EmptyTrash
        // refuse it and leave both folders in place.
        var reviewed = ReplayLibrary.Trash(root);
        var second = Trashed("replay_2.repo_rep");
        Assert.Equal("Trash changed. Review the confirmation again.",
            Assert.Throws<IOException>(() => ReplayLibrary.EmptyTrash(root, reviewed)).Message);
        Assert.True(Directory.Exists(first.DirectoryPath) && Directory.Exists(second.DirectoryPath));

        // Changing a trashed file's size after the entry was read makes Restore refuse it.
        File.AppendAllText(Path.Combine(first.DirectoryPath, "replay_1.repo_rep.targets"), "more");
        Assert.Equal("Trashed recording changed; refresh the archive.",
            Assert.Throws<IOException>(() => ReplayLibrary.Restore(root, first)).Message);
    }
}
