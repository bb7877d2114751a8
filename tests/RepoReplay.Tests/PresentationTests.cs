using System.Reflection;
using RepoReplay;
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;
using Xunit;

namespace RepoReplay.Tests;

public class PngQueueTests
{
    [Fact]
    public void EncodesInOrderAndDecodesToTheSamePixels()
    {
        const int width = 5, height = 3;
        var pixels = new byte[width * height * 4];
        for (int i = 0; i < pixels.Length; i++) pixels[i] = (byte)(i * 7 + 3);
        var results = new List<byte[]>();
        using var queue = new ReplayPngQueue();
        for (int n = 0; n < 3; n++) queue.Enqueue(pixels, width, height, png => { lock (results) results.Add(png); });
        Task.Run(queue.Finish).Wait();
        Assert.Equal(0, queue.Pending);
        Assert.Equal(3, results.Count);
        var png = results[0];
        Assert.Equal(new byte[] { 137, 80, 78, 71 }, png.Take(4).ToArray());
        Assert.Equal("IHDR", System.Text.Encoding.ASCII.GetString(png, 12, 4));
        Assert.Equal(width, png[16] << 24 | png[17] << 16 | png[18] << 8 | png[19]);
        Assert.Equal(height, png[20] << 24 | png[21] << 16 | png[22] << 8 | png[23]);
        var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
        Assert.True(ImageConversion.LoadImage(texture, png, false));
        Assert.Equal(pixels, texture.GetRawTextureData<byte>().ToArray());
        UnityEngine.Object.DestroyImmediate(texture);
    }

    [Fact]
    public void KeepsAndRethrowsTheFirstFailure()
    {
        using var queue = new ReplayPngQueue();
        int calls = 0;
        using var release = new ManualResetEventSlim();
        queue.Enqueue(new byte[16], 2, 2, _ => { release.Wait(); Interlocked.Increment(ref calls); throw new InvalidDataException("budget"); });
        for (int i = 0; i < 4; i++) queue.Enqueue(new byte[16], 2, 2, _ => Interlocked.Increment(ref calls));
        Assert.Equal(5, queue.Pending);
        release.Set();
        Assert.Equal("budget", Assert.Throws<InvalidDataException>(queue.Finish).Message);
        Assert.Equal(0, queue.Pending);
        Assert.Equal(1, calls);
        Assert.Throws<InvalidDataException>(queue.ThrowIfFailed);
        Assert.Throws<InvalidDataException>(() => queue.Enqueue(new byte[16], 2, 2, _ => { }));
        Assert.Throws<ArgumentException>(() => new ReplayPngQueue().Enqueue(new byte[15], 2, 2, _ => { }));
    }
}

public class PostProcessingTests
{
    [Fact]
    public void CaptureReadsTheGameStackAndAttachClonesIt()
    {
        var game = new GameObject("Game Camera", typeof(Camera)) { tag = "MainCamera" };
        var replay = new GameObject("Replay Camera", typeof(Camera));
        var volumeObject = new GameObject("Global Volume");
        var profile = ScriptableObject.CreateInstance<PostProcessProfile>();
        try
        {
            var layer = game.AddComponent<PostProcessLayer>();
            layer.volumeLayer = 1 << 8;
            layer.antialiasingMode = PostProcessLayer.Antialiasing.TemporalAntialiasing;
            layer.Init(ScriptableObject.CreateInstance<PostProcessResources>());
            var grading = profile.AddSettings<ColorGrading>();
            grading.enabled.Override(true);
            grading.gamma.Override(new Vector4(1, 1, 1, -.25f));
            grading.postExposure.Override(.5f);
            volumeObject.layer = 8;
            var volume = volumeObject.AddComponent<PostProcessVolume>();
            volume.isGlobal = true; volume.sharedProfile = profile;

            var values = ReplayPostProcessing.Capture();
            var gamma = values.Single(v => v.Effect == "ColorGrading" && v.Field == "gamma");
            Assert.True(gamma.Override);
            Assert.Equal(5, gamma.Kind);
            Assert.Equal(new Vector4(1, 1, 1, -.25f), gamma.Number);
            Assert.Contains(values, v => v.Field == "postExposure" && v.Number.x == .5f && v.Override);
            Assert.Contains(values, v => v.Field == "saturation" && !v.Override && v.Number.x == 0);

            var attached = ReplayPostProcessing.Attach(game.GetComponent<Camera>(), replay.GetComponent<Camera>(), values);
            Assert.NotNull(attached);
            Assert.Equal(1, attached.EffectCount);
            var owned = (IEnumerable<UnityEngine.Object>)typeof(ReplayPostProcessing).GetField("owned", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(attached);
            var clone = Assert.IsType<ColorGrading>(owned.Single());
            Assert.NotSame(grading, clone);
            Assert.Equal(new Vector4(1, 1, 1, -.25f), clone.gamma.value);
            clone.gamma.value = new Vector4(2, 2, 2, 2);
            Assert.Equal(new Vector4(1, 1, 1, -.25f), grading.gamma.value);
            Assert.Equal(Snapshot(values), Snapshot(ReplayPostProcessing.Capture()));

            var replayLayer = replay.GetComponent<PostProcessLayer>();
            Assert.NotNull(replayLayer);
            Assert.Equal(PostProcessLayer.Antialiasing.TemporalAntialiasing, replayLayer.antialiasingMode);
            var replayVolume = replay.GetComponentInChildren<PostProcessVolume>();
            Assert.True(replayVolume.isGlobal);
            Assert.Equal(1 << replayVolume.gameObject.layer, replayLayer.volumeLayer.value);
            Assert.Equal(0, layer.volumeLayer.value & replayLayer.volumeLayer.value);
            Assert.NotEqual(8, replayVolume.gameObject.layer);
            Assert.Same(clone, replayVolume.sharedProfile.settings.Single());
            attached.ResetHistory();
            attached.Dispose();
            Assert.Equal(0, attached.EffectCount);
        }
        finally
        {
            foreach (var o in new UnityEngine.Object[] { game, replay, volumeObject, profile }) UnityEngine.Object.DestroyImmediate(o);
        }
    }

    static string Snapshot(List<ReplayPostProcessing.Value> values) =>
        string.Join("|", values.Select(x => x.Effect + ":" + x.Field + ":" + x.Number + ":" + x.Override));
}

public class VisualSkinSelfTestTests
{
    [Fact]
    public void SkinArchiveRoundTripPassesAndCleansUp()
    {
        string path = Path.Combine(Path.GetTempPath(), "skintest_" + Guid.NewGuid().ToString("N") + ".repo_rep.skin");
        VisualSkinSelfTest.AssertSkinArchive(path);
        Assert.False(File.Exists(path + ".repo_visuals"));
    }
}

public class PresentationRuleTests
{
    [Fact]
    public void PrivateViewAndScreenMaterialRules()
    {
        var helper = new GameObject("RepoReplay.FreeCam");
        var lamp = new GameObject("Main Light"); lamp.transform.SetParent(helper.transform, false);
        var hud = new GameObject("PlayerHUD");
        var ui = new GameObject("Health bar") { layer = 5 };
        var ordinary = new GameObject("Shudder Camera"); var child = new GameObject("Camera"); child.transform.SetParent(ordinary.transform, false);
        var material = new Material(Shader.Find("Standard"));
        try
        {
            Assert.False(ReplayPresentation.PrivateView(null));
            Assert.True(ReplayPresentation.PrivateView(lamp.transform));
            Assert.True(ReplayPresentation.PrivateView(hud.transform));
            Assert.True(ReplayPresentation.PrivateView(ui.transform));
            Assert.False(ReplayPresentation.PrivateView(child.transform));
            Assert.False(ReplayPresentation.ScreenMaterial(null));
            Assert.False(ReplayPresentation.ScreenMaterial(material));
            material.renderQueue = 4000;
            Assert.True(ReplayPresentation.ScreenMaterial(material));
        }
        finally
        {
            foreach (var o in new UnityEngine.Object[] { helper, hud, ui, ordinary, material }) UnityEngine.Object.DestroyImmediate(o);
        }
    }
}
