using System.Diagnostics;
using RepoReplay;
using Xunit;

namespace RepoReplay.Tests;

// Sound files of the tests: 8 kHz mono 16-bit, made in code.
static class Pcm
{
    internal const int Rate = 8000;

    // Sine segments back to back: (frequency, seconds, amplitude).
    internal static string Write(string path, params (double hz, double seconds, double amplitude)[] parts)
    {
        var samples = new List<short>();
        foreach (var (hz, seconds, amplitude) in parts)
            for (int i = 0, n = (int)(seconds * Rate); i < n; i++) samples.Add((short)(amplitude * 32767 * Math.Sin(2 * Math.PI * hz * i / Rate)));
        using var w = new BinaryWriter(File.Create(path));
        w.Write("RIFF"u8); w.Write(36 + samples.Count * 2); w.Write("WAVEfmt "u8); w.Write(16); w.Write((short)1); w.Write((short)1);
        w.Write(Rate); w.Write(Rate * 2); w.Write((short)2); w.Write((short)16); w.Write("data"u8); w.Write(samples.Count * 2);
        foreach (short s in samples) w.Write(s);
        return path;
    }

    // A recorded track (RF64, 80-byte header) or the speakers' WAV (44-byte header), channels averaged.
    internal static float[] Read(string path, out int rate)
    {
        byte[] b = File.ReadAllBytes(path);
        int fmt = b[0] == 'R' && b[1] == 'F' ? 48 : 12, data = fmt + 32, channels = BitConverter.ToInt16(b, fmt + 10);
        rate = BitConverter.ToInt32(b, fmt + 12);
        var mono = new float[(b.Length - data) / 2 / channels];
        for (int i = 0; i < mono.Length; i++)
            for (int c = 0; c < channels; c++) mono[i] += BitConverter.ToInt16(b, data + (i * channels + c) * 2) / 32768f / channels;
        return mono;
    }

    // Amplitude of one frequency over [from, from + seconds) (Goertzel); hann tapers the window so a loud tone
    // nearby or one that stops inside the window does not leak into the measured frequency.
    internal static double Tone(float[] x, int rate, double hz, double from, double seconds, bool hann = false)
    {
        int start = (int)(from * rate), n = Math.Min((int)(seconds * rate), x.Length - start);
        if (start < 0 || n <= 0) return 0;
        double c = 2 * Math.Cos(2 * Math.PI * hz / rate), s1 = 0, s2 = 0, weight = 0;
        for (int i = 0; i < n; i++)
        {
            double w = hann ? .5 - .5 * Math.Cos(2 * Math.PI * i / n) : 1, s0 = w * x[start + i] + c * s1 - s2;
            weight += w; s2 = s1; s1 = s0;
        }
        return Math.Sqrt(Math.Max(0, s1 * s1 + s2 * s2 - c * s1 * s2)) * 2 / weight;
    }

    internal static double Rms(float[] x, int rate, double from, double seconds)
    {
        int start = (int)(from * rate), n = Math.Min((int)(seconds * rate), x.Length - start);
        double sum = 0;
        for (int i = 0; i < n; i++) sum += x[start + i] * x[start + i];
        return n <= 0 ? 0 : Math.Sqrt(sum / n);
    }
}

// One mission recorded with a 440 Hz game sound, a microphone that says 300 Hz for 1.1 s and then 600 Hz, and a remote 200 Hz voice.
// The game opens the microphone when the level is built; the recording starts about half a second later.
public sealed class RecordedMission
{
    public readonly GameRun Run = new();
    public readonly string Replay;

    public RecordedMission()
    {
        Directory.CreateDirectory(Run.Root);
        string tone = Pcm.Write(Path.Combine(Run.Root, "tone.wav"), (440, 1, .5));
        string mic = Pcm.Write(Path.Combine(Run.Root, "mic.wav"), (300, 1.1, .5), (600, 1.9, .5));
        string voice = Pcm.Write(Path.Combine(Run.Root, "voice.wav"), (200, 1, .5));
        Run.Play("mission\nrun 2.6\nmenu\nrun 0.5", "--sounds", tone, "--mic", mic, "--voice", voice);
        Replay = Run.Bundle("").Single();
        var track = Pcm.Read(Replay + ".v000.wav", out int rate);
        MicSwitch = Enumerable.Range(0, 200).Select(i => i * .01).FirstOrDefault(t => Pcm.Tone(track, rate, 600, t, .05) > Pcm.Tone(track, rate, 300, t, .05));
    }

    // Where the microphone's 600 Hz begins in the recording.
    public readonly double MicSwitch;

    // A new game folder holding this recording, so runs do not share settings.
    public GameRun Copy()
    {
        var run = new GameRun();
        Directory.CreateDirectory(run.Replays);
        foreach (string file in Directory.GetFiles(Run.Replays)) File.Copy(file, Path.Combine(run.Replays, Path.GetFileName(file)));
        return run;
    }
}

[Collection("game")]
public class AudioTests : IClassFixture<RecordedMission>
{
    readonly RecordedMission mission;
    public AudioTests(RecordedMission mission) => this.mission = mission;

    const string Open = "run 0.3\npress F8\nrun 0.2\nclick OPEN\nrun 2\n";

    [Fact]
    public void RecordingKeepsGameSoundMicrophoneAndRemoteVoiceAsTracks()
    {
        Assert.Contains("audio=Spatial game audio saved; ", mission.Run.Log);
        Assert.Contains("voices=Voice saved: independent mic + 1 remote tracks", mission.Run.Log);
        foreach (string suffix in new[] { ".spatial", ".voices", ".mouth", ".v000.wav", ".v001.wav" }) Assert.True(File.Exists(mission.Replay + suffix), suffix);
        var sounds = mission.Run.Bundle(".s*.wav").Select(f => Pcm.Read(f, out int rate)).ToList();
        Assert.Contains(sounds, s => Pcm.Tone(s, 48000, 440, .2, 1) > .02);

        var mic = Pcm.Read(mission.Replay + ".v000.wav", out int micRate);
        Assert.InRange(mic.Length / (double)micRate, 1.5, 2.5);
        double s = mission.MicSwitch;
        Assert.InRange(s, .2, .9); // the track starts with what the microphone hears when recording starts
        Assert.True(Pcm.Tone(mic, micRate, 300, .05, s - .1) > .3 && Pcm.Tone(mic, micRate, 600, .05, s - .1) < .05);
        Assert.True(Pcm.Tone(mic, micRate, 600, s + .1, .6) > .3);
        var voice = Pcm.Read(mission.Replay + ".v001.wav", out int voiceRate);
        Assert.Equal(Pcm.Rate, voiceRate);
        // In 0.1 s windows: where the 1 s voice loops, the next talk spurt is stamped from its own arrival, so the tone's phase jumps there.
        Assert.True(Enumerable.Range(0, 10).Count(i => Pcm.Tone(voice, voiceRate, 200, .2 + i * .1, .1) > .3) >= 8);
    }

    [Fact]
    public void SpeakersPlayTheTracksInTimeAndFollowPauseSpeedAndSeek()
    {
        var run = mission.Copy();
        string speakers = Path.Combine(run.Root, "speakers.wav");
        run.Play(Open + "click PLAY\nrun 1\nscreen\nclick PAUSE\nrun 0.8\n" + string.Concat(Enumerable.Repeat("click +\n", 10)) + "click PLAY\nrun 0.3\n" +
            "mouse 120 1008\ndown 0\nrun 0.05\nup 0\nclick 1X\nrun 1", "--speakers", speakers); // the seek bar's left end: back to the start
        Assert.Contains("\"REPLAY / PLAYING\"", run.Output);
        var x = Pcm.Read(speakers, out int rate);
        double onset = Enumerable.Range(0, x.Length / 480).First(i => Pcm.Rms(x, rate, i * .01, .01) > .01) * .01;
        Assert.InRange(onset, 2, 4); // nothing before PLAY

        // The microphone's 300 Hz first, 600 Hz from where the track has it, with the game's 440 Hz and the remote 200 Hz throughout.
        double s = mission.MicSwitch;
        Assert.True(Pcm.Tone(x, rate, 300, onset + .05, s - .15) > 3 * Pcm.Tone(x, rate, 600, onset + .05, s - .15));
        Assert.True(Pcm.Tone(x, rate, 600, onset + s + .1, .15) > 3 * Pcm.Tone(x, rate, 300, onset + s + .1, .15));
        Assert.True(Pcm.Tone(x, rate, 440, onset + .1, .8) > .01);
        Assert.True(Pcm.Tone(x, rate, 200, onset + .2, .6) > .02, "the remote player's voice");
        double pause = Enumerable.Range(0, 300).Select(i => onset + .5 + i * .01).First(t => Pcm.Rms(x, rate, t, .05) < .002);
        Assert.InRange(pause - onset, .8, 1.3);
        Assert.True(Pcm.Rms(x, rate, pause + .1, .4) < .002, "paused");

        // At 2x the rest plays an octave up.
        double resume = Enumerable.Range(0, 200).Select(i => pause + i * .01).First(t => Pcm.Rms(x, rate, t, .01) > .01);
        Assert.InRange(resume - pause, .6, 2); // the ten clicks take some frames
        Assert.True(Pcm.Tone(x, rate, 1200, resume + .05, .25) > 3 * Pcm.Tone(x, rate, 600, resume + .05, .25));
        Assert.True(Pcm.Tone(x, rate, 880, resume + .05, .25) > 3 * Pcm.Tone(x, rate, 440, resume + .05, .25));

        // Sought back to the start at 1x: the first words again.
        double back = Enumerable.Range(0, 150).Select(i => resume + .3 + i * .01).First(t => Pcm.Tone(x, rate, 300, t, .1) > .2);
        Assert.True(back - resume < 1, "seek heard");
        Assert.True(Pcm.Tone(x, rate, 300, back + .05, .2) > 3 * Pcm.Tone(x, rate, 600, back + .05, .2));
    }

    [Fact]
    public void AudioPanelSetsGameVolumeAndKeepsBoostAndMouthAfterRestart()
    {
        var run = mission.Copy();
        string speakers = Path.Combine(run.Root, "speakers.wav");
        // GAME SOUND dragged to 0, OTHERS BOOST to the middle (18 dB), MY MOUTH dragged to 0.
        run.Play(Open + "click AUDIO\nrun 0.1\nmouse 300 858\ndown 0\nrun 0.05\nmouse 100 858\nrun 0.05\nup 0\n" +
            "mouse 403 954\ndown 0\nrun 0.05\nup 0\nmouse 300 986\ndown 0\nrun 0.05\nmouse 100 986\nrun 0.05\nup 0\nrun 0.1\nscreen\nclick PLAY\nrun 1.5\nobjects Jaw",
            "--speakers", speakers);
        Assert.Contains("\"3D VOICES / GAME SOUND AS HEARD DURING RECORDING.\"", run.Output);
        Assert.Contains("\"0%\"", run.Output);
        Assert.Contains("RemoteVoiceBoostDb = 18", File.ReadAllLines(run.Config));
        Assert.Contains("MouthSensitivity = 0", File.ReadAllLines(run.Config));
        Assert.Equal(0, LocalJawPitch(run.Output));
        var x = Pcm.Read(speakers, out int rate);
        double onset = Enumerable.Range(0, x.Length / 480).First(i => Pcm.Rms(x, rate, i * .01, .01) > .01) * .01;
        Assert.True(Pcm.Tone(x, rate, 300, onset + .1, .4) > .05);
        // The game's 440 Hz while the microphone still says 300 Hz: its switch to 600 Hz (MicSwitch, 0.4-0.6 s from run to run)
        // would leak into 440 Hz. Heard unmuted, this measures about 0.06.
        Assert.True(Pcm.Tone(x, rate, 440, onset + .1, mission.MicSwitch - .15, hann: true) < .002, "game sound muted");

        run.Play(Open + "click AUDIO\nrun 0.1\nscreen\nclick DEFAULT\nrun 0.1\nscreen\nclick PLAY\nrun 0.3\nobjects Jaw");
        string[] screens = run.Output.Split("> click DEFAULT");
        Assert.Contains("\"+18 dB\"", screens[0]);
        Assert.Contains("\"OFF\"", screens[0]);
        Assert.Contains("\"0.30X\"", screens[1]);
        string mouth = File.ReadAllLines(run.Config).Single(l => l.StartsWith("MouthSensitivity = "));
        Assert.Equal(.3, double.Parse(mouth.Split('=')[1], System.Globalization.CultureInfo.InvariantCulture), 5);
        Assert.InRange(LocalJawPitch(run.Output), 300, 359); // opened by the microphone's voice
    }

    // Pitch of the local player's ghost jaw (the player who starts at the origin) in the last "objects Jaw" listing.
    static double LocalJawPitch(string output)
    {
        var jaw = output.Split('\n').Last(l => l.StartsWith("  object \"Jaw\" pos=(") && Math.Abs(double.Parse(l.Split('(', ',')[1], System.Globalization.CultureInfo.InvariantCulture)) < 6);
        return double.Parse(jaw.Split("euler=(")[1].Split(',')[0], System.Globalization.CultureInfo.InvariantCulture);
    }

    [Fact]
    public void MicOffRecordsNoMicrophoneAndSuchAReplaySaysNoAudio()
    {
        var run = new GameRun();
        Directory.CreateDirectory(run.Root);
        string mic = Pcm.Write(Path.Combine(run.Root, "mic.wav"), (300, 1, .5));
        run.Play("run 0.3\npress F8\nrun 0.2\nclick MIC / ON\npress F8\nmission\nrun 1.5\nmenu\nrun 0.5", "--mic", mic);
        Assert.Contains("IndependentMicrophone = false", File.ReadAllText(run.Config));
        Assert.Single(run.Bundle(""));
        Assert.Empty(Directory.GetFiles(run.Replays, "*.wav"));
        Assert.Empty(run.Bundle(".voices"));

        run.Play(Open + "click PLAY\nrun 0.2\nclick AUDIO\nrun 0.1\nscreen");
        Assert.Contains("\"REPLAY / NO AUDIO\"", run.Output);
        Assert.Contains("\"AUDIO WAS NOT RECORDED. CREATE A NEW RECORDING.\"", run.Output);
    }
}

public class AudioRuleTests
{
    static readonly long Second = Stopwatch.Frequency;

    [Fact]
    public void SampleClockChainsBlocksAndReanchorsOnGapsRateChangesAndBackwardsTime()
    {
        var clock = new ReplaySampleClock();
        long t0 = 1000 * Second, block = Second / 100; // 480 frames at 48 kHz
        Assert.Equal(t0, clock.Stamp(480, 48000, t0));
        Assert.Equal(t0 + block, clock.Stamp(480, 48000, t0 + Second / 50)); // late arrival: still contiguous
        Assert.Equal(t0 + 2 * block, clock.Stamp(480, 48000, t0 + Second / 50));
        long gap = t0 + Second / 2;
        Assert.Equal(gap, clock.Stamp(480, 48000, gap)); // more than a quarter second without blocks
        Assert.Equal(gap + Second / 100, clock.Stamp(480, 48000, gap + Second / 100));
        Assert.Equal(gap + 2 * Second / 100, clock.Stamp(441, 44100, gap + 2 * Second / 100)); // new rate
        Assert.Equal(gap, clock.Stamp(441, 44100, gap)); // backwards
        clock.Reset();
        Assert.Equal(gap + Second, clock.Stamp(441, 44100, gap + Second));
    }

    [Fact]
    public void GroupedSampleClockAdvancesOncePerBlockForSourcesSharingIt()
    {
        var clock = new ReplaySampleClock();
        long t0 = 50 * Second, block = Second / 100;
        Assert.Equal(t0, clock.Stamp(480, 48000, t0, grouped: true));
        Assert.Equal(t0, clock.Stamp(480, 48000, t0 + block / 10, grouped: true)); // the second source of the same block
        Assert.Equal(t0 + block, clock.Stamp(480, 48000, t0 + block, grouped: true));
    }

    [Fact]
    public void VoiceGainBoostsCutsAtOnceRecoversSlowlyAndLimitsSoftly()
    {
        var gain = new ReplayVoiceGain();
        gain.Configure(12);
        gain.Reset();
        var quiet = Enumerable.Repeat(.1f, 1024).ToArray();
        gain.Process(quiet, 1, 48000);
        Assert.Equal(.1f * (float)Math.Pow(10, .6), quiet[0], 3);

        var loud = Enumerable.Repeat(.5f, 1024).ToArray();
        gain.Process(loud, 1, 48000);
        Assert.Equal(.9f, loud[0], 3); // cut at once to the 0.9 ceiling
        quiet = Enumerable.Repeat(.1f, 1024).ToArray();
        gain.Process(quiet, 1, 48000);
        Assert.InRange(quiet[0], .19f, .22f); // ~7 % of the way back per 21 ms block

        var stereo = new[] { .5f, -.5f, float.NaN, .1f };
        gain.Reset();
        gain.Process(stereo, 2, 48000);
        Assert.Equal(.9f / MathF.Sqrt(2), stereo[0], 3);
        Assert.Equal(-stereo[0], stereo[1]);
        Assert.Equal(0f, stereo[2]);

        Assert.Equal(.5f, ReplayVoiceGain.Limit(.5f));
        Assert.Equal(.957f, ReplayVoiceGain.Limit(1f), 3);
        Assert.Equal(-ReplayVoiceGain.Limit(3f), ReplayVoiceGain.Limit(-3f));
        Assert.InRange(ReplayVoiceGain.Limit(100f), .97f, .98f);
        Assert.Equal(0f, ReplayVoiceGain.Limit(float.PositiveInfinity));
    }

    [Fact]
    public void VoiceGainClampsBoostAndVolume()
    {
        var gain = new ReplayVoiceGain();
        gain.Configure(60, 5);
        Assert.Equal((float)Math.Pow(10, 36 / 20d) * 2, gain.RequestedGain, 2);
        gain.Configure(float.NaN, float.NaN);
        Assert.Equal(1f, gain.RequestedGain);
        gain.Configure(-6, .5f);
        Assert.Equal(.5f, gain.RequestedGain);
    }
}
