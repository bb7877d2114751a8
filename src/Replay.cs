/*
 * Replays carry the game's audio and room reverb, and this code stores and plays back that data.
 * It also holds a runtime self-test of the whole replay path. Sound poses and reverb zones are
 * written and read as binary data. Both use the same rules for finiteness, vectors and counts, so
 * corrupt data throws InvalidDataException before anything is allocated. Rooms are filled by
 * Capture while recording or by Read while loading, and Apply then chooses one room per listener
 * position. Voice audio goes through a smoothed gain stage and then a soft limiter. The self-test
 * coroutine records a synthetic replay, loads it, checks interpolation, the camera sidecar and
 * pause/resume, and then checks the return to the main menu.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using HarmonyLib;
using BepInEx;
using System.Collections;
using System.Collections.Concurrent;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace RepoReplay
{
    /// <summary>
    /// One timed sample of an audio source's placement and settings; Write and Read must keep the
    /// same field order.
    /// </summary>
    internal struct ReplaySoundPose
    {
        /// <summary>
        /// Seconds from replay start; Read rejects negative values, and At needs the list sorted
        /// ascending by Time.
        /// </summary>
        internal float Time;
        internal Vector3 Position;
        internal float Volume, Pitch, Spatial, Min, Max;
        /// <summary>
        /// Nine floats, 36 bytes: Time, Position x/y/z, Volume, Pitch, Spatial, Min, Max.
        /// </summary>
        internal void Write(BinaryWriter w){w.Write(Time);WriteVector(w,Position);w.Write(Volume);w.Write(Pitch);w.Write(Spatial);w.Write(Min);w.Write(Max);}
        /// <summary>
        /// Every float must be finite and Time must be non-negative, or the whole read fails.
        /// </summary>
        internal static ReplaySoundPose Read(BinaryReader r){var p=new ReplaySoundPose{Time=r.ReadSingle(),Position=ReadVector(r),Volume=r.ReadSingle(),Pitch=r.ReadSingle(),Spatial=r.ReadSingle(),Min=r.ReadSingle(),Max=r.ReadSingle()};if(!Finite(p.Time)||p.Time<0||!Finite(p.Volume)||!Finite(p.Pitch)||!Finite(p.Spatial)||!Finite(p.Min)||!Finite(p.Max))throw new InvalidDataException("Invalid audio transform");return p;}
        /// <summary>
        /// Binary search for the last pose with Time &lt;= time; the midpoint rounds up so that a=m
        /// always makes progress. With times 0,1,2 and time 1.5, a=1 and t=0.5, giving a Position
        /// halfway between poses 1 and 2. Before the first pose, t clamps to 0. Only Position,
        /// Pitch and Spatial blend; Volume, Min and Max come from the earlier pose. An empty list
        /// gives an all-zero pose.
        /// </summary>
        internal static ReplaySoundPose At(List<ReplaySoundPose> poses,float time){if(poses.Count==0)return default;int a=0,b=poses.Count-1;while(a<b){int m=(a+b+1)/2;if(poses[m].Time<=time)a=m;else b=m-1;}var p=poses[a];if(a+1>=poses.Count)return p;var n=poses[a+1];float t=n.Time>p.Time?Mathf.Clamp01((time-p.Time)/(n.Time-p.Time)):0;p.Position=Vector3.Lerp(p.Position,n.Position,t);p.Pitch=Mathf.Lerp(p.Pitch,n.Pitch,t);p.Spatial=Mathf.Lerp(p.Spatial,n.Spatial,t);return p;}
        internal static void WriteVector(BinaryWriter w,Vector3 v){w.Write(v.x);w.Write(v.y);w.Write(v.z);}
        internal static Vector3 ReadVector(BinaryReader r){var v=new Vector3(r.ReadSingle(),r.ReadSingle(),r.ReadSingle());if(!Finite(v.x)||!Finite(v.y)||!Finite(v.z))throw new InvalidDataException("Invalid audio position");return v;}
        internal static bool Finite(float v)=>!float.IsNaN(v)&&!float.IsInfinity(v);
        /// <summary>
        /// Rejects negative counts and counts above max, then reserves 64 bytes per item through
        /// EnsureMemory, e.g. 4096 items reserve 262144 bytes, before callers loop or allocate.
        /// </summary>
        internal static int Count(BinaryReader r,int max){int n=r.ReadInt32();if(n<0||n>max)throw new InvalidDataException("Invalid audio metadata count");ReplayResources.EnsureMemory((long)n*64);return n;}
        /// <summary>
        /// The name must be a bare file name with no '/', '\\' or ':'; it is then resolved in the
        /// replay file's directory.
        /// </summary>
        internal static string SafeSidecar(string replay,string file){if(string.IsNullOrEmpty(file)||Path.GetFileName(file)!=file||file.IndexOfAny(new[]{'/','\\',':'})>=0)throw new InvalidDataException("Invalid audio sidecar name");return Path.Combine(Path.GetDirectoryName(replay)??"",file);}
    }

    /// <summary>
    /// Holds box-shaped reverb zones taken from trigger colliders and chooses the one around a
    /// listener.
    /// </summary>
    internal sealed class ReplayRoomAcoustics
    {
        /// <summary>
        /// Matrix maps world space into the collider's local space, where Center and Size apply;
        /// Preset holds the 14 values in names order, or null when the volume had no preset.
        /// </summary>
        private sealed class Room{internal Matrix4x4 Matrix;internal Vector3 Center,Size;internal bool Priority;internal int Order;internal float[] Preset;}
        private readonly List<Room>rooms=new List<Room>();
        /// <summary>
        /// Last room pushed to each filter, keyed by instance id, so Apply skips rewriting
        /// unchanged settings every call.
        /// </summary>
        private readonly Dictionary<int,Room>applied=new Dictionary<int,Room>();
        /// <summary>
        /// Field names read from each ReverbPreset; the index order is the one Apply maps onto
        /// filter properties.
        /// </summary>
        private static readonly string[]names={"dryLevel","room","roomHF","decayTime","decayHFRatio","reflections","reflectDelay","reverb","reverbDelay","diffusion","density","hfReference","roomLF","lfReference"};
        internal void Capture()
        {
            // Starts from an empty state, so without a RoomVolume type there are no rooms and
            // Apply disables filters.
            rooms.Clear();applied.Clear();var t=AccessTools.TypeByName("RoomVolume");if(t==null)return;
            foreach(var o in UnityEngine.Object.FindObjectsByType(t,FindObjectsInactive.Include,FindObjectsSortMode.None)){
                // Preset fields that are missing or not float become 0, and all colliders of one
                // volume share the same array.
                var c=o as Component;if(c==null)continue;float[] p=null;var preset=ReplayVoice.Read(c,"ReverbPreset");if(preset!=null){p=new float[names.Length];for(int i=0;i<p.Length;i++){var v=ReplayVoice.Read(preset,names[i]);p[i]=v is float f?f:0;}}
                // A missing or mistyped priority flag counts as false, and a missing order counts
                // as 0.
                bool priorityVolume=ReplayVoice.Read(c,"priorityVolume") is bool pv&&pv;int order=ReplayVoice.Read(c,"priority") is int n?n:0;
                // Only trigger colliders form zones, including those on inactive children.
                foreach(var collider in c.GetComponentsInChildren<Collider>(true)){if(!collider.isTrigger)continue;
                    // Box colliders keep their world-to-local matrix, so rotated or scaled boxes
                    // are tested exactly; other shapes use identity and their world-space bounds.
                    if(collider is BoxCollider box)rooms.Add(new Room{Matrix=box.transform.worldToLocalMatrix,Center=box.center,Size=box.size,Priority=priorityVolume,Order=order,Preset=p});
                    else rooms.Add(new Room{Matrix=Matrix4x4.identity,Center=collider.bounds.center,Size=collider.bounds.size,Priority=priorityVolume,Order=order,Preset=p});
                    // Stops at 4096 rooms, the same limit Read enforces; the return leaves both
                    // loops.
                    if(rooms.Count>=4096)return;}}
        }
        /// <summary>
        /// Each room: 16 matrix floats in indexer order, center, size, priority, order, a preset
        /// flag, then 14 floats if present.
        /// </summary>
        internal void Write(BinaryWriter w){w.Write(rooms.Count);foreach(var r in rooms){for(int i=0;i<16;i++)w.Write(r.Matrix[i]);ReplaySoundPose.WriteVector(w,r.Center);ReplaySoundPose.WriteVector(w,r.Size);w.Write(r.Priority);w.Write(r.Order);w.Write(r.Preset!=null);if(r.Preset!=null)foreach(var v in r.Preset)w.Write(v);}}
        /// <summary>
        /// Mirrors Write and rejects any non-finite matrix or reverb value; clearing applied makes
        /// the next Apply push fresh settings.
        /// </summary>
        internal void Read(BinaryReader r){rooms.Clear();applied.Clear();int n=ReplaySoundPose.Count(r,4096);for(int i=0;i<n;i++){var room=new Room();for(int m=0;m<16;m++){float v=r.ReadSingle();if(!ReplaySoundPose.Finite(v))throw new InvalidDataException("Invalid room matrix");room.Matrix[m]=v;}room.Center=ReplaySoundPose.ReadVector(r);room.Size=ReplaySoundPose.ReadVector(r);room.Priority=r.ReadBoolean();room.Order=r.ReadInt32();if(r.ReadBoolean()){room.Preset=new float[names.Length];for(int p=0;p<names.Length;p++){room.Preset[p]=r.ReadSingle();if(!ReplaySoundPose.Finite(room.Preset[p]))throw new InvalidDataException("Invalid room reverb");}}rooms.Add(room);}}
        internal void Apply(AudioReverbFilter filter,Vector3 listener)
        {
            if(filter==null)return;Room selected=null;
            // The room test is inclusive on every local axis. The first containing room is kept
            // unless a later priority room beats it: it wins if the current room has no priority,
            // or if its Order is higher. For A (no priority), B (priority, order 1), C (priority,
            // order 0), the result is B.
            foreach(var room in rooms){var local=room.Matrix.MultiplyPoint3x4(listener)-room.Center;var half=room.Size*.5f;bool inside=Math.Abs(local.x)<=half.x&&Math.Abs(local.y)<=half.y&&Math.Abs(local.z)<=half.z;if(!inside)continue;if(selected==null||(room.Priority&&(!selected.Priority||room.Order>selected.Order)))selected=room;}
            var preset=selected?.Preset;int id=filter.GetInstanceID();
            // Being outside every room and being in a room without a preset both mean a disabled
            // filter, so either case counts as unchanged.
            if(applied.TryGetValue(id,out var previous)&&ReferenceEquals(previous,selected)&&filter.enabled==(preset!=null))return;
            // The filter is turned off when there is no matching room or no preset.
            applied[id]=selected;if(preset==null){filter.enabled=false;return;}filter.enabled=true;filter.reverbPreset=AudioReverbPreset.User;
            // Each value is clamped into a fixed range before assignment, e.g. decayTime 25
            // becomes 20 and hfReference 500 becomes 1000.
            filter.dryLevel=Mathf.Clamp(preset[0],-10000,0);filter.room=Mathf.Clamp(preset[1],-10000,0);filter.roomHF=Mathf.Clamp(preset[2],-10000,0);filter.decayTime=Mathf.Clamp(preset[3],.1f,20);filter.decayHFRatio=Mathf.Clamp(preset[4],.1f,2);filter.reflectionsLevel=Mathf.Clamp(preset[5],-10000,1000);filter.reflectionsDelay=Mathf.Clamp(preset[6],0,.3f);filter.reverbLevel=Mathf.Clamp(preset[7],-10000,2000);filter.reverbDelay=Mathf.Clamp(preset[8],0,.1f);filter.diffusion=Mathf.Clamp(preset[9],0,100);filter.density=Mathf.Clamp(preset[10],0,100);filter.hfReference=Mathf.Clamp(preset[11],1000,20000);filter.roomLF=Mathf.Clamp(preset[12],-10000,0);filter.lfReference=Mathf.Clamp(preset[13],20,1000);
        }
    }

    /// <summary>
    /// Applies a voice boost that is lowered at once when a buffer would clip and eased back up
    /// afterwards.
    /// </summary>
    internal sealed class ReplayVoiceGain
    {
        /// <summary>
        /// Samples above PeakTarget are compressed by Limit, and output approaches but never
        /// exceeds MaximumPeak.
        /// </summary>
        internal const float PeakTarget=.9f,MaximumPeak=.98f;
        /// <summary>
        /// Time constant of the exponential recovery toward the requested gain.
        /// </summary>
        private const double ReleaseSeconds=.3;
        /// <summary>
        /// requested is the configured linear gain; applied is the gain actually in use after peak
        /// reduction.
        /// </summary>
        private float requested=1,applied=1;
        internal float AppliedGainDb
        {
            // The floor of 1e-6 (-120 dB) keeps zero gain from giving negative infinity.
            get{return 20*(float)Math.Log10(Math.Max(1e-6f,applied));}
        }
        internal float RequestedGain
        {
            get{return requested;}
        }
        /// <summary>
        /// Non-finite inputs fall back to 0 dB and 1, boost is clamped to 0-36 dB and extra to 0-2;
        /// 12 dB with extraGain 1.5 gives about 3.981 x 1.5 = 5.97. Applied gain changes later,
        /// through Process or Reset.
        /// </summary>
        internal void Configure(float boostDb,float extraGain=1)
        {
            if(!Finite(boostDb))boostDb=0;
            if(!Finite(extraGain))extraGain=1;
            boostDb=Math.Max(0,Math.Min(36,boostDb));
            extraGain=Math.Max(0,Math.Min(2,extraGain));
            requested=(float)Math.Pow(10,boostDb/20d)*extraGain;
        }
        /// <summary>
        /// Jumps straight to the requested gain, skipping the release ramp.
        /// </summary>
        internal void Reset(){applied=requested;}
        internal void Process(float[] data,int channels,int sampleRate)
        {
            // Invalid buffers or formats pass through untouched.
            if(data==null||data.Length==0||channels<1||sampleRate<1)return;
            float peak=0;
            // Non-finite samples are zeroed here so they cannot poison the peak or the output.
            for(int i=0;i<data.Length;i++){if(!Finite(data[i]))data[i]=0;peak=Math.Max(peak,Math.Abs(data[i]));}
            // The ceiling shrinks with channel count, e.g. stereo gives 0.9/1.414 = 0.636, so with
            // peak 0.5 the target is about 1.273.
            float target=requested,ceiling=PeakTarget/(float)Math.Sqrt(channels);
            if(peak>0)target=Math.Min(target,ceiling/peak);
            // Reductions apply at once; increases ease in. With applied 1, target 1.273 and 1024
            // stereo samples at 48000 Hz, the time is 0.0107 s and the factor is exp(-0.0356) =
            // 0.965, giving about 1.0095.
            if(target<applied)applied=target;
            else
            {
                // Data is interleaved, so dividing by channels gives frames and then seconds.
                double seconds=(double)data.Length/channels/sampleRate;
                applied=target+(applied-target)*(float)Math.Exp(-seconds/ReleaseSeconds);
            }
            for(int i=0;i<data.Length;i++)data[i]=Limit(data[i]*applied);
        }
        /// <summary>
        /// Soft knee: values up to PeakTarget pass unchanged, and louder ones approach MaximumPeak
        /// exponentially, e.g. 1.0 becomes 0.9 + 0.08 x (1 - e^-1.25) = 0.957. The sign is kept and
        /// non-finite input gives 0.
        /// </summary>
        internal static float Limit(float sample)
        {
            if(!Finite(sample))return 0;
            float abs=Math.Abs(sample);
            if(abs<=PeakTarget)return sample;
            const float range=MaximumPeak-PeakTarget;
            float limited=PeakTarget+range*(1-(float)Math.Exp(-(abs-PeakTarget)/range));
            return sample<0?-limited:limited;
        }
        private static bool Finite(float value)
        {
            return !float.IsNaN(value)&&!float.IsInfinity(value);
        }
    }

    /// <summary>
    /// Each stage sits in its own try/catch because C# forbids yield return inside a try that has a
    /// catch. Any failure writes FAIL to the result file and ends the coroutine; stages after
    /// loading also close the replay.
    /// </summary>
    internal static class RuntimeSelfTest
    {
        internal static IEnumerator Run(Plugin owner)
        {
            // Uses real time, so a paused or scaled timeScale does not stall the start.
            yield return new WaitForSecondsRealtime(3);
            string root=PathsRoot();
            string result=Path.Combine(root,"runtime-selftest.txt");
            string replayShot=Path.Combine(root,"runtime-selftest.png");
            string menuShot=Path.Combine(root,"runtime-selftest-menu.png");
            // The timestamped replay name keeps runs apart, while the result file and screenshots
            // are overwritten on each run.
            string file=Path.Combine(owner.ReplayDirectory,"selftest_"+DateTime.Now.ToString("yyyyMMdd_HHmmss_fff")+".repo_rep");
            var originalScene=SceneManager.GetActiveScene();
            bool failed=false;
            GameObject source=null;
            float pausedTime=0;
            try
            {
                // Written first, so a run that stops without reaching a verdict leaves RUNNING and
                // the replay path behind.
                File.WriteAllText(result,"RUNNING: synthetic runtime smoke test.\n"+file);
                // The final stage checks for a return to this same menu scene.
                Require(GameIntegration.IsMainMenu(),"Test must begin in the main menu");
                source=GameObject.CreatePrimitive(PrimitiveType.Cube);source.name="ReplayTestCube";
                if(source.scene!=originalScene)SceneManager.MoveGameObjectToScene(source,originalScene);
                source.transform.position=Vector3.zero;
                // Exercise the visual-only cache without changing the originating scene/components.
                var sourceRigidbody=source.AddComponent<Rigidbody>();sourceRigidbody.isKinematic=true;
                var sourceCollider=source.GetComponent<Collider>();var sourceRenderer=source.GetComponent<Renderer>();
                // Caches the cube's visuals; the three checks after this call confirm the source
                // object itself was left untouched.
                VisualFactory.Remember("entity::ReplayTestCube",source);
                Require(source.scene==originalScene&&source.activeSelf,"Visual cache changed source scene or activity");
                Require(source.transform.position==Vector3.zero&&source.transform.rotation==Quaternion.identity&&source.transform.localScale==Vector3.one,"Visual cache changed source transform");
                Require(sourceRigidbody!=null&&sourceRigidbody.isKinematic&&sourceCollider!=null&&sourceCollider.enabled&&sourceRenderer!=null&&sourceRenderer.enabled,"Visual cache modified source components");

                // Tick rate 20 matches the 0.05 s frame spacing below.
                var header=new ReplayHeader{SceneName="VisualTest",GameVersion=Application.version,GameBuild="26407089",TickRate=20};
                using(var writer=new ReplayWriter(file,header))
                {
                    var definition=new EntityDefinition{Id=1,Name="ReplayTestCube",Kind=EntityKind.Physics};definition.Nodes.Add(new NodeDefinition());writer.AddEntity(definition);
                    // 41 frames covering t = 0 to 2: position x = t, yaw 45t, x scale 1 + t/2.
                    for(int i=0;i<=40;i++)
                    {
                        float t=i/20f;
                        var frame=new ReplayFrame{Time=t};
                        var state=new EntityState{Id=1,Active=true};
                        state.Nodes.Add(new NodeState{Position=new Vec3(t,0,0),Rotation=VisualFactory.Q(Quaternion.Euler(0,t*45,0)),Scale=new Vec3(1+t/2,1,1)});
                        frame.States.Add(state);writer.WriteFrame(frame);
                    }
                    writer.Complete();
                }
                // Destroy completes at the end of the frame; the yield return null below lets it
                // finish before the null check.
                UnityEngine.Object.Destroy(source);
            }
            catch(Exception exception)
            {
                failed=true;
                Fail(owner,result,exception);
            }
            if(failed)
            {
                if(source!=null)UnityEngine.Object.Destroy(source);
                yield break;
            }
            yield return null;
            try
            {
                Require(source==null,"Synthetic source was not destroyed after its frame");
                owner.Player.Load(file);
                // 0.525 lies halfway between the frames at 0.5 and 0.55, so linear interpolation
                // expects x 0.525, yaw 23.625 and x scale 1.2625.
                owner.Player.Seek(.525f);
                Require(Mathf.Abs(owner.Player.Time-.525f)<.001f,"Seek assertion failed");
                var proxy=FindReplayGhost("ReplayTestCube");
                Require(proxy!=null && Mathf.Abs(proxy.position.x-.525f)<.001f,"Interpolated position assertion failed");
                Require(Quaternion.Angle(proxy.rotation,Quaternion.Euler(0,23.625f,0))<.1f,"Interpolated rotation assertion failed");
                Require(Mathf.Abs(proxy.localScale.x-1.2625f)<.001f,"Interpolated scale assertion failed");
                // The proxy may hold no physics or script components anywhere in its hierarchy.
                Require(proxy.GetComponentsInChildren<Rigidbody>(true).Length==0 && proxy.GetComponentsInChildren<Collider>(true).Length==0 && proxy.GetComponentsInChildren<MonoBehaviour>(true).Length==0,"Unsafe gameplay component in proxy");
                
                // Exercise the complete replay camera path: save, load, Catmull-Rom, rotation and FOV.
                var cam=owner.Player.Camera;
                Require(cam!=null && cam.Camera!=null && cam.Camera.enabled,"Replay camera missing");
                // Two keyframes: at time 0, x -1, yaw -10 and FOV 50; at time 2, x 3, yaw 10 and
                // FOV 90.
                cam.transform.SetPositionAndRotation(new Vector3(-1,2,-5),Quaternion.Euler(20,-10,0));cam.Fov=50;cam.AddKeyframe(0);
                cam.transform.SetPositionAndRotation(new Vector3(3,2,-5),Quaternion.Euler(20,10,0));cam.Fov=90;cam.AddKeyframe(2);
                owner.Player.SaveCameraPath();
                // The camera path is saved beside the replay as its path plus ".camera".
                Require(File.Exists(file+".camera")&&new FileInfo(file+".camera").Length>0,"Camera sidecar was not saved");
                // Clearing first proves the two keyframes came back from the file.
                cam.Keyframes.Clear();owner.Player.LoadCameraPath();
                Require(cam.Keyframes.Count==2,"Camera path count roundtrip failed");
                Require(Mathf.Abs(cam.Keyframes[0].Time)<.001f&&Mathf.Abs(cam.Keyframes[1].Time-2)<.001f&&Mathf.Abs(cam.Keyframes[0].Fov-50)<.001f&&Mathf.Abs(cam.Keyframes[1].Fov-90)<.001f,"Camera keyframe time/FOV roundtrip failed");
                Require(Mathf.Abs(cam.Keyframes[1].Position.X-3)<.001f,"Camera keyframe position roundtrip failed");
                // Time 1 is the path midpoint, where x 1, FOV 70 and yaw 0 are expected.
                cam.PathEnabled=true;owner.Player.Seek(1);
                Require(Mathf.Abs(cam.transform.position.x-1)<.001f&&Mathf.Abs(cam.Fov-70)<.001f,"Camera Catmull-Rom midpoint or FOV interpolation assertion failed");
                Require(Quaternion.Angle(cam.transform.rotation,Quaternion.Euler(20,0,0))<.1f,"Camera rotation interpolation assertion failed");
                // Remembers the paused time for the check 0.25 s later.
                owner.Player.Playing=false;pausedTime=owner.Player.Time;
            }
            catch(Exception exception)
            {
                failed=true;
                Fail(owner,result,exception);
            }
            if(failed)
            {
                CloseReplay(owner);
                yield break;
            }
            yield return new WaitForSecondsRealtime(.25f);
            try
            {
                Require(owner.Player.IsActive && !owner.Player.Playing && Mathf.Abs(owner.Player.Time-pausedTime)<.001f,"Paused playback advanced");
                // At half speed, 0.3 s of real time should add about 0.15 s; the check only needs
                // more than 0.025 s.
                owner.Player.Speed=.5f;owner.Player.Playing=true;
            }
            catch(Exception exception)
            {
                failed=true;
                Fail(owner,result,exception);
            }
            if(failed)
            {
                CloseReplay(owner);
                yield break;
            }
            yield return new WaitForSecondsRealtime(.3f);
            try
            {
                Require(owner.Player.Time>pausedTime+.025f && owner.Player.Time<owner.Player.Duration,"Resumed playback did not advance");
                owner.Player.Playing=false;owner.Player.Seek(1);
                // The screenshot is written after the frame renders, hence the 3 s wait before
                // checking the file.
                ScreenCapture.CaptureScreenshot(replayShot);owner.LogInfo("Runtime self-test captured synthetic replay: "+replayShot);
            }
            catch(Exception exception)
            {
                failed=true;
                Fail(owner,result,exception);
            }
            if(failed)
            {
                CloseReplay(owner);
                yield break;
            }
            yield return new WaitForSecondsRealtime(3);
            try
            {
                Require(File.Exists(replayShot)&&new FileInfo(replayShot).Length>0,"Replay screenshot was not flushed");
                owner.StopReplay();
            }
            catch(Exception exception)
            {
                failed=true;
                Fail(owner,result,exception);
            }
            if(failed)
            {
                CloseReplay(owner);
                yield break;
            }
            yield return new WaitForSecondsRealtime(1);
            try
            {
                Require(!owner.Player.IsActive && owner.Player.Camera==null,"Replay did not close");
                Require(GameIntegration.IsMainMenu() && SceneManager.GetActiveScene()==originalScene,"Original main menu scene was not restored");
                // FindObjectsOfTypeAll also sees inactive objects, so any leftover in a
                // RepoReplay_ scene fails the test.
                foreach(var transform in Resources.FindObjectsOfTypeAll<Transform>())
                    if(transform!=null && transform.gameObject.scene.IsValid() && transform.gameObject.scene.name.StartsWith("RepoReplay_",StringComparison.Ordinal))
                        throw new Exception("Replay scene still contains live objects after closing");
                ScreenCapture.CaptureScreenshot(menuShot);
            }
            catch(Exception exception)
            {
                failed=true;
                Fail(owner,result,exception);
            }
            // The replay is already stopped here, so there is nothing to close.
            if(failed)
                yield break;
            yield return new WaitForSecondsRealtime(1);
            try
            {
                Require(File.Exists(menuShot)&&new FileInfo(menuShot).Length>0,"Menu screenshot was not flushed");
                // Replaces the RUNNING text with the verdict and the paths of the artifacts.
                File.WriteAllText(result,"PASS: synthetic runtime smoke test under the actual game runtime.\n"
                  +"Validated: source immutability; replay write/read; renderer-only proxy safety; position, rotation and scale interpolation; seek; camera sidecar save/load; Catmull-Rom midpoint, rotation and FOV; pause/resume; replay screenshot; automatic replay close and original main menu restoration.\n"
                  +"Not covered: real mission recording, procedural room assets, co-op/network scenarios, audio or video export.\n"
                  +"Replay: "+file+"\nReplay screenshot: "+replayShot+"\nMenu screenshot: "+menuShot+"\n");
                owner.LogInfo("RUNTIME SELFTEST PASS "+result);
            }
            catch(Exception exception)
            {
                Fail(owner,result,exception);
            }
        }
        /// <summary>
        /// Requires a loaded RepoReplay_ scene, so a same-named object elsewhere is never matched;
        /// the first match is returned.
        /// </summary>
        private static Transform FindReplayGhost(string name)
        {
            foreach(var transform in Resources.FindObjectsOfTypeAll<Transform>())
                if(transform!=null && transform.name==name)
                {
                    var scene=transform.gameObject.scene;
                    if(scene.IsValid() && scene.isLoaded && scene.name.StartsWith("RepoReplay_",StringComparison.Ordinal))return transform;
                }
            return null;
        }
        private static void Require(bool condition,string message)
        {
            if(!condition)throw new Exception(message);
        }
        /// <summary>
        /// Errors are only logged, so the failure path always ends cleanly.
        /// </summary>
        private static void CloseReplay(Plugin owner)
        {
            try
            {
                if(owner.Player!=null && owner.Player.IsActive)owner.StopReplay();
            }
            catch(Exception exception)
            {
                owner.LogFailure(exception);
            }
        }
        /// <summary>
        /// The result file gets the exception text; if that write fails it is logged, and the test
        /// exception is still logged.
        /// </summary>
        private static void Fail(Plugin owner,string result,Exception exception)
        {
            try
            {
                File.WriteAllText(result,"FAIL: "+exception);
            }
            catch(Exception ioException)
            {
                owner.LogFailure(ioException);
            }
            owner.LogFailure(exception);
        }
        private static string PathsRoot()
        {
            // Result file and screenshots go in the BepInEx plugin folder.
            return BepInEx.Paths.PluginPath;
        }

    }
}
