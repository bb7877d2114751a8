using Xunit;

namespace RepoReplay.Tests;

[Collection("game")]
public class StartTests
{
    [Fact]
    public void GameLoadsPluginOpensArchiveArmsAndCancels()
    {
        var run = new GameRun().Play("run 0.5\npress F8\nrun 0.3\nscreen\npress F6\nrun 0.3\nscreen\npress F6\nrun 0.3\nscreen");
        Assert.Contains("loaded; Unity=", run.Log);
        Assert.Contains("Harmony hook", run.Log);
        Assert.Contains("\"NO RECORDINGS YET\"", run.Output);
        Assert.Contains("\"RECORD [F6]\"", run.Output);
        Assert.Contains("ARMED / recording starts when the mission is ready. F6 cancels.", run.Output);
        Assert.Contains("Recording cancelled.", run.Output);
        Assert.True(Directory.Exists(run.Replays));
        string config = File.ReadAllText(run.Config);
        foreach (string entry in new[] { "[Recording]", "[Playback]", "[Shortcuts]", "Library = F8", "Record = F6" })
            Assert.Contains(entry, config);
    }

    [Fact]
    public void EditedShortcutMovesTheArchiveAndIsolatedFlagIsRefused()
    {
        var run = new GameRun().Play("run 0.2");
        File.WriteAllText(run.Config, File.ReadAllText(run.Config).Replace("Library = F8", "Library = F9"));
        run.Play("press F8\nrun 0.2\nscreen\npress F9\nrun 0.2\nscreen");
        Assert.Contains("\"F9 / HIDE\"", run.Output);
        string[] parts = run.Output.Split("> press F9");
        Assert.DoesNotContain("NO RECORDINGS YET", parts[0]);
        Assert.Contains("NO RECORDINGS YET", parts[1]);

        var isolated = new GameRun().Play("run 0.2", "--repo-replay-isolated");
        Assert.Contains("Refusing isolated tests without the isolated persistent-data path.", isolated.Log);
    }
}
