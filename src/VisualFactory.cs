/*
 * Builds render-only copies of game objects for replay playback. Remember clones a live source
 * into a hidden, inactive cache root that survives scene loads, keyed by a string such as
 * RoomKey's. Create later clones from that cache or from a template GameIntegration resolves, or
 * else makes a small marked cube, and moves the result into the given scene. Clone rebuilds the
 * transform tree bare, then adds only mesh renderers, skinned renderers and lights, backed by
 * factory-owned mesh and material copies that outlive the source. Clear destroys the cache and
 * every owned asset, and Path and Find address a descendant by sibling indices.
 */
using BepInEx;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace RepoReplay {
internal static class VisualFactory {
 /// <summary>
 /// cachedNodes sums the transform counts of every cached clone and is checked against the
 /// 150000-node budget in Remember.
 /// </summary>
 static GameObject cacheRoot; static int cachedNodes;
 private static readonly Dictionary<string,GameObject> Cache=new Dictionary<string,GameObject>();
 /// <summary>
 /// Copies are keyed by the source asset's instance ID so each shared source mesh or material is
 /// copied once; OwnedAssets lists them for Clear.
 /// </summary>
 private static readonly Dictionary<int,Material> MaterialCopies=new Dictionary<int,Material>();
 private static readonly Dictionary<int,Mesh> MeshCopies=new Dictionary<int,Mesh>();
 private static readonly HashSet<UnityEngine.Object> OwnedAssets=new HashSet<UnityEngine.Object>();
 /// <summary>
 /// Positions use round-trip "R" formatting with the invariant culture, so the key keeps the exact
 /// float and reads the same under any locale; two rooms with equal path and name differ by
 /// position.
 /// </summary>
 public static string RoomKey(RoomRecord r){return "room:"+r.ResourcePath+":"+r.Name+":"+r.Position.X.ToString("R",CultureInfo.InvariantCulture)+":"+r.Position.Y.ToString("R",CultureInfo.InvariantCulture)+":"+r.Position.Z.ToString("R",CultureInfo.InvariantCulture);}
 /// <summary>
 /// Object.Destroy is deferred by Unity, so cleared clones and assets still exist until the frame
 /// ends.
 /// </summary>
 public static void Clear(){Cache.Clear();cachedNodes=0;foreach(var o in OwnedAssets)if(o!=null)UnityEngine.Object.Destroy(o);OwnedAssets.Clear();MaterialCopies.Clear();MeshCopies.Clear();if(cacheRoot!=null)UnityEngine.Object.Destroy(cacheRoot);cacheRoot=null;}

 public static Vec3 V(Vector3 v){return new Vec3(v.x,v.y,v.z);}public static Quat Q(Quaternion q){return new Quat(q.x,q.y,q.z,q.w);}public static Vector3 V(Vec3 v){return new Vector3(v.X,v.Y,v.Z);}public static Quaternion Q(Quat q){return new Quaternion(q.X,q.Y,q.Z,q.W);}
 public static string Path(Transform node, Transform root) {
  // The path lists sibling indices from just below root down to node; index 0 under root's child 2
  // gives "2/0". If root is not an ancestor, the loop runs to the scene top.
  if(node==root)return "";var p=new List<string>();
  for(var t=node;t!=null&&t!=root;t=t.parent)p.Add(t.GetSiblingIndex().ToString());p.Reverse();return string.Join("/",p.ToArray());
 }
 /// <summary>
 /// Any non-numeric, negative or out-of-range segment returns null, so a path that does not fit
 /// this hierarchy yields no node rather than a different one.
 /// </summary>
 public static Transform Find(Transform root,string path){if(root==null)return null;if(string.IsNullOrEmpty(path))return root;var t=root;foreach(var part in path.Split('/')){int i;if(!int.TryParse(part,out i)||i<0||i>=t.childCount)return null;t=t.GetChild(i);}return t;}
 /// <summary>
 /// A null source or duplicate key is ignored. The count includes inactive children, and the source
 /// is skipped silently when the cache holds 1024 entries, the source has over 20000 transforms, or
 /// the total would pass 150000.
 /// </summary>
 public static void Remember(string key,GameObject source){if(source==null||Cache.ContainsKey(key))return;int count=source.GetComponentsInChildren<Transform>(true).Length;if(Cache.Count>=1024||count>20000||cachedNodes+count>150000)return;
  // The cache root is inactive so stored clones never render, and DontDestroyOnLoad keeps them
  // through scene changes.
  if(cacheRoot==null){cacheRoot=new GameObject("RepoReplay.VisualCache");UnityEngine.Object.DontDestroyOnLoad(cacheRoot);cacheRoot.SetActive(false);}
  var c=Clone(source,cacheRoot.transform,key.StartsWith("room:",StringComparison.Ordinal));cachedNodes+=count;Cache[key]=c;
 }
 public static GameObject Create(string key,string name,string resourcePath,Scene scene,out bool missing){
  // A cached clone destroyed by Clear compares equal to null, so the template lookup also runs in
  // that case.
  GameObject src;Cache.TryGetValue(key,out src);if(src==null)src=GameIntegration.ResolveTemplate(name,resourcePath);missing=src==null;
  GameObject go;
  // With no source at all, a quarter-size cube with its collider removed is shown instead, and
  // missing reports true.
  if(src!=null)go=Clone(src,null,key.StartsWith("room:",StringComparison.Ordinal));
  else{go=GameObject.CreatePrimitive(PrimitiveType.Cube);var col=go.GetComponent<Collider>();if(col!=null){col.enabled=false;UnityEngine.Object.Destroy(col);}go.transform.localScale=Vector3.one*.25f;go.name="Missing visual: "+name;}
  // Clones are made with no parent, so this move places them in the requested scene.
  SceneManager.MoveGameObjectToScene(go,scene);return go;
 }
 static GameObject Clone(GameObject source,Transform parent,bool room){
  // The whole tree is built and mapped first so skinned bones and root bones can be pointed at
  // their clones below.
  var map=new Dictionary<Transform,Transform>();var root=BuildHierarchy(source.transform,parent,map);
  // For room keys, renderers and lights under a rigidbody or one of the listed game components are
  // left out, and only their transforms remain.
  foreach(var pair in map){ if(pair.Key==null||pair.Value==null)continue; if(room&&IsDynamicDescendant(pair.Key,source.transform))continue;
   // Only renderers with a mesh are copied. Bones outside the source tree map to null, and
   // updateWhenOffscreen keeps the bounds computed on every frame.
   foreach(var v in pair.Key.GetComponents<Renderer>()){ var mr=v as MeshRenderer; if(mr!=null){var mf=mr.GetComponent<MeshFilter>(); if(mf==null||mf.sharedMesh==null)continue; var filter=pair.Value.gameObject.AddComponent<MeshFilter>();filter.sharedMesh=OwnMesh(mf.sharedMesh);CopyRenderer(mr,pair.Value.gameObject.AddComponent<MeshRenderer>());continue;} var smr=v as SkinnedMeshRenderer; if(smr==null||smr.sharedMesh==null)continue; var s=pair.Value.gameObject.AddComponent<SkinnedMeshRenderer>();s.sharedMesh=OwnMesh(smr.sharedMesh);var bones=smr.bones;var mappedBones=new Transform[bones.Length];for(int i=0;i<bones.Length;i++)if(bones[i]!=null)map.TryGetValue(bones[i],out mappedBones[i]);s.bones=mappedBones;Transform rb;if(smr.rootBone!=null&&map.TryGetValue(smr.rootBone,out rb))s.rootBone=rb;s.localBounds=smr.localBounds;s.updateWhenOffscreen=true;
     for(int i=0;i<smr.sharedMesh.blendShapeCount;i++)s.SetBlendShapeWeight(i,smr.GetBlendShapeWeight(i));CopyRenderer(smr,s);}
   // Lights keep type, color, intensity, range, spot angle and enabled state, but their shadows
   // are turned off.
   var ls=pair.Key.GetComponent<Light>();if(ls!=null){var l=pair.Value.gameObject.AddComponent<Light>();l.type=ls.type;l.color=ls.color;l.intensity=ls.intensity;l.range=ls.range;l.spotAngle=ls.spotAngle;l.enabled=ls.enabled;l.shadows=LightShadows.None;}
  }
  root.name=source.name;return root;
 }
 /// <summary>
 /// Walks from node up to, but not including, roomRoot. Types are matched by name, so no reference
 /// to the game's classes is needed, and null entries from missing scripts are skipped.
 /// </summary>
 private static bool IsDynamicDescendant(Transform node,Transform roomRoot){
  for(var t=node;t!=null&&t!=roomRoot;t=t.parent){
   if(t.GetComponent<Rigidbody>()!=null)return true;
   foreach(var c in t.GetComponents<Component>()){if(c==null)continue;string n=c.GetType().Name;if(n=="PhysGrabObject"||n=="PhysGrabHinge"||n=="ValuableObject"||n=="PlayerAvatar"||n=="EnemyParent")return true;}
  }
  return false;
 }
 static GameObject BuildHierarchy(Transform source,Transform parent,Dictionary<Transform,Transform> map){
  // Only the local transform is copied here; no component of the source carries over.
  var clone=new GameObject(source.name);clone.transform.SetParent(parent,false);clone.transform.localPosition=source.localPosition;clone.transform.localRotation=source.localRotation;clone.transform.localScale=source.localScale;map[source]=clone.transform;
  // activeSelf is set after the children exist, matching the source node's own flag, while the
  // inactive cache root still hides cached copies.
  for(int i=0;i<source.childCount;i++){var child=source.GetChild(i);if(child!=null)BuildHierarchy(child,clone.transform,map);}clone.SetActive(source.gameObject.activeSelf);return clone;
 }
 /// <summary>
 /// A stale entry whose copy was destroyed is replaced; the Instantiate copy lets the visual
 /// outlive the source mesh.
 /// </summary>
 static Mesh OwnMesh(Mesh source){if(source==null)return null;Mesh owned; if(MeshCopies.TryGetValue(source.GetInstanceID(),out owned)&&owned!=null)return owned;owned=UnityEngine.Object.Instantiate(source);owned.name="Replay owned "+source.name;MeshCopies[source.GetInstanceID()]=owned;OwnedAssets.Add(owned);return owned;}
 /// <summary>
 /// If the source shader is missing or unsupported, the first supported shader from the list is
 /// used and the new material loses the source's properties. If none is supported, null is returned
 /// and that slot stays empty. Copies made without a source are not cached.
 /// </summary>
 static Material OwnMaterial(Material source){Material owned;if(source!=null&&MaterialCopies.TryGetValue(source.GetInstanceID(),out owned)&&owned!=null)return owned;Shader shader=source!=null?source.shader:null;if(shader==null||!shader.isSupported){foreach(string n in new[]{"Standard","Unlit/Color","Unlit/Texture","UI/Default"}){shader=Shader.Find(n);if(shader!=null&&shader.isSupported)break;}}if(shader==null||!shader.isSupported)return null;owned=source!=null&&source.shader!=null&&source.shader.isSupported?new Material(source):new Material(shader);owned.name="Replay owned "+(source!=null?source.name:"missing material");if(source!=null)MaterialCopies[source.GetInstanceID()]=owned;OwnedAssets.Add(owned);return owned;}
 /// <summary>
 /// Renderer-wide property blocks are copied, then per-material blocks only when non-empty.
 /// ShadowsOnly becomes On, so a renderer that only cast shadows is visible in replay.
 /// </summary>
 static void CopyRenderer(Renderer source,Renderer target){var sources=source.sharedMaterials;var owned=new Material[sources.Length];for(int i=0;i<sources.Length;i++)owned[i]=OwnMaterial(sources[i]);target.sharedMaterials=owned;var block=new MaterialPropertyBlock();source.GetPropertyBlock(block);target.SetPropertyBlock(block);for(int i=0;i<owned.Length;i++){block.Clear();source.GetPropertyBlock(block,i);if(!block.isEmpty)target.SetPropertyBlock(block,i);}target.shadowCastingMode=source.shadowCastingMode==UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly?UnityEngine.Rendering.ShadowCastingMode.On:source.shadowCastingMode;target.receiveShadows=source.receiveShadows;target.enabled=source.enabled;}
}
}
