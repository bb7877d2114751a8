/*
 * Checks, in an isolated test runtime, that file work done off the main thread holds up when read
 * back on it: a gzip file written under a .partial name, flushed to disk and moved into place must
 * decompress on the main thread to identical bytes, and neither CreateNew nor Move may replace an
 * existing target. Run drives the Steps iterator one step at a time so any exception from a step
 * becomes a FAIL line in the report instead of escaping the coroutine. Steps runs Work once as a
 * Task.Run task and once on a dedicated thread, polling each for up to 30 seconds, then checks the
 * Probe flags each run left behind. All observations go into one shared log written to a report
 * file in a fresh folder.
 */
using System;
using System.Collections;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace RepoReplay
{
    internal static class NativeWorkerSelfTest
    {
        /// <summary>
        /// 65,568 bytes: the 32-byte header line plus 65,536 'x' characters, all ASCII so UTF-8
        /// adds nothing. Both workers compress this same array and the main thread compares every
        /// restored byte against it.
        /// </summary>
        private static readonly byte[] Payload = Encoding.UTF8.GetBytes(
            "REPO native worker gzip fixture\n" + new string('x', 64 * 1024));

        /// <summary>
        /// C# does not allow yield return inside a try block that has a catch clause, so Run calls
        /// MoveNext itself inside try/catch and yields the step's value outside it. On failure the
        /// report file is written only if Steps got far enough to set Report, and the coroutine
        /// then ends normally instead of rethrowing, so the caller's test sequence carries on.
        /// </summary>
        internal static IEnumerator Run(Plugin owner)
        {
            var context = new Context();
            IEnumerator steps = Steps(owner, context);
            while (true)
            {
                object current = null;
                bool movedNext = false;
                Exception failure = null;
                try
                {
                    movedNext = steps.MoveNext();
                    if (movedNext) current = steps.Current;
                }
                catch (Exception error)
                {
                    failure = error;
                }
                if (failure != null)
                {
                    context.Log.AppendLine("FAIL: " + failure);
                    if (context.Report != null)
                        File.WriteAllText(context.Report, context.Log.ToString());
                    owner.LogFailure(failure);
                    owner.LogInfo("NATIVE WORKER SELFTEST FAIL report=" + context.Report);
                    yield break;
                }
                if (!movedNext) yield break;
                yield return current;
            }
        }

        private static IEnumerator Steps(Plugin owner, Context context)
        {
            // The guards run before any folder exists: the process needs the isolation flag and
            // the replay directory must lie under a test runtime path. Backslashes become slashes
            // and case is ignored, so C:\Work\Test-Runtime-1\Replays passes the second check.
            Require(Array.IndexOf(Environment.GetCommandLineArgs(),
                "--repo-replay-isolated") >= 0,
                "Worker fixture requires --repo-replay-isolated.");
            string runtime = Path.GetFullPath(owner.ReplayDirectory);
            Require(runtime.Replace('\\', '/').IndexOf("/work/test-runtime-",
                StringComparison.OrdinalIgnoreCase) >= 0,
                "Worker fixture refuses a non-test runtime directory.");
            // A UTC timestamp plus a 32-digit GUID makes the name unique per run, and the Exists
            // check still refuses to reuse a folder, so every CreateNew below starts in an empty
            // directory.
            context.Folder = Path.Combine(runtime,
                "native-worker-" + DateTime.UtcNow.ToString("yyyyMMdd_HHmmss") +
                "_" + Guid.NewGuid().ToString("N"));
            Require(!Directory.Exists(context.Folder),
                "Worker fixture directory already exists.");
            Directory.CreateDirectory(context.Folder);
            // Report stays null until here, so a failure in the guards above is logged but writes
            // no file.
            context.Report = Path.Combine(context.Folder, "worker-selftest.txt");
            context.Log.AppendLine("Runtime=" + Environment.Version + " OS=" +
                Environment.OSVersion + " Unity=" + Application.unityVersion);
            context.Log.AppendLine("CurrentDirectory=" +
                Environment.CurrentDirectory + " Folder=" + context.Folder);

            var taskProbe = new Probe { Target = Path.Combine(context.Folder,
                "task.repo_rep.repo_visuals") };
            var threadProbe = new Probe { Target = Path.Combine(context.Folder,
                "thread.repo_rep.repo_visuals") };
            Inspect(context.Log, "main missing task", taskProbe.Target);
            Inspect(context.Log, "main missing thread", threadProbe.Target);
            // Taken before either worker starts; both targets must read as absent on the main
            // thread, but this is enforced only after the worker results are saved to the report.
            bool mainMissing = !File.Exists(taskProbe.Target) &&
                !File.Exists(threadProbe.Target);

            // Work catches its own exceptions into the probe, so the task normally completes
            // without faulting. The loop yields one frame at a time and fails once 30 real-time
            // seconds have passed.
            Task task = Task.Run(() => Work(context.Log, "Task.Run", taskProbe));
            float deadline = Time.realtimeSinceStartup + 30f;
            while (!task.IsCompleted)
            {
                Require(Time.realtimeSinceStartup < deadline,
                    "Task.Run filesystem probe timed out.");
                yield return null;
            }
            // Rethrows, unwrapped, any exception the task itself faulted with.
            task.GetAwaiter().GetResult();

            // The same probe on a thread that is not from the pool; IsBackground keeps a stuck
            // thread from holding the process open.
            var thread = new Thread(() =>
                Work(context.Log, "Thread", threadProbe))
            {
                IsBackground = true,
                Name = "Replay IO fixture"
            };
            thread.Start();
            deadline = Time.realtimeSinceStartup + 30f;
            while (thread.IsAlive)
            {
                Require(Time.realtimeSinceStartup < deadline,
                    "Dedicated thread filesystem probe timed out.");
                yield return null;
            }
            thread.Join();

            Inspect(context.Log, "main after task", taskProbe.Target);
            Inspect(context.Log, "main after thread", threadProbe.Target);
            // Saved before the checks so both the main-thread and worker observations survive; on
            // failure Run rewrites the file with the FAIL line appended.
            File.WriteAllText(context.Report, context.Log.ToString());
            Require(mainMissing,
                "Main File.Exists reported an absent unique file as present.");
            // Counts probes whose worker saw the target as present before it was created, either
            // at its first check or just before Move. This is only logged, because the CreateNew
            // and Move results that follow decide pass or fail.
            int detectedExistenceQuirks = 0;
            foreach (Probe probe in new[] { taskProbe, threadProbe })
            {
                // A probe that threw inside Work fails the run here, keeping the worker's
                // exception as the inner exception.
                if (probe.Failure != null)
                    throw new IOException("Worker probe failed: " + probe.Target,
                        probe.Failure);
                if (!probe.MissingBefore || probe.TargetBeforeMove)
                {
                    ++detectedExistenceQuirks;
                    context.Log.AppendLine(
                        "DETECTED COMPATIBILITY QUIRK: worker existence query reports absent target as present; actual CreateNew/Move succeeded: " +
                        probe.Target);
                }
                // Both overwrite attempts must have raised IOException; any other outcome leaves
                // the matching flag false.
                Require(probe.CreateNewRejected && probe.MoveRejected,
                    "Worker file operations permitted overwrite of an existing target: " +
                    probe.Target);
                Require(File.Exists(probe.Target),
                    "Main thread cannot see a worker-published file: " + probe.Target);
                // Decompresses the published file and compares it with Payload, length first and
                // then byte by byte, naming the first differing index.
                using (var file = new FileStream(probe.Target, FileMode.Open,
                    FileAccess.Read, FileShare.Read))
                using (var gzip = new GZipStream(file, CompressionMode.Decompress))
                using (var restored = new MemoryStream())
                {
                    gzip.CopyTo(restored);
                    byte[] restoredPayload = restored.ToArray();
                    Require(restoredPayload.Length == Payload.Length,
                        "Worker gzip length changed.");
                    for (int index = 0; index < restoredPayload.Length; ++index)
                        Require(restoredPayload[index] == Payload[index],
                            "Worker gzip payload changed at " + index);
                }
                // The collision source must still hold exactly the single '{' byte Work wrote,
                // showing the rejected Move left it untouched.
                using (var source = new FileStream(probe.Target + ".collision.partial",
                    FileMode.Open, FileAccess.Read, FileShare.Read))
                    Require(source.Length == 1 && source.ReadByte() == '{',
                        "Rejected Move modified its source file.");
            }
            context.Log.AppendLine(
                "PASS: worker CreateNew/gzip/Flush(true)/Move round-trips on main; existing targets and rejected Move sources stay intact; detected existence-query quirks=" +
                detectedExistenceQuirks + ".");
            File.WriteAllText(context.Report, context.Log.ToString());
            owner.LogInfo("NATIVE WORKER SELFTEST PASS report=" + context.Report);
        }

        /// <summary>
        /// Runs on a worker thread and records what it sees into the probe and the shared log; the
        /// main thread appends nothing while a worker runs, so the log is written by one thread at
        /// a time. It writes gzip to Target.partial, moves it into place, then tries CreateNew and
        /// Move onto the now-existing target, each expected to throw IOException.
        /// </summary>
        private static void Work(StringBuilder log, string label, Probe probe)
        {
            try
            {
                log.AppendLine(label + " managedThread=" +
                    Thread.CurrentThread.ManagedThreadId + " pool=" +
                    Thread.CurrentThread.IsThreadPoolThread);
                Inspect(log, label + " before", probe.Target);
                probe.MissingBefore = !File.Exists(probe.Target);
                string partial = probe.Target + ".partial";
                // CreateNew fails if the partial already exists, and FileShare.None keeps other
                // handles out while it is written.
                using (var file = new FileStream(partial, FileMode.CreateNew,
                    FileAccess.ReadWrite, FileShare.None))
                {
                    // leaveOpen lets the gzip stream be disposed first, which writes its final
                    // block and trailer, while the file stays open so Flush(true) can push
                    // everything through to disk before the handle closes.
                    using (var gzip = new GZipStream(file, CompressionLevel.Fastest,
                        leaveOpen: true))
                        gzip.Write(Payload, 0, Payload.Length);
                    file.Flush(true);
                }
                Inspect(log, label + " partial", partial);
                Inspect(log, label + " target before Move", probe.Target);
                probe.PartialBeforeMove = File.Exists(partial);
                probe.TargetBeforeMove = File.Exists(probe.Target);
                // File.Move without an overwrite argument fails if Target exists, so this succeeds
                // only on an absent target.
                File.Move(partial, probe.Target);
                Inspect(log, label + " after Move", probe.Target);
                probe.ExistsAfter = File.Exists(probe.Target);
                try
                {
                    // Expected to throw IOException because Target now exists; if a file is
                    // created instead, CreateNewRejected stays false and the main thread fails the
                    // run.
                    using (new FileStream(probe.Target, FileMode.CreateNew,
                        FileAccess.Write)) { }
                }
                catch (IOException rejected)
                {
                    probe.CreateNewRejected = true;
                    log.AppendLine(label + " CreateNew existing target correctly rejected: " +
                        rejected.Message);
                }
                // A one-byte source made with CreateNew, so the main thread can verify the
                // rejected Move left it intact.
                string collision = probe.Target + ".collision.partial";
                using (var source = new FileStream(collision, FileMode.CreateNew,
                    FileAccess.Write))
                    source.WriteByte((byte)'{');
                try
                {
                    File.Move(collision, probe.Target);
                }
                catch (IOException rejected)
                {
                    probe.MoveRejected = true;
                    log.AppendLine(label + " Move existing target correctly rejected: " +
                        rejected.Message);
                }
                log.AppendLine(label + " directory=" + string.Join(" | ",
                    Directory.GetFiles(Path.GetDirectoryName(probe.Target))));
            }
            catch (Exception error)
            {
                // Any other exception, including a non-IOException from either overwrite attempt,
                // ends the probe here and is raised later by Steps.
                probe.Failure = error;
                log.AppendLine(label + " exception=" + error);
            }
        }

        /// <summary>
        /// Logs both existence APIs and the attributes for one path; GetAttributes on a missing
        /// path throws, so its exception type and message are logged instead. length is the
        /// character count of the path string, not the file size.
        /// </summary>
        private static void Inspect(StringBuilder log, string label, string path)
        {
            string attributes;
            try { attributes = File.GetAttributes(path).ToString(); }
            catch (Exception error) { attributes = error.GetType().Name + ": " + error.Message; }
            log.AppendLine(label + " File.Exists=" + File.Exists(path) +
                " FileInfo.Exists=" + new FileInfo(path).Exists +
                " attributes=" + attributes +
                " full=" + Path.GetFullPath(path) + " length=" + path.Length);
        }

        private static void Require(bool value, string message)
        {
            if (!value) throw new InvalidOperationException(message);
        }

        /// <summary>
        /// State shared between Run and Steps; Run reads Report and Log when a step fails.
        /// </summary>
        private sealed class Context
        {
            internal string Folder;
            internal string Report;
            internal readonly StringBuilder Log = new StringBuilder();
        }

        /// <summary>
        /// Filled in by Work on its own thread and read by Steps only after that worker has
        /// finished.
        /// </summary>
        private sealed class Probe
        {
            internal string Target;
            internal bool MissingBefore;
            internal bool TargetBeforeMove;
            internal bool PartialBeforeMove;
            internal bool ExistsAfter;
            internal bool CreateNewRejected;
            internal bool MoveRejected;
            internal Exception Failure;
        }
    }
}
