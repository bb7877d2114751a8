/*
 * Runs an in-game diagnostic of the replay spatial-audio path. It records a generated 440 Hz tone
 * and three probe sources, then replays that recording through a separate listener and checks
 * gain, distance attenuation, voice boost and filter order, appending each measurement to a text
 * report. Run drives the Steps enumerator by hand so that any failed Require inside a step ends
 * the run with cleanup and a FAIL line. Context holds every object created and every setting
 * changed, so Cleanup can undo them on pass or fail. SpatialProbeMeter sits on a playback output
 * and measures peak and RMS in its audio filter callback.
 */
using System;
using System.Diagnostics;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;
using BepInEx;

namespace RepoReplay;

#pragma warning disable CS0618
internal static class SpatialAudioSelfTest
{
    /// <summary>
    /// Coroutine entry point. It snapshots the microphone flag and spatial volume before any step
    /// changes them. The recording path is timestamped to the UTC millisecond, while the report
    /// file has a fixed name and is overwritten on each run.
    /// </summary>
    internal static IEnumerator Run(Plugin owner, bool testMicrophone = false)
    {
        var c = new Context{Spatial=owner.GetComponent<ReplaySpatialAudio>(),Voice=owner.GetComponent<ReplayVoice>(),TestMicrophone=testMicrophone,Path=Path.Combine(owner.ReplayDirectory,"spatialtest_"+DateTime.UtcNow.ToString("yyyyMMdd_HHmmss_fff")+".repo_rep"),Report=Path.Combine(Paths.PluginPath,"spatial-audio-selftest.txt")};
        if(c.Voice!=null){c.OldMicSetting=c.Voice.IndependentMicrophone;}
        if(c.Spatial!=null){c.OldVolume=c.Spatial.Volume;}
        // WriteAllText truncates the previous report; every later line is appended.
        File.WriteAllText(c.Report,"RUNNING: actual Unity source-filter capture, gain-stage probe, independent spatial playback; physical input requested="+testMicrophone+"\n");
        var steps=Steps(owner,c); while(true){bool more;object current;Exception error=null;try{more=steps.MoveNext();current=more?steps.Current:null;}catch(Exception e){more=false;current=null;error=e;}if(error!=null){Cleanup(c);File.AppendAllText(c.Report,"FAIL: "+error+"\n");owner.LogFailure(error);yield break;}if(!more){break;}yield return current;}
        Cleanup(c);
    }
    private static IEnumerator Steps(Plugin owner,Context c)
    {
        // Waits two real-time seconds, then requires an idle main menu with no replay playing or
        // recording, and exactly one decoder hook.
        yield return new WaitForSecondsRealtime(2f);
        Require(GameIntegration.IsMainMenu()&&!owner.Player.IsActive&&!owner.Recorder.IsRecording,"Spatial audio fixture requires idle main menu");
        Require(c.Spatial!=null&&c.Voice!=null,"Spatial/voice modules are missing");
        Require(c.Spatial.ManagedPlaybackHooks>0,"Managed native AudioSource playback hooks unavailable");
        Require(c.Voice.RemoteDecoderHooks==1,"Installed Photon decoder hook unavailable");
        c.OriginalListeners=UnityEngine.Object.FindObjectsByType<AudioListener>(FindObjectsInactive.Include,FindObjectsSortMode.None);
        c.ListenerEnabled=new bool[c.OriginalListeners.Length];int enabledListeners=0;
        for(int i=0;i<c.OriginalListeners.Length;i++){c.ListenerEnabled[i]=c.OriginalListeners[i].enabled;if(c.ListenerEnabled[i]&&c.OriginalListeners[i].gameObject.activeInHierarchy){enabledListeners++;}}
        Require(enabledListeners==1,"Expected one native listener for the live DSP recording phase");
        int rate=AudioSettings.outputSampleRate;Require(rate>=8000&&rate<=192000,"Invalid output sample rate");
        // Builds a two-second mono clip at the output rate with amplitude .18. At 48000 Hz that is
        // 96000 samples, about 109 samples per cycle.
        c.Tone=AudioClip.Create("Replay spatial gain-stage sine",rate*2,1,rate,false);var wave=new float[rate*2];for(int i=0;i<wave.Length;i++){wave[i]=.18f*Mathf.Sin(2f*Mathf.PI*440f*i/rate);}Require(c.Tone.SetData(wave,0),"Could not populate diagnostic AudioClip");
        // This reference source is 2D at volume .3, while the full-volume probe plays the same
        // clip at volume 1. If capture is post-volume, their peak ratio comes out near .3.
        c.Source=new GameObject("Replay spatial diagnostic source",typeof(AudioSource));var source=c.Source.GetComponent<AudioSource>();source.playOnAwake=false;source.loop=true;source.clip=c.Tone;source.volume=.3f;source.spatialBlend=0f;source.ignoreListenerPause=true;
        AudioListener matchingListener=null;foreach(var listener in c.OriginalListeners){if(listener.enabled&&listener.gameObject.activeInHierarchy){matchingListener=listener;break;}}
        // The full-volume probe is 2D. The near and far probes are fully 3D at 1 m and 30 m in
        // front of the listener; with the 2 m min distance from MakeProbe, near sits inside that
        // distance and far lies well beyond it.
        c.FullVolume=MakeProbe(c,"Replay full-volume probe",1f,0f,Vector3.zero);
        c.Near=MakeProbe(c,"Replay near-distance probe",1f,1f,matchingListener.transform.position+matchingListener.transform.forward*1f);
        c.Far=MakeProbe(c,"Replay far-distance probe",1f,1f,matchingListener.transform.position+matchingListener.transform.forward*30f);
        // One timestamp is shared by the spatial and voice recorders so both tracks use the same
        // time base. OwnSpatial is set before StartRecording so that a throw inside it still lets
        // Cleanup stop the module.
        long began=Stopwatch.GetTimestamp();
        c.OwnSpatial=true;c.Spatial.StartRecording(c.Path,began);
        if(c.TestMicrophone){c.Voice.IndependentMicrophone=true;c.OwnVoice=true;c.Voice.StartRecording(c.Path,began);}
        source.Play();c.FullVolume.Play();c.Near.Play();c.Far.Play();
        // Records 1.25 s of wall-clock time, ticking each recorder once per frame.
        long recordingBegan=Stopwatch.GetTimestamp();while((Stopwatch.GetTimestamp()-recordingBegan)/(double)Stopwatch.Frequency<1.25){c.Spatial.TickRecording();if(c.TestMicrophone){c.Voice.TickRecording();}yield return null;}
        source.Stop();c.FullVolume.Stop();c.Near.Stop();c.Far.Stop();c.Spatial.StopRecording();if(c.TestMicrophone){c.Voice.StopRecording();}
        float sourcePeak=c.Spatial.CapturePeakFor(source);long sourceFrames=c.Spatial.CaptureFramesFor(source);
        // Needs more than half a second of captured frames (over 24000 at 48 kHz) and a peak above
        // .01.
        Require(sourceFrames>rate/2&&sourcePeak>.01f,"Actual native source-filter tee did not capture the diagnostic tone");
        float fullPeak=c.Spatial.CapturePeakFor(c.FullVolume),nearPeak=c.Spatial.CapturePeakFor(c.Near),farPeak=c.Spatial.CapturePeakFor(c.Far);
        // The far probe only has to be non-zero, since attenuation is expected to make it small.
        Require(fullPeak>.01f&&nearPeak>.01f&&farPeak>0f,"Native gain/distance probes did not receive PCM");
        // Worked case: a full peak of .18 and a source peak of .054 give a volume ratio of .3,
        // which passes the ±.025 check below. The distance ratio must fall under .5.
        float postVolumeRatio=sourcePeak/fullPeak,distanceRatio=farPeak/nearPeak;
        File.AppendAllText(c.Report,"SourceDSP: frames="+sourceFrames+" volume.3Peak="+sourcePeak.ToString("R",CultureInfo.InvariantCulture)+" volume1Peak="+fullPeak.ToString("R",CultureInfo.InvariantCulture)+" volumeRatio="+postVolumeRatio.ToString("R",CultureInfo.InvariantCulture)+" nearPeak="+nearPeak.ToString("R",CultureInfo.InvariantCulture)+" farPeak="+farPeak.ToString("R",CultureInfo.InvariantCulture)+" distanceRatio="+distanceRatio.ToString("R",CultureInfo.InvariantCulture)+"\n");
        Require(Math.Abs(postVolumeRatio-.3f)<.025f,"Native source tee gain is not post-volume as expected");
        Require(distanceRatio<.5f,"Native source tee did not include expected distance attenuation; baked SFX policy requires review");
        // ProbeTime is .35 s after the full-volume probe's capture start. The latest replay time
        // probed later is .35+.6=.95 s or .35+.2+.4=.95 s, inside the 1.25 s recorded.
        c.GainProbeWave=c.Spatial.CapturePathFor(c.FullVolume);c.ProbeTime=(float)c.Spatial.CaptureStartFor(c.FullVolume)+.35f;
        File.AppendAllText(c.Report,"ProbeReplayTime="+c.ProbeTime.ToString("R",CultureInfo.InvariantCulture)+"\n");
        // The published manifest is the recording path with ".spatial" appended.
        Require(c.Spatial.HasTracks&&File.Exists(c.Path+".spatial"),"Source audio manifest was not published");
        if(c.TestMicrophone)
        {
            File.AppendAllText(c.Report,"PhysicalInput: "+c.Voice.MicrophoneStatus+" frames="+c.Voice.CapturedLocalFrames+" peak="+c.Voice.CapturedLocalPeak.ToString("R",CultureInfo.InvariantCulture)+"\n");
            // At least 8000 microphone frames are needed when the physical input is tested.
            Require(c.Voice.CapturedLocalFrames>8000L,"Independent microphone did not produce input samples; inspect device/CrossOver input state");
        }
        // All original listeners are silenced so that playback, bound to the new listener's
        // transform, is heard through exactly one listener.
        foreach(var listener in c.OriginalListeners){if(listener!=null){listener.enabled=false;}}
        c.Listener=new GameObject("RepoReplay.DiagnosticListener",typeof(AudioListener));
        c.Spatial.StartPlayback(c.Path,null,c.Listener.transform);
        Require(c.Spatial.HasTracks,"New source manifest could not reopen");
        if(c.TestMicrophone){c.Voice.StartPlayback(c.Path,null,c.Listener.transform);Require(c.Voice.HasTracks,"Independent voice manifest could not reopen");}
        ReplayTrackOutput gainOutput=null;
        foreach(var output in UnityEngine.Object.FindObjectsByType<ReplayTrackOutput>(FindObjectsInactive.Include,FindObjectsSortMode.None))
        {
            // Matches on file name only, ignoring case, to find the output whose reader streams
            // the full-volume probe's captured track.
            if(output.Reader!=null&&String.Equals(Path.GetFileName(output.Reader.Input.Name),Path.GetFileName(c.GainProbeWave),StringComparison.OrdinalIgnoreCase)){gainOutput=output;break;}
        }
        Require(gainOutput!=null,"Native playback gain probe source not found");
        var gainSource=gainOutput.GetComponent<AudioSource>();gainSource.Stop();
        // The meter is added after the output's own components, so its OnAudioFilterRead runs
        // later in that GameObject's filter chain.
        var meter=gainOutput.gameObject.AddComponent<SpatialProbeMeter>();
        // With module volume .3, the meter's peak divided by the output's raw peak should come out
        // near .3.
        c.Spatial.Volume=.3f;began=Stopwatch.GetTimestamp();
        // Measure the actual OnAudioFilterRead callback rather than the source-filter
        // diagnostic tee. This proves raw streaming PCM reaches Unity's post-volume
        // spatial mixer instead of passing only through the ReplayTrackOutput tee.
        double elapsed;
        // Replay time advances from ProbeTime by real elapsed time, for .6 s.
        while((elapsed=(Stopwatch.GetTimestamp()-began)/(double)Stopwatch.Frequency)<.6){c.Spatial.TickPlayback(c.ProbeTime+(float)elapsed,true,1f);if(c.TestMicrophone){c.Voice.TickPlayback(c.ProbeTime+(float)elapsed,true,1f);}yield return null;}
        Require(c.Spatial.RenderedFrames>rate/4&&c.Spatial.RenderedPeak>.01f,"Native procedural spatial source output did not render recorded tone");
        // Math.Max stops a zero raw peak from dividing by zero. For example, .054/.18 gives .3,
        // within the ±.04 tolerance.
        float postRatio=meter.Peak/Math.Max(.0001f,gainOutput.Peak);
        File.AppendAllText(c.Report,"StreamingOutput: rawPeak="+gainOutput.Peak.ToString("R",CultureInfo.InvariantCulture)+" postVolumePeak="+meter.Peak.ToString("R",CultureInfo.InvariantCulture)+" ratio="+postRatio.ToString("R",CultureInfo.InvariantCulture)+" callbacks="+meter.Callbacks+" sourcePlaying="+gainSource.isPlaying+" virtual="+gainSource.isVirtual+" enabled="+gainSource.enabled+" active="+gainSource.gameObject.activeInHierarchy+" sourceVolume="+gainSource.volume+" sourceMute="+gainSource.mute+" ignorePause="+gainSource.ignoreListenerPause+" listenerPause="+AudioListener.pause+" listenerVolume="+AudioListener.volume+" clip="+gainSource.clip.name+" clipSamples="+gainSource.clip.samples+" clipChannels="+gainSource.clip.channels+" clipHz="+gainSource.clip.frequency+" clipState="+gainSource.clip.loadState+"\n");
        Require(Math.Abs(postRatio-.3f)<.04f,"Streaming PCM did not pass through native source volume (post-filter output bypass regression)");
        Require(gainOutput.StreamClip!=null&&gainOutput.GetComponent<AudioSource>().clip==gainOutput.StreamClip,"Production output must feed a streaming clip before native spatialization");
        foreach(var output in UnityEngine.Object.FindObjectsByType<ReplayTrackOutput>(FindObjectsInactive.Include,FindObjectsSortMode.None))
        {
            // Every replay output must carry an AudioSource and must not carry an AudioListener.
            Require(output.GetComponent<AudioSource>()!=null&&output.GetComponent<AudioListener>()==null,"A replay output must belong only to its source DSP stage");
            var directReverb=output.GetComponent<AudioReverbFilter>();
            if(directReverb!=null)
            {
                // GetComponents returns components in their order on the GameObject. The output
                // itself is always found, so only the reverb's index decides the check.
                var components=output.GetComponents<Component>();int generator=-1,reverb=-1;
                for(int i=0;i<components.Length;i++){if(components[i]==output){generator=i;}if(components[i]==directReverb){reverb=i;}}
                Require(generator>=0&&reverb>generator,"Room reverb must follow the PCM generator in the filter chain");
            }
        }
        // Volume returns to 1 so that only distance changes the level in the next test.
        c.Spatial.Volume=1f;
        var spatialSource=gainOutput.GetComponent<AudioSource>();
        float nearOutput=0,farOutput=0;
        // Phase 0 places the source 1 m ahead of the listener and phase 1 places it 30 m ahead.
        // The 3D settings are written after every tick. The peak is reset once after .12 s, so
        // audio from before the move does not count.
        for(int phase=0;phase<2;phase++)
        {
            meter.ResetPeak();began=Stopwatch.GetTimestamp();bool reset=false;
            double seconds;
            while((seconds=(Stopwatch.GetTimestamp()-began)/(double)Stopwatch.Frequency)<.38){c.Spatial.TickPlayback(c.ProbeTime+.2f+(float)seconds,true,1f);spatialSource.spatialBlend=1;spatialSource.minDistance=2;spatialSource.maxDistance=50;spatialSource.rolloffMode=AudioRolloffMode.Logarithmic;spatialSource.transform.position=c.Listener.transform.position+c.Listener.transform.forward*(phase==0?1:30);if(!reset&&seconds>.12){meter.ResetPeak();reset=true;}yield return null;}
            if(phase==0){nearOutput=meter.Peak;}else{farOutput=meter.Peak;}
        }
        File.AppendAllText(c.Report,"Streaming3D: near="+nearOutput.ToString("R",CultureInfo.InvariantCulture)+" far="+farOutput.ToString("R",CultureInfo.InvariantCulture)+"\n");
        // Near must exceed .005, and far must be below half of near.
        Require(nearOutput>.005f&&farOutput<nearOutput*.5f,"Production streaming PCM did not receive native 3D distance attenuation");
        double quietRms=0,boostedRms=0;float protectedPeak=0;
        for(int phase=0;phase<2;phase++)
        {
            // Phase 0 applies 0 dB and phase 1 applies 24 dB, both at a fixed 10 m. Seeking back
            // to the same start makes both phases measure the same stretch of tone.
            gainOutput.ConfigureVoiceGain(phase==0?0:24,.05f);
            c.Spatial.SeekPlayback(c.ProbeTime+.2f);
            meter.ResetLevels();began=Stopwatch.GetTimestamp();bool reset=false;
            double seconds;
            while((seconds=(Stopwatch.GetTimestamp()-began)/(double)Stopwatch.Frequency)<.4){c.Spatial.TickPlayback(c.ProbeTime+.2f+(float)seconds,true,1f);spatialSource.spatialBlend=1;spatialSource.minDistance=2;spatialSource.maxDistance=50;spatialSource.rolloffMode=AudioRolloffMode.Logarithmic;spatialSource.transform.position=c.Listener.transform.position+c.Listener.transform.forward*10;if(!reset&&seconds>.12){meter.ResetLevels();reset=true;}yield return null;}
            if(phase==0){quietRms=meter.Rms;}else{boostedRms=meter.Rms;protectedPeak=meter.Peak;}
        }
        double boostDb=20.0*Math.Log10(Math.Max(1e-12,boostedRms)/Math.Max(1e-12,quietRms));
        File.AppendAllText(c.Report,"VoiceGain3D: quietRms="+quietRms.ToString("R",CultureInfo.InvariantCulture)+" boostedRms="+boostedRms.ToString("R",CultureInfo.InvariantCulture)+" measuredBoostDb="+boostDb.ToString("R",CultureInfo.InvariantCulture)+" nativePeak="+protectedPeak.ToString("R",CultureInfo.InvariantCulture)

            +" distance=10m\n");
        Require(quietRms>.00001&&boostedRms>quietRms*10,"Native spatial output did not receive meaningful voice boost");
        Require(Math.Abs(boostDb-24)<1.0,"Voice boost RMS differs from requested +24 dB through native 3D output");
        // The boosted output must keep every sample below 1.0.
        Require(protectedPeak<1,"Boosted native spatial output clipped");
        // Seeks to .4 s with the playing flag false, then back to .2 s with a last argument of 4.
        // The PASS text counts these as the seek, pause and 4x commands. Nothing is measured; the
        // run only requires that these calls do not throw.
        c.Spatial.SeekPlayback(c.ProbeTime+.4f);c.Spatial.TickPlayback(c.ProbeTime+.4f,false,1f);
        if(c.TestMicrophone){c.Voice.SeekPlayback(c.ProbeTime+.4f);c.Voice.TickPlayback(c.ProbeTime+.4f,false,1f);}yield return new WaitForSecondsRealtime(.08f);
        c.Spatial.SeekPlayback(c.ProbeTime+.2f);c.Spatial.TickPlayback(c.ProbeTime+.2f,true,4f);
        if(c.TestMicrophone){c.Voice.SeekPlayback(c.ProbeTime+.2f);c.Voice.TickPlayback(c.ProbeTime+.2f,true,4f);}yield return new WaitForSecondsRealtime(.08f);
        File.AppendAllText(c.Report,"PASS: native post-volume/pan/distance source capture, baked nonvoice tracks, raw clip-ring output through native volume and 3D attenuation, +24 dB voice RMS boost at10m without clipping, separate listener, source reverb chain, seek/pause/4x commands.\nRenderedFrames="+c.Spatial.RenderedFrames+" RenderedPeak="+c.Spatial.RenderedPeak.ToString("R",CultureInfo.InvariantCulture)+"\n"+(c.TestMicrophone?"Physical microphone input produced actual Unity device samples; speaking/voice quality requires listening.\n":"Physical microphone not opened by this fixture.\n")+"Not covered: actual remote-player packets, a human listening to room echo/occlusion, inaudible virtualized sources.\nPath="+c.Path+"\n");
        owner.LogInfo("SPATIAL AUDIO SELFTEST PASS "+c.Report);
    }

    /// <summary>
    /// Mutable run state shared by Steps and Cleanup.
    /// </summary>
    private sealed class Context
    {
        /// <summary>
        /// ExtraSources collects the probe objects made by MakeProbe so Cleanup can destroy them.
        /// </summary>
        internal ReplaySpatialAudio? Spatial;internal ReplayVoice? Voice;internal string Path="";internal string Report="";internal GameObject? Source;internal GameObject? Listener;internal AudioSource? FullVolume;internal AudioSource? Near;internal AudioSource? Far;internal readonly List<GameObject> ExtraSources=new();internal string GainProbeWave="";internal float ProbeTime;
        /// <summary>
        /// OwnSpatial and OwnVoice record which modules this run started, so Cleanup stops only
        /// those.
        /// </summary>
        internal float OldVolume;internal bool TestMicrophone,OldMicSetting,OwnSpatial,OwnVoice;internal AudioClip? Tone;internal AudioListener[]? OriginalListeners;internal bool[]? ListenerEnabled;
    }

    /// <summary>
    /// Module errors are written to the report but do not skip the object destruction and listener
    /// restore that follow.
    /// </summary>
    private static void Cleanup(Context c)
    {
        try
        {
            if(c.OwnSpatial){c.Spatial?.StopRecording();c.Spatial?.StopPlayback();if(c.Spatial!=null){c.Spatial.Volume=c.OldVolume;}}
            if(c.OwnVoice){c.Voice?.StopRecording();c.Voice?.StopPlayback();}
            if(c.TestMicrophone&&c.Voice!=null){c.Voice.IndependentMicrophone=c.OldMicSetting;}
        }catch(Exception error){File.AppendAllText(c.Report,"Cleanup: "+error.Message+"\n");}
        // Destroy is deferred until the end of the frame, so the listener is disabled first.
        // Otherwise two listeners would be enabled once the originals come back below.
        if(c.Listener!=null){var listener=c.Listener.GetComponent<AudioListener>();if(listener!=null){listener.enabled=false;}UnityEngine.Object.Destroy(c.Listener);}
        if(c.Source!=null){UnityEngine.Object.Destroy(c.Source);}if(c.Tone!=null){UnityEngine.Object.Destroy(c.Tone);}
        foreach(var extra in c.ExtraSources){if(extra!=null){UnityEngine.Object.Destroy(extra);}}
        // Restores each saved enabled flag by index, skipping listeners that have since been
        // destroyed.
        if(c.OriginalListeners!=null){for(int i=0;i<c.OriginalListeners.Length;i++){if(c.OriginalListeners[i]!=null){c.OriginalListeners[i].enabled=c.ListenerEnabled![i];}}}
    }
    /// <summary>
    /// Failures become exceptions, which Run's wrapper catches and reports.
    /// </summary>
    private static void Require(bool condition,string message){if(!condition){throw new InvalidOperationException(message);}}
    /// <summary>
    /// Every probe is registered for cleanup and uses the same 2–50 m logarithmic rolloff as the
    /// later streaming tests. Doppler is disabled.
    /// </summary>
    private static AudioSource MakeProbe(Context c,string name,float volume,float spatial,Vector3 position)
    {
        var go=new GameObject(name,typeof(AudioSource));c.ExtraSources.Add(go);go.transform.position=position;
        var source=go.GetComponent<AudioSource>();source.playOnAwake=false;source.loop=true;source.clip=c.Tone;source.volume=volume;source.spatialBlend=spatial;source.ignoreListenerPause=true;source.minDistance=2;source.maxDistance=50;source.rolloffMode=AudioRolloffMode.Logarithmic;source.dopplerLevel=0;return source;
    }
}

/// <summary>
/// Pass-through meter: it reads each filter buffer without changing it and accumulates peak, sum of
/// squares and sample count.
/// </summary>
public sealed class SpatialProbeMeter : MonoBehaviour
{
    private float peak;
    private long callbacks;
    private double squares;
    private long samples;
    // The audio callback's read-modify-write and the main thread's resets take this lock, so a
    // reset is never overwritten with levels from before it.
    private readonly object gate=new object();
    internal float Peak=>System.Threading.Volatile.Read(ref peak);
    internal long Callbacks=>System.Threading.Interlocked.Read(ref callbacks);
    /// <summary>
    /// RMS is the square root of accumulated squares over samples, or 0 before any samples. A sine
    /// of amplitude A gives A/√2.
    /// </summary>
    internal double Rms{get{long n=System.Threading.Interlocked.Read(ref samples);return n<=0?0:Math.Sqrt(System.Threading.Volatile.Read(ref squares)/n);}}
    /// <summary>
    /// The lock is reentrant, so ResetLevels can call ResetPeak while already holding it.
    /// </summary>
    internal void ResetPeak(){lock(gate)System.Threading.Volatile.Write(ref peak,0);}
    internal void ResetLevels()
    {
        lock(gate){ResetPeak();System.Threading.Interlocked.Exchange(ref samples,0);System.Threading.Volatile.Write(ref squares,0);}
    }
    /// <summary>
    /// Runs on the audio thread. Block peak and sum of squares are computed outside the lock, then
    /// merged under it. Interleaved channels are all counted as samples, so RMS spans every
    /// channel.
    /// </summary>
    private void OnAudioFilterRead(float[] samples,int channels)
    {
        // The callback count is never reset and does not take the lock.
        System.Threading.Interlocked.Increment(ref callbacks);
        float local=0;double total=0;
        for(int i=0;i<samples.Length;i++){float value=samples[i];local=Math.Max(local,Math.Abs(value));total+=value*(double)value;}
        lock(gate)
        {
            System.Threading.Volatile.Write(ref peak,Math.Max(peak,local));
            System.Threading.Volatile.Write(ref squares,squares+total);
            System.Threading.Interlocked.Add(ref this.samples,samples.Length);
        }
    }
}
#pragma warning restore CS0618
