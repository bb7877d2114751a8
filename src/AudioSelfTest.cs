/*
 * Runs an automated audio self-test from the idle main menu: it plays a generated tone through a
 * real Unity AudioSource while the ReplayAudio helper records the game mix, and feeds synthetic
 * voice blocks into its microphone stage. It then reopens the recorded tracks for procedural
 * playback and checks output level, small and paused seeks and the 4x clock. Run drives the Steps
 * coroutine by hand so that any exception from a step is caught, cleaned up and written to the
 * report file. Each check goes through Require, which throws and so ends the test at the first
 * unmet condition.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using BepInEx;
using UnityEngine;
using UnityEngine.Audio;

namespace RepoReplay;

// Exercises the real Unity DSP callback and requires the idle main menu.
internal static class AudioSelfTest
{
    /// <summary>
    /// Shared between Run, Steps and Cleanup so that cleanup can release whatever Steps managed to
    /// create before a failure.
    /// </summary>
    private sealed class Context
    {
        internal string Path;
        internal string Report;
        internal GameObject Source;
        internal AudioClip Tone;
        internal AudioListener[] Listeners;
        /// <summary>
        /// Enabled is parallel to Listeners and holds each listener's enabled flag as found,
        /// compared again at the end of the test.
        /// </summary>
        internal bool[] Enabled;
    }

    /// <summary>
    /// C# does not allow yield return inside a try block that has a catch clause, so MoveNext and
    /// Current are read inside the try and the value is yielded outside it.
    /// </summary>
    internal static IEnumerator Run(Plugin owner)
    {
        var context = new Context
        {
            Path = System.IO.Path.Combine(owner.ReplayDirectory, "audiotest_" + DateTime.UtcNow.ToString("yyyyMMdd_HHmmss_fff") + ".repo_rep"),
            Report = System.IO.Path.Combine(Paths.PluginPath, "audio-selftest.txt")
        };
        File.WriteAllText(context.Report, "RUNNING: actual Unity DSP game-mix recording and procedural replay.\n");
        var steps = Steps(owner, context);
        while (true)
        {
            bool moved;
            object current;
            Exception failure = null;
            try
            {
                moved = steps.MoveNext();
                current = moved ? steps.Current : null;
            }
            catch (Exception exception)
            {
                moved = false;
                current = null;
                failure = exception;
            }
            // On failure, Cleanup runs before the report and log are written, so the tone and
            // recording are stopped even if writing the report fails.
            if (failure != null)
            {
                Cleanup(owner, context);
                File.AppendAllText(context.Report, "FAIL: " + failure + "\n");
                owner.LogFailure(failure);
                yield break;
            }
            if (!moved)
                break;
            yield return current;
        }
        // Reached only when Steps finishes normally; the failure path has already cleaned up and
        // returned.
        Cleanup(owner, context);
    }

    private static IEnumerator Steps(Plugin owner, Context context)
    {
        // The two-second realtime wait lets the menu settle before the idle-state checks run.
        yield return new WaitForSecondsRealtime(2.0f);
        Require((GameIntegration.IsMainMenu() && !owner.Player.IsActive && !owner.Recorder.IsRecording),
            "Audio fixture requires idle main menu");
        Require(owner.Audio != null, "ReplayAudio helper is missing");

        // Both enabled and activeInHierarchy must hold for a listener to count, because Unity only
        // mixes audio for an enabled listener on an active object.
        context.Listeners = UnityEngine.Object.FindObjectsByType<AudioListener>(FindObjectsSortMode.None);
        context.Enabled = new bool[context.Listeners.Length];
        int activeListeners = 0;
        for (int index = 0; index < context.Listeners.Length; index++)
        {
            context.Enabled[index] = context.Listeners[index].enabled;
            if (context.Enabled[index] && context.Listeners[index].gameObject.activeInHierarchy)
                activeListeners++;
        }
        Require(activeListeners > 0, "Main menu has no active audio listener; cannot validate the real mixer tap");

        int rate = AudioSettings.outputSampleRate;
        // The output rate sizes both the clip and the sample-count thresholds, so an implausible
        // value stops the test here.
        Require(rate >= 8000 && rate <= 192000, "Invalid Unity output rate");
        // At 48000 Hz this makes a 96000-sample mono clip, two seconds of a 440 Hz sine at
        // amplitude 0.18, looped so it never ends during the 1.65 s capture.
        context.Tone = AudioClip.Create("RepoReplay diagnostic sine", rate * 2, 1, rate, false);
        float[] toneSamples = new float[rate * 2];
        for (int i = 0; i < toneSamples.Length; i++)
            toneSamples[i] = 0.18f * Mathf.Sin(2f * Mathf.PI * 440f * i / rate);
        Require(context.Tone.SetData(toneSamples, 0), "Could not populate the diagnostic Unity AudioClip");
        // spatialBlend 0 makes the tone fully 2D, so its level does not depend on where the
        // listener is, and ignoreListenerPause keeps it audible even if the listener is paused.
        context.Source = new GameObject("RepoReplay diagnostic tone", typeof(AudioSource));
        AudioSource source = context.Source.GetComponent<AudioSource>();
        source.playOnAwake = false;
        source.spatialBlend = 0f;
        source.volume = 0.30f;
        source.loop = true;
        source.clip = context.Tone;
        source.ignoreListenerPause = true;

        // Recording starts before Play so the capture includes the tone from its first DSP block.
        owner.Audio.StartRecording(context.Path);
        source.Play();
        long began = Stopwatch.GetTimestamp();
        double elapsed = 0;
        int voiceBlocks = 0;
        float[] voice = new float[960];
        object syntheticProcessor = new object();
        // Wall-clock time from Stopwatch is used instead of frame time, so the capture lasts about
        // 1.65 s whatever the frame rate or time scale.
        while ((elapsed = (Stopwatch.GetTimestamp() - began) / (double)Stopwatch.Frequency) < 1.65)
        {
            owner.Audio.TickRecording();
            // Drive the real microphone stage without requiring a human to
            // speak during automated validation. This exercises the same
            // pass-through, lock-protected ring, WAV writer and sync mapping.
            if (elapsed >= 0.30 + voiceBlocks * 0.02 && voiceBlocks < 35)
            {
                // The sample index continues across blocks (voiceBlocks * 960 + i), so the 220 Hz
                // sine stays phase-continuous from one block to the next.
                for (int i = 0; i < voice.Length; i++)
                    voice[i] = 0.12f * Mathf.Sin(2f * Mathf.PI * 220f * (voiceBlocks * voice.Length + i) / 48000f);
                InjectSyntheticVoice(owner.Audio, syntheticProcessor, voice);
                voiceBlocks++;
            }
            yield return null;
        }
        source.Stop();
        owner.Audio.StopRecording();

        Require(File.Exists(context.Path + ".audio.wav"), "Unity listener DSP callback did not publish a game-mix WAV");
        // At 48000 Hz this needs more than 24000 game frames, about half a second of the 1.65 s
        // recording.
        Require(owner.Audio.CapturedGameSamples > rate / 2, "Unity listener DSP captured too few samples");
        Require(owner.Audio.CapturedGamePeak > 0.005f && owner.Audio.CapturedGameRms > 0.001,
            "Recorded game-mix WAV is silent");
        Require(File.Exists(context.Path + ".voice.wav") && owner.Audio.CapturedVoiceSamples > 12000,
            "Synthetic voice did not pass through the microphone hook/queue/WAV path");
        Require(owner.Audio.CapturedVoicePeak > 0.05f && owner.Audio.CapturedVoiceRms > 0.01,
            "Synthetic voice WAV is silent");
        File.AppendAllText(context.Report, "Capture PASS: actualUnityGameFrames=" +
            owner.Audio.CapturedGameSamples.ToString() + " gameRMS=" +
            owner.Audio.CapturedGameRms.ToString("R", System.Globalization.CultureInfo.InvariantCulture) +
            " syntheticVoiceFrames=" + owner.Audio.CapturedVoiceSamples.ToString() +
            " voiceRMS=" + owner.Audio.CapturedVoiceRms.ToString("R", System.Globalization.CultureInfo.InvariantCulture) + "\n");

        // Playback reopens the same base path the recording just wrote.
        owner.Audio.StartPlayback(context.Path, 0f, 1f);
        Require(owner.Audio.HasGameAudio && owner.Audio.HasMicrophoneAudio,
            "Recorded WAV tracks could not be reopened");
        bool playerSourceSeen = false;
        foreach (AudioOutput candidate in UnityEngine.Object.FindObjectsByType<AudioOutput>(FindObjectsSortMode.None))
        {
            // The cast to object forces a reference comparison, so only outputs created by this
            // helper are checked.
            if ((object)candidate.Owner != owner.Audio)
                continue;
            playerSourceSeen = true;
            Require(candidate.GetComponent<AudioSource>() != null &&
                candidate.GetComponent<AudioListener>() == null,
                "Playback filter must belong only to its source DSP stage");
            AudioListener listener = candidate.GetComponentInChildren<AudioListener>();
            Require(listener != null && listener.gameObject != candidate.gameObject &&
                listener.GetComponent<AudioSource>() == null,
                "Playback listener must be a separate object without a source/filter");
        }
        Require(playerSourceSeen, "Unity procedural playback filter was not created");
        began = Stopwatch.GetTimestamp();
        // Playback is ticked with its own elapsed time for 0.55 s, and more than rate / 5 frames
        // (9600 at 48000 Hz) must be rendered.
        while ((elapsed = (Stopwatch.GetTimestamp() - began) / (double)Stopwatch.Frequency) < 0.55)
        {
            owner.Audio.TickPlayback((float)elapsed, shouldPlay: true, speed: 1f);
            yield return null;
        }
        Require(owner.Audio.RenderedPlaybackFrames > rate / 5 && owner.Audio.RenderedPlaybackPeak > 0.005f &&
            owner.Audio.RenderedPlaybackRms > 0.001,
            "Unity procedural playback DSP did not render recorded sound");
        int seekVersion = owner.Audio.PlaybackSeekVersion;
        // The seek target is 50 ms behind the current clock, clamped to zero, and must bump
        // PlaybackSeekVersion by exactly one.
        float expected = (float)Math.Max(0.0, owner.Audio.PlaybackClock - 0.05);
        owner.Audio.SeekPlayback(expected);
        Require(owner.Audio.PlaybackSeekVersion == seekVersion + 1,
            "Small explicit seek did not publish a DSP seek command");
        // Ticking with shouldPlay false pauses playback, so the following seek to 0.60 must move
        // the clock there and keep it within 60 ms after a 0.12 s wait.
        owner.Audio.TickPlayback(expected, shouldPlay: false, speed: 1f);
        owner.Audio.SeekPlayback(0.60f);
        yield return new WaitForSecondsRealtime(0.12f);
        Require(Math.Abs(owner.Audio.PlaybackClock - 0.60) < 0.06,
            "Paused seek advanced or was ignored");
        began = Stopwatch.GetTimestamp();
        while ((elapsed = (Stopwatch.GetTimestamp() - began) / (double)Stopwatch.Frequency) < 0.12)
        {
            // The timeline passed in advances four times faster than real time, from 0.2 to about
            // 0.68 after 0.12 s.
            owner.Audio.TickPlayback(0.2f + (float)elapsed * 4f, shouldPlay: true, speed: 4f);
            yield return null;
        }
        Require(owner.Audio.PlaybackClock > 0.40, "4x procedural playback clock did not advance");
        // The RMS is read before StopPlayback so the report shows the level rendered during
        // playback.
        double outputRms = owner.Audio.RenderedPlaybackRms;
        owner.Audio.StopPlayback();
        yield return null;

        for (int index = 0; index < context.Listeners.Length; index++)
        {
            // Listeners destroyed during the test compare as null and are skipped.
            if (context.Listeners[index] != null)
                Require(context.Listeners[index].enabled == context.Enabled[index],
                    "Original listener state was not restored");
        }
        File.AppendAllText(context.Report,
            "PASS: actual Unity listener-mix capture, non-silent game WAV, synthetic transmitted-voice hook/queue/WAV,"
            + " reloaded tracks, actual Unity procedural playback output, <=180ms explicit"
            + " seek, paused seek, 4x clock, listener restoration.\n"
            + "PlaybackRMS=" + outputRms.ToString("R", System.Globalization.CultureInfo.InvariantCulture)
            + "\nPath=" + context.Path
            + "\nNot covered: a human speaking into the physical microphone, remote-player voice/network, device switching.\n");
        owner.LogInfo("AUDIO SELFTEST PASS " + context.Report);
    }

    /// <summary>
    /// Reflection puts the token object into the private microphoneProcessor field and clears
    /// micInMix, then calls the private static MicrophoneFloat with that same token as its first
    /// argument, so the call is made against the processor the helper currently holds. The finally
    /// block restores both fields even if the call throws.
    /// </summary>
    private static void InjectSyntheticVoice(ReplayAudio audio, object token, float[] samples)
    {
        FieldInfo processor = typeof(ReplayAudio).GetField("microphoneProcessor",
            BindingFlags.Instance | BindingFlags.NonPublic);
        FieldInfo micInMix = typeof(ReplayAudio).GetField("micInMix",
            BindingFlags.Instance | BindingFlags.NonPublic);
        object old = processor.GetValue(audio);
        object oldMix = micInMix.GetValue(audio);
        try
        {
            processor.SetValue(audio, token);
            micInMix.SetValue(audio, false);
            typeof(ReplayAudio).GetMethod("MicrophoneFloat",
                BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, new object[] { token, samples, true, 48000, 1, true, false });
        }
        finally
        {
            processor.SetValue(audio, old);
            micInMix.SetValue(audio, oldMix);
        }
    }

    /// <summary>
    /// Also runs after a partial run, so every step tolerates a missing helper, source or clip.
    /// </summary>
    private static void Cleanup(Plugin owner, Context context)
    {
        try
        {
            owner.Audio?.StopRecording();
            owner.Audio?.StopPlayback();
        }
        catch (Exception exception) { owner.LogFailure(exception); }
        if (context.Source != null)
            UnityEngine.Object.Destroy(context.Source);
        if (context.Tone != null)
            UnityEngine.Object.Destroy(context.Tone);
    }

    private static void Require(bool condition, string message)
    {
        if (!condition)
            throw new InvalidOperationException(message);
    }
}
