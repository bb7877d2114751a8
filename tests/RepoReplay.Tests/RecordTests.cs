/*
 * Records missions through the game harness and reads the bundle back: ReplayFile for header,
 * entities and frames, ReplayVisualArchive for asset counts, and a raw scan of the visual archive
 * for PNG widths. The second test walks the F6 shortcut through a cancelled automatic start,
 * manual starts and stops, and leaving a level, with the quality set to Low.
 */
using System.IO.Compression;
using Xunit;

namespace RepoReplay.Tests;

[Collection("game")]
public class RecordTests
{
    // Widths of the PNG images in a visual archive: the gzip body follows the 20-byte header.
    static List<int> TextureWidths(string replay)
    {
        // Skips the 20-byte header and gunzips the rest into memory.
        using var file = File.OpenRead(replay + ".repo_visuals");
        file.Position = 20;
        using var body = new MemoryStream();
        using (var gzip = new GZipStream(file, CompressionMode.Decompress)) gzip.CopyTo(body);
        byte[] b = body.ToArray();
        var widths = new List<int>();
        // A PNG starts with byte 137 then "PNG"; its IHDR chunk type sits at offset 12 and the
        // width, big-endian, at 16..19, so bytes 00 00 01 00 give 256. The i + 24 bound keeps
        // every read inside the buffer.
        for (int i = 0; i + 24 < b.Length; i++)
            if (b[i] == 137 && b[i + 1] == 'P' && b[i + 2] == 'N' && b[i + 3] == 'G' && b[i + 12] == 'I' && b[i + 13] == 'H')
                widths.Add(b[i + 16] << 24 | b[i + 17] << 16 | b[i + 18] << 8 | b[i + 19]);
        return widths;
    }

    [Fact]
    public void AutoRecordedMissionReadsBackAsCompleteBundle()
    {
        // About four seconds in the level, recorded automatically, then the menu ends and saves
        // it.
        var run = new GameRun().Play("mission\nrun 1\nscreen\nrun 3\nmenu\nrun 0.5");
        Assert.Contains("\"  REC / MIC ON\"", run.Output);
        string replay = Assert.Single(run.Bundle(""));
        foreach (string suffix in new[] { ".targets", ".repo_visuals", ".effects", ".appearance" }) Assert.True(File.Exists(replay + suffix), suffix);
        // No .partial files left means every writer finished and renamed its output.
        Assert.Empty(Directory.GetFiles(run.Replays, "*.partial"));

        using (var recording = ReplayFile.Read(replay))
        {
            Assert.Equal(new[] { "Module - Hallway", "Module - Kitchen" }, recording.Header.Rooms.Select(r => r.Name).OrderBy(n => n));
            Assert.Equal(20, recording.Header.TickRate);
            var kinds = recording.Entities.Values.GroupBy(e => e.Kind).ToDictionary(g => g.Key, g => g.ToList());
            Assert.Equal(2, kinds[EntityKind.Player].Count);
            Assert.All(kinds[EntityKind.Player], p => Assert.True(p.Nodes.Count > 20));
            Assert.Equal(2, kinds[EntityKind.Enemy].Count); // the second one spawned 3 s in
            Assert.Equal(new[] { "Door (Clone)", "Truck Door" }, kinds[EntityKind.Door].Select(e => e.Name).OrderBy(n => n));
            Assert.Equal(new[] { "Cart (Clone)", "Crate", "Valuable Vase (Clone)" }, kinds[EntityKind.Physics].Select(e => e.Name).OrderBy(n => n));
            Assert.Equal(new[] { "Button", "Extraction Point" }, kinds[EntityKind.Interactive].Select(e => e.Name).OrderBy(n => n));
            Assert.Equal(3, recording.Entities.Values.Single(e => e.Name == "Extraction Point").Nodes.Count);
            Assert.True(recording.Frames.Count > 20, "frames " + recording.Frames.Count);
            Assert.InRange(recording.Duration, 3f, 4f);
            // Measured rate near the 20 Hz tick: for example 70 frames over 3.5 s gives (70 − 1) /
            // 3.5 ≈ 19.7.
            Assert.InRange((recording.Frames.Count - 1) / recording.Duration, 17f, 20.5f);
        }
        using (var archive = ReplayVisualArchive.Load(replay))
        {
            Assert.Equal(0, archive.MissingAssets);
            // 2 players + 2 enemies + 2 doors + 3 physics objects + 2 interactive objects = 11.
            Assert.Equal(11, archive.EntityCount);
            Assert.True(archive.StaticRendererCount > 0);
        }
        Assert.Equal(new[] { 256, 512 }, TextureWidths(replay).OrderBy(w => w)); // font atlas, level albedo
    }

    [Fact]
    public void F6CancelsTheArmedStartStopsAndStartsAndLeavingStopsOrDrops()
    {
        // Low quality is written before the game starts; it shows later as a 10 Hz tick rate and
        // atlases of 128 and 256 instead of 256 and 512.
        var run = new GameRun();
        Directory.CreateDirectory(Path.GetDirectoryName(run.Config));
        File.WriteAllText(run.Config, "[Recording]\nQuality = Low\n");
        run.Play(string.Join("\n",
            "press F8", "mission", "press F6", "run 1", "screen", // F6 within the level's 0.5 s delay cancels the automatic start
            "click RECORD [F6]", "press F6", "run 0.5",           // started from the button, stopped before any effect sample
            "press F6", "run 1.2", "screen",                      // started by hand
            "mission", "run 0.2", "menu", "run 1", "screen"));    // leaving stops it; leaving again drops the next level's armed start
        // parts[0] is output before the RECORD button was clicked, parts[1] everything after it.
        string[] parts = run.Output.Split("> click RECORD [F6]");
        Assert.Contains("\"Recording cancelled.\"", parts[0]);
        Assert.DoesNotContain("RECORDING START", parts[0]);
        Assert.Contains("\"Recording: replay_", parts[1]);
        string end = parts[1].Substring(parts[1].LastIndexOf("> screen"));
        Assert.Contains("\"SELECT A RECORDING\"", end);
        Assert.Contains("\"Saved replay_", end);
        // Exactly two starts: the button and the manual F6; the cancelled automatic start and the
        // dropped one never began.
        Assert.Equal(2, run.Log.Split("RECORDING START").Length - 1);

        Assert.Empty(Directory.GetFiles(run.Replays, "*.partial"));
        // The test takes the ordinal first name as the button-started recording, stopped before
        // any effect sample and so without .effects.
        string[] replays = run.Bundle("").Order(StringComparer.Ordinal).ToArray();
        Assert.Equal(2, replays.Length);
        Assert.False(File.Exists(replays[0] + ".effects"));
        foreach (string replay in replays)
        {
            // Inspect throws on a bundle it refuses, so each saved bundle must pass the library
            // checks.
            ReplayLibrary.Inspect(run.Replays, replay);
            using var recording = ReplayFile.Read(replay);
            Assert.Equal(10, recording.Header.TickRate);
        }
        Assert.Equal(new[] { 128, 256 }, TextureWidths(replays[1]).OrderBy(w => w));
    }
}
