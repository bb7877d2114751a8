/*
 * Runs an in-game regression check of replay lighting as a coroutine. It builds a private source
 * scene with a camera, four named child point lights, two midtone quads and a camera prop, and
 * captures that scene into a replay archive. It then rebuilds the archive in a fresh playback
 * scene and compares rendered pixels from before and after. Run drives the Steps enumerator by
 * hand, so any exception thrown by a step is logged to a report and followed by Cleanup. All state
 * lives in one Context shared by Steps and Cleanup, including every created object and scene, so a
 * failure at any point still tears down what was built.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;
namespace RepoReplay;
static class LightingSelfTest {
  /// <summary>
  /// Pumps Steps one MoveNext at a time and hands each yielded value to Unity. This way an
  /// exception from any step ends here with a FAIL report instead of stopping the coroutine without
  /// a record.
  /// </summary>
  internal static System.Collections.IEnumerator Run(Plugin owner) {
    var c = new Context();
    var steps = Steps(owner, c);
    while (true) {
      object? current = null;
      bool advanced = false;
      Exception? failure = null;
      // MoveNext and Current are read inside the try, but the yield stays outside it, because C#
      // forbids yield return in a try block that has a catch.
      try { advanced = steps.MoveNext(); if (advanced) current = steps.Current; } catch(Exception e) { failure = e; }
      // If an isolation check fails first, Report is still null, so no report file is written and
      // only the log calls record the failure.
      if (failure != null) { c.Log.AppendLine("FAIL: "+failure); Cleanup(c); if (c.Report != null) File.WriteAllText(c.Report, c.Log.ToString()); owner.LogFailure(failure); owner.LogInfo("LIGHTING SELFTEST FAIL report="+c.Report); yield break; }
      if (!advanced) break; yield return current;
    }
    // On normal completion Report is always set, because Steps assigns it before its only yield.
    Cleanup(c); File.WriteAllText(c.Report!, c.Log.ToString()); owner.LogInfo("LIGHTING SELFTEST PASS report="+c.Report);
  }
  static System.Collections.IEnumerator Steps(Plugin owner, Context c) {
    // Nothing is created until both guards pass: the isolation flag must be on the command line,
    // and the replay directory must contain a work/test-runtime- segment. Backslashes are
    // normalised first so Windows paths match too.
    Require(System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "--repo-replay-isolated")>=0,"Lighting fixture requires isolated runtime."); Require(owner.ReplayDirectory.Replace('\\','/').Contains("/work/test-runtime-"),"Lighting fixture refuses installed replay data.");
    // A GUID-named subfolder keeps each run's PNGs, archives and report apart.
    c.Folder=Path.Combine(owner.ReplayDirectory,"lighting-"+System.Guid.NewGuid().ToString("N")); Directory.CreateDirectory(c.Folder); c.Report=Path.Combine(c.Folder,"lighting-selftest.txt");
    var native=Camera.main; c.Log.AppendLine("Unity="+Application.unityVersion+" colorSpace="+QualitySettings.activeColorSpace+" pixelLightCount="+QualitySettings.pixelLightCount+" nativeLightmaps="+LightmapSettings.lightmaps.Length);
    if(native!=null){c.Log.AppendLine("NativeCamera="+PathOf(native.transform)+" renderingPath="+native.renderingPath+" actual="+native.actualRenderingPath+" HDR="+native.allowHDR);
      c.Log.AppendLine("NativeCameraComponents="+string.Join(",",native.GetComponents<Component>().Where(x=>x!=null).Select(x=>x.GetType().FullName)));
      foreach(var l in native.GetComponentsInChildren<Light>(true))c.Log.AppendLine("NativeCameraLight="+PathOf(l.transform)+" intensity="+l.intensity+" range="+l.range+" renderMode="+l.renderMode+" mask="+l.cullingMask+" layer="+l.gameObject.layer);}
    foreach(var other in UnityEngine.Object.FindObjectsByType<Camera>(FindObjectsInactive.Include,FindObjectsSortMode.None)){c.Log.AppendLine("ALL CAMERA="+PathOf(other.transform)+" enabled="+other.enabled+" active="+other.gameObject.activeInHierarchy+" tag="+other.tag+" mask="+other.cullingMask+" target="+(other.targetTexture==null?"screen":other.targetTexture.name)+" lights="+other.GetComponentsInChildren<Light>(true).Length); foreach(var l in other.GetComponentsInChildren<Light>(true).Where(x=>x.name=="Main Light"||x.name=="Bottom Light"||x.name=="Rim Light"||x.name=="Side Light"))c.Log.AppendLine("CANDIDATE HEADLIGHT="+PathOf(l.transform)+" enabled="+l.enabled+" active="+l.gameObject.activeInHierarchy+" mode="+l.renderMode+" mask="+l.cullingMask);}
    c.Log.AppendLine("NativePP="+string.Join(" | ",ReplayPostProcessing.Capture().Where(v=>v.Field=="gamma"||v.Field=="postExposure"||v.Field=="intensity").Select(v=>v.Effect+"."+v.Field+"="+v.Number+" override="+v.Override)));
    // With the fixture scene active, flat black ambient light and no fog leave the fixture lamps
    // as the only light in lit renders.
    c.Previous=SceneManager.GetActiveScene(); c.Source=SceneManager.CreateScene("LightingFixtureSource_"+System.Guid.NewGuid().ToString("N")); SceneManager.SetActiveScene(c.Source); RenderSettings.ambientMode=UnityEngine.Rendering.AmbientMode.Flat;RenderSettings.ambientLight=Color.black;RenderSettings.fog=false;
    // The fixture sits far from the game's geometry and draws on layer 29 only. An orthographic
    // size of .5 with aspect 3 frames a 3x1 area, which matches a quad scaled to 3x1. The camera
    // stays disabled and renders only through Render.
    Vector3 origin=new(10000,5000,10000); var cameraRoot=new GameObject("Camera and Stuff");SceneManager.MoveGameObjectToScene(cameraRoot,c.Source);c.Owned.Add(cameraRoot); var o=new GameObject("Camera",typeof(Camera));o.transform.SetParent(cameraRoot.transform,false);o.transform.position=origin+new Vector3(0,0,-3);var cam=o.GetComponent<Camera>();cam.enabled=false;cam.orthographic=true;cam.orthographicSize=.5f;cam.aspect=3;cam.nearClipPlane=.1f;cam.farClipPlane=20;cam.clearFlags=CameraClearFlags.SolidColor;cam.backgroundColor=Color.black;cam.cullingMask=1<<29;cam.renderingPath=RenderingPath.Forward;
    // These four names, the local offset (0,.25,1), per-pixel mode and mask 1<<29 are the values
    // the checks after attachment expect on the replayed lamps.
    foreach(var n in new[]{"Main Light","Bottom Light","Rim Light","Side Light"}){var l=new GameObject(n,typeof(Light));l.transform.SetParent(cam.transform,false);l.transform.localPosition=new Vector3(0,.25f,1);var li=l.GetComponent<Light>();li.type=LightType.Point;li.intensity=.7f;li.range=10;li.renderMode=LightRenderMode.ForcePixel;li.cullingMask=1<<29;}
    // Point filtering keeps the three grey levels as hard thirds across the quad, one level per
    // 64-pixel column of the render.
    var midtone=new Texture2D(3,1,TextureFormat.RGBA32,false,false){name="Fixture midtones .18 .5 .72",filterMode=FilterMode.Point,wrapMode=TextureWrapMode.Clamp};c.Owned.Add(midtone);midtone.SetPixels(new[]{new Color(.18F,.18F,.18F,1),new Color(.5F,.5F,.5F,1),new Color(.72F,.72F,.72F,1)});midtone.Apply();
    // An unlit shader makes the before/after comparison measure texture and colour handling only,
    // not lighting.
    var m=new Material(SupportedShader(false)){mainTexture=midtone,name="Fixture midtone material"};c.Owned.Add(m); c.Log.AppendLine("MidtoneShader="+m.shader.name);
    var surface=Quad(c.Source,origin,m);var far=Quad(c.Source,origin+Vector3.right*100,m);c.Owned.Add(surface);c.Owned.Add(far);
    // The prop is a Main Light under an object named Camera, but no Camera component is attached;
    // the rebuilt environment is later required to hold exactly one light.
    var cameraProp=new GameObject("Camera prop");SceneManager.MoveGameObjectToScene(cameraProp,c.Source);cameraProp.transform.position=origin+Vector3.right*200;c.Owned.Add(cameraProp);var propCamera=new GameObject("Camera");propCamera.transform.SetParent(cameraProp.transform,false);var propLight=new GameObject("Main Light",typeof(Light));propLight.transform.SetParent(propCamera.transform,false);propLight.GetComponent<Light>().cullingMask=1<<29;
    var before=Render(cam,c,"midtone-before.png");var archive=Path.Combine(c.Folder,"lighting.repo_rep");
    // Capture is nulled right after Dispose so Cleanup does not dispose it a second time.
    c.Capture=ReplayVisualArchive.BeginCapture(archive,new List<Transform>(),new[]{c.Source},cam);Require(c.Capture.SourceRendererCount>=2&&c.Capture.SourceMeshCount>0,"Lighting fixture source inventory is empty; source scene must not use the reserved RepoReplay prefix.");c.Log.AppendLine("Fixture source renderers="+c.Capture.SourceRendererCount+" meshes="+c.Capture.SourceMeshCount+" scene="+c.Source.name);c.Capture.Complete();c.Capture.Dispose();c.Capture=null;
    // With the source renderers and lamps off, the after render can only show what the archive
    // rebuilt.
    surface.GetComponent<Renderer>().enabled=false;far.GetComponent<Renderer>().enabled=false;foreach(var l in cameraRoot.GetComponentsInChildren<Light>(true))l.enabled=false;propLight.GetComponent<Light>().enabled=false;
    c.Replay=SceneManager.CreateScene("RepoReplayLightingFixturePlayback");SceneManager.SetActiveScene(c.Replay);c.Loaded=ReplayVisualArchive.Load(archive);var root=c.Loaded.BuildEnvironment(c.Replay);var after=Render(cam,c,"midtone-after.png");
    // Columns 32, 96 and 160 are the centres of the three 64-pixel thirds; only the red channel is
    // compared, and the largest difference is kept.
    float delta=0; for(int x=0;x<3;x++){var original=before.GetPixel(32+x*64,32);var archived=after.GetPixel(32+x*64,32);delta=Mathf.Max(delta,Mathf.Abs(original.r-archived.r));c.Log.AppendLine("MIDTONE "+x+" original="+original+" archived="+archived+" delta="+Mathf.Abs(original.r-archived.r));}
    // The report is written before the check so the pixel values survive a failure. The limit of
    // 3/255 allows three 8-bit steps; for example, 46/255 against 49/255 passes.
    c.Log.AppendLine("MIDTONE maximum delta="+delta);File.WriteAllText(c.Report!,c.Log.ToString());Require(delta<=3F/255F,"Midtone archive roundtrip changes native rendered brightness (possible sRGB readback defect).");
    // From here on, every rebuilt renderer uses lit mid-grey, so its brightness depends on the
    // lamps.
    var lit=new Material(SupportedShader(true)){color=new Color(.5F,.5F,.5F,1),name="Fixture lit material"};c.Owned.Add(lit);c.Log.AppendLine("LightingShader="+lit.shader.name);foreach(var r in root.GetComponentsInChildren<Renderer>(true))r.sharedMaterial=lit;
    // controlFar is the negative control: the far quad with every fixture lamp off.
    cam.transform.position+=Vector3.right*100;float controlFar=Average(Render(cam,c,"far-before-camera-attachment.png"));c.Loaded.AttachCameraLighting(cam,null);
    // Attached lamps are found by their "Replay " prefix; exactly four must exist, one per
    // captured headlight.
    var liveLights=cam.GetComponentsInChildren<Light>(true).Where(x=>x.name.StartsWith("Replay ",System.StringComparison.Ordinal)).ToArray();Require(liveLights.Length==4,"Expected four camera-local lamp copies.");
    foreach(var l in liveLights){Require(l.transform.parent==cam.transform,"Camera lamp is not camera-local.");Require(l.cullingMask==(1<<29)&&l.renderMode==LightRenderMode.ForcePixel,"Light mask/per-pixel mode changed.");}
    // Average is 0–1, so the lamps must raise the far render's mean brightness by more than .03.
    float attachedFar=Average(Render(cam,c,"far-after-camera-attachment.png"));c.Log.AppendLine("FAR ROOM negativeControl="+controlFar+" attachedNativeLamps="+attachedFar+" cameraDistance=100");Require(attachedFar>controlFar+.03F,"Camera-local lamps do not light the far-room surface.");
    // After an arbitrary move and turn, each lamp must still sit at (0,.25,1) locally within
    // .0001, so the lamps travel with the camera.
    cam.transform.position+=new Vector3(17,5,4);cam.transform.rotation=Quaternion.Euler(13,81,0);foreach(var l in liveLights)Require(Vector3.Distance(l.transform.localPosition,new Vector3(0,.25F,1))<.0001F,"Camera movement changed a lamp's recorded local offset.");
    // The replay lamps are switched off and the camera returns to the controlFar pose, so the
    // legacy render is compared from the same view.
    Require(root.GetComponentsInChildren<Light>(true).Length==1,"Map lights or camera-prop classification changed.");foreach(var l in liveLights)l.enabled=false;cam.transform.SetPositionAndRotation(origin+Vector3.right*100+new Vector3(0,0,-3),Quaternion.identity);
    var legacyPath=Path.Combine(c.Folder,"legacy-lighting.repo_rep");WriteLegacyFixture(legacyPath,origin);c.Legacy=ReplayVisualArchive.Load(legacyPath);var legacyRoot=c.Legacy.BuildEnvironment(c.Replay);
    // For the legacy archive, no enabled "Replay " lamp may appear on the camera, all five of its
    // lights must remain under the rebuilt root, and the far render must stay within .01 of the
    // control.
    c.Legacy.AttachCameraLighting(cam,null);Require(cam.GetComponentsInChildren<Light>(true).Count(x=>x.enabled&&x.name.StartsWith("Replay ",System.StringComparison.Ordinal))==0,"v2 preview lamps were guessed as actual-camera lamps.");Require(legacyRoot.GetComponentsInChildren<Light>(true).Length==5,"v2 preview/map lights did not stay static.");float legacyFar=Average(Render(cam,c,"legacy-v2-far-camera-lamps.png"));Require(legacyFar<controlFar+.01F,"v2 preview lamps contaminated the distant room.");c.Log.AppendLine("LEGACY v2 preview lamps stayed static; far-room brightness="+legacyFar+"; no camera identity guessed.");
    // The snapshot is taken before Attach. The clone list is read from a private owned field
    // through reflection, because it is not exposed.
    string postBefore=Snapshot(ReplayPostProcessing.Capture());c.Post=ReplayPostProcessing.Attach(native!,cam,ReplayPostProcessing.Capture());if(c.Post!=null){var owned=c.Post.GetType().GetField("owned",BindingFlags.Instance|BindingFlags.NonPublic).GetValue(c.Post);
      var colorGrading=((IEnumerable<UnityEngine.Object>)owned).FirstOrDefault(x=>x!=null&&x.GetType().Name=="ColorGrading");Require(colorGrading!=null,"Replay color-grading clone is missing.");
      var gamma=colorGrading.GetType().GetField("gamma").GetValue(colorGrading);var valueField=gamma.GetType().GetField("value");var old=(Vector4)valueField.GetValue(gamma);
      // Nudging the clone's gamma w by .1 must leave the native snapshot unchanged, which shows
      // the clone does not share the game's profile; the old value is then restored.
      valueField.SetValue(gamma,new Vector4(old.x,old.y,old.z,old.w+.1F));Require(Snapshot(ReplayPostProcessing.Capture())==postBefore,"Replay gamma clone mutated the native game profile.");valueField.SetValue(gamma,old);
      c.Log.AppendLine("POSTPROCESS isolated clone effects="+c.Post.EffectCount+" native gamma="+old+" source remained unchanged.");
      // The unlit midtone material goes back on so the gamma stack's effect on the middle grey is
      // logged; this render is not checked.
      foreach(var r in root.GetComponentsInChildren<Renderer>(true))r.sharedMaterial=m;var postCapture=Render(cam,c,"midtone-native-gamma-stack.png");c.Log.AppendLine("POSTPROCESS midpoint with native gamma="+postCapture.GetPixel(96,32));c.Post.Dispose();c.Post=null;
    }else c.Log.AppendLine("POSTPROCESS skipped: native layer/resources/profile unavailable.");
    c.Log.AppendLine("PASS: gamma roundtrip, 100m camera follow, native lamp mask/mode, static map lamp, source lamp state untouched.");
    // Yielding once lets Run hand one frame to Unity before MoveNext returns false and cleanup
    // runs.
    yield return null;
  }
  /// <summary>
  /// The collider is removed so the fixture adds nothing physical. Layer 29 is what the fixture
  /// camera and lamps see.
  /// </summary>
  static GameObject Quad(Scene scene,Vector3 position,Material material){var o=GameObject.CreatePrimitive(PrimitiveType.Quad);o.name="Lighting fixture surface";SceneManager.MoveGameObjectToScene(o,scene);o.transform.position=position;o.transform.localScale=new Vector3(3,1,1);o.layer=29;o.GetComponent<Renderer>().sharedMaterial=material;UnityEngine.Object.Destroy(o.GetComponent<Collider>());return o;}
  /// <summary>
  /// Tries the names in order and returns the first one that is found and supported; it throws if
  /// none qualifies.
  /// </summary>
  static Shader SupportedShader(bool lit){foreach(var name in lit?new[]{"Standard","Autodesk Interactive","Legacy Shaders/Diffuse"}:new[]{"Unlit/Texture","UI/Default","Sprites/Default","Unlit/Transparent"}){var shader=Shader.Find(name);if(shader!=null&&shader.isSupported)return shader;}throw new InvalidOperationException("No supported "+(lit?"lit":"unlit textured")+" shader for the lighting regression fixture.");}
  /// <summary>
  /// The 192x64 target matches the camera aspect of 3. The camera target and the active texture are
  /// restored in finally, even if rendering or encoding throws. Each readback texture goes into
  /// Owned for Cleanup.
  /// </summary>
  static Texture2D Render(Camera camera,Context c,string name){var target=RenderTexture.GetTemporary(192,64,24,RenderTextureFormat.ARGB32,RenderTextureReadWrite.Default);var old=camera.targetTexture;var active=RenderTexture.active;try{camera.targetTexture=target;camera.Render();RenderTexture.active=target;var texture=new Texture2D(192,64,TextureFormat.RGBA32,false,false);c.Owned.Add(texture);texture.ReadPixels(new Rect(0,0,192,64),0,0);texture.Apply();File.WriteAllBytes(Path.Combine(c.Folder!,name),texture.EncodeToPNG());return texture;}finally{camera.targetTexture=old;RenderTexture.active=active;RenderTexture.ReleaseTemporary(target);}}
  /// <summary>
  /// Returns the mean of per-pixel RGB means; for example, every pixel at (.3,.3,.3) gives .3.
  /// </summary>
  static float Average(Texture2D texture){float total=0;foreach(var pixel in texture.GetPixels())total+=(pixel.r+pixel.g+pixel.b)/3f;return total/(texture.width*texture.height);}
  /// <summary>
  /// Any change to any effect value or override flag changes the joined string, so comparing two
  /// strings detects a mutation.
  /// </summary>
  static string Snapshot(List<ReplayPostProcessing.Value> values)=>string.Join("|",values.Select(x=>x.Effect+":"+x.Field+":"+x.Number+":"+x.Override));
  static void WriteLegacyFixture(string path,Vector3 origin)
  {
    // The 8-byte ASCII magic plus a 4-byte int 2 end at offset 12, where an 8-byte zero is written
    // and patched afterwards. CreateNew throws if the file already exists.
    using var final=new FileStream(path+".repo_visuals",FileMode.CreateNew,FileAccess.ReadWrite);using(var wrapper=new BinaryWriter(final,System.Text.Encoding.UTF8,true)){wrapper.Write(System.Text.Encoding.ASCII.GetBytes("REPOVIS1"));wrapper.Write(2);wrapper.Write(0L);}
    // leaveOpen keeps final usable. Disposing the gzip writer at the end of this block flushes the
    // body before the length patch.
    using(var gzip=new System.IO.Compression.GZipStream(final,System.IO.Compression.CompressionLevel.Fastest,true))using(var w=new BinaryWriter(gzip,System.Text.Encoding.UTF8,true)){
    w.Write(0);w.Write(3);w.Write(3);w.Write(-1);for(int i=0;i<20;i++)w.Write(0F);
    w.Write(1F);w.Write(0F);w.Write(0F);w.Write(100F);w.Write(0F);w.Write(false);
    // Node order fixes the parent indices: 0 is the root, 1 is Camera, 2–5 are the lamps, 6 is
    // Room, 7 and 8 lie under Room, and 9 is Main Light under 8.
    w.Write(10);LegacyNode(w,"Camera and Stuff",-1,origin);LegacyNode(w,"Camera",0,new Vector3(0,0,-3));
    foreach(var n in new[]{"Main Light","Bottom Light","Rim Light","Side Light"})LegacyNode(w,n,1,new Vector3(0,.25F,1));LegacyNode(w,"Room",-1,origin+Vector3.right*200);
    LegacyNode(w,"Camera and Stuff",6,Vector3.zero);LegacyNode(w,"Camera",7,Vector3.zero);LegacyNode(w,"Main Light",8,Vector3.zero);
    // i<4?i+2:9 maps the five records to nodes 2–5, the four camera lamps, and node 9, the Room's
    // Main Light.
    w.Write(0);w.Write(5);for(int i=0;i<5;i++){w.Write(i<4?i+2:9);w.Write(2);w.Write(0);w.Write(1F);w.Write(1F);w.Write(1F);w.Write(1F);w.Write(.7F);w.Write(10F);w.Write(30F);w.Write(20F);w.Write(true);}
    w.Write(0);w.Write(0);w.Write(0);w.Write(0);w.Write(0x56495345);}
    // Overwrites the placeholder at offset 12 with the finished stream length.
    final.Position=12;using(var end=new BinaryWriter(final,System.Text.Encoding.UTF8,true))end.Write(final.Length);
  }
  /// <summary>
  /// Writes the name as UTF-8 bytes with a length prefix, then the parent index (-1 for a root) and
  /// the position, followed by fixed values.
  /// </summary>
  static void LegacyNode(BinaryWriter w,string name,int parent,Vector3 position){var bytes=System.Text.Encoding.UTF8.GetBytes(name);w.Write(bytes.Length);w.Write(bytes);w.Write(parent);w.Write(position.x);w.Write(position.y);w.Write(position.z);w.Write(0F);w.Write(0F);w.Write(0F);w.Write(1F);w.Write(1F);w.Write(1F);w.Write(1F);w.Write(true);}
  /// <summary>
  /// Prefixes each ancestor; for example, Main Light under Camera under Camera and Stuff gives
  /// "Camera and Stuff/Camera/Main Light".
  /// </summary>
  static string PathOf(Transform node){string result=node.name;for(Transform p=node.parent;p!=null;p=p.parent)result=p.name+"/"+result;return result;}
  /// <summary>
  /// Works on partial state, since each member is null- or validity-checked. Archive lighting is
  /// restored before each archive is disposed.
  /// </summary>
  static void Cleanup(Context c){
    c.Post?.Dispose();c.Legacy?.RestoreLighting();c.Legacy?.Dispose();c.Capture?.Dispose();c.Loaded?.RestoreLighting();c.Loaded?.Dispose();
    foreach(var x in c.Owned)if(x!=null)UnityEngine.Object.Destroy(x);
    // A default Scene is invalid, so scenes never created are skipped. The previous scene is made
    // active again before the fixture scenes are unloaded.
    if(c.Previous.IsValid()&&c.Previous.isLoaded)SceneManager.SetActiveScene(c.Previous);if(c.Source.IsValid()&&c.Source.isLoaded)SceneManager.UnloadSceneAsync(c.Source);if(c.Replay.IsValid()&&c.Replay.isLoaded)SceneManager.UnloadSceneAsync(c.Replay);
  }
  static void Require(bool condition,string message){if(!condition)throw new InvalidOperationException(message);}
  /// <summary>
  /// Shared between Steps and Cleanup; Owned gathers every created object that Cleanup destroys.
  /// </summary>
  sealed class Context{internal string? Folder,Report;internal Scene Source,Replay,Previous;internal ReplayVisualArchive? Capture,Loaded,Legacy;internal ReplayPostProcessing? Post;internal readonly System.Text.StringBuilder Log=new();internal readonly List<UnityEngine.Object> Owned=new();}
}
