/*
 * Builds a throwaway scene holding a line renderer, a mesh-mode particle emitter, a non-rendering
 * emitter and a TextMeshPro counter. It records two ticks of changes to them through
 * ReplayVisualArchive and ReplayEffects, destroys the sources, and plays the archive back into a
 * fresh scene. Playback is then checked for interpolation, archived materials, textures and
 * meshes, exact glyph UVs and backward seeking. Each check goes through Require, which throws, so
 * the single catch records the first failure in the marker file and the plugin log. Cleanup runs
 * one frame later, after the catch, whether or not a check failed.
 */
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace RepoReplay
{
    internal static class EffectsSelfTest
    {
        /// <summary>
        /// Must be run as a coroutine because it yields once before cleanup. The precondition is an
        /// idle main menu: no playback active and no recording in progress.
        /// </summary>
        internal static IEnumerator Run(Plugin owner)
        {
            // WriteAllText below truncates this file, so each run starts a fresh marker; later
            // steps only append to it.
            string marker = Path.Combine(Paths.PluginPath, "effects-selftest.txt");
            // A new GUID in "N" format (32 hex digits, no hyphens) gives each run its own archive
            // directory, so runs never read each other's data.
            string directory = Path.Combine(owner.ReplayDirectory,
                "effectsfixture_" + Guid.NewGuid().ToString("N"));
            File.WriteAllText(marker, "RUNNING: native beam/particle/generated counter mesh recording.\n");
            // These are declared outside the try so the cleanup after the catch can reach whatever
            // was created before a failure.
            Scene sourceScene = default;
            Scene targetScene = default;
            ReplayVisualArchive archive = null;
            ReplayVisualArchive loaded = null;
            ReplayEffects capture = null;
            ReplayEffects playback = null;
            Material ownedMaterial = null;
            Mesh ownedMesh = null;
            Texture2D ownedTexture = null;
            bool failed = false;
            try
            {
                // Require throws InvalidOperationException, so a failed precondition goes straight
                // to the catch and nothing else is built.
                Require(GameIntegration.IsMainMenu() && !owner.Player.IsActive
                    && !owner.Recorder.IsRecording, "Idle main menu required");
                sourceScene = SceneManager.CreateScene("EffectsFixtureSource_" +
                    Guid.NewGuid().ToString("N"));
                GameObject beamObject = new GameObject("FX_BEAM");
                // Fixture objects are moved into the source scene because that scene is what
                // capture is given below.
                SceneManager.MoveGameObjectToScene(beamObject, sourceScene);
                LineRenderer line = beamObject.AddComponent<LineRenderer>();
                line.useWorldSpace = true;
                // Both points start at y = 1 and are moved to y = 3 between ticks, so a seek to
                // 0.5 should give y = 2.
                line.positionCount = 2;
                line.SetPositions(new[]
                {
                    new Vector3(0f, 1f, 0f), new Vector3(2f, 1f, 0f)
                });
                line.startWidth = .12f;
                line.endWidth = .08f;
                // The first shader found wins; its name is compared later against the restored
                // material's shader.
                Shader shader = Shader.Find("Sprites/Default")
                    ?? Shader.Find("Particles/Standard Unlit")
                    ?? Shader.Find("Unlit/Color");
                Require(shader != null, "No supported fixture shader");
                ownedMaterial = new Material(shader);
                line.sharedMaterial = ownedMaterial;
                // Four distinct texel colours let the check after playback catch a flipped or
                // transposed image. SetPixels fills row by row from the bottom left, so (0,0) is
                // red, (1,0) green, (0,1) blue and (1,1) white.
                ownedTexture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                ownedTexture.SetPixels(new[]
                {
                    Color.red, Color.green, Color.blue, Color.white
                });
                ownedTexture.Apply();
                ownedMaterial.mainTexture = ownedTexture;
                // The green value .7 is what the restored material colour is checked against.
                ownedMaterial.color = new Color(.2f, .7f, .9f, 1f);
                GameObject particleObject = new GameObject("FX_PARTICLES");
                SceneManager.MoveGameObjectToScene(particleObject, sourceScene);
                ParticleSystem particles = particleObject.AddComponent<ParticleSystem>();
                ParticleSystem.MainModule main = particles.main;
                // With play-on-awake and emission off, the only live particle is the one emitted
                // by hand below, so the count check can expect exactly 1.
                main.playOnAwake = false;
                main.maxParticles = 16;
                main.simulationSpace = ParticleSystemSimulationSpace.World;
                ParticleSystem.EmissionModule emission = particles.emission;
                emission.enabled = false;
                var renderer = particleObject.GetComponent<ParticleSystemRenderer>();
                renderer.sharedMaterial = ownedMaterial;
                // A 4-vertex, 6-index quad whose counts are checked on the restored particle mesh.
                ownedMesh = new Mesh
                {
                    name = "EffectsFixtureParticleMesh"
                };
                ownedMesh.vertices = new[]
                {
                    new Vector3(-.5f, -.5f, 0), new Vector3(.5f, -.5f, 0),
                    new Vector3(.5f, .5f, 0), new Vector3(-.5f, .5f, 0)
                };
                ownedMesh.uv = new[]
                {
                    Vector2.zero, Vector2.right, Vector2.one, Vector2.up
                };
                ownedMesh.triangles = new[] { 0, 1, 2, 0, 2, 3 };
                ownedMesh.RecalculateBounds();
                renderer.renderMode = ParticleSystemRenderMode.Mesh;
                renderer.mesh = ownedMesh;
                // Clearing first guarantees that the single Emit leaves exactly one particle.
                particles.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
                // A 10-second lifetime keeps the particle alive across both ticks.
                particles.Emit(new ParticleSystem.EmitParams
                {
                    position = new Vector3(0, 1, 0), startLifetime = 10f,
                    startSize = .2f, startColor = Color.red, randomSeed = 777
                }, 1);
                // Pausing stops the particle from moving or ageing, so the y = 3 written below is
                // the value recorded at tick 1.
                particles.Pause(false);
                GameObject nonRenderingObject =
                    new GameObject("FX_NONRENDERING_PARTICLES");
                SceneManager.MoveGameObjectToScene(nonRenderingObject, sourceScene);
                ParticleSystem nonRenderingParticles =
                    nonRenderingObject.AddComponent<ParticleSystem>();
                ParticleSystem.MainModule nonRenderingMain = nonRenderingParticles.main;
                nonRenderingMain.playOnAwake = false;
                ParticleSystem.EmissionModule nonRenderingEmission =
                    nonRenderingParticles.emission;
                nonRenderingEmission.enabled = false;
                nonRenderingParticles.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
                var nonRenderingRenderer = nonRenderingObject
                    .GetComponent<ParticleSystemRenderer>();
                // A RenderMode.None emitter with no material must produce neither a replay root
                // nor a missing asset, as checked after playback starts.
                nonRenderingRenderer.renderMode = ParticleSystemRenderMode.None;
                nonRenderingRenderer.sharedMaterial = null;
                // TMP types are resolved by name from the loaded assemblies, so this fixture needs
                // no compile-time reference to TMP.
                Type textType = FindType("TMPro.TextMeshPro");
                Type fontType = FindType("TMPro.TMP_FontAsset");
                Require(textType != null && fontType != null, "Game TMP types unavailable");
                GameObject counterObject = new GameObject("FX_COUNTER");
                SceneManager.MoveGameObjectToScene(counterObject, sourceScene);
                counterObject.transform.position = new Vector3(3, 1, 0);
                Component text = counterObject.AddComponent(textType);
                // Any loaded font asset will do; the first one found is used.
                UnityEngine.Object[] fonts = Resources.FindObjectsOfTypeAll(fontType);
                Require(fonts.Length != 0, "No loaded game font");
                textType.GetProperty("font").SetValue(text, fonts[0], null);
                SetText(text, "000");
                // Forcing the mesh update makes the MeshFilter hold generated glyph geometry now
                // rather than at a later frame, so the checks below can read it at once.
                ForceText(text);
                MeshRenderer counterRenderer = counterObject.GetComponent<MeshRenderer>();
                MeshFilter meshFilter = counterObject.GetComponent<MeshFilter>();
                Require(counterRenderer != null && meshFilter != null
                    && meshFilter.sharedMesh != null, "Counter mesh was not generated");
                // Taken before capture starts, to compare with the tick-0 playback below.
                Vector4[] before = Uvs(meshFilter.sharedMesh);
                // All four roots are registered, including the non-rendering one, so the test
                // covers how capture treats an emitter that draws nothing.
                archive = ReplayVisualArchive.BeginCapture(directory,
                    new List<Transform>
                    {
                        beamObject.transform, particleObject.transform,
                        nonRenderingObject.transform, counterObject.transform
                    }, new[] { sourceScene }, null);
                capture = new ReplayEffects();
                capture.StartRecording(directory, archive, new[] { sourceScene }, null);
                // Tick 0 records the starting state: beam and particle at y = 1, counter text
                // "000".
                capture.TickRecording(0f);
                line.SetPositions(new[]
                {
                    new Vector3(0, 3, 0), new Vector3(2, 3, 0)
                });
                ParticleSystem.Particle[] rawParticles =
                    new ParticleSystem.Particle[4];
                int count = particles.GetParticles(rawParticles);
                Require(count == 1, "Fixture emission failed");
                rawParticles[0].position = new Vector3(0, 3, 0);
                particles.SetParticles(rawParticles, count);
                // "888" has the same width as "000", so the change shows up in the glyph UVs
                // rather than in the layout; the check two lines below confirms that the UVs
                // really changed.
                SetText(text, "888");
                ForceText(text);
                Vector4[] after = Uvs(meshFilter.sharedMesh);
                Require(Different(before, after), "Fixture did not change glyph UVs");
                // Tick 1 at time 1 records the moved beam, the moved particle and the new glyphs.
                capture.TickRecording(1f);
                // Recording stops before the archive is completed and disposed. Setting the
                // archive to null keeps the cleanup from disposing it twice.
                capture.StopRecording();
                archive.Complete();
                archive.Dispose();
                archive = null;
                // Source roots and the material are destroyed before playback so the replay has to
                // rebuild them from the archive. The texture and the mesh stay alive so the checks
                // below can tell that the restored copies are different instances.
                foreach (GameObject root in sourceScene.GetRootGameObjects())
                    UnityEngine.Object.Destroy(root);
                UnityEngine.Object.Destroy(ownedMaterial);
                // Nulled so the cleanup does not destroy it again.
                ownedMaterial = null;
                File.AppendAllText(marker, "Capture completed: same-width counter digits "
                    + "changed UVs; line and particle moved.\n");

                targetScene = SceneManager.CreateScene("EffectsFixtureTarget_" +
                    Guid.NewGuid().ToString("N"));
                // Playback reads the archive back from disk rather than reusing the capture-side
                // object.
                loaded = ReplayVisualArchive.Load(directory);
                playback = new ReplayEffects();
                playback.StartPlayback(directory, targetScene, loaded, null);
                // Halfway between the ticks, the beam and particle should both be interpolated
                // from y = 1 to y = 3, giving y = 2.
                playback.Seek(.5f);
                // Replay roots are named "Replay effect: " plus the source name; Find relies on
                // the same convention.
                foreach (GameObject root in targetScene.GetRootGameObjects())
                    Require(root.name != "Replay effect: FX_NONRENDERING_PARTICLES",
                        "RenderMode.None particle unexpectedly created a replay visual root");
                Require(loaded.MissingAssets == 0,
                    "Intentionally non-rendering particle created a missing-material fallback");
                LineRenderer restoredLine = Find<LineRenderer>(targetScene,
                    "Replay effect: FX_BEAM");
                Require(restoredLine != null && restoredLine.positionCount == 2
                    && Mathf.Abs(restoredLine.GetPosition(0).y - 2) < .001f,
                    "Beam interpolation failed");
                // Shader names are compared because the original material was destroyed; the
                // shader itself is still valid.
                Require(restoredLine.sharedMaterial != null
                    && restoredLine.sharedMaterial.shader.name == shader.name,
                    "Beam material/shader archive was lost");
                Texture2D restoredTexture = restoredLine.sharedMaterial.mainTexture
                    as Texture2D;
                // The reference inequality proves the texture was rebuilt from the archive and not
                // reused from the still-living original.
                Require(restoredTexture != null && restoredTexture != ownedTexture
                    && restoredTexture.width == 2 && restoredTexture.height == 2,
                    "Material texture was not independently archived");
                Color[] quadrants =
                {
                    Color.red, Color.green, Color.blue, Color.white
                };
                for (int row = 0; row < 2; row++)
                {
                    for (int column = 0; column < 2; column++)
                    {
                        Color expected = quadrants[row * 2 + column];
                        // GetPixel takes x then y, so column is x and row is y. The .01 tolerance
                        // allows for 8-bit colour quantisation after the round trip.
                        Color actual = restoredTexture.GetPixel(column, row);
                        Require(Mathf.Abs(expected.r - actual.r) < .01f
                            && Mathf.Abs(expected.g - actual.g) < .01f
                            && Mathf.Abs(expected.b - actual.b) < .01f
                            && Mathf.Abs(expected.a - actual.a) < .01f,
                            "PNG texture texel/orientation mismatch at "
                            + column + "," + row);
                    }
                }
                Require(Mathf.Abs(restoredLine.sharedMaterial.color.g - .7f) < .001f,
                    "Material color was lost");
                // Find searches only the target scene, so a source object with the same name
                // cannot match.
                ParticleSystem restoredParticles = Find<ParticleSystem>(targetScene,
                    "Replay effect: FX_PARTICLES");
                Require(restoredParticles != null && restoredParticles.particleCount == 1,
                    "Particle snapshot was lost");
                ParticleSystemRenderer restoredRenderer =
                    restoredParticles.GetComponent<ParticleSystemRenderer>();
                Require(restoredRenderer.renderMode == ParticleSystemRenderMode.Mesh
                    && restoredRenderer.mesh != null && restoredRenderer.mesh != ownedMesh
                    && restoredRenderer.mesh.vertexCount == 4
                    && restoredRenderer.mesh.triangles.Length == 6,
                    "Particle mesh archive was lost");
                ParticleSystem.Particle[] restoredRaw =
                    new ParticleSystem.Particle[4];
                // The count is not re-read here; index 0 is the single particle confirmed by
                // particleCount above.
                restoredParticles.GetParticles(restoredRaw);
                Require(Mathf.Abs(restoredRaw[0].position.y - 2) < .001f,
                    "Particle interpolation failed");
                MeshFilter restoredFilter = Find<MeshFilter>(targetScene,
                    "Replay effect: FX_COUNTER");
                Require(restoredFilter != null && restoredFilter.sharedMesh != null,
                    "Counter geometry missing");
                // At 0.5 the counter UVs must equal the tick-0 UVs exactly, so glyphs are held at
                // the earlier tick rather than interpolated; after Seek(1) they must equal the
                // tick-1 UVs.
                Vector4[] restoredBefore = Uvs(restoredFilter.sharedMesh);
                playback.Seek(1f);
                Vector4[] restoredAfter = Uvs(restoredFilter.sharedMesh);
                Require(!Different(restoredBefore, before)
                    && !Different(restoredAfter, after),
                    "Counter UV components were not restored exactly");
                MeshRenderer restoredCounterRenderer =
                    restoredFilter.GetComponent<MeshRenderer>();
                Require(restoredCounterRenderer.sharedMaterial != null
                    && restoredCounterRenderer.sharedMaterial.mainTexture != null,
                    "Counter font material/atlas archive was lost");
                Require(Different(restoredBefore, restoredAfter),
                    "Changing same-width counter digits were not replayed");
                // Seeking back to 0 must return the particle to its tick-0 height of y = 1.
                playback.Seek(0f);
                restoredParticles.GetParticles(restoredRaw);
                Require(Mathf.Abs(restoredRaw[0].position.y - 1f) < .001f,
                    "Backward particle seek failed");
                File.AppendAllText(marker,
                    "PASS: native LineRenderer recording/interpolation; "
                    + "independently archived textured materials and particle mesh; "
                    + "RenderMode.None/null-material emitter creates no replay root and "
                    + "no missing asset; particle snapshot/interpolation/backward seek; "
                    + "changing TMP-generated counter glyphs, exact UV4 and font atlas; "
                    + "reload from bounded compressed sidecar.\n");
                owner.LogInfo("EFFECTS SELFTEST PASS " + marker);
            }
            catch (Exception exception)
            {
                // The full exception text, including its stack trace, goes to the marker file.
                failed = true;
                File.AppendAllText(marker, "FAIL: " + exception);
                owner.LogFailure(exception);
            }
            // Cleanup runs on the next frame, after the yield.
            yield return null;
            // Null-conditional calls cover a failure before these objects were created. A
            // completed archive was already set to null.
            capture?.Dispose();
            playback?.Dispose();
            archive?.Dispose();
            loaded?.Dispose();
            if (ownedMaterial != null)
                UnityEngine.Object.Destroy(ownedMaterial);
            if (ownedMesh != null)
                UnityEngine.Object.Destroy(ownedMesh);
            if (ownedTexture != null)
                UnityEngine.Object.Destroy(ownedTexture);
            // A Scene that was never created is the default value, which is not valid, so
            // unloading is skipped.
            if (sourceScene.IsValid() && sourceScene.isLoaded)
                SceneManager.UnloadSceneAsync(sourceScene);
            if (targetScene.IsValid() && targetScene.isLoaded)
                SceneManager.UnloadSceneAsync(targetScene);
            _ = failed;
        }

        /// <summary>
        /// Scans every loaded assembly and returns the first type with that full name, or null if
        /// none has it. GetType with false returns null instead of throwing.
        /// </summary>
        private static Type FindType(string name)
        {
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type type = assembly.GetType(name, false);
                if (type != null) return type;
            }
            return null;
        }

        /// <summary>
        /// Sets the public "text" property by reflection. A type without that property fails here,
        /// and the caller's catch records the exception.
        /// </summary>
        private static void SetText(Component target, string value)
            => target.GetType().GetProperty("text").SetValue(target, value, null);

        private static void ForceText(Component target)
        {
            // Matches only the public instance overload that takes two bools; any other signature
            // leaves method null and fails Require.
            MethodInfo method = target.GetType().GetMethod("ForceMeshUpdate",
                BindingFlags.Public | BindingFlags.Instance, null,
                new[] { typeof(bool), typeof(bool) }, null);
            Require(method != null, "TMP mesh update API unavailable");
            method.Invoke(target, new object[] { true, true });
        }

        /// <summary>
        /// Reads UV channel 0 as Vector4 so the z and w components are compared as well as x and y.
        /// </summary>
        private static Vector4[] Uvs(Mesh mesh)
        {
            var values = new List<Vector4>();
            mesh.GetUVs(0, values);
            return values.ToArray();
        }

        /// <summary>
        /// Arrays of different lengths always count as different; two empty arrays count as equal.
        /// Vector4's != in Unity treats vectors within a tiny epsilon as equal.
        /// </summary>
        private static bool Different(Vector4[] a, Vector4[] b)
        {
            if (a.Length != b.Length) return true;
            for (int index = 0; index < a.Length; index++)
                if (a[index] != b[index]) return true;
            return false;
        }

        /// <summary>
        /// Matches root objects only, by exact name, and takes the first match. Returns null if no
        /// root matches or if the matching root lacks T.
        /// </summary>
        private static T Find<T>(Scene scene, string name) where T : Component
        {
            foreach (GameObject root in scene.GetRootGameObjects())
                if (root.name == name) return root.GetComponent<T>();
            return null;
        }

        /// <summary>
        /// Every check in the test funnels through here so that any failure becomes one exception
        /// caught by Run.
        /// </summary>
        private static void Require(bool condition, string message)
        {
            if (!condition) throw new InvalidOperationException(message);
        }
    }
}
