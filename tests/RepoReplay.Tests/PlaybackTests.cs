/*
 * Records a mission through the game harness, opens it from the archive, seeks by clicking the HUD
 * bar and compares positions printed by the objects command with values computed from the
 * recording read back through ReplayFile. Position pulls x, y, z from the first matching object
 * line after a marker, Near allows 0.002 per axis, and Lerp gives the straight-line point between
 * two poses. The other tests cancel a load and open a recording whose visual archive was deleted.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Xunit;

namespace RepoReplay.Tests;

[Collection("game")]
public class PlaybackTests
{
    // The seek bar of the 1920x1080 HUD spans x 39..1881 at y 1008, and y 803 once CAM KEYS is open.
    const float BarX = 39f, BarWidth = 1842f;

    static float[] Position(string output, string marker, string name)
    {
        // Searches only after the first occurrence of the marker and captures the three numbers of
        // pos=(x,y,z), parsed with the invariant culture.
        var match = Regex.Match(output.Substring(output.IndexOf(marker, StringComparison.Ordinal)), "object \"" + Regex.Escape(name) + "\" pos=\\(([^,]+),([^,]+),([^)]+)\\)");
        Assert.True(match.Success, name + " after " + marker);
        return Enumerable.Range(1, 3).Select(i => float.Parse(match.Groups[i].Value, CultureInfo.InvariantCulture)).ToArray();
    }

    static void Near(float[] expected, float[] actual)
    {
        for (int i = 0; i < 3; i++) Assert.True(Math.Abs(expected[i] - actual[i]) < 0.002f, $"axis {i}: expected {expected[i]}, got {actual[i]}");
    }

    static float[] Lerp(Vec3 a, Vec3 b, float s) => new[] { a.X + (b.X - a.X) * s, a.Y + (b.Y - a.Y) * s, a.Z + (b.Z - a.Z) * s };

    [Fact]
    public void RecordedMissionOpensSeeksToRecordedPoseSavesCameraPathAndExits()
    {
        // The menu command ends the recording. The objects Menu snapshots before and after EXIT
        // are compared at the end, and the clicks at y 803 hit the bar after CAM KEYS has moved
        // it. The first LOAD PATH runs before any path is saved, ADD KEY sets a key at the seeked
        // time, D moves the camera and K adds a second key at x 1600, and after REMOVE and a
        // second LOAD PATH, PATH / OFF turns the path on before seeking to x 1300.
        var run = new GameRun().Play("mission\nrun 4\nmenu\nrun 1.5\npress F8\nrun 0.3\nobjects Menu\nclick OPEN\nrun 0.05\nscreen\nrun 2\nscreen\n" +
            "mouse 1000 1008\ndown 0\nup 0\nrun 0.1\nscreen\nobjects Player (Clone)\n" +
            "click CAM KEYS\nrun 0.1\nclick LOAD PATH\nrun 0.1\nclick ADD KEY [K]\nmouse 1600 803\ndown 0\nup 0\nhold D\nrun 0.3\nrelease D\npress K\nrun 0.1\nclick SAVE PATH\nrun 0.1\n" +
            "click REMOVE\nrun 0.1\nclick LOAD PATH\nrun 0.1\nclick PATH / OFF\nmouse 1300 803\ndown 0\nup 0\nrun 0.1\nscreen\nobjects FreeCam\n" +
            "click EXIT\nrun 0.3\nscreen\nobjects Menu");
        Assert.Contains("\"LOADING REPLAY\"", run.Output);
        Assert.Contains("REPLAY LOAD COMPLETE", run.Log);
        Assert.Contains("scene: RepoReplay_Level - Mission", run.Output);
        Assert.Contains("FileNotFoundException", run.Log); // LOAD PATH before any path was saved
        string replay = Assert.Single(run.Bundle(""));

        using var recording = ReplayFile.Read(replay);
        float duration = recording.Duration;
        Assert.Contains("\"00:00.0 / " + ReplayUIFormat(duration) + "\"", run.Output);
        // The ghost of the first player stands where the recording interpolates it at the seek time.
        float t = duration * (1000f - BarX) / BarWidth;
        Assert.Contains("\"" + ReplayUIFormat(t) + " / ", run.Output);
        // left is the last frame at or before t; right is the next one, clamped to the last frame,
        // where span becomes 0.
        int left = Enumerable.Range(0, recording.Frames.Count).Last(i => recording.FrameTime(i) <= t);
        int right = Math.Min(left + 1, recording.Frames.Count - 1);
        float span = right == left ? 0f : (t - recording.FrameTime(left)) / (recording.FrameTime(right) - recording.FrameTime(left));
        // The first player entity in Entities.Values order; Nodes[0] below is its root node.
        int player = recording.Entities.Values.First(e => e.Kind == EntityKind.Player).Id;
        Vec3 a = recording.Frames[left].States.First(s => s.Id == player).Nodes[0].Position, b = recording.Frames[right].States.First(s => s.Id == player).Nodes[0].Position;
        Near(Lerp(a, b, span), Position(run.Output, "> objects Player (Clone)", "Player (Clone)"));

        // The saved path holds both keys; after REMOVE and LOAD PATH both rows are back, and PATH ON puts the camera on the curve.
        var keys = ReplayFile.LoadCameraPath(replay + ".camera");
        Assert.Equal(2, keys.Count);
        // Three decimal places: the first key was added at the seek time t.
        Assert.Equal(t, keys[0].Time, 3);
        Assert.Contains("\"02  " + ReplayUIFormat(keys[1].Time) + "  FOV 70\"", run.Output);
        // The click at x 1300 gives u at about 0.685 of the duration; s is u's fraction between
        // the two key times.
        float u = duration * (1300f - BarX) / BarWidth, s = (u - keys[0].Time) / (keys[1].Time - keys[0].Time);
        // The camera's weight between two keys is 0.5s + 1.5s² − s³: 0 at s = 0, 0.5 at s = 0.5
        // and 1 at s = 1.
        Near(Lerp(keys[0].Position, keys[1].Position, 0.5f * s + 1.5f * s * s - s * s * s), Position(run.Output, "> objects FreeCam", "RepoReplay.FreeCam"));

        string after = run.Output.Substring(run.Output.IndexOf("> click EXIT", StringComparison.Ordinal));
        Assert.Contains("\"Replay closed.\"", after);
        Assert.Contains("scene: Main Menu", after);
        // The menu object list from before the replay and the one after EXIT, each cut at the next
        // command.
        string before = run.Output.Split("> objects Menu")[1].Split("> ")[0], restored = run.Output.Split("> objects Menu")[2].Split("> ")[0];
        // Positions are stripped so only names and components must match.
        Assert.Equal(Regex.Replace(before, "pos=\\S+ ", ""), Regex.Replace(restored, "pos=\\S+ ", ""));
    }

    [Fact]
    public void CancelledLoadLeavesTheMainMenuAsItWas()
    {
        // The first cancel uses the button 0.05 s into loading; the second presses Escape 0.15 s
        // into a new load.
        var run = new GameRun().Play("mission\nrun 1.5\nmenu\nrun 1.5\npress F8\nrun 0.3\nobjects\nclick OPEN\nrun 0.05\nclick CANCEL / ESC\nrun 0.3\nscreen\nobjects" +
            "\nclick OPEN\nrun 0.15\npress Escape\nrun 0.3\nscreen"); // Escape while the replay scene is being built
        Assert.Contains("\"Replay loading cancelled.\"", run.Output);
        Assert.DoesNotContain("REPLAY LOAD COMPLETE", run.Log);
        string after = run.Output.Substring(run.Output.IndexOf("> click CANCEL", StringComparison.Ordinal));
        Assert.Contains("RALSANOR'S REPLAY / ARCHIVE", after);
        Assert.Contains("scene: Main Menu", after);
        string[] lists = run.Output.Split("> objects\n");
        // The object list before OPEN and the one after the cancel must be identical, positions
        // included.
        Assert.Equal(lists[1].Split("> ")[0], lists[2].Split("> ")[0]);
        string escaped = run.Output.Substring(run.Output.IndexOf("> press Escape", StringComparison.Ordinal));
        Assert.Contains("RALSANOR'S REPLAY / ARCHIVE", escaped);
        Assert.Contains("\"Replay loading cancelled.\"", escaped);
        Assert.Contains("scene: Main Menu", escaped);
    }

    [Fact]
    public void ReplayWithoutVisualArchiveOpensAsLegacyFromThePrefabs()
    {
        // A second run on the same root sees the recording but not its deleted .repo_visuals file,
        // so the replay must be rebuilt from prefabs.
        var record = new GameRun().Play("mission\nrun 1.5\nmenu\nrun 1.5");
        File.Delete(Assert.Single(record.Bundle(".repo_visuals")));
        var run = new GameRun(record.Root).Play("press F8\nrun 0.3\nclick OPEN\nrun 2\nscreen\nobjects Floor");
        Assert.Contains("\"REPLAY / LEGACY\"", run.Output);
        var ready = Regex.Match(run.Log, "entities=(\\d+) rooms=(\\d+) missing=(\\d+) exactVisualArchive=False");
        Assert.True(ready.Success, "legacy playback ready line");
        // Fewer misses than entities plus rooms means at least one was rebuilt from a prefab.
        Assert.True(int.Parse(ready.Groups[3].Value) < int.Parse(ready.Groups[1].Value) + int.Parse(ready.Groups[2].Value), ready.Value);
        Assert.Matches("object \"Floor\" .*MeshRenderer\\(Replay owned Module - Hallway\\)", run.Output);
    }

    /// <summary>
    /// Truncates to mm:ss.d: 75.38 s gives "01:15.3".
    /// </summary>
    static string ReplayUIFormat(float t) => ((int)t / 60).ToString("00") + ":" + ((int)t % 60).ToString("00") + "." + (int)(t * 10) % 10;
}
