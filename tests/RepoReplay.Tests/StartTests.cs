/*
 * A fresh game run loads the plugin, opens an empty archive with F8 showing the default record
 * shortcut, and creates the replay folder and a config file with its sections and default keys.
 */
using Xunit;

namespace RepoReplay.Tests;

[Collection("game")]
public class StartTests
{
    [Fact]
    public void GameLoadsPluginAndOpensArchive()
    {
        var run = new GameRun().Play("run 0.5\npress F8\nrun 0.3\nscreen");
        Assert.Contains("loaded; Unity=", run.Log);
        Assert.Contains("Harmony hook", run.Log);
        Assert.Contains("\"NO RECORDINGS YET\"", run.Output);
        Assert.Contains("\"RECORD [F6]\"", run.Output);
        Assert.True(Directory.Exists(run.Replays));
        string config = File.ReadAllText(run.Config);
        foreach (string entry in new[] { "[Recording]", "[Playback]", "[Shortcuts]", "Library = F8", "Record = F6" })
            Assert.Contains(entry, config);
    }
}
