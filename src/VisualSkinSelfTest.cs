/*
 * Builds a small skinned fixture in a scene of its own, writes it to an archive at the given path,
 * then reads that file back and rebuilds the entity. It then checks the copy piece by piece
 * through Require, which throws InvalidOperationException carrying the first failing message. The
 * writer must be completed and disposed before Load opens the same path. The finally block always
 * runs, failed check or not: it disposes both archives, destroys everything listed in owned,
 * unloads the scene and deletes the archive files.
 */
namespace RepoReplay;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Unity.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Skinning round trip of the visual archive, run by VisualSelfTest before its own fixture: a
/// three-bone strip with bind poses, one to two weights per vertex and a blend shape is captured,
/// loaded and rebuilt, and every part is compared with the source. Throws on the first loss.
/// </summary>
internal static class VisualSkinSelfTest
{
    internal static void AssertSkinArchive(string path)
    {
        // A fresh GUID in the name keeps each run's scene apart from any scene an earlier run left
        // behind.
        var scene = SceneManager.CreateScene("ReplaySkinFixture_" + Guid.NewGuid().ToString("N"));
        // Objects to destroy afterwards; the mesh and material belong to no scene, so unloading
        // the scene alone would not remove them.
        var owned = new List<UnityEngine.Object>();
        ReplayVisualArchive archive = null, loaded = null;
        try
        {
            var root = new GameObject("Skin fixture");
            SceneManager.MoveGameObjectToScene(root, scene); owned.Add(root);
            // Bone positions are compared in world space below, so the rebuilt copy must also
            // reproduce this offset of the root.
            root.transform.position = new Vector3(0, 4000, 0);
            var bones = new Transform[3];
            for (int i = 0; i < bones.Length; i++)
            {
                bones[i] = new GameObject("Bone " + i).transform;
                bones[i].SetParent(i == 0 ? root.transform : bones[i - 1], false);
                bones[i].localPosition = new Vector3(0, i == 0 ? 0 : 1, 0);
                // Each bone sits one unit above its parent and turns 10 degrees more about z, so
                // the bind poses hold rotation as well as translation.
                bones[i].localRotation = Quaternion.Euler(0, 0, i * 10);
            }
            var body = new GameObject("Body"); body.transform.SetParent(root.transform, false);
            // Two quads stacked along y: rows 0, 1 and 2 follow bones 0, 0+1 and 2+1.
            var vertices = new Vector3[6];
            // Integer division gives the row: vertex 3 is (.5, 1, 0) and vertex 4 is (-.5, 2, 0).
            for (int i = 0; i < 6; i++) vertices[i] = new Vector3(i % 2 == 0 ? -.5f : .5f, i / 2, 0);
            var mesh = new Mesh { name = "Skin fixture mesh" }; owned.Add(mesh);
            mesh.vertices = vertices;
            mesh.triangles = new[] { 0, 2, 1, 1, 2, 3, 2, 4, 3, 3, 4, 5 };
            mesh.RecalculateBounds();
            // Each bind pose maps mesh space into one bone's space in the current pose, so it has
            // to be computed after the bones and body are placed.
            var bindposes = bones.Select(b => b.worldToLocalMatrix * body.transform.localToWorldMatrix).ToArray();
            mesh.bindposes = bindposes;
            // The counts sum to 10, the length of the weight list below, and each vertex's weights
            // add up to 1.
            var perVertex = new byte[] { 1, 1, 2, 2, 2, 2 };
            // Influences of one vertex are listed by descending weight, as the engine requires.
            var weights = new[] { W(0, 1), W(0, 1), W(0, .5f), W(1, .5f), W(0, .5f), W(1, .5f), W(2, .75f), W(1, .25f), W(2, .75f), W(1, .25f) };
            // Temporary native arrays, released by the using blocks right after SetBoneWeights is
            // called.
            using (var counts = new NativeArray<byte>(perVertex, Allocator.Temp))
            using (var influences = new NativeArray<BoneWeight1>(weights, Allocator.Temp))
                mesh.SetBoneWeights(counts, influences);
            // Vertex i moves 0.1 × i along z, so vertex 5 moves 0.5; distinct deltas make any
            // reordering fail the check.
            var deltas = vertices.Select((v, i) => new Vector3(0, 0, .1f * i)).ToArray();
            mesh.AddBlendShapeFrame("Fixture bulge", 100, deltas, new Vector3[6], new Vector3[6]);
            var material = new Material(SupportedShader()) { name = "Skin fixture material" }; owned.Add(material);
            var skin = body.AddComponent<SkinnedMeshRenderer>();
            skin.sharedMesh = mesh; skin.sharedMaterial = material; skin.bones = bones; skin.rootBone = bones[0];
            // The weight of 37.5 is kept on the renderer, not the mesh, so it tests the renderer's
            // state apart from the frame weight of 100.
            skin.SetBlendShapeWeight(0, 37.5f);

            // The fixture is a dynamic root, so it is captured once, as entity 1.
            archive = ReplayVisualArchive.BeginCapture(path, new List<Transform> { root.transform }, new[] { scene }, null);
            // The writer is completed and disposed before Load opens the same path; clearing the
            // variable keeps finally from disposing it twice.
            archive.AddEntity(1, root); archive.Complete(); archive.Dispose(); archive = null;
            loaded = ReplayVisualArchive.Load(path);
            var rebuilt = loaded.BuildEntity(1, scene);
            // Comparing with root rules out getting the source object back instead of a rebuilt
            // one.
            Require(rebuilt != null && rebuilt != root, "Skinned fixture entity was not rebuilt from the archive.");
            owned.Add(rebuilt);
            var copy = rebuilt.GetComponentInChildren<SkinnedMeshRenderer>(true);
            Require(copy != null && copy.sharedMesh != null, "Skinned renderer or its mesh did not survive the archive.");
            // Bones are matched by index: each must have the same name, sit inside the rebuilt
            // hierarchy rather than the source, and lie within 1e-4 of the source bone's world
            // position.
            Require(copy.bones.Length == bones.Length && copy.bones.Select((b, i) => b != null && b.name == bones[i].name &&
                b.IsChildOf(rebuilt.transform) && Vector3.Distance(b.position, bones[i].position) < 1e-4f).All(x => x),
                "Skin bones did not survive the archive (count, names, ownership or pose).");
            Require(copy.rootBone != null && copy.rootBone.name == "Bone 0" && copy.rootBone.IsChildOf(rebuilt.transform), "Skin root bone did not survive the archive.");
            var built = copy.sharedMesh;
            // All 16 matrix elements of every bind pose must match within 1e-5.
            Require(built.bindposes.Length == bindposes.Length && Enumerable.Range(0, bindposes.Length)
                .All(p => Enumerable.Range(0, 16).All(e => Mathf.Abs(built.bindposes[p][e] - bindposes[p][e]) < 1e-5f)), "Skin bind poses did not survive the archive.");
            var builtWeights = built.GetAllBoneWeights().ToArray();
            // Weights are compared in order, so the archive must keep both the per-vertex counts
            // and the descending order of influences.
            Require(built.GetBonesPerVertex().ToArray().SequenceEqual(perVertex) && builtWeights.Length == weights.Length &&
                builtWeights.Select((w, i) => w.boneIndex == weights[i].boneIndex && Mathf.Abs(w.weight - weights[i].weight) < 1e-6f).All(x => x),
                "Skin bone weights did not survive the archive.");
            // The frame buffers hold one entry per vertex.
            var frame = new Vector3[6];
            Require(built.blendShapeCount == 1 && built.GetBlendShapeName(0) == "Fixture bulge" && built.GetBlendShapeFrameCount(0) == 1 &&
                Mathf.Abs(built.GetBlendShapeFrameWeight(0, 0) - 100) < 1e-4f, "Blend shape did not survive the archive.");
            built.GetBlendShapeFrameVertices(0, 0, frame, new Vector3[6], new Vector3[6]);
            Require(frame.Select((d, i) => Vector3.Distance(d, deltas[i]) < 1e-6f).All(x => x), "Blend shape deltas did not survive the archive.");
            Require(Mathf.Abs(copy.GetBlendShapeWeight(0) - 37.5f) < 1e-4f, "Blend shape weight did not survive the archive.");
        }
        finally
        {
            archive?.Dispose(); loaded?.Dispose();
            // Unity's null check skips objects already destroyed; Destroy itself takes effect at
            // the end of the frame.
            foreach (var item in owned) if (item != null) UnityEngine.Object.Destroy(item);
            if (scene.IsValid() && scene.isLoaded) SceneManager.UnloadSceneAsync(scene);
            // Both names the archive may use at this path are removed, whichever of them exists.
            foreach (var file in new[] { path + ".repo_visuals", path + ".repo_visuals.partial" })
                if (File.Exists(file)) File.Delete(file);
        }
    }

    private static BoneWeight1 W(int bone, float weight) => new BoneWeight1 { boneIndex = bone, weight = weight };

    private static Shader SupportedShader()
    {
        // The first shader that is found and supported, in this order, is used; if none is, the
        // fixture cannot be built and this throws.
        foreach (var name in new[] { "Standard", "Unlit/Color", "Unlit/Texture" })
        {
            var shader = Shader.Find(name);
            if (shader != null && shader.isSupported) return shader;
        }
        throw new InvalidOperationException("No supported shader for the skin archive fixture.");
    }

    private static void Require(bool condition, string message) { if (!condition) throw new InvalidOperationException(message); }
}
