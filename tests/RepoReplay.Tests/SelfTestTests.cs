using Xunit;

namespace RepoReplay.Tests;

// Game sessions in a folder that satisfies the isolated guards: the first runs every self-test flag but the spatial,
// microphone and reopen ones (one after another, as the plug-in does), the second reopens the integration test's replay,
// the third runs the spatial test alone.
// The spatial test runs alone: after the others its first captured block often arrives less than one block after the
// recording began, the archive clamps that block's start to 0 and sums it with the next, and its gain ratio drifts.
public sealed class SelfTestRuns : IDisposable
{
    public static readonly string[] FirstFlags = { "--repo-replay-isolated", "--repo-replay-workertest", "--repo-replay-lightingtest",
        "--repo-replay-controlstest", "--repo-replay-inputtest", "--repo-replay-effectstest",
        "--repo-replay-visualtest", "--repo-replay-audiotest", "--repo-replay-integrationtest", "--repo-replay-selftest" };
    public readonly string Folder = "/work/test-runtime-selftest-" + Guid.NewGuid().ToString("N");
    public readonly string FirstLog, SecondLog, SpatialLog;
    // Report texts by file name after each session (the microphone run rewrites the spatial report).
    public readonly Dictionary<string, string> First, Second, Spatial;

    public SelfTestRuns()
    {
        // The game folder lies under /work/test-runtime-…, the persistent-data folder's path holds test-userdata-0.2.
        var run = new GameRun(Directory.CreateDirectory(Path.Combine(Folder, "test-userdata-0.2")).FullName);
        string sounds = Pcm.Write(Path.Combine(run.Root, "sounds.wav"), (330, 2, .3));
        string mic = Pcm.Write(Path.Combine(run.Root, "mic.wav"), (220, 2, .3));
        run.Play("run 58", FirstFlags.Prepend(sounds).Prepend("--sounds").ToArray());
        FirstLog = run.Log; First = Reports(run);
        run.Play("run 16", "--mic", mic, "--repo-replay-isolated", "--repo-replay-mictest", "--repo-replay-reopentest");
        SecondLog = run.Log; Second = Reports(run);
        run.Play("run 8", "--repo-replay-isolated", "--repo-replay-spatialtest");
        SpatialLog = run.Log; Spatial = Reports(run);
    }

    static Dictionary<string, string> Reports(GameRun run) =>
        Directory.GetFiles(Path.Combine(run.Game, "BepInEx", "plugins"), "*selftest.txt", SearchOption.AllDirectories)
            .ToDictionary(Path.GetFileName, File.ReadAllText);

    public void Dispose() => Directory.Delete(Folder, true);
}

[Collection("game")]
public class SelfTestTests : IClassFixture<SelfTestRuns>
{
    readonly SelfTestRuns runs;
    public SelfTestTests(SelfTestRuns runs) { this.runs = runs; }

    [Theory]
    [InlineData("worker-selftest.txt", "PASS: worker CreateNew/gzip/Flush(true)/Move round-trips", "NATIVE WORKER SELFTEST PASS report=")]
    [InlineData("controls-selftest.txt", "PASS: config persistence; duplicate rejection", "CONTROLS SELFTEST PASS ")]
    [InlineData("inputgate-selftest.txt", "PASS: real native menu/click suppression", "INPUT GATE SELFTEST PASS ")]
    [InlineData("effects-selftest.txt", "PASS: native LineRenderer recording/interpolation", "EFFECTS SELFTEST PASS ")]
    [InlineData("visual-selftest.txt", "PASS: same-name IDs remain distinct", "VISUAL SELFTEST PASS ")]
    [InlineData("audio-selftest.txt", "PASS: actual Unity listener-mix capture", "AUDIO SELFTEST PASS ")]
    [InlineData("integration-selftest.txt", "PASS: native offline mission generation, 12s real recording", "INTEGRATION SELFTEST PASS report=")]
    [InlineData("runtime-selftest.txt", "PASS: synthetic runtime smoke test under the actual game runtime.", "RUNTIME SELFTEST PASS ")]
    public void FlagWritesItsPassReport(string report, string pass, string logLine)
    {
        Assert.Contains(pass, runs.First[report]);
        Assert.False(runs.First[report].Contains("FAIL"), runs.First[report]);
        Assert.Contains(logLine, runs.FirstLog);
    }

    [Fact]
    public void SpatialTestPassesInItsOwnSession()
    {
        string report = runs.Spatial["spatial-audio-selftest.txt"];
        Assert.Contains("physical input requested=False", report);
        Assert.Contains("PASS: native post-volume/pan/distance source capture", report);
        Assert.False(report.Contains("FAIL"), report);
        Assert.Contains("SPATIAL AUDIO SELFTEST PASS ", runs.SpatialLog);
    }

    [Fact]
    public void MicrophoneAndReopenRunInTheNextSessionOnTheIntegrationReplay()
    {
        string spatial = runs.Second["spatial-audio-selftest.txt"], reopen = runs.Second["reopen-selftest.txt"];
        Assert.Contains("PhysicalInput: independent microphone frames=", spatial);
        Assert.Contains("PASS: native post-volume/pan/distance source capture", spatial);
        Assert.Contains("PASS: real level reopened after full process restart", reopen);
        string replay = runs.First["integration-selftest.txt"].Split('\n').Single(l => l.StartsWith("Replay=")).Trim();
        Assert.Contains(replay + "\n", reopen);
        Assert.Contains("SPATIAL AUDIO SELFTEST PASS ", runs.SecondLog);
        Assert.Contains("REOPEN SELFTEST PASS ", runs.SecondLog);
        Assert.Contains("REPO Replay transform sampler PASS", runs.FirstLog + runs.SecondLog);
    }

    // The lighting test gets through its guards, archive round trip and camera lamps, then fails on the first brightness
    // comparison: the engine stand-in clears render targets but draws nothing, and says so in the log.
    [Fact]
    public void LightingTestReportsHowFarItGotWithoutARenderer()
    {
        string report = runs.First["lighting-selftest.txt"];
        Assert.Contains("Fixture source renderers=2 meshes=1", report);
        Assert.Contains("MIDTONE maximum delta=", report);
        Assert.Contains("FAR ROOM negativeControl=0 attachedNativeLamps=0", report);
        Assert.Contains("FAIL: System.InvalidOperationException: Camera-local lamps do not light the far-room surface.", report);
        Assert.DoesNotContain("POSTPROCESS", report);
        Assert.Contains("LIGHTING SELFTEST FAIL report=", runs.FirstLog);
    }

    [Fact]
    public void IsolatedFlagWithTheNormalDataFolderRunsNoTest()
    {
        var run = new GameRun().Play("run 1", "--repo-replay-isolated", "--repo-replay-selftest", "--repo-replay-controlstest");
        Assert.Contains("Refusing isolated tests without the isolated persistent-data path.", run.Log);
        Assert.DoesNotContain("SELFTEST", run.Log);
        Assert.Empty(Directory.GetFiles(Path.Combine(run.Game, "BepInEx", "plugins"), "*selftest*", SearchOption.AllDirectories));
    }
}
