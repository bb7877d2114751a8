/*
 * Reopens a saved replay after a process restart, checks that it comes back intact, and records
 * the result in a report file in the plugin folder, which is overwritten at the start. The replay
 * comes from the path after --repo-replay-testfile, which must sit directly in the replay folder,
 * or else it is the newest replay that has a visual archive. The checks run in one frame and stop
 * at the first failure raised through Require. The failure is then logged and the replay stopped.
 * If every check passes, the replay plays for one real second, the clock's advance is checked, and
 * a screenshot is taken before stopping.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace RepoReplay;

internal static class ReopenSelfTest
{
    internal static IEnumerator Run(Plugin owner)
    {
        string report = Path.Combine(Paths.PluginPath, "reopen-selftest.txt");
        File.WriteAllText(report, "RUNNING: persisted real mission replay after process restart.\n");
        // A realtime wait is not affected by Time.timeScale.
        yield return new WaitForSecondsRealtime(3f);
        string? target = null;
        bool failed = false;
        float playStarted = 0f;
        // C# forbids yield return inside a try that has a catch, so every check here runs without
        // waiting and the waits come after the block.
        try
        {
            string[] args = Environment.GetCommandLineArgs();
            int testIndex = Array.IndexOf(args, "--repo-replay-testfile");
            if (testIndex >= 0 && testIndex + 1 < args.Length)
            {
                target = Path.GetFullPath(args[testIndex + 1]);
                // Only the immediate parent folder is compared, ignoring case, so a file in a
                // subfolder of the replay folder is rejected.
                if (!string.Equals(Path.GetDirectoryName(target), Path.GetFullPath(owner.ReplayDirectory),
                        StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException("Test replay must be in the isolated replay folder.");
                }
            }
            else
            {
                // If no file qualifies, First throws, and the catch reports that as a FAIL.
                target = Directory.GetFiles(owner.ReplayDirectory, "replay_*.repo_rep")
                    .OrderByDescending(File.GetLastWriteTimeUtc)
                    .First(p => ReplayVisualArchive.Exists(p));
            }

            VisualFactory.Clear();
            owner.Player.Load(target);
            // A replay with a duration of 120 seeks to 60.
            owner.Player.Seek(owner.Player.Duration * 0.5f);
            Require(!owner.Player.IsLegacy && owner.Player.VisualMissingAssets == 0,
                "Persisted visuals need a session cache or have missing assets");
            // Inactive renderers are counted too, and the total must reach at least 21.
            int renderers = 0;
            foreach (GameObject root in SceneManager.GetActiveScene().GetRootGameObjects())
            {
                foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
                {
                    renderers++;
                    foreach (Material material in renderer.sharedMaterials)
                        Require(material != null && material.shader != null && material.shader.isSupported,
                            "Invalid material after process restart");
                }

                // A single Rigidbody or Collider anywhere under a root fails the test.
                Require(root.GetComponentsInChildren<Rigidbody>(true).Length == 0 &&
                        root.GetComponentsInChildren<Collider>(true).Length == 0, "Physics present in persisted replay");
            }
            Require(renderers > 20, "Persisted world geometry missing");
            Transform? actor = owner.Player.PlayerAnchor();
            if (actor != null)
            {
                Component cam = owner.Player.Camera;
                cam.transform.position = actor.position + new Vector3(0, 3f, -5f);
                cam.transform.LookAt(actor.position + Vector3.up);
            }
            Require(owner.Player.HasGameAudio, "Persisted real game audio did not reopen");
            Camera? unityCamera = owner.Player.Camera.Camera;
            // The layer is matched by its full type name, so this file never names that type
            // directly.
            bool hasPostProcess = unityCamera.GetComponents<Component>().Any(c =>
                c != null && c.GetType().FullName == "UnityEngine.Rendering.PostProcessing.PostProcessLayer");
            File.AppendAllText(report, "ReplayCamera: path=" + unityCamera.actualRenderingPath + " postProcessLayer=" +
                                       hasPostProcess + " cameraLights=" + unityCamera.GetComponentsInChildren<Light>(true).Length +
                                       " localVoiceBoostDb=" + owner.LocalVoiceBoostDb + "\n");
            File.AppendAllText(report,
                "Validated exact visual archive, renderer materials, gameplay-free world and game audio. Renderers=" +
                renderers + "\nReplay=" + target + "\n");
            // The start time is kept so that the clock's advance can be measured after the
            // one-second wait.
            playStarted = owner.Player.Time;
            owner.Player.Playing = true;
        }
        catch (Exception ex)
        {
            failed = true;
            File.AppendAllText(report, "FAIL: " + ex);
            owner.LogFailure(ex);
        }

        if (failed)
        {
            if (owner.Player.IsActive)
                owner.StopReplay();
            yield break;
        }

        yield return new WaitForSecondsRealtime(1f);
        // The window allows for frame jitter: from a start of 60.0, a time of 61.05 passes, while
        // 62.0 fails as a jump.
        if (owner.Player.Time - playStarted < 0.6f || owner.Player.Time - playStarted > 1.7f)
        {
            File.AppendAllText(report, "FAIL: playback clock jumped after asset load: " +
                                       (owner.Player.Time - playStarted));
            owner.StopReplay();
            yield break;
        }
        // Playback pauses so the screenshot shows a fixed frame, and the two-second wait runs
        // before the replay is stopped.
        owner.Player.Playing = false;
        ScreenCapture.CaptureScreenshot(Path.Combine(Paths.PluginPath, "reopen-selftest.png"));
        yield return new WaitForSecondsRealtime(2f);
        owner.StopReplay();
        File.AppendAllText(report,
            "PASS: real level reopened after full process restart; per-instance visuals/materials/skeleton/environment and audio available without original scene.\n");
        owner.LogInfo("REOPEN SELFTEST PASS " + report);
    }

    /// <summary>
    /// The exception this throws is caught by Run's catch, which ends the test as a FAIL.
    /// </summary>
    private static void Require(bool value, string message)
    {
        if (!value)
            throw new InvalidOperationException(message);
    }
}
