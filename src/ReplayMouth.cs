/*
 * Animates a player's jaw during replay from recorded audio loudness, and stores which node is the
 * jaw so playback can find it again. During recording, RegisterPlayer captures a jaw path and
 * maximum angle for each entity from its talk-animation component, and Save writes them beside the
 * replay. BeginPlayback reads them back. Apply is then called for each entity per frame. Resolve
 * turns the stored path, or a fixed head-anatomy search when no entry exists, into a cached
 * binding. The jaw is then rotated by the larger of its recorded pose opening and an RMS loudness
 * opening.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace RepoReplay
{
    internal sealed class ReplayMouth
    {
        internal const float DefaultSensitivity = 0.3f;

        /// <summary>
        /// Magic and Version form the file header. BeginPlayback rejects any file whose first two
        /// integers differ from them.
        /// </summary>
        private const int Magic = 0x31544D41;
        private const int Version = 1;
        private const int MaxBindings = int.MaxValue;
        /// <summary>
        /// Converts RMS loudness to an opening fraction: an RMS of 0.05 gives 0.8 before
        /// sensitivity is applied.
        /// </summary>
        private const float RmsToOpening = 16f;
        /// <summary>
        /// An RMS at or below this value is treated as silence and leaves the recorded opening
        /// unchanged.
        /// </summary>
        private const float NoiseFloor = 0.0005f;
        private sealed class Definition { internal string Path, Name; internal float Angle; }
        /// <summary>
        /// PoseRevision starts at Int64.MinValue so the first Apply always reads the jaw's current
        /// pose.
        /// </summary>
        private sealed class Binding { internal Transform Root, Jaw; internal Definition Definition; internal float RecordedOpening; internal long PoseRevision = Int64.MinValue; }

        private readonly Dictionary<int, Definition> definitions =
            new Dictionary<int, Definition>();
        private readonly Dictionary<int, Binding> bindings = new Dictionary<int, Binding>();
        /// <summary>
        /// Holds ids whose jaw could not be found. Resolve returns null for them without searching
        /// again until Clear runs.
        /// </summary>
        private readonly HashSet<int> unresolved = new HashSet<int>();

        internal void BeginRecording()
        {
            Clear();
        }

        /// <summary>
        /// Skips non-positive ids and null roots. It also skips any player whose talk component has
        /// no jaw target that is a strict descendant of root. Calling again for the same id
        /// replaces its definition.
        /// </summary>
        internal void RegisterPlayer(int entityId, Transform root)
        {
            if (entityId <= 0 || root == null ||
                definitions.Count >= MaxBindings)
            {
                return;
            }

            Component talk = ReplayVoice.FindComponent(
                root, "PlayerAvatarTalkAnimation");
            if (talk == null)
            {
                return;
            }

            object target = ReplayVoice.Read(talk, "objectToRotate");
            Transform jaw = target is GameObject gameObject
                ? gameObject.transform
                : (target as Component)?.transform;
            if (jaw == null || jaw == root || !jaw.IsChildOf(root))
            {
                return;
            }

            // A finite float rotationMaxAngle is clamped to 0–180 degrees. A missing, non-float or
            // non-finite value falls back to 45.
            float angle = ReplayVoice.Read(
                talk, "rotationMaxAngle") is float configured && Finite(configured)
                    ? Mathf.Clamp(configured, 0f, 180f)
                    : 45f;

            definitions[entityId] = new Definition
            {
                Path = NodePath(jaw, root),
                Name = jaw.name,
                Angle = angle
            };
        }

        /// <summary>
        /// Writes nothing when no player was registered. The data goes to a ".partial" file opened
        /// with CreateNew, and is renamed only after the writer is disposed, so the final ".mouth"
        /// name never points at a half-written file. If a file exists under either name,
        /// IOException is thrown instead of overwriting it.
        /// </summary>
        internal void Save(string replayPath)
        {
            if (definitions.Count == 0)
            {
                return;
            }

            string path = replayPath + ".mouth";
            if (File.Exists(path) || File.Exists(path + ".partial"))
            {
                throw new IOException("Mouth metadata already exists.");
            }

            using (FileStream stream = new FileStream(
                path + ".partial", FileMode.CreateNew, FileAccess.Write))
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                writer.Write(Magic);
                writer.Write(Version);
                writer.Write(definitions.Count);
                // Each record is the id, the sibling-index path, the jaw name (empty when null)
                // and the angle, in the same order BeginPlayback reads them.
                foreach (KeyValuePair<int, Definition> pair in definitions)
                {
                    writer.Write(pair.Key);
                    writer.Write(pair.Value.Path);
                    writer.Write(pair.Value.Name ?? "");
                    writer.Write(pair.Value.Angle);
                }
            }

            File.Move(path + ".partial", path);
        }

        /// <summary>
        /// Clears first, so when no ".mouth" file exists every entity falls back to anatomy
        /// detection in Resolve.
        /// </summary>
        internal void BeginPlayback(string replayPath)
        {
            Clear();
            string path = replayPath + ".mouth";
            if (!File.Exists(path))
            {
                return;
            }

            using (FileStream stream = File.OpenRead(path))
            using (BinaryReader reader = new BinaryReader(stream))
            {
                // Files over 16 MiB are rejected before reading. A bad header throws rather than
                // being ignored.
                if (stream.Length > 16 * 1024 * 1024 ||
                    reader.ReadInt32() != Magic ||
                    reader.ReadInt32() != Version)
                {
                    throw new InvalidDataException("Unsupported mouth metadata.");
                }

                int count = reader.ReadInt32();
                if (count < 0 || count > MaxBindings)
                {
                    throw new InvalidDataException("Mouth binding limit exceeded.");
                }

                for (int index = 0; index < count; index++)
                {
                    int id = reader.ReadInt32();
                    string nodePath = reader.ReadString();
                    string name = reader.ReadString();
                    float angle = reader.ReadSingle();
                    // Any bad record throws and aborts the load: a duplicate or non-positive id,
                    // an overlong string, an angle outside 0–180, or a path that ValidPath
                    // rejects. Definitions added before the bad record stay in the dictionary.
                    if (id <= 0 || definitions.ContainsKey(id) ||
                        nodePath.Length > 2048 || name.Length > 512 ||
                        !Finite(angle) || angle < 0f || angle > 180f ||
                        !ValidPath(nodePath))
                    {
                        throw new InvalidDataException("Invalid mouth binding.");
                    }
                    definitions.Add(id, new Definition { Path = nodePath, Name = name, Angle = angle });
                }

                // Bytes left after the declared records mean the file does not match this format,
                // so it is rejected.
                if (stream.Position != stream.Length)
                {
                    throw new InvalidDataException("Trailing mouth metadata.");
                }
            }
        }

        /// <summary>
        /// Does nothing when root or the jaw is inactive, when no jaw can be resolved, or when the
        /// angle is zero.
        /// </summary>
        internal void Apply(
            int entityId, Transform root, ReplayPcmReadBank.Reader reader,
            double sourceTime, float sensitivity, long poseRevision)
        {
            if (root == null || !root.gameObject.activeInHierarchy)
            {
                return;
            }

            Binding binding = Resolve(entityId, root);
            if (binding == null || binding.Jaw == null ||
                !binding.Jaw.gameObject.activeInHierarchy)
            {
                return;
            }
            // A zero angle would divide by zero below and could not open the jaw anyway.
            if (binding.Definition.Angle <= 0f)
            {
                return;
            }
            // The recorded opening is read from the jaw only when poseRevision changes, because
            // the last line of Apply overwrites the jaw rotation. Rereading it within the same
            // revision would pick up the audio-driven opening instead of the recorded pose.
            // Example: a localEulerAngles.x of 337.5 gives a DeltaAngle of -22.5, so with a
            // 45-degree angle the opening is 0.5.
            if (binding.PoseRevision != poseRevision)
            {
                binding.RecordedOpening = Mathf.Clamp01(
                    -Mathf.DeltaAngle(0f, binding.Jaw.localEulerAngles.x) /
                    binding.Definition.Angle);
                binding.PoseRevision = poseRevision;
            }

            float opening = binding.RecordedOpening;
            // Audio is used only when the reader has a positive rate and channel count, and
            // sourceTime lies within the clip's duration, Frames / Rate.
            if (reader != null && reader.Rate > 0 && reader.Channels > 0 &&
                sourceTime >= 0d &&
                sourceTime < reader.Frames / (double)reader.Rate)
            {
                // The loudness is measured over the 40 ms of source audio
                // leading up to the current time.
                double start = Math.Max(0d, sourceTime - 0.040d);
                // Near the start of the clip the window shrinks: at a sourceTime of 0.01 it covers
                // only 0 to 0.01 seconds. If Covers reports the window unavailable, the audio is
                // skipped and the recorded opening stands.
                if (reader.Covers(start, sourceTime))
                {
                    const int samples = 96;
                    double sum = 0d;
                    // Takes 96 evenly spaced samples at the midpoints of equal sub-intervals and
                    // sums their squares across all channels. The result is the root mean square
                    // over samples × channels values.
                    for (int index = 0; index < samples; index++)
                    {
                        double time = start +
                            (sourceTime - start) * (index + 0.5d) / samples;
                        for (int channel = 0; channel < reader.Channels; channel++)
                        {
                            float value = reader.Sample(time, channel);
                            sum += value * value;
                        }
                    }

                    float rms = (float)Math.Sqrt(sum / (samples * reader.Channels));
                    if (Finite(rms) && rms > NoiseFloor)
                    {
                        // Audio can only open the mouth wider than the recorded pose, never close
                        // it.
                        opening = Mathf.Max(
                            opening, rms * RmsToOpening);
                    }
                }
            }
            // Sensitivity scales the combined opening and is clamped to 0–4. Non-finite values use
            // DefaultSensitivity. Example: an opening of 0.8 with sensitivity 0.3 gives 0.24,
            // which on a 45-degree jaw rotates it -10.8 degrees about x.
            opening = Mathf.Clamp01(opening *
                (Finite(sensitivity)
                    ? Mathf.Clamp(sensitivity, 0f, 4f)
                    : DefaultSensitivity));

            binding.Jaw.localRotation = Quaternion.Euler(
                -binding.Definition.Angle * opening, 0f, 0f);
        }

        /// <summary>
        /// Reuses a cached binding only when it was built for the same root transform, so a
        /// replaced hierarchy is resolved again. An id in unresolved stays there even if the root
        /// changes.
        /// </summary>
        private Binding Resolve(int id, Transform root)
        {
            if (bindings.TryGetValue(id, out Binding binding) && binding.Root == root)
            {
                return binding;
            }
            if (unresolved.Contains(id))
            {
                return null;
            }

            Transform jaw;
            if (definitions.TryGetValue(id, out Definition definition))
            {
                jaw = Find(root, definition.Path);
                // A stored name must match the node found at the path, which catches hierarchies
                // whose child order changed.
                if (jaw == null || (
                    !string.IsNullOrEmpty(definition.Name) &&
                    jaw.name != definition.Name))
                {
                    unresolved.Add(id);
                    return null;
                }
            }
            else
            {
                // Without metadata, recognize only R.E.P.O.'s exact head-top anatomy.
                Transform detected = null;
                // Searches inactive children too. Exactly one match is accepted; zero or several
                // matches mark the id unresolved. A detected jaw gets the default 45-degree angle.
                foreach (Transform candidate in root.GetComponentsInChildren<Transform>(true))
                {
                    if (candidate.name == "code_head_top" &&
                        candidate.parent != null &&
                        candidate.parent.name == "ANIM HEAD TOP" &&
                        candidate.Find(">> Attach Point - Jaw Top") != null &&
                        candidate.Find("Cosmetic Parent - Head Top Mesh") != null)
                    {
                        if (detected != null)
                        {
                            unresolved.Add(id);
                            return null;
                        }
                        detected = candidate;
                    }
                }
                if (detected == null)
                {
                    unresolved.Add(id);
                    return null;
                }
                definition = new Definition
                {
                    Path = NodePath(detected, root),
                    Name = detected.name,
                    Angle = 45f
                };
                jaw = detected;
            }

            // Fallback definitions are kept only in the binding and never added to definitions, so
            // Save does not write them.
            binding = new Binding { Root = root, Jaw = jaw, Definition = definition };
            bindings[id] = binding;
            return binding;
        }

        internal void Clear()
        {
            definitions.Clear();
            bindings.Clear();
            unresolved.Clear();
        }

        private static bool Finite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        /// <summary>
        /// Accepts only slash-separated integers from 0 to 1023, the form NodePath produces. An
        /// empty string fails.
        /// </summary>
        private static bool ValidPath(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return false;
            }
            foreach (string part in path.Split('/'))
            {
                if (!int.TryParse(part, out int index) || index < 0 || index >= 1024)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Builds the path from root downward as sibling indices; for example, "2/0/5" means the
        /// sixth child of the first child of root's third child. Root itself is not included.
        /// </summary>
        private static string NodePath(Transform node, Transform root)
        {
            List<string> parts = new List<string>();
            for (Transform current = node; current != null && current != root; current = current.parent)
            {
                parts.Add(current.GetSiblingIndex().ToString(CultureInfo.InvariantCulture));
            }
            parts.Reverse();
            return string.Join("/", parts);
        }

        /// <summary>
        /// Follows the indices one child at a time. Returns null as soon as a part is not an
        /// integer or falls outside the current child count.
        /// </summary>
        private static Transform Find(Transform root, string path)
        {
            Transform current = root;
            foreach (string part in path.Split('/'))
            {
                if (!int.TryParse(part, out int index) ||
                    index < 0 || index >= current.childCount)
                {
                    return null;
                }
                current = current.GetChild(index);
            }
            return current;
        }
    }
}
