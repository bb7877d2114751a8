/*
 * Runs, as a coroutine, an end-to-end check of visual archiving from the idle main menu. It builds
 * a throwaway scene with two same-named cubes and a static connector, captures them through
 * ReplayVisualArchive and writes a two-frame replay with ReplayWriter. It then destroys every
 * source object and asset and clears the VisualFactory cache. After the scene unloads, it loads
 * the file in the plugin's player and checks distinct entities, their colors, the connector's
 * exact matrix, interpolated positions and the absence of physics. Results go to
 * visual-selftest.txt in the plugin folder, and any replay left running is stopped at the end.
 */
using BepInEx;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace RepoReplay {

internal static class VisualSelfTest {
 internal static IEnumerator Run(Plugin owner){
  // The timestamp with milliseconds gives each run its own replay file; expectedStatic holds the
  // connector's world matrix for comparison after reload.
  string report=Path.Combine(Paths.PluginPath,"visual-selftest.txt");string folder=owner.ReplayDirectory;string file=Path.Combine(folder,"visualtest_"+DateTime.UtcNow.ToString("yyyyMMdd_HHmmss_fff")+".repo_rep");Scene source=default(Scene);bool failed=false;Material red=null,blue=null,green=null;Mesh ownedMesh=null;UnityEngine.Matrix4x4 expectedStatic=UnityEngine.Matrix4x4.identity;
  // The report is overwritten at start, then the coroutine waits two real-time seconds, unaffected
  // by time scale.
  File.WriteAllText(report,"RUNNING: per-instance visual archive/lifetime/static ownership regression.\n");yield return new WaitForSecondsRealtime(2);
  try{Require(GameIntegration.IsMainMenu()&&!owner.Player.IsActive,"Fixture requires idle main menu");
   // The skin archive check writes to a separate .skin path beside the replay file.
   VisualSkinSelfTest.AssertSkinArchive(file+".skin");
   // Archive exact assets before any source object is destroyed.
   source=SceneManager.CreateScene("ReplayFixtureSource");var a=Cube("SAME NAME",source,new Vector3(0,0,0));var b=Cube("SAME NAME",source,new Vector3(3,0,0));var connector=Cube("Standalone connector outside Module",source,new Vector3(12,3,7));connector.transform.rotation=Quaternion.Euler(0,42,0);connector.transform.localScale=new Vector3(2,.5f,3);expectedStatic=connector.transform.localToWorldMatrix;ownedMesh=UnityEngine.Object.Instantiate(a.GetComponent<MeshFilter>().sharedMesh);foreach(GameObject shared in new[]{a,b,connector})shared.GetComponent<MeshFilter>().sharedMesh=ownedMesh;red=Tint(a,Color.red);blue=Tint(b,Color.blue);green=Tint(connector,Color.green);
   // Only a and b are passed as dynamic transforms, so the connector must be the single static
   // renderer; a count of 1 shows the cubes were not also taken as static.
   using(var archive=ReplayVisualArchive.BeginCapture(file,new List<Transform>{a.transform,b.transform},new[]{source},null)){Require(archive.StaticRendererCount==1,"Static partition duplicated a dynamic renderer or omitted connector");archive.AddEntity(1,a);archive.AddEntity(2,b);archive.Complete();}
   // Each entity's x is (id-1)*3 + t, so entity 1 moves from 0 to 2 and entity 2 from 3 to 5
   // across the frames at 0 and 2 seconds.
   using(var w=new ReplayWriter(file,new ReplayHeader{SceneName="VisualArchiveRegression",GameVersion=Application.version,GameBuild="26407089",TickRate=20})){foreach(int id in new[]{1,2}){var d=new EntityDefinition{Id=id,Name="SAME NAME",Kind=EntityKind.Physics};d.Nodes.Add(new NodeDefinition());w.AddEntity(d);}foreach(float t in new[]{0f,2f}){var f=new ReplayFrame{Time=t};for(int i=1;i<=2;i++){var s=new EntityState{Id=i,Active=true};s.Nodes.Add(new NodeState{Position=new Vec3((i-1)*3+t,0,0)});f.States.Add(s);}w.WriteFrame(f);}w.Complete();}
   // Sources, tinted materials and the shared mesh are all destroyed and the factory cache
   // cleared, so playback can only draw on the archive file.
   foreach(GameObject root in source.GetRootGameObjects())UnityEngine.Object.Destroy(root);UnityEngine.Object.Destroy(red);UnityEngine.Object.Destroy(blue);UnityEngine.Object.Destroy(green);UnityEngine.Object.Destroy(ownedMesh);VisualFactory.Clear();
  }catch(Exception ex){failed=true;Fail(owner,report,ex);}
  // Destroy takes effect at frame end, so one frame passes before the scene unload and another
  // after it.
  if(failed){if(source.IsValid()&&source.isLoaded)SceneManager.UnloadSceneAsync(source);yield break;}yield return null;if(source.IsValid()&&source.isLoaded)SceneManager.UnloadSceneAsync(source);yield return null;
  // Destroyed Unity objects compare equal to null, which confirms the release; seeking to 1 second
  // lands midway between the two frames.
  try{Require(red==null&&blue==null&&green==null&&ownedMesh==null,"Fixture did not release source assets");owner.Player.Load(file);owner.Player.Seek(1);Require(!owner.Player.IsLegacy,"Persistent archive was not used");var active=SceneManager.GetActiveScene();var named=new List<GameObject>();Renderer connectorRenderer=null;int renderers=0;
   // Every renderer, inactive ones included, must have a supported shader, and no rebuilt root may
   // carry a rigidbody or collider.
   foreach(var root in active.GetRootGameObjects()){if(root.name=="SAME NAME")named.Add(root);foreach(var renderer in root.GetComponentsInChildren<Renderer>(true)){renderers++;Require(renderer.sharedMaterial!=null&&renderer.sharedMaterial.shader!=null&&renderer.sharedMaterial.shader.isSupported,"Destroyed/missing/unsupported material in rebuilt visual");if(renderer.name=="Standalone connector outside Module")connectorRenderer=renderer;}Require(root.GetComponentsInChildren<Rigidbody>(true).Length==0&&root.GetComponentsInChildren<Collider>(true).Length==0,"Physics leaked into rebuilt visuals");}
   // Three renderers means the two cubes plus the connector; at t=1 the entities should sit at x 1
   // and 4, halfway along 0→2 and 3→5.
   Require(named.Count==2 && renderers==3,"Same-named entities collided or static/dynamic visuals overlap");named.Sort((x,z)=>x.transform.position.x.CompareTo(z.transform.position.x));Require(Mathf.Abs(named[0].transform.position.x-1)<.001f && Mathf.Abs(named[1].transform.position.x-4)<.001f,"Per-ID interpolation/placement failed");
   // After sorting by x, the first is entity 1, tinted red, and the second is entity 2, tinted
   // blue.
   var c0=ReadColor(named[0].GetComponent<Renderer>().sharedMaterial);var c1=ReadColor(named[1].GetComponent<Renderer>().sharedMaterial);Require(c0.r>.9f&&c0.b<.1f&&c1.b>.9f&&c1.r<.1f,"Per-instance material colors were merged or destroyed");
   // All 16 matrix elements must match the captured world matrix within .001.
   Require(connectorRenderer!=null,"Standalone generated connector was lost");var actualMatrix=connectorRenderer.localToWorldMatrix;for(int i=0;i<16;i++)Require(Mathf.Abs(actualMatrix[i]-expectedStatic[i])<.001f,"Static world geometry matrix changed");
   // The camera is placed to frame the fixture before the screenshot is taken.
   owner.Player.Camera.transform.SetPositionAndRotation(new Vector3(2,3,-7),Quaternion.Euler(15,0,0));ScreenCapture.CaptureScreenshot(Path.Combine(Paths.PluginPath,"visual-selftest.png"));File.AppendAllText(report,"PASS: same-name IDs remain distinct; materials/meshes survive explicit source destruction; standalone connector exact world matrix; renderer ownership has no duplicate; file reload independent of session cache; interpolation and no physics.\nReplay="+file+"\n");owner.LogInfo("VISUAL SELFTEST PASS "+report);
  }catch(Exception ex){Fail(owner,report,ex);}yield return new WaitForSecondsRealtime(2);if(owner.Player.IsActive)owner.StopReplay();
 }
 /// <summary>
 /// The collider is disabled and destroyed so the fixture carries no physics component into the
 /// archive.
 /// </summary>
 static GameObject Cube(string name,Scene scene,Vector3 position){var go=GameObject.CreatePrimitive(PrimitiveType.Cube);go.name=name;go.transform.position=position;var col=go.GetComponent<Collider>();col.enabled=false;UnityEngine.Object.Destroy(col);SceneManager.MoveGameObjectToScene(go,scene);return go;}
 /// <summary>
 /// Both _Color and _BaseColor are set so the tint applies whichever of the two properties the
 /// shader exposes.
 /// </summary>
 static Material Tint(GameObject go,Color color){var mat=new Material(go.GetComponent<Renderer>().sharedMaterial);if(mat.HasProperty("_Color"))mat.SetColor("_Color",color);if(mat.HasProperty("_BaseColor"))mat.SetColor("_BaseColor",color);go.GetComponent<Renderer>().sharedMaterial=mat;return mat;}
 /// <summary>
 /// Reads _Color when present and otherwise _BaseColor, matching the properties Tint sets.
 /// </summary>
 static Color ReadColor(Material mat){return mat.HasProperty("_Color")?mat.GetColor("_Color"):mat.GetColor("_BaseColor");}
 static void Require(bool condition,string message){if(!condition)throw new InvalidOperationException(message);}
 /// <summary>
 /// Appends the full exception text to the report and logs it through the plugin.
 /// </summary>
 static void Fail(Plugin owner,string path,Exception error){File.AppendAllText(path,"FAIL: "+error+"\n");owner.LogFailure(error);}
}
}
